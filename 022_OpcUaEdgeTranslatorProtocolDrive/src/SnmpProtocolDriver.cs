using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lextm.SharpSnmpLib;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Protocol binding carried on an SNMP property's <c>forms</c> entry.</summary>
public sealed class SnmpForm
{
    /// <summary>The object instance, as its dotted numeric OID or a catalogue name.</summary>
    [JsonProperty("href")]
    public string? Href { get; set; }

    /// <summary>The OPC UA type the tag holds.</summary>
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("pollingTime")]
    public long PollingTime { get; set; } = 1000;
}

/// <summary>
/// Protocol driver for SNMP agents such as UPS units, PDUs and switches: it walks an agent's
/// subtrees into a Thing Description, and connects an <see cref="SnmpDeviceAsset"/> that reads
/// and writes object instances by their OIDs.
/// </summary>
public sealed class SnmpProtocolDriver : IProtocolDriver
{
    private readonly Func<SnmpEndpoint, SnmpCredentials, CancellationToken, Task<SnmpAgentSession>> _openSession;

    public SnmpProtocolDriver()
        : this(SnmpAgentSession.OpenAsync)
    {
    }

    internal SnmpProtocolDriver(Func<SnmpEndpoint, SnmpCredentials, CancellationToken, Task<SnmpAgentSession>> openSession)
    {
        _openSession = openSession ?? throw new ArgumentNullException(nameof(openSession));
    }

    /// <inheritdoc />
    public string Scheme => SnmpEndpoint.Scheme;

    /// <inheritdoc />
    public string WoTBindingUri => "https://www.w3.org/2019/wot/snmp";

    /// <summary>
    /// An SNMP scan walks one agent by a plan that carries its credentials; a bare target names
    /// no credentials, so it finds nothing.
    /// </summary>
    public IEnumerable<string> Discover(string? target) => Array.Empty<string>();

    /// <summary>
    /// Walks the plan's subtrees on its agent and answers the agent as one device, its Thing
    /// Description holding every object instance the walk found.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Options is not SnmpDiscoveryPlan plan)
        {
            yield break;
        }

        SnmpEndpoint endpoint = SnmpEndpoint.Parse(plan.Endpoint)
            ?? throw new ProtocolDiscoveryException($"'{plan.Endpoint}' is not an SNMP agent address.");
        var credentials = new SnmpCredentials(plan.Community ?? string.Empty, plan.UserName ?? string.Empty, plan.AuthPassword, plan.PrivacyPassword);
        progress?.Report(new DiscoveryProgress(0, null, null, null, new DiscoveryStep(DiscoveryStepKind.SnmpWalking, plan.Authority)));

        IReadOnlyList<Variable> found;
        bool limited;
        try
        {
            SnmpAgentSession session = await _openSession(endpoint, credentials, cancellationToken).ConfigureAwait(false);
            (found, limited) = await SnmpWalker.WalkAsync(session, plan.Roots, SnmpDiscoveryOptions.MaximumPoints,
                TimeSpan.FromSeconds(SnmpDiscoveryOptions.MaximumWalkSeconds),
                count => progress?.Report(new DiscoveryProgress(count, null, null, null, new DiscoveryStep(DiscoveryStepKind.SnmpWalking, plan.Authority))),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is TimeoutException or NotSupportedException or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            throw new ProtocolDiscoveryException($"The SNMP agent at {plan.Authority} could not be walked: {exception.Message}", exception);
        }

        if (limited)
        {
            progress?.Report(new DiscoveryProgress(found.Count, null, null, null, new DiscoveryStep(DiscoveryStepKind.SnmpWalkLimited, plan.Authority)));
        }
        AppLog.For(LogSource.Connector).Information("The SNMP walk of {Agent} found {Count} object instances", plan.Authority, found.Count);

        string name = plan.DeviceName ?? SystemName(found) ?? plan.Host;
        yield return new ProtocolDiscoveryResult
        {
            Endpoint = plan.Endpoint,
            SuggestedName = name,
            BrowseChannels = false,
            Description = Describe(name, plan.Endpoint, found),
        };
    }

    /// <summary>The description of an agent carries its address and name; its object instances come from a walk.</summary>
    public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint) =>
        Describe(assetName, assetEndpoint, Array.Empty<Variable>());

    /// <inheritdoc />
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        SnmpEndpoint endpoint = SnmpEndpoint.Parse(td.Base ?? string.Empty)
            ?? throw new ArgumentException($"'{td.Base}' is not an SNMP agent address.", nameof(td));

        // Every property's OID is a point the asset batches its GETs over.
        var points = new List<SnmpPoint>();
        foreach (Property property in td.Properties?.Values ?? Enumerable.Empty<Property>())
        {
            foreach (object form in property.Forms ?? Array.Empty<object>())
            {
                if (ReadForm(form)?.Href is { } href)
                {
                    points.Add(SnmpPoint.Read(href));
                }
            }
        }

        var asset = new SnmpDeviceAsset(endpoint, SnmpCredentials.From(credentials),
            points.Where(point => point.Refusal is null).ToList(), _openSession);
        await asset.OpenAsync(cancellationToken).ConfigureAwait(false);
        return asset;
    }

    /// <inheritdoc />
    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        SnmpForm binding = ReadForm(form)
            ?? throw new ArgumentException("Form payload could not be parsed as an SNMP form.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type ?? nameof(OpcUaDataType.String),
            PollingInterval = (int)Math.Max(0L, binding.PollingTime),
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }

    // A form straight from this driver's description is taken as it is; one read back from JSON
    // (a JObject) is parsed from its text.
    private static SnmpForm? ReadForm(object form) => form as SnmpForm
        ?? JsonConvert.DeserializeObject<SnmpForm>(form.ToString() ?? string.Empty);

    // sysName.0, where the walk reached it.
    private static string? SystemName(IReadOnlyList<Variable> found)
    {
        var sysName = new ObjectIdentifier("1.3.6.1.2.1.1.5.0");
        return found.FirstOrDefault(variable => variable.Id.Equals(sysName))?.Data is OctetString text
            && text.ToString() is { Length: > 0 } name ? name : null;
    }

    private static ThingDescription Describe(string assetName, string assetEndpoint, IReadOnlyList<Variable> found)
    {
        var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
        foreach (Variable variable in found)
        {
            SnmpOid? oid = SnmpOid.FromArcs(variable.Id.ToNumerical());
            SnmpSyntax? syntax = oid?.Object?.Syntax ?? SnmpValueCodec.SyntaxOf(variable.Data);
            if (oid is null || syntax is null)
            {
                continue;
            }

            OpcUaDataType type = SnmpValueTypes.Natural(syntax.Value);
            properties[oid.Display] = new Property
            {
                Title = oid.Display,
                Type = type is OpcUaDataType.String ? TypeEnum.String : TypeEnum.Number,
                ReadOnly = oid.Object?.Writable != true,
                Observable = true,
                Forms =
                [
                    new SnmpForm { Href = oid.Numeric, Type = type.ToString(), PollingTime = 1000 },
                ],
            };
        }

        return new ThingDescription
        {
            Context = ["https://www.w3.org/2022/wot/td/v1.1"],
            Id = "urn:" + assetName,
            SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
            Security = ["nosec_sc"],
            Type = ["Thing"],
            Name = assetName,
            Base = assetEndpoint,
            Title = assetName,
            Properties = properties,
            Actions = [],
        };
    }
}
