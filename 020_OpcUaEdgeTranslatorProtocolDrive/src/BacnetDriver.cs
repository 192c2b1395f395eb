/*
 * Implements BACnet/IP discovery and device access for the edge translator. BacnetDriver finds
 * devices by sending one Who-Is and collecting the I-Am answers that arrive within a time window.
 * It builds a bare thing description and turns a form's object address into a tag. It then hands
 * connection work to BacnetAsset. BacnetAsset checks that the device answers by reading its name,
 * then reads and writes each tag's object through the client it holds. Tags with bad addresses are
 * logged as refusals rather than thrown.
 */
using System.Globalization;
using System.IO.BACnet;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Protocol binding carried on a BACnet property's <c>forms</c> entry.</summary>
public sealed class BacnetForm
{
    /// <summary>The object as its type number and instance, e.g. <c>0,1</c> for analog input 1.</summary>
    [JsonProperty("href")]
    public string? Href { get; set; }

    /// <summary>The OPC UA type the tag holds.</summary>
    [JsonProperty("type")]
    public string? Type { get; set; }
}

/// <summary>
/// Protocol driver for BACnet/IP building-automation devices: a Who-Is finds the devices of a
/// network, and a device's objects are read and written by their present value.
/// </summary>
public sealed class BacnetDriver : IProtocolDriver
{
    /// <summary>
    /// How long a scan listens for I-Am answers after its Who-Is, unless the internal constructor
    /// is given another window.
    /// </summary>
    private static readonly TimeSpan DiscoveryWindow = TimeSpan.FromSeconds(3);

    private readonly IBacnetDiscoveryClientFactory _discoveryClients;
    /// <summary>
    /// Builds a device client from a host and port; the default one made by the public constructor
    /// ignores the port.
    /// </summary>
    private readonly Func<string, int, IBacnetAssetClient> _assetClients;
    private readonly TimeSpan _discoveryWindow;

    public BacnetDriver()
        : this(new BacnetDiscoveryClientFactory(), (host, _) => new BacnetAssetClient(host), DiscoveryWindow)
    {
    }

    /// <summary>
    /// Lets the discovery client factory, the device client factory and the listening window be
    /// substituted; a null factory throws.
    /// </summary>
    internal BacnetDriver(IBacnetDiscoveryClientFactory discoveryClients, Func<string, int, IBacnetAssetClient> assetClients, TimeSpan discoveryWindow)
    {
        _discoveryClients = discoveryClients ?? throw new ArgumentNullException(nameof(discoveryClients));
        _assetClients = assetClients ?? throw new ArgumentNullException(nameof(assetClients));
        _discoveryWindow = discoveryWindow;
    }

    public string Scheme => BacnetRoute.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/bacnet";

