/*
 * Feedback categories with explicit numbers, so reordering members keeps each value.
 */
namespace Lab.Desktop.Domain.Features.Feedback.Primitives;

public enum FeedbackKind
{
    Bug = 0,
    Suggestion = 1,
    DriverRequest = 2,
    Crash = 3,
}
