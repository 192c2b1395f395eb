using System.Collections.Concurrent;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Protocol driver for Fluke NetDAQ (2640A, 2645A) and 2680 Series instruments, reached through
/// Fluke's toolbox library: every instrument of the station shares one toolbox thread, and each
/// device is an <see cref="NetDaqInstrumentAsset" /> configured from its tags when it connects.
/// </summary>
public sealed class NetDaqProtocolDriver : IProtocolDriver, IDeviceIdentityProvider
{
    /// <summary>The polling time a tag that names none is read at.</summary>
    private const long DefaultPollingMs = 1000;

    private readonly Lazy<NetDaqToolboxQueue> _queue;
    private readonly NetDaqInstruments _instruments;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, (NetDaqInstrumentAsset Asset, NetDaqModel Model)> _models =
        new(StringComparer.Ordinal);

    public NetDaqProtocolDriver()
        : this(() => NativeNetDaqToolbox.Load(
            Path.GetDirectoryName(typeof(NetDaqProtocolDriver).Assembly.Location) ?? AppContext.BaseDirectory))
    {
    }

    /// <summary>A driver over a chosen toolbox, opened on the toolbox thread by its first call.</summary>
    internal NetDaqProtocolDriver(Func<INetDaqToolbox> openToolbox, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(openToolbox);
        _queue = new Lazy<NetDaqToolboxQueue>(() => new NetDaqToolboxQueue(openToolbox));
        _time = time ?? TimeProvider.System;
        _instruments = new NetDaqInstruments(_time);
    }

    public string Scheme => NetDaqEndpoint.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/netdaq";

    /// <summary>An instrument is named by its host and base channel; the driver searches for none.</summary>
    public IEnumerable<string> Discover(string? target) => Array.Empty<string>();

    /// <summary>
    /// An instrument lists no points of its own: the description carries no properties, and the tags the user
    /// names configure it when it connects.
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
    /// Dials the instrument and configures every point its properties name, scanning at the shortest polling
    /// time among them, before the asset is handed up; an instrument that cannot be opened fails the connection.
    /// </summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        cancellationToken.ThrowIfCancellationRequested();
        var endpoint = NetDaqEndpoint.Parse(td.Base ?? string.Empty)
            ?? throw new ArgumentException($"'{td.Base}' is not a Fluke NetDAQ address (netdaq://host/baseChannel).", nameof(td));

        var points = new List<NetDaqTagAddress>();
        var polling = long.MaxValue;
        foreach (var property in td.Properties?.Values ?? Enumerable.Empty<Property>())
        {
            foreach (var form in property?.Forms ?? Array.Empty<object>())
            {
                var binding = form is null ? null : ReadForm(form);
                // A point whose address does not parse is left out of the configuration; its tag
                // refuses with the parse error when it is read.
                if (binding?.Href is not { } href || NetDaqTagAddress.TryParse(href, out var point) != NetDaqTagFault.None)
                {
                    continue;
                }

                points.Add(point!);
                polling = Math.Min(polling, binding.PollingTime > 0 ? binding.PollingTime : DefaultPollingMs);
            }
        }

        var interval = TimeSpan.FromMilliseconds(polling == long.MaxValue ? DefaultPollingMs : polling);
        var assetName = td.Name ?? string.Empty;
        // A reading is held for half the scan interval, so every poll sees the instrument's newest scan.
        var asset = new NetDaqInstrumentAsset(_queue.Value, _instruments, endpoint, points, interval, interval / 2,
            _time, (instrument, model) => Identified(assetName, instrument, model));
        await asset.OpenAsync(cancellationToken).ConfigureAwait(false);
        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        var binding = (form is null ? null : ReadForm(form))
            ?? throw new ArgumentException("Invalid Fluke NetDAQ form definition.", nameof(form));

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

    /// <summary>The toolbox dials the instrument's device server on TCP 4369.</summary>
    public System.Net.DnsEndPoint? DialedTcpEndpoint(ThingDescription td) =>
        NetDaqEndpoint.Parse(td?.Base ?? string.Empty) is { } endpoint
            ? new System.Net.DnsEndPoint(endpoint.Host, NetDaqEndpoint.TcpPort)
            : null;

    public DeviceIdentity? IdentityOf(string assetName) =>
        assetName is not null && _models.TryGetValue(assetName, out var entry)
            ? new DeviceIdentity(entry.Model.DisplayName, entry.Model.MainVersion)
            : null;

    /// <summary>Keeps what an asset's instrument said it is, or forgets it when the asset hung up.</summary>
    private void Identified(string assetName, NetDaqInstrumentAsset asset, NetDaqModel? model)
    {
        if (model is not null)
        {
            _models[assetName] = (asset, model);
        }
        else if (_models.TryGetValue(assetName, out var entry) && ReferenceEquals(entry.Asset, asset))
        {
            // Only the asset's own entry: another asset may since hold the name.
            _models.TryRemove(KeyValuePair.Create(assetName, entry));
        }
    }

    /// <summary>The asset reads a tag's type by the name of its xsd type, e.g. "xsd:float" as "Float".</summary>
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

    // A form straight from a description is taken as it is; one read back from JSON is parsed
    // from its text.
    private static NetDaqForm? ReadForm(object form) => form as NetDaqForm
        ?? JsonConvert.DeserializeObject<NetDaqForm>(form.ToString() ?? string.Empty);

    /// <summary>A NetDAQ property's form: the point's address, its xsd type and how often it is polled.</summary>
    private sealed class NetDaqForm
    {
        [JsonProperty("href")]
        public string? Href { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("pollingTime")]
        public long PollingTime { get; set; }
    }
}
