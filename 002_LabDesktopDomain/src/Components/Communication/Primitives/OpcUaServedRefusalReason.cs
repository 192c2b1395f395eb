namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Why the OPC UA server will not serve a value: it is served already, its source is missing or not writable for writes, or its row is gone.</summary>
public enum OpcUaServedRefusalReason
{
    /// <summary>
    /// Each reason keeps one value from being served.
    /// </summary>
    Duplicate,
    SourceRequiredForWrites,
    SourceNotWritable,
    RowGone
}
