/*
 * Immutable record pairing an update's version string with its notes text, compared by value.
 */
namespace Admission;

internal sealed record AppUpdateCandidate(string Version, string NotesMarkdown);
