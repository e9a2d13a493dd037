#!/usr/bin/env bash
# Stand-in for the device's /usr/local/echopilot/scripts/detect-eo.sh: prints the EO camera that is attached.
# Caller: src/melneMex/MavlinkCameraV2.cs InitCameras. MELNEMEX_EO_CAMERA picks another kind (empty: none).
echo "${MELNEMEX_EO_CAMERA-imx477}"
