/*
 * Turns an OPC UA server into a Thing Description and into a connected asset for the edge runtime.
 * Discover asks one discovery endpoint for its servers and returns their opc.tcp URLs.
 * BrowseAndGenerateTDAsync walks a server's Objects folder and makes one property per readable
 * variable; each property has a form whose href is the variable's expanded node id. CreateTag
 * later reads such a form back into an AssetTag, and CreateAndConnectAssetAsync opens an
 * OpcUaClientAsset on the description's base address. A browse leaves the channels its client
 * refused in shared state, which DrainBrowseRefusals hands out once, under a lock.
 */
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The OPC UA client driver: finds the servers a discovery endpoint knows, browses a server's address space into a
/// Thing Description (one point per readable variable), and reads and writes the variables a device's tags name
/// by their node id.
/// </summary>
public sealed class OpcUaClientProtocolDriver : IProtocolDriver, IBrowsedChannelRefusals
{
    /// <summary>The most variables one browse describes.</summary>
    private const int MaximumPoints = 1000;

    private readonly IOpcUaBrowseClientFactory _browseClients;
    private readonly IOpcUaServerDiscoveryClientFactory _discoveryClients;
    private readonly Lock _refusalsGate = new();
    /// <summary>
    /// Set by each browse and emptied by DrainBrowseRefusals, so a later browse replaces any
    /// refusals nobody drained.
    /// </summary>
    private IReadOnlyList<DiscoveryRefusal> _pendingRefusals = [];

    public OpcUaClientProtocolDriver()
        : this(new SdkOpcUaBrowseClientFactory(), new SdkOpcUaServerDiscoveryClientFactory())
    {
    }

    /// <summary>
    /// Each browse and each discovery creates and disposes its own client from these factories, and
    /// every asset is handed the browse factory too.
    /// </summary>
    internal OpcUaClientProtocolDriver(IOpcUaBrowseClientFactory browseClients, IOpcUaServerDiscoveryClientFactory discoveryClients)
    {
        _browseClients = browseClients ?? throw new ArgumentNullException(nameof(browseClients));
        _discoveryClients = discoveryClients ?? throw new ArgumentNullException(nameof(discoveryClients));
    }

    public string Scheme => "opc.tcp";

    public string WoTBindingUri => "http://www.opcfoundation.org/UA/";

    /// <summary>The endpoints of the servers the discovery endpoint at <paramref name="target"/> knows.</summary>
    public IEnumerable<string> Discover(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return [];

        var address = target.Trim();
        if (!address.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase))
            address = Scheme + "://" + address;

