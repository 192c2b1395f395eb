using System.Net;
using System.Net.Sockets;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Works out, on demand, which address this station contacts a station at.
/// </summary>
/// <remarks>
/// No UDP datagram is sent - connecting a UDP socket only makes the operating
/// system select the route it would use and name its local endpoint.
/// </remarks>
public static class StationAddress
{
    /// <summary>
    /// The discard service port. Its value never matters, since no datagram is sent.
    /// </summary>
    private const int DiscardPort = 9;

    /// <summary>
    /// The IPv4 address this station would contact a station at
    /// <paramref name="target"/> from.
    /// </summary>
    public static IPAddress? Toward(IPAddress target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Only IPv4 targets are answered.
        if (target.AddressFamily != AddressFamily.InterNetwork) return null;

        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket only selects a route and binds a local address, so an
            // unreachable target gives no network traffic.
            socket.Connect(target, DiscardPort);
            // An unbound or wildcard endpoint names nothing to advertise, so it is treated as no
            // address.
            return socket.LocalEndPoint is IPEndPoint { Address: { } local } && !local.Equals(IPAddress.Any)
                ? local : null;
        }
        catch (SocketException)
        {
            // For example, there is no route to the target. The caller falls back to the name it
            // already has.
            return null;
        }
    }

    /// <summary>
    /// The IPv4 address this station would contact the station at the literal
    /// IPv4 address <paramref name="host"/> from, or <c>null</c> when
    /// <paramref name="host"/> is not such a literal or no address is found.
    /// </summary>
    /// <remarks>
    /// No name lookup is made.
    /// </remarks>
    public static string? TowardLiteral(string? host)
    {
        if (!string.IsNullOrWhiteSpace(host))
        {
            var trimmed = host.Trim();
            if (IPAddress.TryParse(trimmed, out var literal))
            {
                // An IPv6 literal gives null rather than an IPv4 address for a different station.
                return literal.AddressFamily == AddressFamily.InterNetwork
                    ? Toward(literal)?.ToString()
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// The IPv4 address this station would contact the station at
    /// <paramref name="host"/> from, or <c>null</c> when no such address is
    /// worth advertising.
    /// </summary>
    /// <remarks>
    /// A literal already names its station, so no lookup is made; any other
    /// text is resolved as a name and its first IPv4 address is used.
    /// </remarks>
    public static async Task<string?> TowardAsync(string? host, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(host))
        {
            var trimmed = host.Trim();
            // Literals are sent to TowardLiteral, so an IPv6 literal is never resolved as a name.
            if (IPAddress.TryParse(trimmed, out _))
            {
                return TowardLiteral(trimmed);
            }

            try
            {
                var addresses = await Dns.GetHostAddressesAsync(
                        trimmed, AddressFamily.InterNetwork, cancellationToken)
                    .ConfigureAwait(false);
                // Only the first IPv4 answer is routed. A name with several addresses may
                // advertise a route to just one of them.
                return addresses.Length > 0 ? Toward(addresses[0])?.ToString() : null;
            }
            catch (SocketException)
            {
                // Nothing of this station to advertise; the name alone is what
                // this station is reached by.
                return null;
            }
        }

        return null;
    }
}
