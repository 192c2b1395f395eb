using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Services.Settings;

/// <summary>Tries to bind a TCP socket on loopback to see whether a port is free.</summary>
public sealed class LoopbackListenPortProbe : IListenPortProbe
{
    /// <inheritdoc />
    public bool IsFree(int port)
    {
        // Out-of-range ports count as not free rather than letting TcpListener throw.
        if (port is < 1 or > 65535)
        {
            return false;
        }

        TcpListener listener = new(IPAddress.Loopback, port);
        try
        {
            // A bind failure means something already holds the port.
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            // Stop runs on both paths so the probe itself never keeps the port bound.
            listener.Stop();
        }
    }
}
