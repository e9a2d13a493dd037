/*
 * Drives a camera stream by writing one-line text commands (ip, port, zoom, bitrate) into
 * /tmp/pistreamer through shell calls whose errors are ignored. ChangeEndpoint stores the target
 * address so Start can resend it, and Start only marks the camera running when the video-eo
 * service is up. The starting bitrate comes from EO_BITRATE, which ChangeBitrate also rewrites in
 * the video service's file.
 */
using System;
using System.Net;
using NLog;
using Microsoft.Extensions.Configuration;

namespace melneMex
{
    public class IMX477 : ICamera
    {
        /// <summary>
        /// Kept even when video-eo is down, so a later Start can push the address once the service
        /// runs.
        /// </summary>
        private IPAddress targetIP;
        private int targetPort;

        public int currentShutterMode => throw new NotImplementedException();

        public uint currentZoom {get; private set;}

        public uint currentPallete
        {
            get => throw new NotImplementedException();
        }

        public bool isrunning {get; private set;}

        public uint currentBitrate {get; private set;}

        public void CaptureImage()
        {
        }

        public void ChangeColorPalette(uint palette)
        {
            throw new NotImplementedException();
        }

        public IMX477()
        {
             IConfigurationRoot config =  mavnetConfig.GetInstance().appConfig;
             // Convert.ToUInt32 gives 0 for a missing key and throws for a non-numeric or negative
             // value.
             currentBitrate = Convert.ToUInt32(config["EO_BITRATE"]);
        }

        public void ChangeEndpoint(IPAddress iPAddress, int port)
        {
            LogManager.GetCurrentClassLogger().Info("Changing the IMX477 endpoint to {0}:{1}", iPAddress.ToString(), port.ToString());      
            // Commands go only to a running service, but the endpoint is stored either way.
            if(ShellHelper.IsServiceRunning("video-eo"))
            {
                    OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(String.Format("echo \"ip {0}\" > /tmp/pistreamer", iPAddress.ToString())));
                    OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(String.Format("echo \"port {0}\" > /tmp/pistreamer", port.ToString())));

            }
            targetIP = iPAddress;
            targetPort = port;
        }

        public void Stop()
        {

            Logger _log = LogManager.GetCurrentClassLogger();
            if(ShellHelper.IsServiceRunning("video-eo"))
            {      
                    // Stopping points the stream at loopback instead of halting the service, so a
                    // later Start or ChangeEndpoint can resume it.
                    OperatingSystem.IgnoreErrors(() => ShellHelper.Bash("echo \"ip 127.0.0.1\" > /tmp/pistreamer"));
            }
            _log.Info("The IMX477 is running...");
            isrunning = false;
            
        }
        public void Start()
        {
            Logger _log = LogManager.GetCurrentClassLogger();
            if(!ShellHelper.IsServiceRunning("video-eo"))
            {
                _log.Info("The IMX477 is not running via video-eo, check for errors using journalctl -fu video-eo...");
                return;
            }

            // Only the address is resent here, not the port from an earlier ChangeEndpoint.
            if(targetIP != null)
            {
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(String.Format("echo \"ip {0}\" > /tmp/pistreamer", targetIP.ToString())));
            }

            _log.Info("The IMX477 is starting with bitrate of {0} kbps...", currentBitrate.ToString());

            // Zoom state is reset locally and no zoom command is sent, so the next Zoom call
            // counts from 0.
            currentZoom = 0;


            isrunning = true;

        }
        public void Zoom(int direction)
        {
            Logger _log = LogManager.GetCurrentClassLogger();
            // Each step moves 10 percent, clamped to 0..100; the uint plus int sum is a long, so 0
            // with direction -1 gives -10 and clamps to 0 instead of wrapping.
            currentZoom = Convert.ToUInt32(Math.Max(0,Math.Min(100,currentZoom + direction*10)));
            _log.Info("Current zoom percentage is {0}", currentZoom);
            // Below 10 percent the camera gets a zoom factor of 1.0.
            if (currentZoom < 10)
            {
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash("echo \"zoom 1.0\" > /tmp/pistreamer"));
                return;
            }

            // Maps 10..100 percent linearly onto 2.5..8.0, rounded to one decimal; e.g. 50 gives
            // 2.5 + 40/90*5.5 = 4.94, sent as 4.9, so the factor jumps from 1.0 to 2.5 at 10.
            double scaledValue = Math.Round(2.5 + ((Double)(currentZoom - 10) / 90.0) * 5.5,1);

            _log.Info("Sending zoom to camera of {0}", scaledValue.ToString());
            OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(String.Format("echo \"zoom {0}\" > /tmp/pistreamer", scaledValue.ToString())));
            
        }

        public void ChangeShutterMode(int shutterMode)
        {
            throw new NotImplementedException();
        }

        public void ChangeBitrate(uint bitrateKbps)
        {
            LogManager.GetCurrentClassLogger().Info("Sending new bitrate to camera of {0}", bitrateKbps.ToString());   
            // Unlike the endpoint commands, this is written without checking that video-eo is
            // running.
            OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(String.Format("echo \"bitrate {0}\" > /tmp/pistreamer", bitrateKbps.ToString())));
            currentBitrate = bitrateKbps;

            OperatingSystem.IgnoreErrors(() => updateEOBitrate("/usr/local/echopilot/melneMex/video.conf", bitrateKbps)); // the video service's file, absent off the device
        }

        /// <summary>
        /// Replaces only the first uncommented EO_BITRATE= line and keeps every other line; if none
        /// matches, the file is written back unchanged.
        /// </summary>
        private static void updateEOBitrate(string filePath, uint newBitrate)
        {
            string[] lines = System.IO.File.ReadAllLines(filePath);

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("#") == false && lines[i].StartsWith("EO_BITRATE="))
                {
                    lines[i] = $"EO_BITRATE={newBitrate}";
                    break;  // Break after updating the first match
                }
            }

            System.IO.File.WriteAllLines(filePath, lines);
        }
    }
}
