using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Productivity;

/// <summary>
/// Productivity figures for one unit over one period, with a summary, per-quantity figures and
/// per-procedure figures.
/// </summary>
public sealed record UnitProductivitySnapshot(
    Guid UnitId,
    ProductivityPeriod Period,
    DateTimeOffset From,
    DateTimeOffset To,
    bool IsReady,
    ProductivityMetricsSnapshot Summary,
    IReadOnlyList<ProductivityQuantitySnapshot> Quantities,
    IReadOnlyList<ProcedureProductivitySnapshot> Procedures
)
{
    /// <summary>
    /// Build a placeholder snapshot whose <see cref="IsReady"/> is false.
    /// </summary>
    public static UnitProductivitySnapshot Unavailable(
        Guid unitId,
        ProductivityPeriod period
    )
    {
        // From and To are both set to the current time, so an unavailable snapshot covers a
        // zero-length range.
        var now = DateTimeOffset.Now;
        // Empty lists rather than null, so callers can enumerate without checks and HasRecords
        // comes out false.
        return new UnitProductivitySnapshot(
            UnitId: unitId,
            Period: period,
            From: now,
            To: now,
            IsReady: false,
            Summary: ProductivityMetricsSnapshot.Empty,
            Quantities: Array.Empty<ProductivityQuantitySnapshot>(),
            Procedures: Array.Empty<ProcedureProductivitySnapshot>()
        );
    }

    /// <summary>
    /// True when the summary or any procedure contains at least one record.
    /// </summary>
    public bool HasRecords => Summary.Outcomes.HasRecords || Procedures.Any(procedure =>
        procedure.Metrics.Outcomes.HasRecords);
}
