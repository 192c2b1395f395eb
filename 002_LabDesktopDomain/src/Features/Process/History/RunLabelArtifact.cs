namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// The printable label frozen on a run.
///
/// Owns its values and bytes outright — no reference to the model it was made from,
/// so a deleted <see cref="LabelTemplate"/> never breaks an old run and imported runs
/// can carry labels.
///
/// Originals are intrinsically non-regenerable: some markers capture at <c>EndOfRun</c>
/// and no value survives for re-resolution. A print-time reprint of the same bytes is
/// sent as a <i>second</i> attempt on this artifact.
/// </summary>
public sealed class RunLabelArtifact
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The source ids are optional and are not navigations, so they can outlive the command or
    /// template they name.
    /// </summary>
    public Guid? SourceCommandId { get; set; }
    public Guid? SourceTemplateId { get; set; }
    public required string ActionName { get; set; }
    public required string TemplateName { get; set; }

    public string? TemplateSourceFileName { get; set; }
    /// <summary>
    /// With the file name, this records which template contents produced the bytes after the
    /// template itself is gone.
    /// </summary>
    public string? TemplateContentHash { get; set; }

    public ProcessActionTrigger Trigger { get; set; }
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The generated TSPL. Null when generation failed.</summary>
    public byte[]? Commands { get; set; }

    /// <summary>
    /// Set when Commands is null, so a failed generation is still recorded on the run rather than
    /// dropped.
    /// </summary>
    public string? GenerationError { get; set; }

    public ICollection<RunLabelResolvedValue> Values { get; set; } = new List<RunLabelResolvedValue>();
    /// <summary>
    /// A reprint adds an entry here; earlier attempts are never replaced.
    /// </summary>
    public ICollection<RunLabelPrintAttempt> Attempts { get; set; } = new List<RunLabelPrintAttempt>();
}
