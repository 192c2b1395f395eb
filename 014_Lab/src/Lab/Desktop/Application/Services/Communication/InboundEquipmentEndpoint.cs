using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Where the operator points a station at an <see cref="InboundEquipmentServer"/> this
/// application exposes.
/// </summary>
/// <remarks>
/// The port is not configurable: <see cref="OcppPort"/> and <see cref="LoRaWanPort"/> are the
/// ports the OCPP Central System and LoRaWAN Network Server listeners bind to. Only the host
/// varies, so <see cref="ServerAddress(InboundEquipmentServer,System.Net.IPAddress)"/> names the
/// station's own reachable address.
/// </remarks>
public static class InboundEquipmentEndpoint
{
    /// <summary>The port the OCPP Central System listener binds.</summary>
    public const int OcppPort = 19521;

    /// <summary>The port the LoRaWAN Network Server listener binds.</summary>
    public const int LoRaWanPort = 5001;

    /// <summary>The listening port each equipment server is reached on: the OCPP port for the
    /// OCPP server, the LoRaWAN port for any other.</summary>
    public static int PortOf(InboundEquipmentServer server) =>
        server == InboundEquipmentServer.Ocpp ? OcppPort : LoRaWanPort;

    /// <summary>The address a station dials to reach <paramref name="server"/> on
    /// <paramref name="stationAddress"/> — an IPv6 literal is bracketed so its port separator
    /// is unambiguous.</summary>
    public static string ServerAddress(InboundEquipmentServer server, System.Net.IPAddress stationAddress)
    {
        ArgumentNullException.ThrowIfNull(stationAddress);
        return string.Create(CultureInfo.InvariantCulture,
            $"wss://{Host(stationAddress)}:{PortOf(server)}");
    }

    /// <summary>As <see cref="ServerAddress(InboundEquipmentServer,System.Net.IPAddress)"/>, from a
    /// saved station name — an address literal is bracketed the same way; any other host is shown
    /// as written.</summary>
    public static string ServerAddress(InboundEquipmentServer server, string stationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationName);
        return IPAddress.TryParse(stationName.Trim(), out var address)
            ? ServerAddress(server, address)
            : string.Create(CultureInfo.InvariantCulture, $"wss://{stationName.Trim()}:{PortOf(server)}");
    }

    /// <summary>The OCPP address this server answers: the OCPP server address on the station's
    /// name, then the escaped Charge Point Id as the final path segment.</summary>
    public static string CentralSystemAddress(string stationName, string chargePointId)
    {
        ArgumentNullException.ThrowIfNull(chargePointId);
        // The Charge Point Id is escaped so a slash or space in it cannot add a path segment or
        // break the address; a blank station name still throws in ServerAddress.
        return ServerAddress(InboundEquipmentServer.Ocpp, stationName) + "/" + Uri.EscapeDataString(chargePointId.Trim());
    }

    /// <summary>As <see cref="CentralSystemAddress(string,string)"/>, from the station's resolved
    /// <see cref="IPAddress"/>.</summary>
    public static string CentralSystemAddress(IPAddress stationAddress, string chargePointId)
    {
        ArgumentNullException.ThrowIfNull(chargePointId);
        // Same shape as the name-based overload, so both produce identical addresses for the same
        // station.
        return ServerAddress(InboundEquipmentServer.Ocpp, stationAddress) + "/" + Uri.EscapeDataString(chargePointId.Trim());
    }

    /// <summary>Of the candidate station addresses, those this machine can actually serve traffic
    /// on — IPv4 and not loopback, IPv4-mapped names unmapped, duplicates removed, order preserved.</summary>
    public static IReadOnlyList<IPAddress> Reachable(IEnumerable<IPAddress> stationAddresses)
    {
        ArgumentNullException.ThrowIfNull(stationAddresses);
        var reachable = new List<IPAddress>();
        foreach (var candidate in stationAddresses)
        {
            // An IPv4-mapped IPv6 address is unmapped first so it passes the IPv4 filter and is
            // deduplicated against its plain IPv4 form.
            var mapped = candidate.IsIPv4MappedToIPv6 ? candidate.MapToIPv4() : candidate;
            // IPv6 and loopback candidates are dropped, so an input holding only such addresses
            // yields an empty list.
            if (mapped.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(mapped)
                && !reachable.Contains(mapped))
            {
                reachable.Add(mapped);
            }
        }
        return reachable;
    }

    // An IPv6 literal is bracketed so the port separator after it stays unambiguous.
    private static string Host(System.Net.IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
}
