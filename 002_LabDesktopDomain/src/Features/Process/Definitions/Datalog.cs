namespace Lab.Desktop.Domain.Features.Process.Definitions;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A named set of channels the model samples at a fixed interval.
/// </summary>
public sealed class Datalog
{
    /// <summary>Minimum permitted sampling interval (driver scan rate is the practical floor — design doc).</summary>
    public const int MinimumIntervalMs = 50;

    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Model key.</summary>
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }

    public required string Name { get; set; }

    /// <summary>Sampling interval in milliseconds; clamped to <see cref="MinimumIntervalMs"/> by <see cref="Interval"/>.</summary>
    public int IntervalMs { get; set; } = 1000;

    public ICollection<DatalogChannel> Channels { get; set; } = new List<DatalogChannel>();

    /// <summary>Channel slots in column order.</summary>
    public IReadOnlyList<DatalogChannel> OrderedChannels =>
        [.. this.Channels.OrderBy(c => c.Order)];

    /// <summary>Required by EF Core for materialization; all properties init.</summary>
    public Datalog()
    {
    }

    [SetsRequiredMembers]
    public Datalog(Datalog source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Channels are not copied; the caller copies the slots separately.
        Name = source.Name;
        IntervalMs = source.IntervalMs;
    }

    /// <summary>
    /// The clamp applies only here, and the stored value is never rewritten. For example,
    /// IntervalMs 10 gives 50 ms, and 0 or a negative value also gives 50 ms.
    /// </summary>
    public TimeSpan Interval => TimeSpan.FromMilliseconds(Math.Max(MinimumIntervalMs, this.IntervalMs));
}
