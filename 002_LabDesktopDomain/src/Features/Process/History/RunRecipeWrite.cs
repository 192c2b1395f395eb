namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// One writer-range recipe write attempt recorded on a run.
///
/// Every SP/HT write the operator attempted in a writer-range window, success or failure,
/// plus the write that ended a window. <see cref="ChannelName"/> is frozen so the row
/// outlives its channel.
/// </summary>
public sealed class RunRecipeWrite
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The name, not an id, identifies the channel, so the row outlives it.
    /// </summary>
    public required string ChannelName { get; set; }

    /// <summary>The targeted SP/HT channel id, frozen as text; null if the write failed before targeting.</summary>
    public string? TargetKey { get; set; }

    /// <summary>
    /// Kept as text even for a failed write, so the attempted value is visible.
    /// </summary>
    public required string Value { get; set; }
    public DateTimeOffset WrittenAt { get; set; }
    public bool Succeeded { get; set; }

    /// <summary>A window's ender; set only on an actual <c>RangeWrite</c> element.</summary>
    public bool Superseded { get; set; }

    /// <summary>
    /// Holds the failure reason when Succeeded is false.
    /// </summary>
    public string? Error { get; set; }
}
