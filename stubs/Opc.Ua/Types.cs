// Stands in for the OPC UA .NET SDK: the built-in value types (node ids, names, texts, status codes,
// variants, data values) and the standard numeric constants of the OPC UA specification.
using System.Globalization;

namespace Opc.Ua;

/// <summary>The kinds of identifier a NodeId holds.</summary>
public enum IdType
{
    Numeric = 0,
    String = 1,
    Guid = 2,
    Opaque = 3,
}

/// <summary>Identifies a node inside one server: a namespace index and an identifier.</summary>
public class NodeId : IEquatable<NodeId>, IComparable
{
    public NodeId(uint value) : this(value, 0) { }

    public NodeId(uint value, ushort namespaceIndex)
    {
        NamespaceIndex = namespaceIndex;
        IdType = IdType.Numeric;
        Identifier = value;
    }

    public NodeId(string value, ushort namespaceIndex)
    {
        NamespaceIndex = namespaceIndex;
        IdType = IdType.String;
        Identifier = value ?? string.Empty;
    }

    public NodeId(Guid value, ushort namespaceIndex)
    {
        NamespaceIndex = namespaceIndex;
        IdType = IdType.Guid;
        Identifier = value;
    }

    public ushort NamespaceIndex { get; }
    public IdType IdType { get; }
    public object Identifier { get; }

    public static readonly NodeId Null = new(0u);

    /// <summary>
    /// Only numeric id 0 in namespace 0 counts as null here. The SDK also treats an empty string,
    /// Guid.Empty and an empty opaque identifier as null, so new NodeId("", 0) is not null in this
    /// stub.
    /// </summary>
    public static bool IsNull(NodeId? nodeId) =>
        nodeId is null || (nodeId.NamespaceIndex == 0 && nodeId.IdType == IdType.Numeric && (uint)nodeId.Identifier == 0);

    public static implicit operator NodeId(uint value) => new(value);

    /// <summary>Parses "i=12", "ns=2;s=Name" or "ns=1;g=...".</summary>
    public static NodeId Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ushort ns = 0;
        string rest = text;
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            int semicolon = rest.IndexOf(';');
            if (semicolon < 0)
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: " + text);
            ns = ushort.Parse(rest.AsSpan(3, semicolon - 3), CultureInfo.InvariantCulture);
            rest = rest[(semicolon + 1)..];
        }

        if (rest.StartsWith("i=", StringComparison.Ordinal))
            return new NodeId(uint.Parse(rest.AsSpan(2), CultureInfo.InvariantCulture), ns);
        if (rest.StartsWith("s=", StringComparison.Ordinal))
            return new NodeId(rest[2..], ns);
        if (rest.StartsWith("g=", StringComparison.Ordinal))
            return new NodeId(Guid.Parse(rest.AsSpan(2)), ns);
        // Opaque ids in "b=" form, which the SDK parses from base64, reach this throw. No
        // constructor here builds an IdType.Opaque id.
        throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: " + text);
    }

    /// <summary>The expanded form that names the namespace by its URI instead of its index.</summary>
    public static ExpandedNodeId ToExpandedNodeId(NodeId nodeId, NamespaceTable namespaceTable)
    {
        if (nodeId is null)
            return null!;
        if (nodeId.NamespaceIndex == 0 || namespaceTable is null)
            return new ExpandedNodeId(nodeId);
        string? uri = namespaceTable.GetString(nodeId.NamespaceIndex);
        return uri is null
            ? new ExpandedNodeId(nodeId)
            : new ExpandedNodeId(nodeId.WithNamespace(0), uri);
    }

    internal NodeId WithNamespace(ushort namespaceIndex) => IdType switch
    {
        IdType.Numeric => new NodeId((uint)Identifier, namespaceIndex),
        IdType.Guid => new NodeId((Guid)Identifier, namespaceIndex),
        _ => new NodeId((string)Identifier, namespaceIndex),
    };

    internal string IdentifierText => IdType switch
    {
        IdType.Numeric => "i=" + ((uint)Identifier).ToString(CultureInfo.InvariantCulture),
        IdType.Guid => "g=" + Identifier,
        IdType.Opaque => "b=" + Identifier,
        _ => "s=" + Identifier,
    };

    public override string ToString() =>
        NamespaceIndex == 0 ? IdentifierText : "ns=" + NamespaceIndex.ToString(CultureInfo.InvariantCulture) + ";" + IdentifierText;

    public bool Equals(NodeId? other) =>
        other is not null && NamespaceIndex == other.NamespaceIndex && IdType == other.IdType && Equals(Identifier, other.Identifier);

    public override bool Equals(object? obj) => obj is NodeId other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, IdType, Identifier);

    /// <summary>
    /// Ordering uses the text form here, not namespace, id type and identifier as the SDK does. So
    /// i=10 sorts before i=9, and ns=2;i=1 sorts after i=5.
    /// </summary>
    public int CompareTo(object? obj) => string.CompareOrdinal(ToString(), obj?.ToString());

    public static bool operator ==(NodeId? a, NodeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(NodeId? a, NodeId? b) => !(a == b);
}

