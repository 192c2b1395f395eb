/*
 * Checks whether a TCP port is in use by reading the system's active listener table and, for
 * IsFree, also by trying to bind the port. Both checks go through two delegates. The public
 * constructor fills them with the real system calls, and the internal constructor lets callers
 * supply their own.
 */
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lab.Desktop.Application.Services.Settings;

/// <summary>
/// Tests whether the configured MCP port is actually occupied. IsListening is
/// observational; IsFree deliberately checks by trying to bind both stacks.
/// </summary>
public sealed class ServerPortProbe : IServerPortProbe
{
    private readonly Func<IReadOnlyCollection<IPEndPoint>> listeners;
    private readonly Func<int, bool> canOpen;

    public ServerPortProbe()
        : this(
            () =>
            {
                try
                {
                    return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                }
                catch (NetworkInformationException)
                {
                    // When the table cannot be read, the list comes back empty, so IsListening
                    // reports false and IsFree depends on the bind test alone.
                    return Array.Empty<IPEndPoint>();
                }
            },
            port =>
            {
                // Binds the wildcard address on IPv4 and, when the OS supports it, on IPv6. The
                // port counts as openable only if every listener created starts.
                var v4 = new TcpListener(IPAddress.Any, port) { ExclusiveAddressUse = false };
                var v6 = Socket.OSSupportsIPv6
                    ? new TcpListener(IPAddress.IPv6Any, port) { ExclusiveAddressUse = false }
                    : null;
                try
                {
                    v4.Start();
                    v6?.Start();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
                finally
                {
                    // Both listeners are stopped whether or not binding succeeded, which releases
                    // the port right after the test.
                    v4.Stop();
                    v6?.Stop();
                }
            })
    {
    }

    internal ServerPortProbe(
        Func<IReadOnlyCollection<IPEndPoint>> listeners,
        Func<int, bool> canOpen)
    {
        this.listeners = listeners;
        this.canOpen = canOpen;
    }

    public bool IsListening(int port) =>
        IsValid(port) && AnyEndpointOnPort(listeners(), port);

    public bool IsFree(int port) =>
        IsValid(port) && !AnyEndpointOnPort(listeners(), port) && canOpen(port);

    /// <summary>
    /// Matches on the port number alone, so a listener on any local address makes the port count as
    /// taken.
    /// </summary>
    internal static bool AnyEndpointOnPort(
        IEnumerable<IPEndPoint> active,
        int port) =>
        active.Any(endpoint => endpoint.Port == port);

    /// <summary>
    /// Rejects 0 and anything above the 16-bit range before any system call is made.
    /// </summary>
    private static bool IsValid(int port) =>
        port is >= 1 and <= 65535;
}
