#!/usr/bin/env bash
# Runs a melneMex command with the stand-ins for what is not on this machine (see README):
# the MavNet server, the flight controller, the ground station, the camera gimbal and the Iridium modem,
# and stubs/bin first on PATH (gst-client, rawBoson, echotherm, systemctl, mmcli, nvidia-docker).
# Usage, from the folder holding the settings:  bash ../stubs/with-standins.sh dotnet melneMex.dll start
# What the stand-ins receive is kept in $MELNEMEX_RUN (default /tmp/melneMex-run).
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
run=${MELNEMEX_RUN:-/tmp/melneMex-run}
mkdir -p "$run"
export PATH="$stubs/bin:$PATH" MELNEMEX_STUB_LOG="$run/stubs.log" MMCLI_STATE="$run/mmcli-state.json"
# the detector's share is the program's setting PRIVERIO_DockerShare
export MELNEMEX_DOCKER_SHARE=$(python3 -c 'import json; print(json.load(open("appsettings.json")).get("PRIVERIO_DockerShare", "/mnt/container"))')
[ -d "$stubs/node_modules" ] || npm ci --prefix "$stubs" --silent
# the program calls these by absolute path
ln -sf "$stubs/bin/mmcli" /usr/bin/mmcli
ln -sf "$stubs/bin/nvidia-docker" /usr/bin/nvidia-docker
mkdir -p /usr/local/bin && ln -sf "$stubs/bin/gst-client" /usr/local/bin/gst-client
mkdir -p /usr/local/echopilot/scripts && ln -sf "$stubs/bin/detect-eo.sh" "$stubs/bin/detect-thermal.sh" /usr/local/echopilot/scripts/

fmu_port=$(sed -n 's/^FMU_SERIAL=\([0-9]*\).*/\1/p' melneMex.conf)
los=$(sed -n 's/^TELEM_LOS=[^,]*,\(.*\)/\1/p' melneMex.conf)
pids=()
dotnet run --project "$stubs/MavnetServer" --artifacts-path "$run/build" -- --url http://127.0.0.1:5080/ --dir "$run/server" > "$run/server.out" 2>&1 & pids+=($!)
node "$stubs/fmu.js" --port "${fmu_port:-14551}" --type copter --log "$run/fmu.jsonl" > "$run/fmu.out" 2>&1 & pids+=($!)
node "$stubs/gcs.js" --listen "${los:-127.0.0.1:14550}" --log "$run/gcs.jsonl" --send-camera-request > "$run/gcs.out" 2>&1 & pids+=($!)
node "$stubs/gimbal.js" --bind 127.0.0.2:10024 --log "$run/gimbal.jsonl" > "$run/gimbal.out" 2>&1 & pids+=($!)
python3 "$stubs/modem.py" --link /tmp/iridium --mt-message hello > "$run/modem.out" 2>&1 & pids+=($!)
trap 'kill ${pids[*]} 2>/dev/null' EXIT
sleep 8   # the server stand-in builds on its first run
"$@"