/// <summary>A NodeId that may name its namespace by URI.</summary>
public sealed class ExpandedNodeId : IEquatable<ExpandedNodeId>
{
    public ExpandedNodeId(NodeId nodeId) : this(nodeId, null) { }

    public ExpandedNodeId(NodeId nodeId, string? namespaceUri)
    {
        InnerNodeId = nodeId ?? NodeId.Null;
        NamespaceUri = namespaceUri;
    }

    internal NodeId InnerNodeId { get; }
    public string? NamespaceUri { get; }
    public ushort NamespaceIndex => InnerNodeId.NamespaceIndex;
    public object Identifier => InnerNodeId.Identifier;
    public IdType IdType => InnerNodeId.IdType;

    public static implicit operator ExpandedNodeId(NodeId nodeId) => new(nodeId);

    /// <summary>The local NodeId, or null when the namespace URI is not in the table.</summary>
    public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable)
    {
        if (nodeId is null)
            return null!;
        if (string.IsNullOrEmpty(nodeId.NamespaceUri))
            return nodeId.InnerNodeId;
        int index = namespaceTable?.GetIndex(nodeId.NamespaceUri) ?? -1;
        return index < 0 ? null! : nodeId.InnerNodeId.WithNamespace((ushort)index);
    }

    /// <summary>Parses "nsu=uri;s=Name" or any NodeId text.</summary>
    public static ExpandedNodeId Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the nsu= prefix is read here. The SDK also reads a leading svr= server index, and
        // this stub has no field for it, so such text goes on to NodeId.Parse and throws.
        if (!text.StartsWith("nsu=", StringComparison.Ordinal))
            return new ExpandedNodeId(NodeId.Parse(text));
        int semicolon = text.IndexOf(';');
        if (semicolon < 0)
            throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid ExpandedNodeId: " + text);
        return new ExpandedNodeId(NodeId.Parse(text[(semicolon + 1)..]), text[4..semicolon]);
    }

    public override string ToString() =>
        string.IsNullOrEmpty(NamespaceUri) ? InnerNodeId.ToString() : "nsu=" + NamespaceUri + ";" + InnerNodeId.IdentifierText;

    public bool Equals(ExpandedNodeId? other) =>
        other is not null && InnerNodeId.Equals(other.InnerNodeId) && string.Equals(NamespaceUri, other.NamespaceUri, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ExpandedNodeId other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(InnerNodeId, NamespaceUri);
}

/// <summary>A browse name: a namespace index and a name.</summary>
public class QualifiedName : IEquatable<QualifiedName>
{
    public QualifiedName(string name) : this(name, 0) { }

    public QualifiedName(string name, ushort namespaceIndex)
    {
        Name = name ?? string.Empty;
        NamespaceIndex = namespaceIndex;
    }

