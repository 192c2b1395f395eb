/*
 * Rewrites one SVG fragment so that each element ID carries an instance prefix and every local
 * reference to those IDs follows the rename. Apply parses the markup and builds a map from each
 * authored ID to its prefixed form. It then walks every element again, renaming id attributes and
 * patching href targets, aria ID lists and url(#...) references. ElementId produces the same
 * prefix-dash form, so callers can address a renamed element.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>
/// Prefixes every local element ID and reference in one symbol instance.
/// </summary>
public static partial class SvgInstanceNamespace
{
    public static string Apply(string markup, string prefix)
    {
        // Blank markup returns before the prefix check, so an invalid prefix is not reported for
        // empty input.
        if (string.IsNullOrWhiteSpace(markup))
        {
            return string.Empty;
        }
        if (!SafePrefix().IsMatch(prefix))
        {
            throw new ArgumentException("SVG instance prefix is invalid.", nameof(prefix));
        }
        // Malformed XML makes Parse throw, and whitespace is preserved so the artwork's text
        // layout survives the round trip.
        var document = XDocument.Parse(markup, LoadOptions.PreserveWhitespace);
        if (document.Root == null)
        {
            return string.Empty;
        }
        // Maps every authored ID to its prefixed form; for example, prefix "p1" and id "grad" give
        // "p1-grad". A repeated id makes ToDictionary throw.
        var ids = document.Root.DescendantsAndSelf()
            .Select(static element => element.Attribute("id")?.Value)
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Select(static id => id!)
            .ToDictionary(id => id, id => prefix + "-" + id, StringComparer.Ordinal);
        foreach (var element in document.Root.DescendantsAndSelf())
        {
            var idAttribute = element.Attribute("id");
            if (idAttribute != null && ids.TryGetValue(idAttribute.Value, out var renamedId))
            {
                idAttribute.Value = renamedId;
            }
            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name.LocalName == "id")
                {
                    continue;
                }
                // For space-separated ID lists, each known ID is renamed and unknown tokens are
                // kept, then the list is rejoined with single spaces.
                if (attribute.Name.LocalName is "aria-labelledby" or "aria-describedby")
                {
                    attribute.Value = string.Join(' ', attribute.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(idref => ids.GetValueOrDefault(idref, idref)));
                }
                else if (attribute.Name.LocalName == "href" && attribute.Value.StartsWith('#') && ids.TryGetValue(attribute.Value[1..], out var renamedReference))
                {
                    // Matching on the local name covers both plain href and xlink:href, so "#grad"
                    // becomes "#p1-grad"; unknown targets stay as they are.
                    attribute.Value = "#" + renamedReference;
                }
                else
                {
                    // In every other attribute, such as fill or style, each url(#id) with a known
                    // ID is rewritten. The quote style is kept but spaces inside the parentheses
                    // are dropped, so url( '#grad' ) becomes url('#p1-grad'). IDs the pattern
                    // cannot match, such as those starting with a digit, are left unchanged.
                    attribute.Value = InternalUrl().Replace(attribute.Value, match =>
                        ids.TryGetValue(match.Groups["id"].Value, out var renamed)
                            ? $"url({match.Groups["quote"].Value}#{renamed}{match.Groups["quote"].Value})"
                            : match.Value);
                }
            }
        }
        // Output is written without indentation, so the preserved whitespace is not altered.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Builds the same form as Apply, so a caller can predict the renamed ID of an authored
    /// element.
    /// </summary>
    public static string ElementId(string prefix, string authoredId) => prefix + "-" + authoredId;

    /// <summary>
    /// A valid prefix is a letter or underscore followed by up to 127 letters, digits, underscores
    /// or hyphens.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafePrefix();

    [GeneratedRegex("url\\(\\s*(?<quote>['\"]?)#(?<id>[A-Za-z_][A-Za-z0-9_.:-]{0,127})\\k<quote>\\s*\\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InternalUrl();
}
