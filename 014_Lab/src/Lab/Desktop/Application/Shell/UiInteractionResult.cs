/*
 * Reports an interaction's success and message; Candidates is null unless the caller supplies a
 * list.
 */
namespace Lab.Desktop.Application.Shell;

public sealed record UiInteractionResult(bool Success, string Message, IReadOnlyList<string>? Candidates = null);