    public string Name { get; }
    public ushort NamespaceIndex { get; }

    public static implicit operator QualifiedName(string value) => new(value);

    public override string ToString() =>
        NamespaceIndex == 0 ? Name : NamespaceIndex.ToString(CultureInfo.InvariantCulture) + ":" + Name;

    public bool Equals(QualifiedName? other) =>
        other is not null && NamespaceIndex == other.NamespaceIndex && string.Equals(Name, other.Name, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is QualifiedName other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Name, NamespaceIndex);
}

/// <summary>A human-readable text with its locale.</summary>
public class LocalizedText
{
    public LocalizedText(string text) : this(string.Empty, text) { }

    public LocalizedText(string locale, string text)
    {
        Locale = locale ?? string.Empty;
        Text = text ?? string.Empty;
    }

    public string Locale { get; }
    public string Text { get; }

    public static implicit operator LocalizedText(string text) => new(text);

    public override string ToString() => Text;
}

/// <summary>An OPC UA status code: the top two bits give its severity.</summary>
public readonly struct StatusCode : IEquatable<StatusCode>, IEquatable<uint>
{
    public StatusCode(uint code) => Code = code;

    public uint Code { get; }

    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
    public static bool IsUncertain(StatusCode code) => (code.Code & 0xC0000000) == 0x40000000;
    public static bool IsNotGood(StatusCode code) => !IsGood(code);

    public static implicit operator StatusCode(uint code) => new(code);
    public static explicit operator uint(StatusCode code) => code.Code;

    public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
    public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
    public static bool operator ==(StatusCode a, uint b) => a.Code == b;
    public static bool operator !=(StatusCode a, uint b) => a.Code != b;

    public bool Equals(StatusCode other) => Code == other.Code;
    public bool Equals(uint other) => Code == other;
    public override bool Equals(object? obj) => obj is StatusCode other && Equals(other) || obj is uint code && Equals(code);
    public override int GetHashCode() => Code.GetHashCode();

    public override string ToString() => StatusCodes.GetName(Code) is { } name
        ? name
        : "0x" + Code.ToString("X8", CultureInfo.InvariantCulture);
}

/// <summary>The status code values of the OPC UA specification that this code base uses.</summary>
public static class StatusCodes
{
    public const uint Good = 0x00000000;
    public const uint UncertainLastUsableValue = 0x40900000;
    public const uint UncertainSubstituteValue = 0x40910000;
    public const uint BadUnexpectedError = 0x80010000;
    public const uint BadInternalError = 0x80020000;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadTimeout = 0x800A0000;
    public const uint BadSecurityChecksFailed = 0x80130000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadIdentityTokenInvalid = 0x80200000;
    public const uint BadIdentityTokenRejected = 0x80210000;
    public const uint BadSessionIdInvalid = 0x80250000;
    public const uint BadSessionClosed = 0x80260000;
    public const uint BadWaitingForInitialData = 0x80320000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadNotReadable = 0x803A0000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadNotImplemented = 0x80400000;
    public const uint BadContinuationPointInvalid = 0x804A0000;
    public const uint BadSecurityModeRejected = 0x80540000;
    public const uint BadBrowseNameDuplicated = 0x80610000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadMethodInvalid = 0x80750000;
    public const uint BadArgumentsMissing = 0x80760000;
    public const uint BadSecureChannelClosed = 0x80860000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadDataUnavailable = 0x809E0000;
    public const uint BadInvalidArgument = 0x80AB0000;
    public const uint BadConnectionClosed = 0x80AE0000;
    public const uint BadNotExecutable = 0x81110000;

    /// <summary>
    /// Names come from reflection over the constants above, which are only a small subset of the
    /// specification's codes. Most codes the SDK can name therefore give null from GetName and
    /// print as hex in StatusCode.ToString.
    /// </summary>
    private static readonly Dictionary<uint, string> Names = typeof(StatusCodes)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .Where(field => field.IsLiteral && field.FieldType == typeof(uint))
        .ToDictionary(field => (uint)field.GetRawConstantValue()!, field => field.Name);

