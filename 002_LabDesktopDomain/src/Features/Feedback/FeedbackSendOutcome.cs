namespace Lab.Desktop.Domain.Features.Feedback;

/// <summary>
/// What handing a report to the pipe came to: accepted, or not, and why.
/// </summary>
public sealed record FeedbackSendOutcome(bool Accepted, string? Error, bool CaptureDropped = false);
