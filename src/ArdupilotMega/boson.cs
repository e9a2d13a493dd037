using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Net;

namespace melneMex
{
    /// <summary>
    /// Drives the thermal camera through rawBoson shell commands and the gstd "thermal" pipeline
    /// via gst-client. The current* and isrunning values record what was requested; nothing here
    /// reads them back from the camera.
    /// </summary>
    internal class Boson : ICamera
    {
        public uint currentPallete { get; private set; }
        public int currentShutterMode { get; private set; }
        public uint currentZoom { get; private set; }
        public bool isrunning { get; private set; }

        public uint currentBitrate { get; private set; }

        public Boson()
        {
            var config = mavnetConfig.GetInstance().appConfig;

            // Uses the same key name that updateThermalBitrate rewrites in video.conf.
            currentBitrate = Convert.ToUInt32(config["THERMAL_BITRATE"]);
        }

        public void ChangeColorPalette(uint palette)
        {
            OperatingSystem.IgnoreErrors(() =>
            {
                // The palette is written as hex with no padding, for example 10 becomes "xa".
                return ShellHelper.Bash(string.Format("rawBoson cB0003 x0 x0 x0 x{0}", palette.ToString("x")));
            });
            this.currentPallete = palette;
        }

        public void Stop()
        {
            var logger = LogManager.GetCurrentClassLogger();

            // When the service is down, Stop returns without changing isrunning.
            if (!ShellHelper.IsServiceRunning("video-thermal"))
            {
                logger.Info("The Boson is not running via video-thermal, check for errors using journalctl -fu video-thermal...");
                return;
            }

            logger.Info("Stopping the Boson stream via gstd...");
            OperatingSystem.IgnoreErrors(() =>
            {
                return ShellHelper.Bash("gst-client pipeline_stop thermal");
            });
            this.isrunning = false;
        }

        public void Start()
        {
            var logger = LogManager.GetCurrentClassLogger();

            // The palette reset runs before the service check, so it is sent even when Start
            // returns early. Zoom and shutter mode are reset only when the pipeline is played.
            this.ChangeColorPalette(0);
            this.currentPallete = 0;  //total hack to reset the palette without doing an actual palette discovery

            if (!ShellHelper.IsServiceRunning("video-thermal"))
            {
                logger.Info("The Boson is not running via video-thermal, check for errors using journalctl -fu video-thermal...");
                return;
            }

            logger.Info("Starting the Boson stream via gstd...");
            OperatingSystem.IgnoreErrors(() =>
            {
                return ShellHelper.Bash("gst-client pipeline_play thermal");
            });
            this.currentZoom = 0;
            this.currentShutterMode = 0;
            this.isrunning = true;
        }

        public void Zoom(int direction)
        {
            var logger = LogManager.GetCurrentClassLogger();

            // Each step is ten percent, clamped to 0..100. The sum is computed as a long, so a
            // step below zero clamps to 0 instead of wrapping. For example, zoom 30 with direction
            // 1 gives 40. Since Start sets 0 and every step is a multiple of ten, the value stays
            // a multiple of ten.
            this.currentZoom = Convert.ToUInt32(Math.Max(0, Math.Min(100, this.currentZoom + (direction * 10))));
            logger.Info("Current zoom percentage is {0}", this.currentZoom);

            // 10% maps to 1x, or fully zoomed out (0 for this command)
            if (this.currentZoom < 10)
            {
                OperatingSystem.IgnoreErrors(() =>
                {
                    return ShellHelper.Bash("rawBoson cd0002 x0 x0 x0 x0 x0 x0 x1 x40 x0 x0 x1 x0");
                });
                return;
            }

            //Flir docs have a linear representation of 5 - 48 for 1x-5x, this down there, calculate the zoom value in hex for the corresponding zoom percentage sent from ATAK
            try
            {
                // Maps 10..100 percent linearly onto 5..48. For example, 50% gives 40/90*43+5 =
                // 24.1, which rounds to 24 and is sent as "x18". 100% gives 48, sent as "x30".
                var scale = (((double)this.currentZoom - 10.0) / (100.0 - 10.0)) * (48.0 - 5.0) + 5.0;
                int scaledValue = (int)Math.Round(scale, 0);
                OperatingSystem.IgnoreErrors(() =>
                {
                    return ShellHelper.Bash(string.Format("rawBoson cd0002 x0 x0 x0 x{0} x0 x0 x1 x40 x0 x0 x1 x0", scaledValue.ToString("x2")));
                });
            }
            catch (Exception ex)
            {
                logger.Error("Errior sending zoom to boson " + ex.Message);
            }
        }