    /// <summary>The symbolic name of a code, or null when it is not one listed here.</summary>
    public static string? GetName(uint code) => Names.TryGetValue(code, out string? name) ? name : null;
}

/// <summary>A status code with an optional text, as services and method handlers return it.</summary>
public class ServiceResult
{
    public static readonly ServiceResult Good = new(StatusCodes.Good);

    public ServiceResult(StatusCode code) : this(code, null) { }

    public ServiceResult(StatusCode code, string? localizedText)
    {
        StatusCode = code;
        LocalizedText = localizedText;
    }

    public ServiceResult(Exception exception)
    {
        StatusCode = exception is ServiceResultException sre ? sre.StatusCode : StatusCodes.BadUnexpectedError;
        LocalizedText = exception?.Message;
    }

    public StatusCode StatusCode { get; private set; }
    public string? LocalizedText { get; }

    public static bool IsGood(ServiceResult? result) => result is null || StatusCode.IsGood(result.StatusCode);
    public static bool IsBad(ServiceResult? result) => result is not null && StatusCode.IsBad(result.StatusCode);

    public static implicit operator ServiceResult(uint code) => new(code);
    public static implicit operator ServiceResult(StatusCode code) => new(code);

    public override string ToString() => LocalizedText is null ? StatusCode.ToString() : StatusCode + " " + LocalizedText;
}

/// <summary>The exception OPC UA calls fail with; it carries the status code.</summary>
public class ServiceResultException : Exception
{
    public ServiceResultException() : this(StatusCodes.BadUnexpectedError, null) { }

    public ServiceResultException(StatusCode statusCode) : this(statusCode, null) { }

    public ServiceResultException(StatusCode statusCode, string? message)
        : base(message ?? statusCode.ToString()) => StatusCode = statusCode.Code;

    public ServiceResultException(StatusCode statusCode, string? message, Exception? e)
        : base(message ?? statusCode.ToString(), e) => StatusCode = statusCode.Code;

    public ServiceResultException(ServiceResult result)
        : this(result.StatusCode, result.LocalizedText) { }

    public uint StatusCode { get; }

    public ServiceResult Result => new(StatusCode, Message);

    public static ServiceResultException Create(uint code, string format, params object?[] args) =>
        new(code, args is { Length: > 0 } ? string.Format(CultureInfo.InvariantCulture, format, args) : format);
}

/// <summary>The built-in data types; each value equals its DataType NodeId in namespace 0.</summary>
public enum BuiltInType
{
    Null = 0,
    Boolean = 1,
    SByte = 2,
    Byte = 3,
    Int16 = 4,
    UInt16 = 5,
    Int32 = 6,
    UInt32 = 7,
    Int64 = 8,
    UInt64 = 9,
    Float = 10,
    Double = 11,
    String = 12,
    DateTime = 13,
    Guid = 14,
    ByteString = 15,
    XmlElement = 16,
    NodeId = 17,
    ExpandedNodeId = 18,
    StatusCode = 19,
    QualifiedName = 20,
    LocalizedText = 21,
    ExtensionObject = 22,
    DataValue = 23,
    Variant = 24,
    DiagnosticInfo = 25,
    Number = 26,
    Integer = 27,
    UInteger = 28,
    Enumeration = 29,
}

/// <summary>The built-in type and rank of a value.</summary>
public sealed class TypeInfo
{
    public TypeInfo(BuiltInType builtInType, int valueRank)
    {
        BuiltInType = builtInType;
        ValueRank = valueRank;
    }

    public BuiltInType BuiltInType { get; }
    public int ValueRank { get; }

