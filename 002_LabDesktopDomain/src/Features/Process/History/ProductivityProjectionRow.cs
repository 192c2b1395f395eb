/*
 * Holds one productivity occurrence in row form. FromRecord builds it from a RunProductivityRecord
 * by copying that record's fields one for one. Duration is worked out from the copied times each
 * time it is read, not stored.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.History;

public sealed class ProductivityProjectionRow
{
    public required string OccurrenceKey { get; set; }
    public Guid SessionId { get; set; }
    /// <summary>
    /// Set from the source record's Id, so a row can be traced back to it even when SessionId has
    /// been replaced.
    /// </summary>
    public Guid SourceRecordId { get; set; }
    public Guid ModelId { get; set; }
    public Guid UnitId { get; set; }
    public Guid ProcedureId { get; set; }
    public required string ModelName { get; set; }
    public required string UnitName { get; set; }
    public required string ProcedureName { get; set; }
    public int? CycleIndex { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public bool IsCompleted { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public double Quantity { get; set; }
    public required string OutputUnit { get; set; }
    public double? ReferenceOutputRatePerHour { get; set; }
    public ProductivityOutcome Outcome { get; set; }
    /// <summary>
    /// Null until CompletedAt is set. Otherwise it is CompletedAt minus StartedAt: a start at 10:00
    /// and a completion at 10:45 give 45 minutes.
    /// </summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;

    /// <summary>
    /// A non-null indexSessionId replaces the record's own SessionId in the row. Every other field
    /// is copied unchanged.
    /// </summary>
    public static ProductivityProjectionRow FromRecord(RunProductivityRecord record, Guid? indexSessionId = null) => new()
    {
        SessionId = indexSessionId ?? record.SessionId, OccurrenceKey = record.OccurrenceKey, SourceRecordId = record.Id,
        ModelId = record.ModelId, UnitId = record.UnitId, ProcedureId = record.ProcedureId,
        ModelName = record.ModelName, UnitName = record.UnitName, ProcedureName = record.ProcedureName,
        CycleIndex = record.CycleIndex, StartedAt = record.StartedAt, IsCompleted = record.IsCompleted,
        CompletedAt = record.CompletedAt, Quantity = record.Quantity, OutputUnit = record.OutputUnit,
        ReferenceOutputRatePerHour = record.ReferenceOutputRatePerHour, Outcome = record.Outcome,
    };
}
