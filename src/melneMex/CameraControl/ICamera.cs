using System.Net;

namespace melneMex;

// a camera that MavlinkCameraV2 drives: Boson, EchoTherm, IMX477
public interface ICamera
{
    uint currentPallete { get; }
    int currentShutterMode { get; }
    uint currentZoom { get; }
    bool isrunning { get; }
    uint currentBitrate { get; }

    void Start();
    void Stop();
    void Zoom(int direction);
    void ChangeColorPalette(uint palette);
    void ChangeShutterMode(int shutterMode);
    void ChangeBitrate(uint bitrateKbps);
    void ChangeEndpoint(IPAddress iPAddress, int port);
}
