namespace Admission;

/// <summary>
/// Outcome of an SVG sanitization pass: the retained markup, the ids it declares,
/// the element names per id, the pivot element ids and any violations found.
/// </summary>
internal sealed record SvgSanitizationResult(
    string Markup,
    IReadOnlySet<string> Ids,
    IReadOnlyDictionary<string, string> ElementNames,
    IReadOnlySet<string> PivotElementIds,
    IReadOnlyList<string> Violations);
