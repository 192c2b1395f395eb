using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The header line for a scan that met a failed child: the error reads
/// <i>what</i>, the names read <i>which</i>. Three names to a line, the rest a
/// count.
/// </summary>
public static class ConnectorErrorSummary
{
    public const int NamesShown = 3;

    public static string Of(
        IReadOnlyList<string> names, string oneKey, string manyKey, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(text);

        // No failed children means no header line at all.
        if (names.Count == 0)
            return string.Empty;

        var joined = names[0];
        // Names are folded pairwise through the join text, so three names become join(join(a, b),
        // c).
        for (var index = 1; index < Math.Min(names.Count, NamesShown); index++)
            joined = text["ErrorSummary_NameJoin", joined, names[index]].Value;
        // Beyond three names the rest become one count; with five names the tail reads as two
        // more, joined after the third.
        if (names.Count > NamesShown)
            joined = text["ErrorSummary_NameJoin",
                joined, text["ErrorSummary_More", names.Count - NamesShown].Value].Value;

        // A single name uses the one-key text; otherwise the total count is passed alongside the
        // joined names.
        return names.Count == 1
            ? text[oneKey, joined].Value
            : text[manyKey, names.Count, joined].Value;
    }
}