    /// <summary>The type of a CLR value; arrays (other than byte[]) have rank one.</summary>
    public static TypeInfo Construct(object? value)
    {
        if (value is null)
            return new TypeInfo(BuiltInType.Null, ValueRanks.Scalar);
        if (value is byte[])
            return new TypeInfo(BuiltInType.ByteString, ValueRanks.Scalar);
        // Every array except byte[] gets rank one here, a two-dimensional array included, whereas
        // the SDK gives a multi-dimensional array its array rank.
        if (value is Array array)
            return new TypeInfo(BuiltInTypeOf(array.GetType().GetElementType()!), ValueRanks.OneDimension);
        return new TypeInfo(BuiltInTypeOf(value.GetType()), ValueRanks.Scalar);
    }

    internal static BuiltInType BuiltInTypeOf(Type type) => type switch
    {
        _ when type == typeof(bool) => BuiltInType.Boolean,
        _ when type == typeof(sbyte) => BuiltInType.SByte,
        _ when type == typeof(byte) => BuiltInType.Byte,
        _ when type == typeof(short) => BuiltInType.Int16,
        _ when type == typeof(ushort) => BuiltInType.UInt16,
        _ when type == typeof(int) => BuiltInType.Int32,
        _ when type == typeof(uint) => BuiltInType.UInt32,
        _ when type == typeof(long) => BuiltInType.Int64,
        _ when type == typeof(ulong) => BuiltInType.UInt64,
        _ when type == typeof(float) => BuiltInType.Float,
        _ when type == typeof(double) => BuiltInType.Double,
        _ when type == typeof(string) => BuiltInType.String,
        _ when type == typeof(DateTime) => BuiltInType.DateTime,
        _ when type == typeof(Guid) => BuiltInType.Guid,
        _ when type == typeof(byte[]) => BuiltInType.ByteString,
        _ when type == typeof(System.Xml.XmlElement) => BuiltInType.XmlElement,
        _ when type == typeof(NodeId) => BuiltInType.NodeId,
        _ when type == typeof(ExpandedNodeId) => BuiltInType.ExpandedNodeId,
        _ when type == typeof(StatusCode) => BuiltInType.StatusCode,
        _ when type == typeof(QualifiedName) => BuiltInType.QualifiedName,
        _ when type == typeof(LocalizedText) => BuiltInType.LocalizedText,
        _ when type == typeof(DataValue) => BuiltInType.DataValue,
        _ when type == typeof(Variant) || type == typeof(object) => BuiltInType.Variant,
        _ when type.IsEnum => BuiltInType.Int32,
        _ => BuiltInType.Null,
    };

    /// <summary>
    /// The built-in type a DataType node stands for: the built-in ids directly, other types through
    /// their supertypes in the type table. Unknown types give Null.
    /// </summary>
    public static Task<BuiltInType> GetBuiltInTypeAsync(NodeId? datatypeId, ITypeTable? typeTree, CancellationToken ct = default)
    {
        NodeId? current = datatypeId;
        for (int depth = 0; current is not null && depth < 32; depth++)
        {
            ct.ThrowIfCancellationRequested();
            if (current.NamespaceIndex == 0 && current.IdType == IdType.Numeric)
            {
                uint id = (uint)current.Identifier;
                if (id <= (uint)BuiltInType.Enumeration)
                    return Task.FromResult((BuiltInType)id);
            }
            current = typeTree?.FindSuperType(current);
        }
        return Task.FromResult(BuiltInType.Null);
    }
}

/// <summary>The type hierarchy a session knows, used to resolve a DataType to its built-in type.</summary>
public interface ITypeTable
{
    NodeId? FindSuperType(NodeId typeId);
}

/// <summary>A value with its type.</summary>
public readonly struct Variant
{
    public static readonly Variant Null = default;

    public Variant(object? value)
    {
        Value = value is Variant inner ? inner.Value : value;
        TypeInfo = Value is null ? null : TypeInfo.Construct(Value);
    }

    public object? Value { get; }
    public TypeInfo? TypeInfo { get; }

    public override string ToString() => Value?.ToString() ?? string.Empty;
}

/// <summary>A value with its status and timestamps.</summary>
public class DataValue
{
    public DataValue() { }

