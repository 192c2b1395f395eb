namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>Counts refused values by reason and OPC UA type for one exploration</summary>
/// <remarks>0.2.l's aggregation — a 2-MB file can hold tens of thousands of refused values; one line each would make the history unusable.</remarks>
public sealed class DiscoveryRefusalTally
{
    /// <summary>The number of refused values in all reasons and types</summary>
    public int Total { get; private set; }

    /// <summary>True when nothing was refused this pass — the absence is never shown as a line</summary>
    public bool IsEmpty => _counts.Count is 0;

    /// <summary>Counts <paramref name="count"/> refused values of <paramref name="reason"/> and <paramref name="type"/></summary>
    /// <remarks>A zero count is ignored; without an OPC UA type there is nothing to ask the vendor about — it counts as <see cref="Domain.Components.Communication.Primitives.DiscoveryRefusalReason.UnknownType"/>.</remarks>
    /// <param name="reason">The reason the values were refused.</param>
    /// <param name="type">The OPC UA built-in type of the values; optional.</param>
    /// <param name="count">The number of refused values; at least <c>1</c>.</param>
    public void Add(Domain.Components.Communication.Primitives.DiscoveryRefusalReason reason, Domain.Components.Communication.Primitives.OpcUaDataType? type = default, int count = 1)
    {
        // Zero and negative counts are dropped before any key is made, so an empty group never
        // leaves a line showing "0 of them".
        if (count <= 0) return;
        // An UnsupportedType refusal with no type gives the operator nothing to request, so it is
        // counted as UnknownType instead; every other reason keeps its own name.
        var normalizedReason = reason is Domain.Components.Communication.Primitives.DiscoveryRefusalReason.UnsupportedType && type is null
            ? Domain.Components.Communication.Primitives.DiscoveryRefusalReason.UnknownType
            : reason;
        // Only UnsupportedType keeps its type in the key, so refusals of any other reason merge
        // into one line whatever type the caller passed.
        var key = (normalizedReason, normalizedReason is Domain.Components.Communication.Primitives.DiscoveryRefusalReason.UnsupportedType ? type : null);

        // A missing key reads as zero, so the first count for a reason and type starts its line.
        _counts[key] = _counts.GetValueOrDefault(key) + count;
        // Total stays equal to the sum of all lines; Clear resets both together to keep that true.
        Total += count;
    }

    /// <summary>Counts the refusals of <paramref name="refusal"/></summary>
    /// <param name="refusal">The refusal to count.</param>
    public void Add(DiscoveryRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        Add(refusal.Reason, refusal.Type, refusal.Count);
    }

    /// <summary>Counts every refusal of <paramref name="refusals"/></summary>
    /// <param name="refusals">The refusals to count.</param>
    public void Add(IEnumerable<DiscoveryRefusal> refusals)
    {
        ArgumentNullException.ThrowIfNull(refusals);
        foreach (var refusal in refusals)
            Add(refusal);
    }

    /// <summary>The refusal lines, biggest first — each call returns its own copy</summary>
    /// <remarks>Sorted by count, then by reason and type — the order does not change between two snapshots of the same tally.
    /// <c>0.2.l.1</c> — the lines themselves are records, not references into the tally, so the <see cref="Drain"/> that follows does not empty the history either.</remarks>
    public IReadOnlyList<DiscoveryRefusal> Snapshot()
        => [.. _counts
            .OrderByDescending(entry => entry.Value)
            .ThenBy(entry => (int)entry.Key.Reason)
            .ThenBy(entry => entry.Key.Type is { } type ? (int)type : -1)
            .Select(entry => new DiscoveryRefusal(entry.Key.Reason, entry.Key.Type, entry.Value))];

    /// <summary>The refusal lines, biggest first while the tally is left empty for the next group</summary>
    public IReadOnlyList<DiscoveryRefusal> Drain()
    {
        // The snapshot is taken before Clear, since it copies the counts into new records;
        // clearing first would return no lines.
        var lines = Snapshot();
        Clear();
        return lines;
    }

    /// <summary>Empties the tally so the same instance can be used again</summary>
    public void Clear()
    {
        _counts.Clear();
        Total = 0;
    }

    /// <summary>
    /// The key is a value tuple, so two adds with the same reason and type land on the same line.
    /// </summary>
    private readonly Dictionary<(Domain.Components.Communication.Primitives.DiscoveryRefusalReason Reason, Domain.Components.Communication.Primitives.OpcUaDataType? Type), int> _counts = new();
}
