using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// A live operator comment tagged with the time at which it was entered, or a post-run note.
/// Distinct from an automation <see cref="RunAnnotation"/>: an operator comment is a user
/// statement about a moment or period of the run.
/// </summary>
public sealed class RunComment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Text { get; set; }
    /// <summary>
    /// For a post-run note this stays the original entry time; edits go to EditedAt.
    /// </summary>
    public DateTimeOffset At { get; set; }

    /// <summary>
    /// Author of the comment. Legacy/demo runs may have no author; the
    /// setter maintains all three columns as a unit.
    /// </summary>
    public RunActorKind? AuthorKind { get; set; }
    public Guid? AuthorUserId { get; set; }
    public string? AuthorUserName { get; set; }
    public RunActor? Author
    {
        // AuthorKind alone decides whether an author exists; legacy rows with no kind read as
        // authorless.
        get => AuthorKind is { } kind ? new RunActor(kind, AuthorUserId, AuthorUserName) : null;
        set
        {
            // Assigning null clears all three author columns together.
            AuthorKind = value?.Kind;
            AuthorUserId = value?.UserId;
            AuthorUserName = value?.UserName;
        }
    }

    /// <summary>
    /// <c>true</c> for a comment entered AFTER the run ended.
    /// </summary>
    public bool IsPostRun { get; set; }

    /// <summary>
    /// Timestamp of a later edit of a post-run note; the original <see cref="At"/> is preserved.
    /// </summary>
    public DateTimeOffset? EditedAt { get; set; }
}