    public DataValue(Variant value) => WrappedValue = value;

    public DataValue(Variant value, StatusCode statusCode) : this(value) => StatusCode = statusCode;

    public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp) : this(value, statusCode) =>
        SourceTimestamp = sourceTimestamp;

    public DataValue(StatusCode statusCode) => StatusCode = statusCode;

    public Variant WrappedValue { get; set; }

    public object? Value
    {
        get => WrappedValue.Value;
        set => WrappedValue = new Variant(value);
    }

    public StatusCode StatusCode { get; set; }
    public DateTime SourceTimestamp { get; set; }
    public DateTime ServerTimestamp { get; set; }
}

/// <summary>A table of strings addressed by index.</summary>
public class StringTable
{
    private readonly List<string> _strings = [];
    private readonly Lock _gate = new();

    public StringTable() { }

    public StringTable(IEnumerable<string> strings) => _strings.AddRange(strings);

    public int Count { get { lock (_gate) return _strings.Count; } }

    public string? GetString(uint index)
    {
        lock (_gate)
            return index < _strings.Count ? _strings[(int)index] : null;
    }

    public int GetIndex(string value)
    {
        lock (_gate)
            return _strings.IndexOf(value);
    }

    public ushort GetIndexOrAppend(string value)
    {
        lock (_gate)
        {
            int index = _strings.IndexOf(value);
            if (index >= 0)
                return (ushort)index;
            _strings.Add(value);
            return (ushort)(_strings.Count - 1);
        }
    }

    public string[] ToArray()
    {
        lock (_gate)
            return _strings.ToArray();
    }
}

/// <summary>The namespace URIs of a server; index 0 is always the OPC UA namespace.</summary>
public class NamespaceTable : StringTable
{
    public const string OpcUaNamespaceUri = "http://opcfoundation.org/UA/";

    public NamespaceTable() : base([OpcUaNamespaceUri]) { }

    public NamespaceTable(IEnumerable<string> namespaceUris) : base(namespaceUris) { }
}

/// <summary>The ranks a value may have.</summary>
public static class ValueRanks
{
    public const int ScalarOrOneDimension = -3;
    public const int Any = -2;
    public const int Scalar = -1;
    public const int OneOrMoreDimensions = 0;
    public const int OneDimension = 1;
}

/// <summary>The attribute ids of the specification.</summary>
public static class Attributes
{
    /// <summary>
    /// Only these attribute ids are defined here; the SDK's class also has the rest, such as
    /// WriteMask, EventNotifier and Historizing.
    /// </summary>
    public const uint NodeId = 1;
    public const uint NodeClass = 2;
    public const uint BrowseName = 3;
    public const uint DisplayName = 4;
    public const uint Description = 5;
    public const uint Value = 13;
    public const uint DataType = 14;
    public const uint ValueRank = 15;
    public const uint AccessLevel = 17;
    public const uint UserAccessLevel = 18;
    public const uint Executable = 21;
    public const uint UserExecutable = 22;
}

/// <summary>The access level bits of a variable.</summary>
public static class AccessLevels
{
    /// <summary>
    /// Only the current read and write bits are defined here; the SDK also names the history,
    /// semantic-change, status-write and timestamp-write bits.
    /// </summary>
    public const byte None = 0;
    public const byte CurrentRead = 1;
    public const byte CurrentWrite = 2;
    public const byte CurrentReadOrWrite = 3;
}

/// <summary>The classes of node.</summary>
[Flags]
public enum NodeClass
{
    Unspecified = 0,
    Object = 1,
    Variable = 2,
    Method = 4,
    ObjectType = 8,
    VariableType = 16,
    ReferenceType = 32,
    DataType = 64,
    View = 128,
}

