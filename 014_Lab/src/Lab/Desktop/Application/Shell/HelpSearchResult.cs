namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The Help index lookup reported as data instead of a transport exception, so a stale binary, a
/// lost connection, an unusable body, and a missing catalog are each shown where they occurred
/// rather than collapsing into "no result" or an unhandled fault.
/// </summary>
public sealed record HelpSearchResult(
    string? Version,
    string? ProductVersion,
    string? Culture,
    string? StationCulture,
    IReadOnlyList<string> Cultures,
    int Total,
    IReadOnlyList<HelpArticleSummary> Articles,
    HelpLookupFailure? Failure,
    string? Diagnostic);
