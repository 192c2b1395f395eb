namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// The export/print action's frozen report rendition.
///
/// Every side-effecting action freezes a copy on the run so print/export re-renders the
/// run's copy, never a live recompose. <see cref="TemplateName"/> is frozen as text so
/// the artifact is self-contained after the source template is deleted.
/// </summary>
public sealed class RunReportArtifact
{
    /// <summary>The characters the host platform forbids in a file name.</summary>
    private static readonly char[] InvalidFileNameCharacters = Path.GetInvalidFileNameChars();

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? SourceCommandId { get; set; }
    public Guid? SourceTemplateId { get; set; }
    public required string ActionName { get; set; }
    public required string TemplateName { get; set; }
    /// <summary>
    /// Checked with NamesPublishedFile before it is used as a path component.
    /// </summary>
    public required string ReportFileName { get; set; }
    public ProcessActionTrigger Trigger { get; set; }
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The frozen report bytes; null when none are kept.</summary>
    public byte[]? Content { get; set; }

    /// <summary>
    /// The content length recorded when the artifact was frozen, kept independently
    /// of whether the bytes are still present.
    /// </summary>
    public long KeptByteCount { get; set; }

    public ICollection<RunReportPrintAttempt> Attempts { get; set; } = new List<RunReportPrintAttempt>();

    /// <summary>
    /// Whether this artifact is frozen: it carries non-empty content or a recorded
    /// <see cref="KeptByteCount"/>.
    /// </summary>
    public bool IsFrozen {
        get {
            var content = Content;
            // An empty array counts as frozen only when a byte count was recorded.
            return (content is { Length: > 0 }) || KeptByteCount > 0;
        }
    }

    /// <summary>
    /// The kept size: the content length when bytes are present, otherwise
    /// <see cref="KeptByteCount"/>.
    /// </summary>
    public long FrozenByteCount {
        get {
            var content = Content;
            // A present but empty array reports 0, even if KeptByteCount was set.
            return content is null ? KeptByteCount : content.Length;
        }
    }

    /// <summary>
    /// Whether a stored report file name is one componentless file name: not blank,
    /// not a dot segment, and free of the platform's invalid file-name characters.
    /// </summary>
    public static bool NamesPublishedFile(string? storedFileName) {
        if (string.IsNullOrWhiteSpace(storedFileName)) { return false; }
        // A dot segment passes the component check below on its own, so it is refused explicitly.
        if (storedFileName is "." or "..") { return false; }
        // Rejects separators and other characters the platform forbids, so the name cannot escape
        // its directory.
        if (storedFileName.AsSpan().IndexOfAny(InvalidFileNameCharacters) >= 0) { return false; }
        // As a final check, the name must equal its own last path component. For example,
        // "a/b.pdf" yields "b.pdf" and is refused.
        return string.Equals(Path.GetFileName(storedFileName), storedFileName, StringComparison.Ordinal);
    }
}
