#!/usr/bin/env bash
# Stand-in for the device's /usr/local/echopilot/scripts/detect-thermal.sh: prints the thermal camera that is attached
# (boson640, boson320 or echotherm320). Caller: src/melneMex/MavlinkCameraV2.cs InitCameras.
# MELNEMEX_THERMAL_CAMERA picks another kind (empty: none).
echo "${MELNEMEX_THERMAL_CAMERA-boson640}"
