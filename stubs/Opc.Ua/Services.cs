// Stands in for the OPC UA .NET SDK: the request and response types of the Browse, BrowseNext,
// Read, Write and Call services, as a client passes them to an in-process server.
namespace Opc.Ua;

/// <summary>Common request settings (none are used in process).</summary>
public class RequestHeader
{
    /// <summary>
    /// Only the timeout hint exists here. The SDK header also carries the authentication token,
    /// request handle, timestamp and diagnostics settings, and this stub has none of them.
    /// </summary>
    public uint TimeoutHint { get; set; }
}

/// <summary>The view a browse is limited to (the whole address space in process).</summary>
public class ViewDescription
{
    public NodeId ViewId { get; set; } = NodeId.Null;
}

public class DiagnosticInfo
{
    public string? AdditionalInfo { get; set; }
}

public class DiagnosticInfoCollection : List<DiagnosticInfo>
{
}

[Flags]
public enum DiagnosticsMasks : uint
{
    /// <summary>
    /// Only None is defined here, while the SDK enum has a bit for each diagnostic field a server
    /// may return.
    /// </summary>
    None = 0,
}

public enum BrowseDirection
{
    Forward = 0,
    Inverse = 1,
    Both = 2,
}

[Flags]
public enum BrowseResultMask
{
    None = 0,
    ReferenceTypeId = 1,
    /// <summary>Same bit as <see cref="ReferenceTypeId"/>.</summary>
    ReferenceType = 1,
    IsForward = 2,
    NodeClass = 4,
    BrowseName = 8,
    DisplayName = 16,
    TypeDefinition = 32,
    All = 63,
}

public enum TimestampsToReturn
{
    Source = 0,
    Server = 1,
    Both = 2,
    Neither = 3,
}

public class BrowseDescription
{
    public NodeId NodeId { get; set; } = NodeId.Null;
    public BrowseDirection BrowseDirection { get; set; }
    public NodeId ReferenceTypeId { get; set; } = NodeId.Null;
    public bool IncludeSubtypes { get; set; }

    /// <summary>The <see cref="Opc.Ua.NodeClass"/> bits of the targets wanted; 0 means all.</summary>
    public uint NodeClassMask { get; set; }

    /// <summary>The <see cref="BrowseResultMask"/> bits of the fields to fill.</summary>
    public uint ResultMask { get; set; } = (uint)BrowseResultMask.All;
}

public class BrowseDescriptionCollection : List<BrowseDescription>
{
}

/// <summary>One reference found by a browse.</summary>
public class ReferenceDescription
{
    public NodeId? ReferenceTypeId { get; set; }
    public bool IsForward { get; set; }
    public ExpandedNodeId NodeId { get; set; } = new(Opc.Ua.NodeId.Null);
    public QualifiedName? BrowseName { get; set; }
    public LocalizedText? DisplayName { get; set; }
    public NodeClass NodeClass { get; set; }
    public ExpandedNodeId? TypeDefinition { get; set; }

    public override string ToString() => DisplayName?.Text ?? BrowseName?.Name ?? NodeId.ToString();
}

public class ReferenceDescriptionCollection : List<ReferenceDescription>
{
    public ReferenceDescriptionCollection() { }
    public ReferenceDescriptionCollection(IEnumerable<ReferenceDescription> collection) : base(collection) { }
}

public class BrowseResult
{
    public StatusCode StatusCode { get; set; }
    public byte[]? ContinuationPoint { get; set; }
    public ReferenceDescriptionCollection References { get; set; } = [];
}

public class BrowseResultCollection : List<BrowseResult>
{
}

/// <summary>
/// Like the other responses here, it has no ResponseHeader, which every SDK service response
/// carries.
/// </summary>
public class BrowseResponse
{
    public BrowseResultCollection Results { get; set; } = [];
    public DiagnosticInfoCollection DiagnosticInfos { get; set; } = [];
}

public class BrowseNextResponse
{
    public BrowseResultCollection Results { get; set; } = [];
    public DiagnosticInfoCollection DiagnosticInfos { get; set; } = [];
}

public class ByteStringCollection : List<byte[]>
{
}

public class ReadValueId
{
    public NodeId NodeId { get; set; } = NodeId.Null;
    public uint AttributeId { get; set; } = Attributes.Value;
}

public class ReadValueIdCollection : List<ReadValueId>
{
}

public class DataValueCollection : List<DataValue>
{
}

public class ReadResponse
{
    public DataValueCollection Results { get; set; } = [];
    public DiagnosticInfoCollection DiagnosticInfos { get; set; } = [];
}

public class WriteValue
{
    public NodeId NodeId { get; set; } = NodeId.Null;
    public uint AttributeId { get; set; } = Attributes.Value;
    public DataValue Value { get; set; } = new();
}

public class WriteValueCollection : List<WriteValue>
{
}

public class StatusCodeCollection : List<StatusCode>
{
}

public class WriteResponse
{
    public StatusCodeCollection Results { get; set; } = [];
    public DiagnosticInfoCollection DiagnosticInfos { get; set; } = [];
}

public class VariantCollection : List<Variant>
{
}

public class CallMethodRequest
{
    public NodeId ObjectId { get; set; } = NodeId.Null;
    public NodeId MethodId { get; set; } = NodeId.Null;
    public VariantCollection InputArguments { get; set; } = [];
}

public class CallMethodRequestCollection : List<CallMethodRequest>
{
}

public class CallMethodResult
{
    public StatusCode StatusCode { get; set; }
    public StatusCodeCollection InputArgumentResults { get; set; } = [];
    public VariantCollection OutputArguments { get; set; } = [];
}

public class CallMethodResultCollection : List<CallMethodResult>
{
}

public class CallResponse
{
    public CallMethodResultCollection Results { get; set; } = [];
    public DiagnosticInfoCollection DiagnosticInfos { get; set; } = [];
}
