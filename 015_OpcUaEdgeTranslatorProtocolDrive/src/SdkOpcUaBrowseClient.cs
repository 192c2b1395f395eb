/*
 * Wraps an OPC UA SDK session to walk a server's address space and describe readable scalar
 * variables. SelectEndpointAsync picks an endpoint and has its certificate approved. BrowseAsync
 * and BrowseNextAsync page through hierarchical Object and Variable references.
 * ReadAttributesAsync reads four attributes of one node in a single request and turns a readable
 * scalar into a BrowsedNode carrying WoT, XSD and OPC UA type ids. Nodes refused as lists are
 * tallied under a lock and handed out by DrainRefusedChannels. Every session call goes through
 * GetSession, which rejects use after disposal or without a connected session.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed partial class SdkOpcUaBrowseClient : IOpcUaBrowseClient, IAsyncDisposable
{
    /// <summary>
    /// Serves both as the close timeout passed to the server and as the local cancellation deadline
    /// in DisposeAsync.
    /// </summary>
    private const int CleanupTimeoutMilliseconds = 500;
    /// <summary>
    /// Guards _refusedChannels, so CountRefusal and DrainRefusedChannels can run from different
    /// threads.
    /// </summary>
    private readonly Lock _refusalGate = new();
    private readonly Lab.Desktop.Domain.Components.Communication.Discovery.DiscoveryRefusalTally _refusedChannels = new();
    /// <summary>
    /// Set by SelectEndpointAsync once the endpoint's certificate has been approved.
    /// </summary>
    private ConfiguredEndpoint? _configuredEndpoint;
    private ISession? _session;
    /// <summary>
    /// 0 while live and 1 after DisposeAsync starts; it is written only through
    /// Interlocked.Exchange and read with Volatile.Read.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Hands out the refusals tallied so far through the tally's Drain, holding the same lock that
    /// CountRefusal takes.
    /// </summary>
    public IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Discovery.DiscoveryRefusal> DrainRefusedChannels()
    {
        using (_refusalGate.EnterScope())
        {
            return _refusedChannels.Drain();
        }
    }

    /// <summary>
    /// Records one refusal with only its reason; the second argument is left null.
    /// </summary>
    private void CountRefusal(DiscoveryRefusalReason reason)
    {
        using (_refusalGate.EnterScope())
        {
            _refusedChannels.Add(reason, null);
        }
    }

    /// <summary>
    /// Asks OpcUaSessionSecurity for an endpoint, then has OutboundOpcUaTrust approve the server
    /// certificate. Only after that does it store a ConfiguredEndpoint built from the southbound
    /// client configuration. If approval throws, _configuredEndpoint keeps its earlier value.
    /// </summary>
    public async Task SelectEndpointAsync(string endpointUrl, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ApplicationConfiguration configuration = Program.SouthboundClientConfiguration;

        (EndpointDescription endpoint, string _, bool accountRequired) = await OpcUaSessionSecurity
            .SelectEndpointAsync(endpointUrl, cancellationToken)
            .ConfigureAwait(false);

        // A null endpoint passes a null certificate here rather than failing on the dereference.
        Lab.Desktop.Application.EdgeRuntime.Hosting.OutboundOpcUaTrust.EnsureApproved(
            endpointUrl,
            endpoint?.ServerCertificate,
            accountRequired);

        _configuredEndpoint = new ConfiguredEndpoint(
            null,
            endpoint,
            EndpointConfiguration.Create(configuration));
    }

    /// <summary>
    /// Copies the session's namespace table into an array, or returns an empty list when no session
    /// is held.
    /// </summary>
    public IReadOnlyList<string> NamespaceUris
        => _session?.NamespaceUris is { } namespaceUris
            ? namespaceUris.ToArray()
            : Array.Empty<string>();

    private static async Task<OpcUaStationCertificate?> DescribeStationCertificateAsync()
    {
        try
        {
            return await OpcUaStationCertificate.DescribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Browses one node with a null request header and a null view; the 0 leaves the number of
    /// references per node to the server. The single result is turned into a page by
    /// ReadBrowsePage.
    /// </summary>
    public async Task<OpcUaBrowsePage> BrowseAsync(NodeId nodeId, CancellationToken cancellationToken)
    {
        ISession session = GetSession();

        BrowseDescriptionCollection nodesToBrowse =
        [
            NewBrowseDescription(nodeId)
        ];

        BrowseResponse response = await session.BrowseAsync(
            null,
            null,
            0,
            nodesToBrowse,
            cancellationToken).ConfigureAwait(false);

        return ReadBrowsePage(response, nodesToBrowse);
    }

    /// <summary>
    /// Fetches the next page for a continuation point from an earlier page; false asks for more
    /// results rather than releasing the point.
    /// </summary>
    public async Task<OpcUaBrowsePage> BrowseNextAsync(byte[] continuationPoint, CancellationToken cancellationToken)
    {
        ISession session = GetSession();
        ByteStringCollection continuationPoints = [continuationPoint];

        BrowseNextResponse response = await session.BrowseNextAsync(
            null,
            false,
            continuationPoints,
            cancellationToken).ConfigureAwait(false);

        // A response with no results becomes an empty final page instead of an index error below.
        if (response.Results is null || response.Results.Count == 0)
        {
            return new OpcUaBrowsePage(Array.Empty<ReferenceDescription>(), null);
        }

        // These SDK checks throw when the number of results or diagnostics does not match the
        // single continuation point sent.
        ClientBase.ValidateResponse(response.Results, continuationPoints);
        ClientBase.ValidateDiagnosticInfos(response.DiagnosticInfos, continuationPoints);

        BrowseResult result = response.Results[0];

        // A Bad status ends paging quietly with an empty page and no continuation point, rather
        // than throwing.
        return StatusCode.IsBad(result.StatusCode)
            ? new OpcUaBrowsePage(Array.Empty<ReferenceDescription>(), null)
            : new OpcUaBrowsePage(
                result.References.ToArray(),
                HasContinuationPoint(result.ContinuationPoint) ? result.ContinuationPoint : null);
    }

    /// <summary>
    /// Reads DataType, ValueRank, AccessLevel and Value in that order, and the indices 0 to 3 below
    /// rely on it. It returns null for nodes that are not readable, that hold lists or that hold no
    /// value. Only the list case is counted as a refusal.
    /// </summary>
    public async Task<BrowsedNode?> ReadAttributesAsync(
        NodeId nodeId,
        string browsePath,
        CancellationToken cancellationToken)
    {
        ISession session = GetSession();

        var nodesToRead = new ReadValueIdCollection
        {
            new()
            {
                NodeId = nodeId,
                AttributeId = Attributes.DataType
            },
            new()
            {
                NodeId = nodeId,
                AttributeId = Attributes.ValueRank
            },
            new()
            {
                NodeId = nodeId,
                AttributeId = Attributes.AccessLevel
            },
            new()
            {
                NodeId = nodeId,
                AttributeId = Attributes.Value
            }
        };

        // int.MaxValue as maxAge lets the server answer from a cached value, and no timestamps are
        // requested.
        ReadResponse response = await session.ReadAsync(
            null,
            int.MaxValue,
            TimestampsToReturn.Neither,
            nodesToRead,
            cancellationToken).ConfigureAwait(false);

        ClientBase.ValidateResponse(response.Results, nodesToRead);
        ClientBase.ValidateDiagnosticInfos(response.DiagnosticInfos, nodesToRead);

        DataValueCollection? values = response.Results;

        // Fewer than four results means the attributes cannot be matched to their indices, so the
        // node is skipped.
        if (values is null || values.Count < nodesToRead.Count)
        {
            return null;
        }

        NodeId? resolvedDataTypeId = values[0].Value as NodeId;
        // A missing ValueRank falls back to Any (-2), which DeclaresList treats as scalar. A
        // missing AccessLevel becomes 0, which fails the read check below.
        int valueRank = values[1].Value is int resolvedValueRank ? resolvedValueRank : ValueRanks.Any;
        byte accessLevel = values[2].Value is byte resolvedAccessLevel ? resolvedAccessLevel : (byte)0;

        // For example, an access level of 0x02 (CurrentWrite only) lacks the CurrentRead bit 0x01,
        // so the node is skipped without counting a refusal.
        if ((accessLevel & AccessLevels.CurrentRead) != AccessLevels.CurrentRead)
        {
            return null;
        }

        // Checks both the declared rank and the value actually returned, so a node declared Any
        // that holds an array is still refused.
        if (DeclaresList(valueRank) || HoldsList(values[3]))
        {
            CountRefusal(DiscoveryRefusalReason.ListOfValues);
            return null;
        }

        // Only a value that is null with a non-Bad status is skipped here; a Bad value status
        // passes through to typing.
        if (HoldsNothing(values[3]))
        {
            return null;
        }

        // Resolves the declared data type through the session's type tree, then lets OfferedType
        // replace an abstract declaration with the concrete type of the held value.
        BuiltInType builtInType = OfferedType(
            await TypeInfo.GetBuiltInTypeAsync(resolvedDataTypeId, session.TypeTree, cancellationToken)
                .ConfigureAwait(false),
            values[3]);

        MapTypes(builtInType, out TypeEnum wotType, out TypeString xsdType);

        // For example, access level 0x01 gives readOnly true and 0x03 gives false.
        bool readOnly = (accessLevel & AccessLevels.CurrentWrite) != AccessLevels.CurrentWrite;
        // Despite the variable name, this is the browsed node's own id, expanded with its
        // namespace URI so it stays meaningful without the session's namespace indexes.
        string dataTypeId = NodeId.ToExpandedNodeId(nodeId, session.NamespaceUris).ToString();

        return new BrowsedNode
        {
            BrowsePath = browsePath,
            ExpandedNodeId = dataTypeId,
            WoTType = wotType,
            XsdType = xsdType,
            OpcUaType = BuiltInDataTypeId(builtInType),
            ReadOnly = readOnly
        };
    }

    /// <summary>
    /// True for a Good or Uncertain read that returned no value.
    /// </summary>
    private static bool HoldsNothing(DataValue current)
        => !StatusCode.IsBad(current.StatusCode) && current.Value is null;

    /// <summary>
    /// OneOrMoreDimensions is 0, so any array rank counts, while Scalar (-1), Any (-2) and
    /// ScalarOrOneDimension (-3) do not.
    /// </summary>
    private static bool DeclaresList(int valueRank)
        => valueRank >= ValueRanks.OneOrMoreDimensions;

    /// <summary>
    /// When no type information can be found, the lifted comparison is false and the value is
    /// treated as scalar.
    /// </summary>
    private static bool HoldsList(DataValue current)
        => ArrivedAs(current)?.ValueRank >= ValueRanks.OneOrMoreDimensions;

    /// <summary>
    /// Example: declared Number with a value arriving as Double yields Double. A concrete
    /// declaration such as Int32 is kept whatever arrives, and so is an abstract one whose value is
    /// Null or also abstract.
    /// </summary>
    private static BuiltInType OfferedType(BuiltInType declared, DataValue current)
    {
        if (LeavesTypeOpen(declared) &&
            ArrivedAs(current)?.BuiltInType is { } held &&
            held != BuiltInType.Null &&
            !LeavesTypeOpen(held))
        {
            return held;
        }

        return declared;
    }

    /// <summary>
    /// These built-in types leave the encoding open, so they do not name a concrete wire type.
    /// </summary>
    private static bool LeavesTypeOpen(BuiltInType builtInType)
        => builtInType is BuiltInType.Variant
            or BuiltInType.Number
            or BuiltInType.Integer
            or BuiltInType.UInteger;

    /// <summary>
    /// Prefers the type information carried by the Variant and otherwise builds it from the CLR
    /// value. It returns null when there is neither.
    /// </summary>
    private static TypeInfo? ArrivedAs(DataValue current)
    {
        TypeInfo? typeInfo = current.WrappedValue.TypeInfo;

        if (typeInfo is null &&
            current.Value is { } held)
        {
            typeInfo = TypeInfo.Construct(held);
        }

        return typeInfo;
    }

    /// <summary>
    /// Built-in type numbers equal their DataType ids in namespace 0, so Double (11) becomes
    /// "i=11"; Null gives no id.
    /// </summary>
    private static string? BuiltInDataTypeId(BuiltInType builtInType)
        => builtInType is BuiltInType.Null
            ? null
            : new NodeId((uint)builtInType).ToString();

    /// <summary>
    /// Throws through GetSession when disposed or not connected, because indexes are resolved
    /// against that session's namespace table.
    /// </summary>
    public NodeId ResolveNodeId(ExpandedNodeId expandedNodeId)
        => ExpandedNodeId.ToNodeId(expandedNodeId, GetSession().NamespaceUris);

    /// <summary>
    /// Only the first call proceeds, because of the Interlocked flag. The session is detached
    /// atomically, so concurrent callers cannot close it twice.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ISession? session = Interlocked.Exchange(ref _session, null);

        if (session is null)
        {
            return;
        }

        try
        {
            // The close is bounded both by the server-side timeout and by this token, so disposal
            // does not hang on an unresponsive server.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromMilliseconds(CleanupTimeoutMilliseconds));
            await session.CloseAsync(CleanupTimeoutMilliseconds, closeChannel: true, cleanup.Token)
                .ConfigureAwait(false);
        }
        catch
        {
            // Abandonment of a fresh browse session is not actionable.
        }
        finally
        {
            // Runs even when closing fails or times out, so the session's resources are always
            // released.
            session.Dispose();
        }
    }

    /// <summary>
    /// Follows forward hierarchical references, including subtypes, to Object and Variable nodes
    /// only. The mask asks for the reference type, direction, node class, names and type definition
    /// of each target.
    /// </summary>
    private static BrowseDescription NewBrowseDescription(NodeId nodeId)
        => new()
        {
            NodeId = nodeId,
            BrowseDirection = BrowseDirection.Forward,
            ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
            IncludeSubtypes = true,
            NodeClassMask = (uint)(NodeClass.Object | NodeClass.Variable),
            ResultMask = (uint)(
                BrowseResultMask.ReferenceType |
                BrowseResultMask.IsForward |
                BrowseResultMask.NodeClass |
                BrowseResultMask.BrowseName |
                BrowseResultMask.DisplayName |
                BrowseResultMask.TypeDefinition)
        };

    /// <summary>
    /// Handles the response the same way as BrowseNextAsync: no results or a Bad status give an
    /// empty final page.
    /// </summary>
    private static OpcUaBrowsePage ReadBrowsePage(BrowseResponse response, BrowseDescriptionCollection requests)
    {
        if (response.Results is null || response.Results.Count == 0)
        {
            return new OpcUaBrowsePage(Array.Empty<ReferenceDescription>(), null);
        }

        ClientBase.ValidateResponse(response.Results, requests);
        ClientBase.ValidateDiagnosticInfos(response.DiagnosticInfos, requests);

        BrowseResult result = response.Results[0];

        return StatusCode.IsBad(result.StatusCode)
            ? new OpcUaBrowsePage(Array.Empty<ReferenceDescription>(), null)
            : new OpcUaBrowsePage(
                result.References.ToArray(),
                HasContinuationPoint(result.ContinuationPoint) ? result.ContinuationPoint : null);
    }

    /// <summary>
    /// A null or zero-length continuation point means there are no more pages.
    /// </summary>
    private static bool HasContinuationPoint(byte[]? continuationPoint)
        => continuationPoint is { Length: > 0 };

    private ISession GetSession()
    {
        ThrowIfDisposed();

        ISession? session = _session;

        // A session that exists but has lost its connection is rejected the same way as a missing
        // one.
        if (session is null || !session.Connected)
        {
            throw new InvalidOperationException("The temporary OPC UA browse session is not connected.");
        }

        return session;
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    /// <summary>
    /// Integers map to SignedInt, with the XSD type by width: 8-bit to Byte, 16-bit to Short, 32-
    /// and 64-bit to Int. Text-like and identifier types map to String. Anything else, such as
    /// Variant or ExtensionObject, becomes Void with an XSD string.
    /// </summary>
    private static void MapTypes(BuiltInType builtInType, out TypeEnum wotType, out TypeString xsdType)
    {
        switch (builtInType)
        {
            case BuiltInType.Boolean:
                wotType = TypeEnum.Boolean;
                xsdType = TypeString.Boolean;
                break;
            case BuiltInType.SByte:
            case BuiltInType.Byte:
                wotType = TypeEnum.SignedInt;
                xsdType = TypeString.Byte;
                break;
            case BuiltInType.Int16:
            case BuiltInType.UInt16:
                wotType = TypeEnum.SignedInt;
                xsdType = TypeString.Short;
                break;
            case BuiltInType.Int32:
            case BuiltInType.UInt32:
            case BuiltInType.Int64:
            case BuiltInType.UInt64:
                wotType = TypeEnum.SignedInt;
                xsdType = TypeString.@Int;
                break;
            case BuiltInType.Float:
                wotType = TypeEnum.Float;
                xsdType = TypeString.Float;
                break;
            case BuiltInType.Double:
                wotType = TypeEnum.Float;
                xsdType = TypeString.Double;
                break;
            case BuiltInType.String:
            case BuiltInType.DateTime:
            case BuiltInType.Guid:
            case BuiltInType.ByteString:
            case BuiltInType.XmlElement:
            case BuiltInType.NodeId:
            case BuiltInType.ExpandedNodeId:
            case BuiltInType.StatusCode:
            case BuiltInType.QualifiedName:
            case BuiltInType.LocalizedText:
                wotType = TypeEnum.String;
                xsdType = TypeString.String;
                break;
            default:
                wotType = TypeEnum.Void;
                xsdType = TypeString.String;
                break;
        }
    }
}
