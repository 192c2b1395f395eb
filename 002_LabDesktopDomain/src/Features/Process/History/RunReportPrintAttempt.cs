namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// A delivery attempt on a <see cref="RunReportArtifact"/> — reuses the label outcome
/// vocabulary rather than restating it. Several per artifact: the
/// original attempt and any retry are both kept and both shown.
/// </summary>
public sealed class RunReportPrintAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The same shape as the label attempt, but kept as a separate table tied to the report
    /// artifact.
    /// </summary>
    public Guid ArtifactId { get; set; }
    public RunReportArtifact? Artifact { get; set; }
    public required string PrinterQueueName { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }
    public LabelPrintAttemptStatus Status { get; set; }
    public string? Error { get; set; }
}
