/*
 * Holds the outcome of one criterion evaluated over one cycle. It covers the names and limit text,
 * severity, sample counts and measured values, linked back by SourceCriterionId.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.History;

public sealed class RunCriterionResult
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceCriterionId { get; set; }
    public int CycleIndex { get; set; }
    /// <summary>
    /// One-based for display, so CycleIndex 0 shows as cycle 1.
    /// </summary>
    public int CycleNumber => CycleIndex + 1;
    public required string CriterionName { get; set; }
    public required string ChannelName { get; set; }
    public required string Limits { get; set; }
    public CriterionSeverity Severity { get; set; }
    public CriterionOutcome Outcome { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset? WindowStartedAt { get; set; }
    public DateTimeOffset ClosedAt { get; set; }
    public int SamplesEvaluated { get; set; }
    public int SamplesOut { get; set; }
    public int SamplesUnavailable { get; set; }
    public int SamplesInvalid { get; set; }
    public double? WorstExcursion { get; set; }
    public double? Value { get; set; }
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, on a new instance.
    /// </summary>
    public List<string> AffectedChannelNames { get; set; } = new();
}
