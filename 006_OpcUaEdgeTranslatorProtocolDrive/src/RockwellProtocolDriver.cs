/*
 * Finds Rockwell controllers by sending a 24-byte List Identity request, either to one parsed
 * target address or to the directed broadcast of each up, non-loopback IPv4 network. It then
 * collects replies until a response window passes with no datagram. Each reply must pass checks on
 * command, status, item type, vendor id and sender before an endpoint is built from its reported
 * family and product name. The blocking Discover wraps DiscoverAsync and keeps only the endpoint
 * strings. Connecting builds a RockwellAsset over the tag factory and throws if it reports itself
 * unconnected; CreateTag turns a form, typed or as JSON text, into an AssetTag.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Translates between OPC UA and Allen-Bradley / Rockwell controllers over EtherNet/IP: it finds
/// controllers by the List Identity broadcast, and reads and writes their tags by name.
/// </summary>
public sealed class RockwellProtocolDriver : IProtocolDriver
{
    /// <summary>Rockwell Automation's vendor id in an identity object.</summary>
    internal const ushort RockwellVendor = 1;

    /// <summary>
    /// The default idle window used by the public constructor; the internal constructor accepts any
    /// other window.
    /// </summary>
    private static readonly TimeSpan DiscoveryResponseWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Builds a tag from a route and a tag name; it is handed to each RockwellAsset created by
    /// CreateAndConnectAssetAsync.
    /// </summary>
    private readonly Func<RockwellRoute, string, IRockwellTag> _tagFactory;
    private readonly Func<IRockwellDiscoverySocket> _socketFactory;
    private readonly Func<IReadOnlyList<IPAddress>> _broadcastAddresses;
    private readonly TimeSpan _responseWindow;

    public RockwellProtocolDriver()
        : this((route, name) => new LibPlcRockwellTag(route, name), () => new UdpRockwellDiscoverySocket(),
            GetBroadcastAddresses, DiscoveryResponseWindow)
    {
    }

    /// <summary>
    /// Every collaborator is injected here, and a null delegate throws at construction rather than
    /// failing later during a scan.
    /// </summary>
    internal RockwellProtocolDriver(
        Func<RockwellRoute, string, IRockwellTag> tagFactory,
        Func<IRockwellDiscoverySocket> socketFactory,
        Func<IReadOnlyList<IPAddress>> broadcastAddresses,
        TimeSpan responseWindow)
    {
        _tagFactory = tagFactory ?? throw new ArgumentNullException(nameof(tagFactory));
        _socketFactory = socketFactory ?? throw new ArgumentNullException(nameof(socketFactory));
        _broadcastAddresses = broadcastAddresses ?? throw new ArgumentNullException(nameof(broadcastAddresses));
        _responseWindow = responseWindow;
    }

    public string Scheme => RockwellEndpoint.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/eip";

    /// <summary>
    /// A blank target becomes no options, which makes DiscoverAsync broadcast; the caller blocks
    /// until the whole scan, including the final silent window, has finished.
    /// </summary>
    public IEnumerable<string> Discover(string? target) =>
        DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Rockwell,
                string.IsNullOrWhiteSpace(target) ? null : new TargetDiscoveryOptions(target)), null, CancellationToken.None)
            .ToBlockingEnumerable().Select(result => result.Endpoint).ToList();

    /// <summary>
    /// Sends List Identity to the target address, or broadcasts it on every network of this
    /// computer, and answers each Rockwell controller that replies within the response window.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        IReadOnlyList<IPAddress> destinations =
            request.Options is TargetDiscoveryOptions { Target: { Length: > 0 } target } && IPAddress.TryParse(target.Trim(), out IPAddress? one)
                ? [one]
                : _broadcastAddresses();
        string networks = string.Join(", ", destinations);
        AppLog.For(LogSource.Connector).Information("The Rockwell scan is sending the EtherNet/IP identity request to {Networks}", networks);
        progress?.Report(new DiscoveryProgress(0, null, null, null, new DiscoveryStep(DiscoveryStepKind.RockwellBroadcasting, networks)));

        // A bare encapsulation header with only the command byte set, so it reads as command 0x63
        // in little-endian order with zero length, session and status, and the request carries no
        // data.
        var listIdentity = new byte[24];
        listIdentity[0] = 0x63;
        var found = new List<ProtocolDiscoveryResult>();
        // Results are deduplicated by sender, so a controller reached through two broadcasts, or
        // one that replies twice, yields a single result.
        var seen = new HashSet<IPAddress>();
        IRockwellDiscoverySocket socket = _socketFactory();
        // The socket is disposed before any result is yielded, because results are buffered in
        // found and handed out only after the receive loop ends.
        await using (socket.ConfigureAwait(false))
        {
            // All requests go out before the first receive, so replies from every network share
            // the same restarting window.
            foreach (IPAddress destination in destinations)
            {
                await socket.SendAsync(destination, listIdentity, cancellationToken).ConfigureAwait(false);
            }

            while (true)
            {
                // The window restarts after every datagram, so the scan ends once a whole window passes in silence.
                using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                window.CancelAfter(_responseWindow);
                RockwellDiscoveryResponse response;
                try
                {
                    response = await socket.ReceiveAsync(window.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only the window's own expiry ends the scan here; a cancellation from the
                    // caller fails the when filter and propagates.
                    break;
                }

                // Malformed datagrams, other vendors' devices and repeat senders are skipped
                // without ending the loop; seen.Add is evaluated last, so a non-Rockwell reply
                // does not mark its address as seen.
                if (!IsListIdentityReply(response.Payload)
                    || RockwellControllerIdentity.VendorOf(response.Payload) != RockwellVendor
                    || !seen.Add(response.Address))
                {
                    continue;
                }

                RockwellControllerFamily family = RockwellControllerIdentity.FamilyOf(response.Payload);
                found.Add(new ProtocolDiscoveryResult
                {
                    Endpoint = RockwellEndpoint.Discovered(response.Address.ToString(), family),
                    SuggestedName = RockwellControllerIdentity.ProductNameOf(response.Payload),
                    BrowseChannels = false,
                });
            }
        }

        // Results come out in arrival order with a 1-based progress count; IndexOf searches the
        // list linearly and depends on each result being a distinct object.
        foreach (ProtocolDiscoveryResult result in found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DiscoveryProgress(found.IndexOf(result) + 1, null, null, null, null));
            yield return result;
        }
    }

    /// <summary>
    /// Whether a datagram is a List Identity reply: the encapsulation command 0x63 with a success
    /// status, carrying at least one item of the identity type 0x0C.
    /// </summary>
    internal static bool IsListIdentityReply(ReadOnlySpan<byte> datagram)
    {
        // The 24-byte header is followed by a 2-byte item count at offset 24 and the first item's
        // type at 26, so any datagram shorter than 28 bytes is rejected.
        const int itemTypeOffset = 26;
        if (datagram.Length < itemTypeOffset + 2)
        {
            return false;
        }

        // Every field is read little-endian, e.g. bytes 63 00 give command 0x0063; the status
        // spans bytes 8 to 11 and must be zero.
        ushort command = (ushort)(datagram[0] | (datagram[1] << 8));
        uint status = (uint)(datagram[8] | (datagram[9] << 8) | (datagram[10] << 16) | (datagram[11] << 24));
        ushort items = (ushort)(datagram[24] | (datagram[25] << 8));
        ushort itemType = (ushort)(datagram[itemTypeOffset] | (datagram[itemTypeOffset + 1] << 8));
        return command == 0x63 && status == 0 && items >= 1 && itemType == 0x0C;
    }

    /// <summary>The directed broadcast address of every IPv4 network an operational interface of this computer is on.</summary>
    internal static IReadOnlyList<IPAddress> GetBroadcastAddresses()
    {
        var addresses = new List<RockwellNetworkAddress>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are kept, since the directed broadcast is computed from an
                // IPv4 mask.
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    addresses.Add(new RockwellNetworkAddress(adapter.OperationalStatus, adapter.NetworkInterfaceType, unicast.Address, unicast.IPv4Mask));
                }
            }
        }

        // The filtering and arithmetic live in a helper that takes plain records, so interface
        // status and kind can be supplied without real adapters.
        return BroadcastAddressesOf(addresses);
    }

    /// <summary>The directed broadcasts of the addresses whose interface is up and not the loopback, each once.</summary>
    internal static IReadOnlyList<IPAddress> BroadcastAddressesOf(IEnumerable<RockwellNetworkAddress> addresses)
    {
        var broadcasts = new List<IPAddress>();
        foreach (RockwellNetworkAddress address in addresses)
        {
            if (address.Status != OperationalStatus.Up || address.Kind == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            byte[] bytes = address.Address.GetAddressBytes();
            byte[] mask = address.Mask.GetAddressBytes();
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] |= (byte)~mask[i];
            }

            var broadcast = new IPAddress(bytes);
            // Two addresses on the same subnet, whether on one adapter or several, produce one
            // broadcast, because Contains compares addresses by value.
            if (!broadcasts.Contains(broadcast))
            {
                broadcasts.Add(broadcast);
            }
        }

        return broadcasts;
    }

    /// <summary>The description carries only the address and name; tags are added through CreateTag.</summary>
    public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint) => new()
    {
        Context = ["https://www.w3.org/2022/wot/td/v1.1"],
        Id = "urn:" + assetName,
        SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
        Security = ["nosec_sc"],
        Type = ["Thing"],
        Name = assetName,
        Base = assetEndpoint,
        Title = assetName,
        Properties = [],
        Actions = [],
    };

    /// <summary>A controller that does not answer on its EtherNet/IP port is refused.</summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        // A missing Base is passed on as an empty string rather than null.
        RockwellRoute route = RockwellAsset.RouteOf(td.Base ?? string.Empty);
        var asset = new RockwellAsset(_tagFactory, td.Name ?? "Rockwell");
        await asset.ConnectAsync(route, cancellationToken).ConfigureAwait(false);
        // ConnectAsync can return without throwing, so IsConnected is checked afterwards and a
        // refused connection throws here instead of handing back an unconnected asset.
        if (!asset.IsConnected)
        {
            throw new InvalidOperationException(
                $"The Rockwell controller at {route.Gateway} does not answer on the EtherNet/IP port {RockwellAsset.EtherNetIpPort}.");
        }

        return asset;
    }

    /// <summary>The form is read as JSON from its text; one that does not parse is refused.</summary>
    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        // A typed EIPForm is used directly, and anything else is parsed as JSON from its text; a
        // null form becomes an empty string, which deserializes to null and so throws
        // ArgumentException.
        EIPForm binding = (form as EIPForm)
            ?? JsonConvert.DeserializeObject<EIPForm>(form?.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Invalid Rockwell form definition.", nameof(form));

        // Href becomes the tag address, empty when missing, and Type is the enum value's name as
        // text.
        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type.ToString(),
            PollingInterval = (int)binding.PollingTime,
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }
}
