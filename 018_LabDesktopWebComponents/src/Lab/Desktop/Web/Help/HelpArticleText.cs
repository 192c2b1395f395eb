/*
 * Reduces one exported help page to a HelpArticle. Parse takes the title, summary and contents
 * list out by pattern and cuts them from the article body. It then hands the rest to Convert.
 * Convert walks every tag match in order: the text between tags goes through Append, and each
 * recognised tag becomes Markdown-like line breaks, bullets, table pipes or code fences. Along the
 * way it tracks list nesting, table cells, preformatted depth and the open heading. The same pass
 * gathers links to other local articles into the related list.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Help;

/// <summary>
/// Turns an exported help page into the plain, Markdown-like text of its article.
///
/// The help site is a static site, written in another project, which carries its own navigation,
/// footers and colour scheme. When it is embedded the parts that would only confuse in a drawer
/// stay behind, and so does every fragment of markup.
///
/// The export is well formed by construction, so a small hand written scanner is enough. It is not
/// a general purpose HTML parser and does not pretend to be: it understands <em>this site's</em>
/// markup.
/// </summary>
internal static class HelpArticleText
{
    private const RegexOptions Options =
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    private static readonly Regex Heading1 = new("<h1\\b[^>]*>(?<text>.*?)</h1>", Options);
    private static readonly Regex DocumentTitle = new("<title>(?<text>.*?)</title>", Options);
    private static readonly Regex SummaryParagraph = new("<p\\b[^>]*class=\"help-summary\"[^>]*>(?<text>.*?)</p>", Options);
    private static readonly Regex Contents = new("<nav\\b[^>]*class=\"help-toc\"[^>]*>(?<list>.*?)</nav>", Options);
    private static readonly Regex ContentsEntry = new("<a\\b[^>]*>(?<text>.*?)</a>", Options);
    /// <summary>
    /// Greedy, unlike the lazy patterns above, so the body runs to the last closing article tag and
    /// a nested element of the same name cannot cut it short.
    /// </summary>
    private static readonly Regex ArticleBody = new("<article\\b[^>]*>(?<body>.*)</article>", Options);
    private static readonly Regex DocumentBody = new("<body\\b[^>]*>(?<body>.*)</body>", Options);
    private static readonly Regex Comment = new("<!--.*?-->", Options);
    /// <summary>
    /// Matches opening and closing tags alike, and "close" is set only for a closing tag.
    /// </summary>
    private static readonly Regex Tag = new("<(?<close>/)?(?<name>[a-zA-Z][a-zA-Z0-9]*)(?<attributes>[^>]*)>", Options);
    private static readonly Regex Href = new("\\bhref\\s*=\\s*\"(?<url>[^\"]*)\"", Options);

    /// <summary>An article page: "{slug}.html" plus an optional fragment.</summary>
    private static readonly Regex ArticleLink = new(
        "^(?<slug>[a-zA-Z0-9][a-zA-Z0-9-]*)\\.html(?:#.*)?$", RegexOptions.CultureInvariant);

    private static readonly Regex Whitespace = new("\\s+", RegexOptions.CultureInvariant);
    private static readonly Regex BlankLines = new("\\n{3,}", RegexOptions.CultureInvariant);

    /// <summary>Turns one exported document into the text of its article.</summary>
    public static HelpArticle Parse(string slug, string html)
    {
        ArgumentNullException.ThrowIfNull(slug);
        // Comments are removed first so commented-out markup matches none of the patterns below; a
        // null page is treated as empty.
        html = Comment.Replace(html ?? string.Empty, string.Empty);

        var heading = Heading1.Match(html);
        var title = Inline(heading.Success
            ? heading.Groups["text"].Value
            : DocumentTitle.Match(html).Groups["text"].Value);
        // Both sources can be empty, for instance on an empty page, and then the slug stands as
        // the title.
        if (title.Length == 0) title = slug;

        var summary = SummaryParagraph.Match(html);
        var summaryText = summary.Success ? Inline(summary.Groups["text"].Value) : string.Empty;

        var contents = Contents.Match(html);
        var outline = contents.Success
            ? ContentsEntry.Matches(contents.Groups["list"].Value)
                .Select(entry => Inline(entry.Groups["text"].Value))
                .Where(entry => entry.Length > 0)
                .ToList()
            : [];

        // The running text, without the title, the summary and the contents, which are kept apart
        // above.
        var body = ArticleBody.Match(html);
        var content = body.Success
            ? body.Groups["body"].Value
            : DocumentBody.Match(html) is { Success: true } document ? document.Groups["body"].Value : html;

        // The first h1 supplied the title, so it is removed to avoid showing it twice; when the
        // title came from the title element, the body has no h1 and nothing is removed.
        content = Heading1.Replace(content, string.Empty, count: 1);
        content = SummaryParagraph.Replace(content, string.Empty, count: 1);
        content = Contents.Replace(content, string.Empty, count: 1);

        var related = new List<string>();
        // When the page has no contents list, the empty outline list itself is passed as the
        // heading sink, so Convert fills it with the level-two headings and the returned article
        // carries them; otherwise null leaves the exported list untouched.
        var text = Convert(content, slug, related, outline.Count == 0 ? outline : null);

        return new HelpArticle(slug, title, summaryText, outline, text, related);
    }

    /// <summary>A fragment of markup, as the text it shows.</summary>
    internal static string Inline(string html)
        => Whitespace.Replace(WebUtility.HtmlDecode(Tag.Replace(html ?? string.Empty, string.Empty)), " ").Trim();

    private static string Convert(
        string body, string slug, List<string> related, List<string>? headings)
    {
        var output = new StringBuilder();
        // One entry per open list, innermost on top: whether it is numbered and how many items it
        // has numbered so far.
        var lists = new Stack<(bool ordered, int next)>();
        // A depth counter rather than a flag, so a nested pre cannot end verbatim mode at its
        // inner closing tag.
        var preformatted = 0;
        var cells = 0;
        var inCell = false;
        var inHead = false;
        var headingLevel = 0;
        var headingText = new StringBuilder();
        var position = 0;

        foreach (Match tag in Tag.Matches(body))
        {
            // Text before this tag must be emitted under the state left by earlier tags, so it is
            // written before the switch changes that state.
            Append(body[position..tag.Index]);
            position = tag.Index + tag.Length;

            var name = tag.Groups["name"].Value.ToLowerInvariant();
            var closing = tag.Groups["close"].Success;

            switch (name)
            {
                case "h2" or "h3" or "h4" or "h5" or "h6":
                    // Headings break the flow on both the opening and the closing tag, so each
                    // heading sits on its own line between blank lines.
                    Block(2);
                    if (!closing)
                    {
                        // The digit in the tag name gives the level, e.g. h3 gives 3 and the line
                        // starts with "### ".
                        headingLevel = name[1] - '0';
                        headingText.Clear();
                        output.Append('#', headingLevel).Append(' ');
                        break;
                    }

                    // Only level-two headings feed the outline, and only when Parse asked for
                    // them, e.g. "<h2>Set  up</h2>" adds "Set up".
                    if (headingLevel == 2 && headings is not null && headingText.Length > 0)
                        headings.Add(Whitespace.Replace(headingText.ToString(), " ").Trim());
                    headingLevel = 0;
                    break;
                case "blockquote" or "div" or "p":
                    // Inside a list a paragraph does not break the line, so a p within an li stays
                    // on the item's bullet line.
                    if (lists.Count == 0) Block(2);
                    break;
                case "ul" or "ol":
                    if (!closing)
                    {
                        // A top-level list is set off by a blank line, while a nested list only
                        // starts a new line under its parent item.
                        Block(lists.Count == 0 ? 2 : 1);
                        lists.Push((name == "ol", 0));
                    }
                    else if (lists.Count > 0)
                    {
                        lists.Pop();
                        Block(lists.Count == 0 ? 2 : 1);
                    }
                    break;
                case "li":
                    if (closing) break;
                    Block(1);
                    // Inside a table cell an item gets only the separating space from Block, not a
                    // bullet, so the cell stays on one row.
                    if (inCell) break;

                    // Two spaces per level below the outermost: depth 1 gets none and depth 3 gets
                    // four. An item outside any list counts as depth 1.
                    output.Append(' ', 2 * (Math.Max(lists.Count, 1) - 1));
                    if (lists.Count > 0 && lists.Peek().ordered)
                    {
                        // The stack holds value tuples, so the counter is advanced by replacing
                        // the top entry; the first item prints "1. ".
                        var (ordered, next) = lists.Pop();
                        lists.Push((ordered, next + 1));
                        output.Append(next + 1).Append(". ");
                    }
                    else
                    {
                        output.Append("- ");
                    }
                    break;
                case "table":
                    Block(2);
                    break;
                case "thead":
                    inHead = !closing;
                    break;
                case "tr":
                    if (!closing)
                    {
                        Block(1);
                        output.Append('|');
                        cells = 0;
                    }
                    else if (inHead && cells > 0)
                    {
                        // One rule under the header row.
                        output.Append('\n').Append('|');
                        // One divider per cell counted in the row, e.g. three header cells give "|
                        // --- | --- | --- |".
                        for (var column = 0; column < cells; column++) output.Append(" --- |");
                    }
                    break;
                case "th" or "td":
                    if (!closing)
                    {
                        inCell = true;
                        output.Append(' ');
                    }
                    else
                    {
                        // Trailing spaces left by the cell's text or by Block are dropped before
                        // the closing pipe.
                        EndLine();
                        output.Append(" |");
                        inCell = false;
                        cells++;
                    }
                    break;
                case "pre":
                    if (!closing)
                    {
                        Block(2);
                        output.Append("```\n");
                        preformatted++;
                    }
                    else
                    {
                        preformatted = Math.Max(0, preformatted - 1);
                        Block(1);
                        output.Append("```");
                        Block(2);
                    }
                    break;
                case "code":
                    // The same backtick is written for the opening and the closing tag, so inline
                    // code becomes `x`. Inside a pre block the fence already marks it.
                    if (preformatted == 0) output.Append('`');
                    break;
                case "br":
                    Block(1);
                    break;
                case "hr":
                    Block(2);
                    output.Append("---");
                    Block(2);
                    break;
                case "a":
                    if (closing) break;

                    var href = Href.Match(tag.Groups["attributes"].Value);
                    if (!href.Success) break;

                    // The href is decoded before matching, so "&amp;" in a fragment does not stop
                    // the link from matching. Only local "slug.html" links count.
                    var link = ArticleLink.Match(WebUtility.HtmlDecode(href.Groups["url"].Value));
                    if (!link.Success) break;

                    var target = link.Groups["slug"].Value;
                    // The page's own slug and repeats are left out, compared without regard to
                    // case, so each other article appears once, in order of first appearance.
                    if (!string.Equals(target, slug, StringComparison.OrdinalIgnoreCase)
                        && !related.Contains(target, StringComparer.OrdinalIgnoreCase))
                        related.Add(target);
                    break;
            }
        }

        Append(body[position..]);

        var text = output.ToString().Replace("\r", string.Empty, StringComparison.Ordinal);
        // Trailing spaces are removed from every line, then runs of three or more newlines shrink
        // to one blank line.
        text = string.Join('\n', text.Split('\n').Select(line => line.TrimEnd()));
        return BlankLines.Replace(text, "\n\n").Trim();

        void Append(string raw)
        {
            if (raw.Length == 0) return;

            var value = WebUtility.HtmlDecode(raw);
            // Preformatted text keeps its whitespace and line breaks exactly; only entities are
            // decoded.
            if (preformatted > 0)
            {
                output.Append(value);
                return;
            }

            value = Whitespace.Replace(value, " ");
            if (inCell) value = value.Replace("|", "\\|", StringComparison.Ordinal);

            // At the start of a line, after a space or after a cell's pipe, leading whitespace is
            // dropped, so markup indentation and doubled spaces around tags vanish. Text that is
            // only whitespace adds nothing there.
            var startsBlock = output.Length == 0 || output[^1] is '\n' or ' ' or '|';
            if (startsBlock)
            {
                value = value.TrimStart();
                if (value.Length == 0) return;
            }

            output.Append(value);
            // Heading text is also collected on its own so the outline gets it without the "## "
            // prefix.
            if (headingLevel > 0) headingText.Append(value);
        }

        void Block(int lines)
        {
            // A line break would split a table row, so inside a cell any block boundary becomes a
            // single space.
            if (inCell)
            {
                if (output.Length > 0 && output[^1] != ' ') output.Append(' ');
                return;
            }

            EndLine();
            // Nothing has been written yet, so no leading blank lines are produced.
            if (output.Length == 0) return;

            var present = 0;
            // Counts the newlines already at the end, so Block(2) after one newline adds just one
            // more.
            for (var index = output.Length - 1; index >= 0 && output[index] == '\n'; index--) present++;
            output.Append('\n', Math.Max(0, lines - present));
        }

        void EndLine()
        {
            var end = output.Length;
            while (end > 0 && output[end - 1] == ' ') end--;
            output.Length = end;
        }
    }
}
