using System.Net;
using System.Net.Sockets;

/// <summary>A free port on 127.0.0.1 for a stand-in server.</summary>
public static class Loopback
{
    public static int FreePort()
    {
        // Port 0 lets the system pick. The port is released at once, so another process could take
        // it before the server binds.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