/// <summary>The standard reference types.</summary>
public static class ReferenceTypeIds
{
    public static readonly NodeId References = new(31u);
    public static readonly NodeId HierarchicalReferences = new(33u);
    public static readonly NodeId HasChild = new(34u);
    public static readonly NodeId Organizes = new(35u);
    public static readonly NodeId HasEventSource = new(36u);
    public static readonly NodeId HasTypeDefinition = new(40u);
    public static readonly NodeId HasSubtype = new(45u);
    public static readonly NodeId HasProperty = new(46u);
    public static readonly NodeId HasComponent = new(47u);
    public static readonly NodeId HasNotifier = new(48u);
    public static readonly NodeId HasOrderedComponent = new(49u);

    /// <summary>The hierarchical reference type and its subtypes.</summary>
    internal static readonly HashSet<NodeId> Hierarchical =
        [HierarchicalReferences, HasChild, Organizes, HasEventSource, HasSubtype, HasProperty, HasComponent, HasNotifier, HasOrderedComponent];

    /// <summary>True when a reference of type <paramref name="actual"/> matches the requested type.</summary>
    internal static bool Matches(NodeId? requested, bool includeSubtypes, NodeId actual)
    {
        // Subtypes come from the fixed lists here, not from a type table. Any reference type not
        // listed, such as a server-defined subtype of HasComponent, matches only itself or
        // References. Example: a HasChild request with includeSubtypes matches
        // HasOrderedComponent, but a HasComponent request without includeSubtypes does not match
        // HasOrderedComponent.
        if (NodeId.IsNull(requested) || requested == References)
            return true;
        if (requested == actual)
            return true;
        if (!includeSubtypes)
            return false;
        if (requested == HierarchicalReferences)
            return Hierarchical.Contains(actual);
        if (requested == HasChild)
            return actual == HasProperty || actual == HasComponent || actual == HasSubtype || actual == HasOrderedComponent;
        if (requested == HasComponent)
            return actual == HasOrderedComponent;
        return false;
    }
}

/// <summary>The standard objects of every address space.</summary>
public static class ObjectIds
{
    /// <summary>
    /// Only these two objects are defined here, while the SDK class lists every standard object.
    /// </summary>
    public static readonly NodeId RootFolder = new(84u);
    public static readonly NodeId ObjectsFolder = new(85u);
}

/// <summary>The standard object types.</summary>
public static class ObjectTypeIds
{
    public static readonly NodeId BaseObjectType = new(58u);
    public static readonly NodeId FolderType = new(61u);
}

/// <summary>The standard variable types.</summary>
public static class VariableTypeIds
{
    public static readonly NodeId BaseDataVariableType = new(63u);
    public static readonly NodeId PropertyType = new(68u);
}

/// <summary>The standard data types (the built-in ones equal their <see cref="BuiltInType"/> values).</summary>
public static class DataTypeIds
{
    public static readonly NodeId Boolean = new(1u);
    public static readonly NodeId Int32 = new(6u);
    public static readonly NodeId Int64 = new(8u);
    public static readonly NodeId Double = new(11u);
    public static readonly NodeId String = new(12u);
    public static readonly NodeId DateTime = new(13u);
    public static readonly NodeId BaseDataType = new(24u);
    public static readonly NodeId Argument = new(296u);
}

/// <summary>Helpers the SDK offers about its own build.</summary>
public static class Utils
{
    /// <summary>
    /// This reads the assembly that contains this stub, so the version, build number and timestamp
    /// below describe this program's own build rather than an SDK assembly.
    /// </summary>
    private static System.Reflection.Assembly Assembly => typeof(Utils).Assembly;

    public static string GetAssemblySoftwareVersion() =>
        Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
        ?? Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    public static string GetAssemblyBuildNumber() =>
        (Assembly.GetName().Version?.Build ?? 0).ToString(CultureInfo.InvariantCulture);

    public static DateTime GetAssemblyTimestamp()
    {
        string location = Assembly.Location;
        return !string.IsNullOrEmpty(location) && File.Exists(location)
            ? File.GetLastWriteTimeUtc(location)
            : DateTime.UtcNow;
    }
}