    /// <summary>
    /// Blocking form of DiscoverAsync: a blank target becomes no options, so every network is
    /// scanned. It returns only once the window has closed, listing the endpoint strings.
    /// </summary>
    public IEnumerable<string> Discover(string? target) =>
        DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.BacNet,
                string.IsNullOrWhiteSpace(target) ? null : new TargetDiscoveryOptions(target)), null, CancellationToken.None)
            .ToBlockingEnumerable().Select(result => result.Endpoint).ToList();

    /// <summary>
    /// Sends one Who-Is on the network the target names (every network of this computer without
    /// one) and answers each device whose I-Am comes within the window, each once.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        IPAddress? scope = null;
        // An empty or missing target leaves scope null. A target that does not parse as an address
        // throws here, before any client is created.
        if (request.Options is TargetDiscoveryOptions { Target: { Length: > 0 } target }
            && !IPAddress.TryParse(target.Trim(), out scope))
        {
            throw new ProtocolDiscoveryException($"'{target}' is not an IPv4 address of a network to scan, e.g. 192.168.1.20.");
        }

        // The unbounded channel separates the client's I-Am event from the async reader; TryWrite
        // on it never waits, so the event handler never blocks.
        var answers = Channel.CreateUnbounded<BacnetDiscoveryResponse>();
        using IBacnetDiscoveryClient client = _discoveryClients.Create(scope!);
        // The handler is attached before Start and WhoIs, so an answer that comes back at once is
        // not lost.
        client.IAm += answer => answers.Writer.TryWrite(answer);
        client.Start();
        client.WhoIs();
        AppLog.For(LogSource.Connector).Information("The BACnet scan sent its Who-Is on {Scope}", scope?.ToString() ?? "every network");

        // Linking to the caller's token means either the caller or the window timer ends the read
        // below.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(_discoveryWindow);
        var seen = new HashSet<(string, uint)>();
        int found = 0;
        while (true)
        {
            BacnetDiscoveryResponse answer;
            try
            {
                answer = await answers.Reader.ReadAsync(window.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            // A device that answers more than once is listed once, keyed by its address and device
            // id; the same id at two addresses counts as two devices.
            if (!seen.Add((answer.Address, answer.DeviceId)))
            {
                continue;
            }

            // The progress count is of distinct devices, e.g. 1, 2, 3 as new answers arrive.
            progress?.Report(new DiscoveryProgress(++found, null, null, null, null));
            yield return new ProtocolDiscoveryResult
            {
                Endpoint = BacnetRoute.Build(answer.Address, (int)answer.DeviceId, answer.Route ?? string.Empty),
                SuggestedName = $"BACnet device {answer.DeviceId.ToString(CultureInfo.InvariantCulture)}",
                BrowseChannels = false,
            };
        }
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

    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        var asset = new BacnetAsset(_assetClients);
        // The description's Base is the device address; port 0 makes ConnectAsync take the port
        // from that address.
        await asset.ConnectAsync(td.Base ?? string.Empty, 0, cancellationToken).ConfigureAwait(false);
        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        // The form may come already typed, or as JSON text reached through ToString. JSON that
        // deserializes to null throws ArgumentException.
        BacnetForm binding = form as BacnetForm
            ?? JsonConvert.DeserializeObject<BacnetForm>(form.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Form payload could not be parsed as a BACnet form.", nameof(form));

        // A missing href becomes an empty address, which ObjectOf refuses at read or write time. A
        // missing type defaults to Float.
        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type ?? nameof(OpcUaDataType.Float),
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }
}

/// <summary>
/// One BACnet device: a tag's address names an object (<c>type,instance</c>) whose present value
/// is read and written.
/// </summary>
internal sealed class BacnetAsset : IAsyncAsset, IAssetReadDiagnostics
{
    private const BacnetPropertyIds PresentValue = (BacnetPropertyIds)85;
    private const BacnetPropertyIds ObjectName = (BacnetPropertyIds)77;
    private const BacnetObjectTypes DeviceObject = (BacnetObjectTypes)8;
    /// <summary>
    /// Passed as the array index to ask for a property whole rather than one element.
    /// </summary>
    private const uint WholeProperty = uint.MaxValue;

    private readonly Func<string, int, IBacnetAssetClient> _clients;
    private readonly RefusedTagAddressLog _refused = new("BACnet");
    /// <summary>
    /// A non-null client is what IsConnected reports; _device is set alongside it only after a
    /// successful connect.
    /// </summary>
    private IBacnetAssetClient? _client;
    private BacnetAddress? _device;

    internal BacnetAsset(Func<string, int, IBacnetAssetClient> clients) =>
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));

    public bool IsConnected => _client is not null;

    /// <summary>
    /// Connects to the device a <c>bacnet://host:port/device</c> address names, and asks the device
    /// object for its name: a device that does not answer is not connected.
    /// </summary>
    public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(ipAddress, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0
            || !uint.TryParse(uri.AbsolutePath.Trim('/'), NumberStyles.None, CultureInfo.InvariantCulture, out uint deviceId))
        {
            throw new ArgumentException($"'{ipAddress}' is not a BACnet device address such as bacnet://192.168.1.20:47808/1234.", nameof(ipAddress));
        }

        // Any earlier connection is dropped first, so a failed reconnect leaves the asset
        // disconnected rather than on the old client.
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        IPAddress host = await BacnetLocalInterface.ResolveAsync(uri.Host, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException($"The BACnet device host '{uri.Host}' resolves to no IPv4 address.");
        // Port precedence is the argument, then the address's own port, then 47808. Uri reports -1
        // for a scheme it has no default port for, so an address without a port falls through.
        int devicePort = port > 0 ? port : uri.Port > 0 ? uri.Port : 47808;
        var device = new BacnetAddress($"{host}:{devicePort.ToString(CultureInfo.InvariantCulture)}");
        // A route in the query string marks the device as reached through a router, by its network
        // number and MAC.
        if (BacnetRoute.FromQuery(uri.Query) is { } route && BacnetRoute.TryParse(route, out ushort network, out byte[] mac))
        {
            device.RoutedSource = new BacnetAddress(network, mac);
        }

        IBacnetAssetClient client = _clients(uri.Host, devicePort);
        // Any failure, including no answer, disposes the new client and rethrows, leaving the
        // fields untouched.
        try
        {
            client.Start();
            // Reading the device object's name is only a liveness check; a null result is taken as
            // no answer.
            IList<BacnetValue>? name = await client.ReadPropertyAsync(device, new BacnetObjectId(DeviceObject, deviceId), ObjectName, WholeProperty, cancellationToken).ConfigureAwait(false);
            if (name is null)
            {
                throw new TimeoutException($"The BACnet device {deviceId} at {uri.Authority} did not answer.");
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }

        _client = client;
        _device = device;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Interlocked.Exchange lets concurrent disconnects dispose the client only once.
        IBacnetAssetClient? client = Interlocked.Exchange(ref _client, null);
        client?.Dispose();
        return Task.CompletedTask;
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        (BacnetObjectId? objectId, string? refusal) = tag.ReadAddressOnce(ObjectOf);
        if (objectId is null)
        {
            _refused.RefuseRead(tag, refusal!);
            return new AssetReading(null);
        }

        (IBacnetAssetClient client, BacnetAddress device) = Connection;
        // Connection throws InvalidOperationException when the asset is not connected; only a bad
        // address is caught before that point.
        IList<BacnetValue>? values = await client.ReadPropertyAsync(device, objectId.Value, PresentValue, WholeProperty, cancellationToken).ConfigureAwait(false);
        if (values is null || values.Count == 0)
        {
            _refused.RefuseRead(tag, "the device gave no present value for the object.");
            return new AssetReading(null);
        }

        // Only the first value of the present value is converted to the tag's type.
        return new AssetReading(Convert(values[0].Value, tag.Type));
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _refused.Explain(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);
        (BacnetObjectId? objectId, string? refusal) = tag.ReadAddressOnce(ObjectOf);
        if (objectId is null)
        {
            // An unparseable address is answered as not writable, without touching the device.
            return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, refusal!), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        (IBacnetAssetClient client, BacnetAddress device) = Connection;
        BacnetValue encoded = Encode(value, tag.Type);
        // A device's own refusal surfaces as a BacnetWriteRefusalException carrying its code.
        bool acknowledged = await client.WritePropertyAsync(device, objectId.Value, PresentValue, [encoded], cancellationToken).ConfigureAwait(false);
        // A write that is not acknowledged is reported as a connection refusal and logged against
        // the tag.
        return acknowledged
            ? AssetWriteAnswer.Delivered
            : AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, "the device did not acknowledge the write in time."),
                WriteRefusal.For(WriteRefusalReason.NotConnected));
    }

    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer(string.Empty, new List<object?>()));

    private (IBacnetAssetClient Client, BacnetAddress Device) Connection =>
        _client is { } client && _device is { } device
            ? (client, device)
            : throw new InvalidOperationException("The BACnet asset is not connected.");

    /// <summary>An object address: its type number and instance, separated by a comma.</summary>
    internal static (BacnetObjectId? Object, string? Refusal) ObjectOf(string address)
    {
        // "0,1" gives type 0 and instance 1, and TrimEntries also accepts "0, 1". "0,1,2", "-1,1"
        // and "1024,1" are refused, since the type must be below 1024 and the instance below
        // 0x3FFFFF.
        string[] parts = (address ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && ushort.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out ushort type) && type < 1024
            && uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint instance) && instance < 0x3FFFFF
                ? (new BacnetObjectId((BacnetObjectTypes)type, instance), null)
                : (null, $"'{address}' is not a BACnet object: write its type number and instance, e.g. 0,1 for analog input 1.");
    }

    /// <summary>
    /// A null value stays null, and a tag type that is not an OpcUaDataType name returns the value
    /// as read. For Boolean a non-bool value is compared with zero, so an enumerated 1 gives true
    /// and 0 gives false. Types not listed also pass through unchanged.
    /// </summary>
    private static object? Convert(object? value, string type)
    {
        IFormatProvider culture = CultureInfo.InvariantCulture;
        if (value is null)
        {
            return null;
        }

        return Enum.TryParse(type, ignoreCase: true, out OpcUaDataType parsed) ? parsed switch
        {
            OpcUaDataType.Boolean => value is bool flag ? flag : System.Convert.ToUInt32(value, culture) != 0,
            OpcUaDataType.Int32 => System.Convert.ToInt32(value, culture),
            OpcUaDataType.Float => System.Convert.ToSingle(value, culture),
            OpcUaDataType.String => System.Convert.ToString(value, culture),
            _ => value,
        } : value;
    }

    private static BacnetValue Encode(object value, string type)
    {
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // Float, any type not listed and an unparsed type name are all sent as REAL. For example,
        // "Int32" with 7 becomes SIGNED_INT 7, and "Boolean" with true becomes ENUMERATED 1.
        return Enum.TryParse(type, ignoreCase: true, out OpcUaDataType parsed) ? parsed switch
        {
            // A binary object's present value is the enumeration inactive (0) or active (1).
            OpcUaDataType.Boolean => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, System.Convert.ToBoolean(value, culture) ? 1u : 0u),
            OpcUaDataType.Int32 => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT, System.Convert.ToInt32(value, culture)),
            OpcUaDataType.String => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, System.Convert.ToString(value, culture)),
            _ => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, System.Convert.ToSingle(value, culture)),
        } : new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, System.Convert.ToSingle(value, culture));
    }
}
