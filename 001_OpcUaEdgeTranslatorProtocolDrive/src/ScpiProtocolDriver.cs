using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The protocol driver for SCPI instruments reached over TCP, a serial line or VISA: it finds them, describes them,
/// connects them and creates their tags.
/// </summary>
public sealed class ScpiProtocolDriver : IProtocolDriver, IDeviceIdentityProvider, ISharedTransportHealthProvider
{
    private readonly IVisaLibraryProvider _visa;
    private readonly ScpiSerialLinePool _serialLines;
    private readonly ScpiDiscoveryScan _scan;

    /// <summary>What each connected instrument answered to <c>*IDN?</c>, by asset name.</summary>
    private readonly ConcurrentDictionary<string, string> _identities = new(StringComparer.Ordinal);

    /// <summary>Uses the VISA library installed on this computer, where there is one, and the system's serial ports.</summary>
    public ScpiProtocolDriver()
        : this(new NativeVisaLibraryProvider(), new ScpiSerialLinePool())
    {
    }

    internal ScpiProtocolDriver(IVisaLibraryProvider visa, ScpiSerialLinePool serialLines)
    {
        _visa = visa ?? throw new ArgumentNullException(nameof(visa));
        _serialLines = serialLines ?? throw new ArgumentNullException(nameof(serialLines));
        _scan = new ScpiDiscoveryScan(_visa,
            (host, port, cancellationToken) => ScpiTcpChannel.ConnectAsync(host, port, ScpiTerminator.Lf, cancellationToken));
    }

    public string Scheme => ScpiEndpoint.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/scpi";

    /// <summary>The endpoints of the instruments VISA names and of the one answering at <paramref name="target"/>.</summary>
    public IEnumerable<string> Discover(string? target)
    {
        // ToList drains the whole scan before returning, so this call blocks until discovery finishes.
        return _scan.ScanAsync(target ?? string.Empty, null, CancellationToken.None)
            .ToBlockingEnumerable()
            .Select(result => result.Endpoint)
            .ToList();
    }

    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        string target = (request.Options as TargetDiscoveryOptions)?.Target ?? string.Empty;
        await foreach (ProtocolDiscoveryResult result in _scan.ScanAsync(target, progress, cancellationToken).ConfigureAwait(false))
        {
            yield return result;
        }
    }

    /// <summary>
    /// An instrument states no list of its values: the description carries no properties, and the tags the user
    /// names are added to it later.
    /// </summary>
    public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint)
    {
        return new ThingDescription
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
            Actions = new Dictionary<string, TDAction>()
        };
    }

    /// <summary>
    /// Opens the channel the endpoint names, sends its setup commands and asks the instrument what it is before the
    /// asset is handed up, so an instrument that does not answer fails the connection.
    /// </summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        cancellationToken.ThrowIfCancellationRequested();

        ScpiEndpoint endpoint = ScpiEndpoint.Parse(td.Base);
        string assetName = td.Name ?? string.Empty;
        IScpiChannel channel = await OpenChannelAsync(endpoint, cancellationToken).ConfigureAwait(false);

        var asset = new ScpiInstrumentAsset(assetName, endpoint, channel, identified: Identified);
        try
        {
            await asset.PrepareAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            asset.Disconnect();
            throw;
        }

        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ScpiForm scpiForm = JsonConvert.DeserializeObject<ScpiForm>(form?.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Invalid SCPI form definition.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = scpiForm.Href ?? string.Empty,
            UnitID = unitId,
            Type = TypeOf(scpiForm.Type),
            PollingInterval = (int)scpiForm.PollingTime,
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath
        };
    }

    public DeviceIdentity? IdentityOf(string assetName)
    {
        if (assetName is null || !_identities.TryGetValue(assetName, out string? answer))
        {
            return null;
        }

        ScpiIdentity identity = ScpiIdentity.Parse(answer);
        return new DeviceIdentity(identity.Model, identity.Firmware);
    }

    public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth() => _serialLines.GetSharedTransportHealth();

    private async Task<IScpiChannel> OpenChannelAsync(ScpiEndpoint endpoint, CancellationToken cancellationToken)
    {
        switch (endpoint.Transport)
        {
            case ScpiTransport.Tcp:
                return await ScpiTcpChannel.ConnectAsync(endpoint.Host,
                        endpoint.Port > 0 ? endpoint.Port : ScpiEndpoint.DefaultPort, endpoint.Terminator, cancellationToken)
                    .ConfigureAwait(false);

            case ScpiTransport.SerialLine:
                return _serialLines.Acquire(endpoint);

            default:
                // VISA is a vendor library: without it installed the instrument cannot be reached, and the reason
                // says so.
                if (!_visa.TryGet(out IVisaLibrary? library, out string? reason))
                {
                    throw new IOException($"No VISA library is installed on this computer, so '{endpoint.VisaResource}' cannot be opened. ({reason})");
                }

                return ScpiVisaChannel.Open(library, endpoint.VisaResource, endpoint.Terminator, endpoint.TimeoutMs);
        }
    }

    private void Identified(string assetName, string? identity)
    {
        if (identity is null)
        {
            _identities.TryRemove(assetName, out _);
        }
        else
        {
            _identities[assetName] = identity;
        }
    }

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

        string name = xsdType[prefix.Length..];
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>A SCPI property's form: the tag address, its xsd type and how often it is polled.</summary>
    private sealed class ScpiForm
    {
        [JsonProperty("href")]
        public string? Href { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("pollingTime")]
        public long PollingTime { get; set; }
    }
}
