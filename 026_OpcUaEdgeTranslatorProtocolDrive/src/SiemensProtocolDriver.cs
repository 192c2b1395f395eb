using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Protocol driver for Siemens S7 CPUs: by address over S7comm (Sharp7), or by variable name on an S7-1200 or
/// S7-1500 over the access by name (S7CommPlus). A scan lists the variables of one CPU read by name.
/// </summary>
public sealed class SiemensProtocolDriver : IProtocolDriver
{
    private readonly Func<IS7CommPlusClient> _nameClients;
    private readonly Func<ISiemensClient> _addressClients;

    public SiemensProtocolDriver()
        : this(() => new S7CommPlusClient(), () => new Sharp7SiemensClient())
    {
    }

    internal SiemensProtocolDriver(Func<IS7CommPlusClient> nameClients, Func<ISiemensClient> addressClients)
    {
        _nameClients = nameClients ?? throw new ArgumentNullException(nameof(nameClients));
        _addressClients = addressClients ?? throw new ArgumentNullException(nameof(addressClients));
    }

    public string Scheme => SiemensEndpoint.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/s7";

    /// <summary>The CPU read by name at the target, when the target names a host.</summary>
    public IEnumerable<string> Discover(string? target) =>
        string.IsNullOrWhiteSpace(target) ? Array.Empty<string>() : new[] { SiemensEndpoint.ByName(target.Trim()) };

    /// <summary>
    /// Opens the CPU at the request's target by name, lists its variables and answers it as one device whose
    /// description holds every variable visible and accessible from HMI.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if ((request.Options as TargetDiscoveryOptions)?.Target?.Trim() is not { Length: > 0 } host)
        {
            yield break;
        }

        var endpoint = SiemensEndpoint.ByName(host);
        var (description, refusals) = await S7NameBrowse.DescribeAsync(_nameClients, host, endpoint, null, cancellationToken)
            .ConfigureAwait(false);
        progress?.Report(new DiscoveryProgress(1, 1, null, refusals));
        yield return new ProtocolDiscoveryResult
        {
            Endpoint = endpoint,
            SuggestedName = host,
            BrowseChannels = false,
            Description = description,
        };
    }

    /// <summary>
    /// The description of a CPU carries its address; its variables come from a scan by name, and a CPU read by
    /// address lists none.
    /// </summary>
    public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint) => new()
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

    /// <summary>Opens the CPU the description's address names, by name or by address, before the asset is handed up.</summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        cancellationToken.ThrowIfCancellationRequested();
        var endpoint = SiemensEndpoint.Parse(td.Base)
            ?? throw new ArgumentException($"'{td.Base}' is not the address of a Siemens CPU.", nameof(td));

        if (endpoint.Access == S7Access.ByName)
        {
            var named = new SiemensNameAsset(_nameClients(), endpoint, credentials);
            await named.OpenAsync(cancellationToken).ConfigureAwait(false);
            return named;
        }

        var addressed = new SiemensDeviceAsset(_addressClients(), endpoint);
        await addressed.OpenAsync(cancellationToken).ConfigureAwait(false);
        return addressed;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        var binding = JsonConvert.DeserializeObject<SiemensForm>(form?.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Invalid Siemens form definition.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            // An address form names the S7 type and, for a BOOL, its bit; a form of a scan by name the station type.
            Type = binding.S7Type ?? binding.DataType ?? TypeOf(binding.Type),
            BitMask = binding.S7Pos?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            PollingInterval = (int)binding.PollingTime,
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }

    /// <summary>Both accesses dial the CPU's ISO-on-TCP port.</summary>
    public System.Net.DnsEndPoint? DialedTcpEndpoint(ThingDescription td) =>
        SiemensEndpoint.Parse(td?.Base) is { } endpoint
            ? new System.Net.DnsEndPoint(endpoint.DialedHost, SiemensEndpoint.IsoOnTcpPort)
            : null;

    /// <summary>The station type of an xsd type, e.g. "xsd:float" as "Float"; a type without the prefix is kept.</summary>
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

    /// <summary>A Siemens property's form: the variable or address, its types and how often it is polled.</summary>
    private sealed class SiemensForm
    {
        [JsonProperty("href")]
        public string? Href { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        /// <summary>The station type by name, as a scan by name writes it.</summary>
        [JsonProperty("dataType")]
        public string? DataType { get; set; }

        /// <summary>The S7 type of an address (INT, REAL, WSTRING, ...).</summary>
        [JsonProperty("s7:type")]
        public string? S7Type { get; set; }

        /// <summary>The bit of a BOOL at its start byte.</summary>
        [JsonProperty("s7:pos")]
        public int? S7Pos { get; set; }

        [JsonProperty("pollingTime")]
        public long PollingTime { get; set; }
    }
}
