namespace Matter.Core;

/// <summary>
/// One attribute as a device reported it: either its data or a status.
/// </summary>
internal sealed class MatterAttributeReport
{
    /// <summary>
    /// Status is set only for status reports and Value only for data reports. The merged list
    /// reports carry neither a status nor an item index.
    /// </summary>
    internal MatterAttributeReport(
        ushort? endpoint,
        uint? cluster,
        uint? attribute,
        bool isListItem,
        ushort? listIndex,
        object? value,
        byte? status,
        byte? clusterStatus)
    {
        Endpoint = endpoint;
        Cluster = cluster;
        Attribute = attribute;
        IsListItem = isListItem;
        ListIndex = listIndex;
        Value = value;
        Status = status;
        ClusterStatus = clusterStatus;
    }

    internal ushort? Endpoint { get; }

    internal uint? Cluster { get; }

    internal uint? Attribute { get; }

    internal bool IsListItem { get; }

    internal ushort? ListIndex { get; }

    internal object? Value { get; }

    internal byte? Status { get; }

    internal byte? ClusterStatus { get; }

    /// <summary>Whether the device answered the path with a status instead of its data.</summary>
    internal bool IsStatus => Status is not null;

    internal bool Matches(MatterAttributePath path)
    {
        // A report with any null path field never matches, because lifted nullable equality with a
        // plain value is false.
        return Endpoint == path.Endpoint
            && Cluster == path.Cluster
            && Attribute == path.Attribute;
    }
}
