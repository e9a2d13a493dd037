/*
 * Controls a thermal camera stream by running shell commands. gst-client calls against the gstd
 * pipelines named thermal and thermalSrc handle play, stop, endpoint, crop-based zoom and encoder
 * bitrate, and an echotherm command sets palette and shutter mode. Every command is passed through
 * OperatingSystem.IgnoreErrors. The public properties record the value last requested, and nothing
 * is read back from the camera. Start, Stop and ChangeEndpoint act only while the video-thermal
 * service is reported running, and ChangeBitrate also writes the new value into the video
 * service's config file.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using NLog;

namespace melneMex;

class EchoTherm : ICamera
{
    public uint currentPallete { get; private set; }
    public int currentShutterMode { get; private set; }
    public uint currentZoom { get; private set; }
    public bool isrunning { get; private set; }

    public uint currentBitrate { get; private set; }

    public EchoTherm()
    {
        var config = mavnetConfig.GetInstance().appConfig;

        // Convert.ToUInt32 returns 0 when THERMAL_BITRATE is missing and throws FormatException
        // for non-numeric text, so a bad entry makes construction fail.
        currentBitrate = Convert.ToUInt32(config["THERMAL_BITRATE"]);
    }

    public void CaptureImage()
    {
    }

    public void ChangeColorPalette(uint palette)
    {
        OperatingSystem.IgnoreErrors(() => ShellHelper.Bash($"echotherm --colorPalette {palette}"), null);
        // The property is assigned after the command whatever its outcome, so it holds the
        // requested palette.
        currentPallete = palette;
    }

    public void ChangeEndpoint(IPAddress iPAddress, int port)
    {
        // When the service is not running, the call returns without logging or changing anything.
        if (ShellHelper.IsServiceRunning("video-thermal"))
        {
            var logger = LogManager.GetCurrentClassLogger();
            logger.Info("Changing the EchoTherm endpoint to {0}:{1}...", iPAddress.ToString(), port.ToString());
            OperatingSystem.IgnoreErrors(() => ShellHelper.Bash($"gst-client element_set thermal thermalSink host {iPAddress.ToString()}"), null);
            OperatingSystem.IgnoreErrors(() => ShellHelper.Bash($"gst-client element_set thermal thermalSink port {port}"), null);
        }
    }

    public void Stop()
    {
        var logger = LogManager.GetCurrentClassLogger();
        if (ShellHelper.IsServiceRunning("video-thermal") == false)
        {
            logger.Info("The EchoTherm is not running via video-thermal, check for errors using journalctl -fu video-thermal...");
            return;
        }
            
        logger.Info("Stopping the EchoTherm stream via gstd...");
        OperatingSystem.IgnoreErrors(() => ShellHelper.Bash($"gst-client pipeline_stop thermal"), null);
        // The early return above leaves isrunning untouched when the service is down.
        isrunning = false;
    }

    public void Start()
    {
        var logger = LogManager.GetCurrentClassLogger();
        if (ShellHelper.IsServiceRunning("video-thermal") == false)
        {
            logger.Info("The EchoTherm is not running via video-thermal, check for errors using journalctl -fu video-thermal...");
            return;
        }
            
        logger.Info("Starting the EchoTherm stream via gstd...");
        OperatingSystem.IgnoreErrors(() => ShellHelper.Bash($"gst-client pipeline_play thermal"), null);
        // These resets only update the tracked values; no palette, shutter or zoom command is sent
        // here.
        currentZoom = 0;
        currentShutterMode = 0;
        currentPallete = 0;
        isrunning = true;
    }

    public void Zoom(int direction)
    {
        var logger = LogManager.GetCurrentClassLogger();
        // currentZoom + direction * 10 is evaluated as long (uint plus int), so a negative step
        // cannot wrap before clamping. From 0 with direction -1 it gives -10, which clamps to 0,
        // and from 40 with direction 1 it gives 50. Moving in steps of 10 from 0 keeps the value a
        // multiple of 10 between 0 and 100.
        currentZoom = Convert.ToUInt32(Math.Max(0, Math.Min(100, currentZoom + direction * 10)));
        logger.Info("Current EchoTherm zoom percentage is {0}", currentZoom);
        // Because currentZoom is always a multiple of 10, this branch means exactly 0, which
        // clears all four crop edges.
        if (currentZoom < 10)
        {
            // we are back into the unzoomed territory
            Task.Run(() =>
            {
                // The commands run on a thread-pool task, so Zoom returns before the crop is
                // applied, and quick successive calls can have their commands interleave.
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash( $"gst-client element_set thermalSrc thermalZoom top 0"), null);
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash( $"gst-client element_set thermalSrc thermalZoom left 0"), null);
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash( $"gst-client element_set thermalSrc thermalZoom right 0"), null);
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash( $"gst-client element_set thermalSrc thermalZoom bottom 0"), null);
            });
        }
        else
        {
            // 1.5 - 6.0
            // value of zoom should be 1.5x at 10% and 6x at 100%
            double zoomCommandTodouble = Math.Round((1.5 + (((double)currentZoom - 10) / (100 - 10) * (6.0 - 1.5))), 1);
            // For example, currentZoom 50 gives 1.5 + 40/90 × 4.5 = 3.5.
            logger.Info("Sending zoom to camera of {0}", zoomCommandTodouble.ToString());
            // At 3.5, scaleZoom returns 114 for left and right and 91 for top and bottom, in that
            // tuple order.
            var fourCorners = scaleZoom(zoomCommandTodouble);
            logger.Info("Sending zoom corners left:{0} right:{1} top:{2} bottom{3} to gst-client", fourCorners.Item1.ToString(), fourCorners.Item2.ToString(), fourCorners.Item3.ToString(), fourCorners.Item4.ToString());
            
            Task.Run(() =>
            {
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(
                    $"gst-client element_set thermalSrc thermalZoom left {fourCorners.Item1}"), null);
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(
                    $"gst-client element_set thermalSrc thermalZoom right {fourCorners.Item2}"), null);
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(
                    $"gst-client element_set thermalSrc thermalZoom top {fourCorners.Item3}"), null);
                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash(
                    $"gst-client element_set thermalSrc thermalZoom bottom {fourCorners.Item4}"), null);
            });
        }
        
    }

    public void ChangeShutterMode(int shutterMode)
    {
        OperatingSystem.IgnoreErrors(() => ShellHelper.Bash($"echotherm --shutterMode {shutterMode}"), null);
        currentShutterMode = shutterMode;
    }

    /// <summary>
    /// Turns a magnification into a centred crop of a fixed 320x256 frame. The kept size is the
    /// frame divided by zoomLevel, and half of the removed amount is cut from each side. At 1.5
    /// this cuts 53 left and right and 43 top and bottom. Math.Round with 0 digits rounds exact
    /// halves to even.
    /// </summary>
    static Tuple<int,int,int,int> scaleZoom(double zoomLevel)
    {
        int videoWidth = 320;
        int videoHeight = 256;
        
        // Calculate the zoomed width and height
        double zoomedWidth = videoWidth / zoomLevel;
        double zoomedHeight = videoHeight / zoomLevel;

        // Calculate the amount to be removed from each side of the video frame to achieve the zoom
        double deltaWidth = videoWidth - zoomedWidth;
        double deltaHeight = videoHeight - zoomedHeight;

        // Calculate the amount to be cropped from the left and right of the resized video
        int left = Convert.ToInt32(Math.Round((deltaWidth / 2), 0));
        int right = Convert.ToInt32(Math.Round((deltaWidth / 2), 0));

        // Calculate the amount to be cropped from the top and bottom of the resized video
        int top = Convert.ToInt32(Math.Round((deltaHeight / 2), 0));
        int bottom = Convert.ToInt32(Math.Round((deltaHeight / 2), 0));
            
        return Tuple.Create(left, right, top, bottom);
    }

    public void ChangeBitrate(uint bitrateKbps)
    {
        NLog.LogManager.GetCurrentClassLogger().Info("Sending new bitrate to Thermal camera of {0}", bitrateKbps.ToString());
        // The value sent is bitrateKbps times 1000, so 2000 becomes 2000000; in unchecked uint
        // arithmetic, inputs above 4294967 wrap.
        OperatingSystem.IgnoreErrors(() => ShellHelper.Bash( $"gst-client element_set thermalSrc thermalEncoder video_bitrate {bitrateKbps * 1000}" ), null);
        currentBitrate = bitrateKbps;
        OperatingSystem.IgnoreErrors(() => updateThermalBitrate("/usr/local/echopilot/melneMex/video.conf", bitrateKbps)); // the video service's file, absent off the device
    }

    /// <summary>
    /// Replaces only the first line that begins exactly with THERMAL_BITRATE=, so a newBitrate of
    /// 3000 turns THERMAL_BITRATE=2000 into THERMAL_BITRATE=3000. Indented or commented lines are
    /// left alone, and with no match the same lines are written back. A missing file throws from
    /// ReadAllLines before anything is written.
    /// </summary>
    static void updateThermalBitrate(string filePath, uint newBitrate)
    {
        // Read the file
        string[] lines = File.ReadAllLines(filePath);

        // Update the THERMAL_BITRATE value
        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith("#") && lines[i].StartsWith("THERMAL_BITRATE="))
            {
                lines[i] = $"THERMAL_BITRATE={newBitrate}";
                break;
            }
        }

        // Write the updated lines back to the file
        File.WriteAllLines(filePath, lines);
    }
}