        // The discovery runs on the thread pool while the caller blocks for the list; a failure to
        // open or to find servers comes back out of GetResult.
        return Task.Run(async () =>
        {
            await using var client = _discoveryClients.Create();
            await client.OpenAsync(new Uri(address), CancellationToken.None).ConfigureAwait(false);
            var servers = await client.FindServersAsync(CancellationToken.None).ConfigureAwait(false);
            // A server can list several URLs: only opc.tcp ones are kept, and a URL named by two
            // servers, in any letter case, appears once.
            return servers
                .SelectMany(server => server.DiscoveryUrls)
                .Where(url => url.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Blocking form of the browse below, with no way to cancel it.
    /// </summary>
    public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint)
        => BrowseAndGenerateTDAsync(assetName, assetEndpoint, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Browses the server's Objects folder, depth first, into one point per readable variable.</summary>
    public async Task<ThingDescription?> BrowseAndGenerateTDAsync(string assetName, string assetEndpoint,
        CancellationToken cancellationToken)
    {
        await using var client = _browseClients.Create();
        await client.SelectEndpointAsync(assetEndpoint, cancellationToken).ConfigureAwait(false);
        await client.OpenSessionAsync(new AssetCredentials(string.Empty, string.Empty, string.Empty), cancellationToken)
            .ConfigureAwait(false);

        var found = new List<(IReadOnlyList<string> Route, BrowsedNode Node)>();
        // References can lead back to nodes already browsed, so each node is browsed at most once,
        // which also ends loops in the address space.
        var visited = new HashSet<NodeId>();
        // A stack makes the walk depth first: the last reference pushed is the next node browsed.
        var pending = new Stack<(NodeId Node, IReadOnlyList<string> Route)>();
        pending.Push((ObjectIds.ObjectsFolder, []));
        // The cap is checked only before each node, so all references of the node being browsed
        // are taken, and the list can end a little above MaximumPoints.
        while (pending.Count > 0 && found.Count < MaximumPoints)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (node, route) = pending.Pop();
            if (!visited.Add(node))
                continue;

            foreach (var reference in await BrowseAllAsync(client, node, cancellationToken).ConfigureAwait(false))
            {
                var child = client.ResolveNodeId(reference.NodeId);
                // The route is the browse names from the Objects folder down; a reference without
                // a browse name stands in with its own text.
                var childRoute = (IReadOnlyList<string>)[.. route, reference.BrowseName?.Name ?? reference.ToString()];
                // A variable joins the list only when ReadAttributesAsync returns attributes for
                // it; the slash-joined route goes in as its browse path.
                if (reference.NodeClass == NodeClass.Variable
                    && await client.ReadAttributesAsync(child, string.Join('/', childRoute), cancellationToken).ConfigureAwait(false) is { } variable)
                    found.Add((childRoute, variable));
                // Variables may hold variables of their own, objects hold the rest.
                if (reference.NodeClass is NodeClass.Object or NodeClass.Variable)
                    pending.Push((child, childRoute));
            }
        }

        // Taken once the walk ends, so the stored refusals are those of this browse only.
        lock (_refusalsGate)
            _pendingRefusals = client.DrainRefusedChannels();

        // Names are proposed for all routes at once, index for index, so names[index] belongs to
        // found[index].
        var names = OpcUaChannelNames.Propose([.. found.Select(point => point.Route)]);
        var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
        for (var index = 0; index < found.Count; index++)
        {
            var node = found[index].Node;
            // When two points end up with the same name, TryAdd keeps the first and drops the
            // later one.
            properties.TryAdd(names[index], new Property
            {
                Title = node.BrowsePath,
                Type = node.WoTType,
                OpcUaType = node.OpcUaType,
                ReadOnly = node.ReadOnly,
                Observable = true,
                Forms = [new JObject
                {
                    ["href"] = node.ExpandedNodeId,
                    ["op"] = new JArray(node.ReadOnly ? new[] { "readproperty", "observeproperty" } : new[] { "readproperty", "writeproperty", "observeproperty" }),
                    ["type"] = JToken.FromObject(node.XsdType),
                    ["pollingTime"] = 1000
                }]
            });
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
            NamespaceUris = client.NamespaceUris,
            Properties = properties,
            Actions = new Dictionary<string, TDAction>()
        };
    }

    /// <summary>The variables the last browse turned away, cleared as they are read.</summary>
    public IReadOnlyList<DiscoveryRefusal> DrainBrowseRefusals()
    {
        lock (_refusalsGate)
        {
            var refusals = _pendingRefusals;
            _pendingRefusals = [];
            return refusals;
        }
    }

    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        // Base is the endpoint the asset connects to; a description without one yields an empty
        // string.
        var asset = new OpcUaClientAsset(td.Base ?? string.Empty, credentials, _browseClients);
        await asset.ConnectAsync(td.Base ?? string.Empty, 0, cancellationToken).ConfigureAwait(false);
        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        // The form makes a round trip through its JSON text; a null form becomes empty text, which
        // Newtonsoft deserializes to null, so it ends in the ArgumentException.
        var binding = JsonConvert.DeserializeObject<GenericForm>(form?.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Invalid OPC UA form definition.", nameof(form));

        // PollingTime is cast to int, which drops any fraction.
        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type.ToString(),
            PollingInterval = (int)binding.PollingTime,
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath
        };
    }

    /// <summary>Every reference of one node, following continuation points.</summary>
    private static async Task<List<ReferenceDescription>> BrowseAllAsync(IOpcUaBrowseClient client, NodeId node,
        CancellationToken cancellationToken)
    {
        var page = await client.BrowseAsync(node, cancellationToken).ConfigureAwait(false);
        var references = new List<ReferenceDescription>(page.References);
        // A server can split a long reference list into pages; each page has a continuation point
        // except the last, which ends the loop.
        while (page.ContinuationPoint is { } next)
        {
            page = await client.BrowseNextAsync(next, cancellationToken).ConfigureAwait(false);
            references.AddRange(page.References);
        }

        return references;
    }
}
