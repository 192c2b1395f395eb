using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Answers the question a NJ/NX master is configured with: is the controller at this address there. Its
/// Communications Setting asks for a port, never a route, and a connection to a route that answers nothing is not
/// a refused request but silence.
/// </summary>
/// <remarks>
/// A NJ/NX is reached either through the CPU route <c>1,0</c> or, for a host with an IPv4 address, through the
/// board route <c>18,</c> followed by that address.
/// <para>
/// The controller is asked for its CPU route first and then for the route a host name points at, and the route that
/// answers keeps answering from then on: the CPU route stays first until a station has been observed over the other,
/// after which that route is tried first.
/// </para>
/// </remarks>
internal sealed class OmronNjNxConnector
{
    /// <summary>The name a connection (and a finding the driver collects over one) labels the station with.</summary>
    internal const string ControllerName = "Omron NJ/NX";

    /// <summary>The CPU behind the EtherNet/IP unit's port: the route that reaches a NJ/NX directly.</summary>
    internal const string CpuRoute = "1,0";

    // Makes the tags the Rockwell driver reads through, for a route and a name.
    private readonly Func<RockwellRoute, string, IRockwellTag> _tagFactory;

    // The route each host answered for: a station confirms its route once, and every later connect goes there first.
    private readonly ConcurrentDictionary<string, string> _answeredRoutes = new(StringComparer.OrdinalIgnoreCase);

    internal OmronNjNxConnector(Func<RockwellRoute, string, IRockwellTag> tagFactory) =>
        _tagFactory = tagFactory ?? throw new ArgumentNullException(nameof(tagFactory));

    /// <summary>
    /// Opens the EtherNet/IP line at <paramref name="host"/>, answering for the route that reaches the controller.
    /// A controller that answers on none of the routes is returned disconnected.
    /// </summary>
    internal async Task<OmronNjNxAsset> ConnectAsync(string host, CancellationToken cancellationToken)
    {
        RockwellAsset? asset = null;
        // Each route gets a fresh asset, so state from a failed attempt never carries into the
        // next one.
        foreach (string route in RoutesFor(host))
        {
            asset = new RockwellAsset(_tagFactory, ControllerName);
            await asset.ConnectAsync(RockwellRoute.Omron(host, route), cancellationToken).ConfigureAwait(false);
            if (asset.IsConnected)
            {
                // Remembered per host, case-insensitively, so the next connect to the same host
                // tries this route first.
                _answeredRoutes[host] = route;
                AppLog.For(LogSource.Connector).Information(
                    "The Omron NJ/NX controller at {Endpoint} answers on the CIP route {Route}", host, route);
                return new OmronNjNxAsset(asset);
            }
            // A route that stays silent is closed before the next is tried, so no connection is
            // left open on a dead route.
            asset.Disconnect();
        }
        // When every route failed, the last asset tried is kept, already disconnected; with no
        // routes at all a new, unconnected one stands in.
        return new OmronNjNxAsset(asset ?? new RockwellAsset(_tagFactory, ControllerName));
    }

    /// <summary>The routes a host is asked for, in attempt order: the route it confirmed first, then the CPU, then a board.</summary>
    internal IReadOnlyList<string> RoutesFor(string host)
    {
        var routes = new List<string> { CpuRoute };
        string? bridged = BridgedRoute(host);
        if (bridged is not null)
            routes.Add(bridged);
        // Remove succeeds only when the remembered route is still a candidate, so a route for an
        // address that has since changed is not put back.
        if (_answeredRoutes.TryGetValue(host, out string? answered) && routes.Remove(answered))
            routes.Insert(0, answered);
        return routes;
    }

    /// <summary>
    /// The Ethernet-board route a host is reached through: <c>18</c> and the host's IPv4 address, a host name being
    /// resolved first. Null for a host that does not give an IPv4 address, which the CPU route alone is the answer for.
    /// </summary>
    internal static string? BridgedRoute(string host)
    {
        if (!IPAddress.TryParse(host, out IPAddress? address))
        {
            try
            {
                // Only the first IPv4 address is used, because the board route carries a dotted
                // IPv4 address.
                address = Array.Find(Dns.GetHostAddresses(host), candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                // A name that does not resolve gets no board route, and the CPU route alone is
                // tried.
                address = null;
            }
        }
        if (address is not null && address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return address is null || address.AddressFamily != AddressFamily.InterNetwork ? null : $"18,{address}";
    }
}
