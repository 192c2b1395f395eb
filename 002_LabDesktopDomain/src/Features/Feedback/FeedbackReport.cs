using Lab.Desktop.Domain.Features.Feedback.Primitives;

namespace Lab.Desktop.Domain.Features.Feedback;

/// <summary>
/// A bug, complaint, or change request a person chose to let the company see.
/// </summary>
/// <remarks>
/// The capture is the screen as it stood when they asked.
/// </remarks>
public sealed record FeedbackReport
{
    /// <inheritdoc cref="FeedbackReport"/>
    public FeedbackReport()
    {
        // Set before the object initializer runs, so an initializer that sets OccurredAt replaces
        // this default.
        OccurredAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Required members must be set at construction, so a report never lacks a kind or a summary.
    /// </summary>
    public required FeedbackKind Kind { get; init; }

    /// <summary>The one-line statement of what is wrong or what is wanted.</summary>
    public required string Summary { get; init; }

    /// <summary>What the person did just before, in their own words. Optional.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Optional, so a report still goes out where the version is not known.
    /// </summary>
    public string? AppVersion { get; init; }

    /// <summary>Which tier sent it, eg <c>LabManager</c>, so one channel serves all of them.</summary>
    public string? Source { get; init; }

    /// <summary>
    /// Filled by the constructor with the moment the report was made.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; }

    /// <summary>
    /// True when the person declined to have their name travel with it.
    /// </summary>
    public bool Anonymous { get; init; }

    /// <summary>The screen as it stood, or nothing where capturing it failed.</summary>
    /// <remarks>A failed capture does not withhold the report -- the words usually suffice.</remarks>
    public byte[]? Capture { get; init; }
}
