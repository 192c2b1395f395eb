namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// One unit-cycle's productivity attribution on a run.
///
/// A value, not a view: identities and display names are frozen alongside the Ids so
/// the record renders without the model and survives model edits or deletion (FR-6).
/// </summary>
/// <remarks>
/// The live reports key cycles by <c>(Cycle.OccurrenceKey, Cycle.Ordinal)</c>; the
/// frozen <see cref="CycleIndex"/> is that ordinal (renumbered on import).
///
/// Duration is deliberately not a stored field — it is the endpoint subtraction,
/// computed from <see cref="StartedAt"/>/<see cref="CompletedAt"/>, so the p3 import
/// renumber never has to keep a persisted value in step.
/// </remarks>
public sealed class RunProductivityRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The model, unit and procedure ids below have names frozen beside them, so the record renders
    /// even if those entities are deleted.
    /// </summary>
    public Guid SessionId { get; set; }

    /// <summary>Live cycle-key part 1: the procedure's occurrence-instance identity.</summary>
    public required string OccurrenceKey { get; set; }

    public Guid ModelId { get; set; }
    public Guid UnitId { get; set; }
    public Guid ProcedureId { get; set; }
    public required string ModelName { get; set; }
    public required string UnitName { get; set; }
    public required string ProcedureName { get; set; }

    /// <summary>Live cycle-key part 2: the per-procedure ordinal; null = whole single-shot unit.</summary>
    public int? CycleIndex { get; set; }

    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Kept alongside CompletedAt; the code does not tie the two together.
    /// </summary>
    public bool IsCompleted { get; set; }

    /// <summary>Null for an in-progress cycle that never completed (no duration, no rate).</summary>
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>The procedure's declared <see cref="OutputQuantity.Quantity"/> (>= 1).</summary>
    public double Quantity { get; set; }

    /// <summary>The procedure's declared <see cref="OutputQuantity.Unit"/>.</summary>
    public required string OutputUnit { get; set; }

    /// <summary>
    /// Optional, since a procedure need not declare a reference rate.
    /// </summary>
    public double? ReferenceOutputRatePerHour { get; set; }
    public ProductivityOutcome Outcome { get; set; }

    /// <summary>Completion minus start; null while the cycle has not completed.</summary>
    public TimeSpan? Duration => CompletedAt - StartedAt;
}
