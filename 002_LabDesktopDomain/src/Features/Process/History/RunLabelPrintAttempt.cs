namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// A delivery attempt on a <see cref="RunLabelArtifact"/>. Several per artifact: the
/// original attempt and any re-sent copy are both kept and both shown (there is no
/// silent re-resolution from a changed source and no silent overwrite).
///
/// No archiving bit — a printed label is never archived.
/// </summary>
public sealed class RunLabelPrintAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The attempt records the queue name as text, so it stays readable after the printer
    /// configuration changes.
    /// </summary>
    public Guid ArtifactId { get; set; }
    public RunLabelArtifact? Artifact { get; set; }
    public required string PrinterQueueName { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null while the attempt is still in flight; Status and Error hold the outcome.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
    public LabelPrintAttemptStatus Status { get; set; }
    public string? Error { get; set; }
}
