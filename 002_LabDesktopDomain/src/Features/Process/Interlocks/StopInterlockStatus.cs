using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Interlocks;

/// <summary>
/// Immutable runtime snapshot of ONE interlock's safety state for a unit.
/// </summary>
public sealed record StopInterlockStatus
{
    /// <summary>Unit the snapshot refers to.</summary>
    public required Guid UnitId { get; init; }

    /// <summary>Current safety state of the interlock for this unit.</summary>
    public StopInterlockState State { get; init; }

    /// <summary>Name of the source the interlock reads, or <c>null</c> when not bound.</summary>
    public string? SourceName { get; init; }

    /// <summary>
    /// Last value of the source at evaluation time, or <c>null</c> before the first scan.
    /// </summary>
    public bool? SourceValue { get; init; }

    /// <summary>
    /// <c>true</c> when the source's read reported a good quality at evaluation time.
    /// </summary>
    public bool QualityGood { get; init; } = true;

    /// <summary>
    /// <c>true</c> ⇒ trips when the source is <c>true</c>; <c>false</c> ⇒ trips when the source
    /// is <c>false</c>.
    /// </summary>
    public bool TripWhenTrue { get; init; } = true;

    /// <summary>Human-readable diagnostic.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// True while the interlock awaits a reset, the source reads good quality and its value is back
    /// on the non-tripping side.
    /// </summary>
    public bool CanRearm =>
        State == StopInterlockState.AwaitingReset && QualityGood && SourceValue == !TripWhenTrue;
}
