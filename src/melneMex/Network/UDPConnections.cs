using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;

namespace melneMex;

// A UDP socket that raises PacketReceived for each datagram from a peer; its own packets are not fed back in
public abstract class UDPSocket
{
    protected static Logger log = LogManager.GetCurrentClassLogger();
    protected readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public event Action<IPEndPoint, byte[]> PacketReceived;

    protected void StartReceiving()
    {
        new Thread(ReceiveLoop) { IsBackground = true, Name = GetType().Name }.Start();
    }

    protected static IPAddress InterfaceAddress(string iface)
    {
        return NetworkInterface.GetAllNetworkInterfaces().First(x => x.Name.Equals(iface)).GetIPProperties()
            .UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
    }

    protected virtual void OnPacket(IPEndPoint sender, byte[] data) => PacketReceived?.Invoke(sender, data);

    private void ReceiveLoop()
    {
        var buffer = new byte[65536];
        var local = (IPEndPoint)socket.LocalEndPoint;
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try
            {
                length = socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue;
            }
            catch (Exception)
            {
                return; // socket closed
            }
            var sender = (IPEndPoint)from;
            if (sender.Port == local.Port && IsLocalAddress(sender.Address)) continue; // our own broadcast/multicast
            try
            {
                OnPacket(sender, buffer.AsSpan(0, length).ToArray());
            }
            catch (Exception e)
            {
                log.Warn("Ignoring {0} in a PacketReceived handler. {1}", e.GetType(), e.Message);
            }
        }
    }

    private static bool IsLocalAddress(IPAddress address)
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Any(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));
    }

    public void Close() => socket.Close();
}

// Sends to one unicast or broadcast address (through the named interface, "" for any) and receives the peer's replies
public class UDP_Connection : UDPSocket
{
    private readonly IPEndPoint remote;

    public UDP_Connection(IPAddress address, int port, string iface)
    {
        remote = new IPEndPoint(address, port);
        socket.EnableBroadcast = true;
        socket.Bind(new IPEndPoint(string.IsNullOrEmpty(iface) ? IPAddress.Any : InterfaceAddress(iface), 0));
        StartReceiving();
    }

    public void Send(byte[] data)
    {
        lock (socket) socket.SendTo(data, remote);
    }

    public IPAddress GetRemoteIP() => remote.Address;
}

// Joins a multicast group on the named interface, sends to the group and receives what others send to it
public class UDPMulticastConnection : UDPSocket
{
    private readonly IPEndPoint group;

    public UDPMulticastConnection(IPAddress address, int port, string iface)
    {
        group = new IPEndPoint(address, port);
        var local = InterfaceAddress(iface);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, port));
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(address, local));
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, false);
        StartReceiving();
    }

    public void SendMulticast(byte[] data)
    {
        lock (socket) socket.SendTo(data, group);
    }

    public IPAddress GetRemoteIP() => group.Address;
}

// Listens on a port; Send answers whoever sent last
public class UDPListener : UDPSocket
{
    private IPEndPoint lastSender;

    public UDPListener(int port)
    {
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, port));
        StartReceiving();
    }

    protected override void OnPacket(IPEndPoint sender, byte[] data)
    {
        lastSender = sender;
        base.OnPacket(sender, data);
    }

    public void Send(byte[] data)
    {
        var to = lastSender;
        if (to == null) return;
        lock (socket) socket.SendTo(data, to);
    }
}
