/*
 * Exposes two read-only MCP tools, help_search and help_read, which pass their arguments to the
 * injected help library and reshape its result into anonymous objects; neither does any lookup
 * itself. When the library reports a failure, each tool returns an McpToolSupport error. The
 * error's message is the library's diagnostic, or the failure name when there is none. Its hint
 * comes from Hint, chosen by the failure kind, the cultures the help carries and, for reads, the
 * suggested slugs. Both answers echo the version and the resolved and station cultures, so the
 * caller can tell which language the text is in.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Shell;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The documentation the application ships as Help: lets a model behind this
/// server answer how to use the app from the text of the version running here,
/// the same articles the Help panel shows, instead of from memory.
/// </summary>
[McpServerToolType]
public sealed class HelpTools
{
    /// <summary>
    /// The only dependency; the tools keep no state of their own between calls.
    /// </summary>
    private readonly IHelpLibrary _help;

    /// <summary>Creates the tools over the documentation this installation ships.</summary>
    public HelpTools(IHelpLibrary help)
        => _help = help;

    /// <summary>Searches the documentation, or lists its articles when given no question.</summary>
    [McpServerTool(Name = "help_search", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Finds articles in Fentatia Lab's own documentation, the help written for the exact version "
        + "running here (the same articles the app's Help panel opens). Returns each article's "
        + "slug, title, summary and, for a query, the sections where the words appear, best match "
        + "first. Omit 'query' to list every article (one per page, panel and tab of the app, plus "
        + "the drivers and the dashboard components). Call this before answering any question "
        + "about how the app works (a page, a field, a button, how to set something up), then "
        + "read the best article with help_read; never invent a step the documentation does not "
        + "describe. Articles are in the station's interface language by default, so button and "
        + "field names match what the user sees; the words of the query should be in that "
        + "language too (the answer names it in 'culture').")]
    public object HelpSearch(
        [Description("Words to look for in titles, summaries, section headings and text, e.g. 'alarm acknowledge' or 'modbus tcp'. Case and accents are ignored. Omit to list every article.")]
        string? query = null,
        [Description("Culture to read, one of the cultures the help carries (listed in every answer), e.g. 'en' or 'pt-BR'. Omit for the station's own interface language.")]
        string? culture = null,
        [Description("How many matches to return (default 10, max 50). Ignored when listing.")]
        int? limit = null)
    {
        // Only the default of 10 is applied here; this method sets no upper bound on limit and
        // passes a null query straight through for listing.
        var result = _help.Search(query, culture, limit ?? 10);
        // A failure takes precedence over any articles in the result, and a diagnostic, when
        // present, is preferred over the failure's enum name.
        if (result.Failure is { } failure)
            return McpToolSupport.Error(result.Diagnostic ?? failure.ToString(), Hint(failure, result.Cultures));
        // articles is a deferred Select, enumerated when the answer is serialized; each article
        // carries only the fields a listing needs, not its text.
        return new
        {
            version = result.Version,
            productVersion = result.ProductVersion,
            culture = result.Culture,
            stationCulture = result.StationCulture,
            cultures = result.Cultures,
            count = result.Total,
            articles = result.Articles.Select(article => new
            {
                slug = article.Slug,
                title = article.Title,
                summary = article.Summary,
                matchedSections = article.MatchedSections
            })
        };
    }

    /// <summary>Returns one whole article, plain text with its sections marked.</summary>
    [McpServerTool(Name = "help_read", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Reads one whole article of Fentatia Lab's own documentation for the running version, as plain "
        + "text: the title, the summary, the list of sections and the body, where each section "
        + "opens on a '## Heading' line, lists keep their bullets and tables read one row per "
        + "line with cells between '|'. 'related' names the other articles it links to, readable "
        + "with this same tool. Take the slug from help_search. Answer from what the article "
        + "says, in its terms; if it does not cover the question, say so rather than guessing.")]
    public object HelpRead(
        [Description("The article's slug as help_search returns it, e.g. 'logic-alarms'. A file name ('logic-alarms.html') or a section address ('logic-alarms#behavior') is accepted; the whole article is returned.")]
        string article,
        [Description("Culture to read, one of the cultures the help carries (listed in every answer). Omit for the station's own interface language.")]
        string? culture = null)
    {
        var result = _help.Read(article, culture);
        // A result with no failure code but also no article is still treated as an error, so the
        // caller never receives a body built from a null article.
        if (result.Failure is { } failure || result.Article is null)
        {
            // Worked case: Failure null and Article null give ArticleMissing, so Hint offers the
            // closest slugs or points the caller to help_search.
            var reason = result.Failure ?? HelpLookupFailure.ArticleMissing;
            // The suggested slugs are passed for every failure, but Hint only uses them in the
            // ArticleMissing case.
            return McpToolSupport.Error(result.Diagnostic ?? reason.ToString(),
                Hint(reason, result.Cultures, result.Suggestions.Select(suggestion => suggestion.Slug).ToArray()));
        }
        // Not null here, because the branch above returns whenever Article is null.
        var full = result.Article;
        // Returns the whole article. related holds slugs that can be passed back to this same
        // tool.
        return new
        {
            version = result.Version,
            productVersion = result.ProductVersion,
            culture = result.Culture,
            stationCulture = result.StationCulture,
            slug = full.Slug,
            title = full.Title,
            summary = full.Summary,
            sections = full.Sections,
            text = full.Text,
            related = full.Related
        };
    }

    /// <summary>The usual way out of a lookup failure, in terms the model can act on.</summary>
    private static string Hint(HelpLookupFailure failure, IReadOnlyList<string> cultures, IReadOnlyList<string>? suggestions = null)
        => failure switch
        {
            HelpLookupFailure.CultureMissing when cultures.Count > 0 =>
                "The help carries these cultures: " + string.Join(", ", cultures)
                + ". Call again with one of them as 'culture', and tell the user the documentation is not available in the language asked for.",
            HelpLookupFailure.ArticleMissing =>
                suggestions is { Count: > 0 }
                    ? "Closest articles: " + string.Join(", ", suggestions) + ". help_search with no query lists every slug."
                    : "Call help_search to find the article's slug; with no query it lists every article.",
            _ => "This installation carries no readable help for its version, so the documentation "
                 + "cannot be consulted here; say so rather than answering from memory, and point the "
                 + "user to the Help panel or the documentation on the website."
        };
}
