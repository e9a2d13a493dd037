using System.Net;
using System.Net.Sockets;

namespace melneMex;

public static class Utils
{
    // important messages go to the log at Info level, the rest at Debug level
    public static void WriteLog(string msg, bool important = false)
    {
        if (important) msg.WriteInfo(); else msg.WriteDebug();
    }

    public static string Detail(Exception e) => e?.ToString() ?? "";

    public static ulong epoch_sec() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static ulong epoch_usec() => (ulong)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);

    public static DateTime EpochToDateTime(double seconds) => DateTime.UnixEpoch.AddSeconds(seconds);

    public static bool IsMulticastAddress(string ip)
    {
        var address = IPAddress.Parse(ip);
        return address.AddressFamily == AddressFamily.InterNetworkV6 ? address.IsIPv6Multicast : (address.GetAddressBytes()[0] & 0xF0) == 224;
    }

    // the limited broadcast address, or the directed broadcast address of a local interface's subnet
    public static bool IsBroadcastAddress(string ip)
    {
        var address = IPAddress.Parse(ip);
        if (address.Equals(IPAddress.Broadcast)) return true;
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;
                var local = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                bool match = mask.Any(m => m != 255);
                for (int i = 0; i < 4 && match; i++)
                    match = (bytes[i] & mask[i]) == (local[i] & mask[i]) && (bytes[i] | mask[i]) == 255;
                if (match) return true;
            }
        }
        return false;
    }

    public static bool epsilon_equal(float a, float b, double epsilon) => Math.Abs(a - b) <= epsilon;

    // 0 <= degrees < 360
    public static double normalize_degrees(float degrees) => ((degrees % 360) + 360) % 360;

    public static double rad2deg(double radians) => priverio_Camera_ImgPixelTrans.ConvertRadiansToDegrees(radians);

    // deletes everything inside the folder, keeps the folder
    public static void ClearFolder(string folder)
    {
        var di = new DirectoryInfo(folder);
        foreach (var file in di.GetFiles()) file.Delete();
        foreach (var dir in di.GetDirectories()) dir.Delete(true);
    }
}
