// Stands in for the OPC UA .NET SDK: the in-memory node states an address space is built from
// (objects, folders, variables, properties, methods) and the references between them.
namespace Opc.Ua;

/// <summary>What a node manager or a method handler is told about the call it serves.</summary>
public interface ISystemContext
{
    /// <summary>The id of the session the call comes from; null for the server itself.</summary>
    NodeId? SessionId { get; }

    /// <summary>The user the session runs as; null for the server itself.</summary>
    IUserIdentity? UserIdentity { get; }

    NamespaceTable NamespaceUris { get; }
}

/// <summary>A reference from a node to another.</summary>
public interface IReference
{
    NodeId ReferenceTypeId { get; }
    bool IsInverse { get; }
    ExpandedNodeId TargetId { get; }
}

/// <summary>A reference held by a node state.</summary>
public sealed class NodeStateReference : IReference
{
    public NodeStateReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
    {
        ReferenceTypeId = referenceTypeId;
        IsInverse = isInverse;
        TargetId = targetId;
    }

    public NodeId ReferenceTypeId { get; }
    public bool IsInverse { get; }
    public ExpandedNodeId TargetId { get; }
}

/// <summary>A node of the address space held in memory.</summary>
public abstract class NodeState : IDisposable
{
    private readonly List<BaseInstanceState> _children = [];
    private readonly List<IReference> _references = [];

    protected NodeState(NodeClass nodeClass) => NodeClass = nodeClass;

    public NodeClass NodeClass { get; }
    public NodeId NodeId { get; set; } = NodeId.Null;
    public QualifiedName BrowseName { get; set; } = new(string.Empty);
    public LocalizedText DisplayName { get; set; } = new(string.Empty);
    public LocalizedText? Description { get; set; }
    public string SymbolicName { get; set; } = string.Empty;

    /// <summary>Whatever the owner wants to keep with the node.</summary>
    public object? Handle { get; set; }

    /// <summary>Adds a child node; the child's <see cref="BaseInstanceState.ReferenceTypeId"/> links the two.</summary>
    public void AddChild(BaseInstanceState child)
    {
        ArgumentNullException.ThrowIfNull(child);
        lock (_children)
        {
            if (!_children.Contains(child))
                _children.Add(child);
        }
        child.Parent = this;
    }

    public void RemoveChild(BaseInstanceState child)
    {
        lock (_children)
            _children.Remove(child);
    }

    /// <summary>Copies the node's children into <paramref name="children"/>.</summary>
    public virtual void GetChildren(ISystemContext? context, IList<BaseInstanceState> children)
    {
        lock (_children)
        {
            foreach (BaseInstanceState child in _children)
                children.Add(child);
        }
    }

    /// <summary>Adds a reference to a node that is not a child, e.g. an Organizes reference from a folder.</summary>
    public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
    {
        lock (_references)
        {
            if (!_references.Any(r => r.ReferenceTypeId == referenceTypeId && r.IsInverse == isInverse && r.TargetId.Equals(targetId)))
                _references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
        }
    }

    public bool RemoveReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
    {
        lock (_references)
            return _references.RemoveAll(r => r.ReferenceTypeId == referenceTypeId && r.IsInverse == isInverse && r.TargetId.Equals(targetId)) > 0;
    }

    /// <summary>Copies the node's own references (children excluded) into <paramref name="references"/>.</summary>
    public virtual void GetReferences(ISystemContext? context, IList<IReference> references)
    {
        lock (_references)
        {
            foreach (IReference reference in _references)
                references.Add(reference);
        }
    }

    /// <summary>The type definition, for instances.</summary>
    internal virtual NodeId? TypeDefinition => null;

    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    public override string ToString() => NodeId + " " + BrowseName;
}

/// <summary>A node that is part of an instance: it has a parent and a type definition.</summary>
public abstract class BaseInstanceState : NodeState
{
    protected BaseInstanceState(NodeClass nodeClass, NodeState? parent) : base(nodeClass) => Parent = parent;

    public NodeState? Parent { get; internal set; }

    /// <summary>The reference type from the parent to this node.</summary>
    public NodeId ReferenceTypeId { get; set; } = ReferenceTypeIds.HasComponent;

    public NodeId? TypeDefinitionId { get; set; }

    internal override NodeId? TypeDefinition => TypeDefinitionId;
}

/// <summary>An object node.</summary>
public class BaseObjectState : BaseInstanceState
{
    public BaseObjectState(NodeState? parent) : base(NodeClass.Object, parent) =>
        TypeDefinitionId = ObjectTypeIds.BaseObjectType;
}

/// <summary>A folder: an object that organizes other nodes.</summary>
public class FolderState : BaseObjectState
{
    public FolderState(NodeState? parent) : base(parent)
    {
        TypeDefinitionId = ObjectTypeIds.FolderType;
        ReferenceTypeId = ReferenceTypeIds.Organizes;
    }
}

/// <summary>Called when a client writes a variable; may change the value or refuse it with a bad result.</summary>
public delegate ServiceResult NodeValueSimpleEventHandler(ISystemContext context, NodeState node, ref object? value);

/// <summary>A variable node holding its value in memory.</summary>
public class BaseVariableState : BaseInstanceState
{
    private object? _value;

