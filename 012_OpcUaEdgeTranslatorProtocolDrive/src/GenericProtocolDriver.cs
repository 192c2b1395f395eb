using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Protocol driver for devices that speak their own plain messages (scales, barcode and RFID
/// readers, meters) over a serial line, a TCP connection or UDP datagrams: each device is a
/// <see cref="GenericDeviceAsset" /> fed by the link its endpoint names.
/// </summary>
public sealed class GenericProtocolDriver : IProtocolDriver, ISharedTransportHealthProvider
{
    private readonly GenericSerialLinePool _serialLines;
    private readonly TimeProvider _time;

    public GenericProtocolDriver()
        : this(new GenericSerialLinePool(), TimeProvider.System)
    {
    }

    internal GenericProtocolDriver(GenericSerialLinePool serialLines, TimeProvider time)
    {
        _serialLines = serialLines ?? throw new ArgumentNullException(nameof(serialLines));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public string Scheme => GenericEndpoint.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/generic";

    /// <summary>A device that speaks its own messages cannot be searched for.</summary>
    public IEnumerable<string> Discover(string? target) => Array.Empty<string>();

    /// <summary>
    /// A device states no list of its values: the description carries no properties, and the tags the user
    /// names are added to it later.
    /// </summary>
    public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint) => new()
    {
        Context = new object[] { "https://www.w3.org/2022/wot/td/v1.1" },
        Id = "urn:" + assetName,
        SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
        Security = new[] { "nosec_sc" },
        Type = new[] { "Thing" },
        Name = assetName,
        Base = assetEndpoint,
        Title = assetName,
        Properties = new Dictionary<string, Property>(),
        Actions = new Dictionary<string, TDAction>(),
    };

    /// <summary>
    /// Opens the link the endpoint names and attaches it to the device's asset: a TCP device that does not
    /// accept the connection, a serial port that does not open or a UDP port already taken fails the connection.
    /// </summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        cancellationToken.ThrowIfCancellationRequested();
        GenericEndpoint endpoint;
        try
        {
            endpoint = GenericEndpoint.Parse(td.Base);
        }
        catch (FormatException exception)
        {
            throw new ArgumentException($"'{td.Base}' is not a generic device address: {exception.Message}", nameof(td), exception);
        }

        var assetName = td.Name ?? string.Empty;
        if (endpoint.Transport == GenericTransport.SerialLine)
        {
            var serial = new GenericSerialDeviceAsset(assetName, endpoint, _time);
            serial.Attach(_serialLines.Acquire(endpoint, serial.Session));
            return serial;
        }

        var asset = new GenericDeviceAsset(assetName, endpoint, _time);
        asset.Attach(endpoint.Transport == GenericTransport.UdpListen
            ? GenericUdpLink.Open(endpoint, asset.Session)
            : await GenericTcpLink.ConnectAsync(endpoint, asset.Session, cancellationToken).ConfigureAwait(false));
        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        var binding = JsonConvert.DeserializeObject<GenericDeviceForm>(form?.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Invalid generic device form definition.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = TypeOf(binding.Type),
            PollingInterval = (int)binding.PollingTime,
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }

    /// <summary>A TCP device is dialled at its host and port; a serial or UDP device is not dialled.</summary>
    public System.Net.DnsEndPoint? DialedTcpEndpoint(ThingDescription td)
    {
        try
        {
            return GenericEndpoint.Parse(td?.Base) is { Transport: GenericTransport.TcpClient } endpoint
                ? new System.Net.DnsEndPoint(endpoint.Host, endpoint.Port)
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth() => _serialLines.GetSharedTransportHealth();

    /// <summary>
    /// The asset reads a tag's type by the name of its xsd type, e.g. "xsd:integer" as "Integer"; a type without the
    /// prefix is kept as written.
    /// </summary>
    private static string TypeOf(string? xsdType)
    {
        const string prefix = "xsd:";
        if (string.IsNullOrEmpty(xsdType) || !xsdType.StartsWith(prefix, StringComparison.Ordinal) || xsdType.Length == prefix.Length)
        {
            return xsdType ?? string.Empty;
        }

        var name = xsdType[prefix.Length..];
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>A generic device property's form: the tag address, its xsd type and how often it is polled.</summary>
    private sealed class GenericDeviceForm
    {
        [JsonProperty("href")]
        public string? Href { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("pollingTime")]
        public long PollingTime { get; set; }
    }
}
