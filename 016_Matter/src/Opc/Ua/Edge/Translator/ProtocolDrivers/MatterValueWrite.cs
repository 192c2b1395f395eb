namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The cluster command or attribute write a tag's value turns into.
///
/// Exactly one of <see cref="Command"/> and <see cref="Attribute"/> is set: an Invoke takes
/// the command and its fields, and a Write takes the attribute and what it holds.
/// </summary>
internal sealed class MatterValueWrite
{
    /// <summary>
    /// Private, so Invoke and WriteAttribute are the only callers. That is what keeps exactly one
    /// of Command and Attribute set.
    /// </summary>
    private MatterValueWrite(
        ushort endpoint,
        uint cluster,
        ushort? command,
        object[]? fields,
        uint? attribute,
        object? value,
        string description)
    {
        Endpoint = endpoint;
        Cluster = cluster;
        Command = command;
        Fields = fields;
        Attribute = attribute;
        Value = value;
        Description = description;
    }

    /// <summary>
    /// The endpoint the value is written to.
    /// </summary>
    internal ushort Endpoint { get; }

    /// <summary>
    /// The cluster the value is written to.
    /// </summary>
    internal uint Cluster { get; }

    /// <summary>
    /// The cluster command to invoke, when the write invokes one.
    /// </summary>
    internal ushort? Command { get; }

    /// <summary>
    /// The command fields, in the order the cluster takes them, when the write invokes a command.
    /// </summary>
    internal object[]? Fields { get; }

    /// <summary>
    /// The cluster attribute to write, when the write writes an attribute rather than invoking
    /// a command.
    /// </summary>
    internal uint? Attribute { get; }

    /// <summary>
    /// The value to write to <see cref="Attribute"/>.
    /// </summary>
    internal object? Value { get; }

    /// <summary>
    /// The write, in the words a log or an error to the caller uses.
    /// </summary>
    internal string Description { get; }

    /// <summary>
    /// The cluster command a tag's value turns into.
    /// </summary>
    internal static MatterValueWrite Invoke(ushort endpoint, uint cluster, ushort command, object[]? fields, string description)
    {
        // Fields may be null, as for an On or Off command, which carries none.
        return new MatterValueWrite(endpoint, cluster, command, fields, null, null, description);
    }

    /// <summary>
    /// The attribute write a tag's value turns into, for a value a command does not set.
    /// </summary>
    internal static MatterValueWrite WriteAttribute(ushort endpoint, uint cluster, uint attribute, object value, string description)
    {
        // A null value throws here, so an attribute write always carries a value.
        return new MatterValueWrite(endpoint, cluster, null, null, attribute, value ?? throw new ArgumentNullException(nameof(value)), description);
    }
}