    public BaseVariableState(NodeState? parent) : base(NodeClass.Variable, parent) { }

    public object? Value
    {
        get => _value;
        set
        {
            _value = value;
            Timestamp = DateTime.UtcNow;
        }
    }

    public StatusCode StatusCode { get; set; } = StatusCodes.Good;
    public DateTime Timestamp { get; set; }

    /// <summary>The DataType; when unset, the built-in type of the held value.</summary>
    public NodeId? DataType { get; set; }

    public int ValueRank { get; set; } = ValueRanks.Scalar;
    public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
    public byte UserAccessLevel { get; set; } = AccessLevels.CurrentRead;

    /// <summary>Called before a client's write is applied.</summary>
    public NodeValueSimpleEventHandler? OnSimpleWriteValue { get; set; }

    internal NodeId EffectiveDataType =>
        DataType ?? (TypeInfo.Construct(_value).BuiltInType is var type && type != BuiltInType.Null
            ? new NodeId((uint)type)
            : DataTypeIds.BaseDataType);
}

/// <summary>A data variable (a HasComponent child holding process data).</summary>
public class BaseDataVariableState : BaseVariableState
{
    public BaseDataVariableState(NodeState? parent) : base(parent) =>
        TypeDefinitionId = VariableTypeIds.BaseDataVariableType;
}

/// <summary>A property (a HasProperty child describing its parent).</summary>
public class PropertyState : BaseVariableState
{
    public PropertyState(NodeState? parent) : base(parent)
    {
        TypeDefinitionId = VariableTypeIds.PropertyType;
        ReferenceTypeId = ReferenceTypeIds.HasProperty;
    }
}

/// <summary>A property with a typed value.</summary>
public class PropertyState<T> : PropertyState
{
    public PropertyState(NodeState? parent) : base(parent)
    {
        if (typeof(T) == typeof(Argument[]))
        {
            DataType = DataTypeIds.Argument;
            ValueRank = ValueRanks.OneDimension;
        }
    }

    public new T Value
    {
        get => base.Value is T value ? value : default!;
        set => base.Value = value;
    }
}

/// <summary>Describes one argument of a method.</summary>
public class Argument
{
    public Argument() { }

    public Argument(string name, NodeId dataType, int valueRank, string? description)
    {
        Name = name;
        DataType = dataType;
        ValueRank = valueRank;
        Description = description is null ? null : new LocalizedText(description);
    }

    public string Name { get; set; } = string.Empty;
    public NodeId DataType { get; set; } = DataTypeIds.BaseDataType;
    public int ValueRank { get; set; } = ValueRanks.Scalar;
    public LocalizedText? Description { get; set; }

    public override string ToString() => Name;
}

/// <summary>Runs a method call; fills <paramref name="outputArguments"/> and returns its result.</summary>
public delegate ServiceResult GenericMethodCalledEventHandler(
    ISystemContext context,
    MethodState method,
    IList<object?> inputArguments,
    IList<object?> outputArguments);

/// <summary>A method node; a client call runs <see cref="OnCallMethod"/>.</summary>
public class MethodState : BaseInstanceState
{
    private PropertyState<Argument[]>? _inputArguments;
    private PropertyState<Argument[]>? _outputArguments;

    public MethodState(NodeState? parent) : base(NodeClass.Method, parent) { }

    public bool Executable { get; set; } = true;
    public bool UserExecutable { get; set; } = true;

    public PropertyState<Argument[]>? InputArguments
    {
        get => _inputArguments;
        set => _inputArguments = ReplaceProperty(_inputArguments, value);
    }

    public PropertyState<Argument[]>? OutputArguments
    {
        get => _outputArguments;
        set => _outputArguments = ReplaceProperty(_outputArguments, value);
    }

    public GenericMethodCalledEventHandler? OnCallMethod { get; set; }

    /// <summary>Runs the method: checks it may run and gets its arguments, then calls the handler.</summary>
    public virtual ServiceResult Call(ISystemContext context, IList<object?> inputArguments, IList<object?> outputArguments)
    {
        if (!Executable || !UserExecutable)
            return new ServiceResult(StatusCodes.BadNotExecutable, "The method is not executable.");

        int expected = InputArguments?.Value?.Length ?? 0;
        if (inputArguments.Count < expected)
            return new ServiceResult(StatusCodes.BadArgumentsMissing, $"The method takes {expected} input arguments.");
        if (inputArguments.Count > expected)
            return new ServiceResult(StatusCodes.BadInvalidArgument, $"The method takes {expected} input arguments.");

        if (OnCallMethod is null)
            return new ServiceResult(StatusCodes.BadNotImplemented, "The method has no handler.");

        try
        {
            return OnCallMethod(context, this, inputArguments, outputArguments) ?? ServiceResult.Good;
        }
        catch (Exception exception)
        {
            return new ServiceResult(exception);
        }
    }

    private PropertyState<Argument[]>? ReplaceProperty(PropertyState<Argument[]>? old, PropertyState<Argument[]>? value)
    {
        if (old is not null)
            RemoveChild(old);
        if (value is not null)
            AddChild(value);
        return value;
    }
}