        /// <summary>
        /// The change is applied only while the service runs, and it takes two commands. Between
        /// them the sink has the new host with the old port.
        /// </summary>
        void ICamera.ChangeEndpoint(IPAddress iPAddress, int port)
        {
            if (ShellHelper.IsServiceRunning("video-thermal"))
            {
                LogManager.GetCurrentClassLogger().Info("Changing the Boson endpoint to {0}:{1}...", iPAddress.ToString(), port.ToString());
                OperatingSystem.IgnoreErrors(() =>
                {
                    return ShellHelper.Bash(string.Format("gst-client element_set thermal thermalSink host {0}", iPAddress.ToString()));
                });
                OperatingSystem.IgnoreErrors(() =>
                {
                    return ShellHelper.Bash(string.Format("gst-client element_set thermal thermalSink port {0}", port.ToString()));
                });
            }
        }

        /// <summary>
        /// Only records the mode; no command is sent to the camera.
        /// </summary>
        public void ChangeShutterMode(int shutterMode)
        {
            currentShutterMode = shutterMode;
        }

        /// <summary>
        /// Sends new bitrate value to GStreamer to dynamically scale bitrate. ie can be used with on-board transcoder to dynamically scale camera bitrate
        /// </summary>
        /// <param name="bitrateKbps"></param>
        public void ChangeBitrate(uint bitrateKbps)
        {
            LogManager.GetCurrentClassLogger().Info("Sending new bitrate to Boson camera of {0}", bitrateKbps.ToString());
            OperatingSystem.IgnoreErrors(() =>
            {
                // The value sent is the kbps value times 1000, for example 2000 becomes 2000000.
                // The product is uint arithmetic, so inputs above 4294967 wrap.
                return ShellHelper.Bash(string.Format("gst-client element_set thermalSrc thermalEncoder video_bitrate {0}", bitrateKbps*1000));
            });
            this.currentBitrate = bitrateKbps;

            //////// update config because how we restart the thermal cam is not robust
            OperatingSystem.IgnoreErrors(() => updateThermalBitrate("/usr/local/echopilot/melneMex/video.conf", bitrateKbps)); // the video service's file, absent off the device
            
        }
        
        /// <summary>
        /// Rewrites only the first uncommented line that begins exactly with "THERMAL_BITRATE=".
        /// Lines with leading whitespace are not matched. If no line matches, the file is written
        /// back with the same lines. A missing file throws before anything is written.
        /// </summary>
        private static void updateThermalBitrate(string filePath, uint newBitrate)
        {
            // Read the entire file
            string[] lines = System.IO.File.ReadAllLines(filePath);

            // Iterate over the lines to find and modify THERMAL_BITRATE
            for (int i = 0; i < lines.Length; i++)
            {
                // Skip commented lines
                if (lines[i].StartsWith("#"))
                    continue;

                // Check if the line starts with THERMAL_BITRATE=
                if (lines[i].StartsWith("THERMAL_BITRATE="))
                {
                    // Update THERMAL_BITRATE with new value
                    lines[i] = $"THERMAL_BITRATE={newBitrate}";
                    break; // Assuming THERMAL_BITRATE is unique, exit loop after finding it
                }
            }

            // Write the lines back to the file
            System.IO.File.WriteAllLines(filePath, lines);
        }
    }
}
