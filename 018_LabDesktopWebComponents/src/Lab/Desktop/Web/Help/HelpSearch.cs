using System.Globalization;
using System.Text;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Help;

/// <summary>
/// Finds the articles of a help by what they are about.
/// </summary>
/// <remarks>
/// The station writes no index of its own: the articles are the ground truth and the
/// search is read from them on every query. The ranking is TF-IDF with
/// weights, computed over <em>the terms of the query</em>.
/// <para/>
/// Every comparison runs under the <seealso cref="HelpBundle.Culture">culture of the
/// help</seealso> and its rules: case-insensitive, insensitive to diacritics and to
/// kana type and width. A term is never normalized by its own bytes — beer/bière
/// is one search, not two.
/// </remarks>
internal static class HelpSearch
{
    /// <summary>The rules a search compares by: case, diacritic and width of the help's own culture.</summary>
    private const CompareOptions Rules = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;

    /// <summary>How many matching sections an answer names for one article at most.</summary>
    private const int MatchedSectionCount = 3;

    /// <summary>The mentions an article is credited for, however often it repeats a term.</summary>
    private const int MentionCap = 50;

    /// <summary>
    /// The weights rank a match in the title above one in the summary, that above one in a heading,
    /// and all three above any body text, whose weight grows only logarithmically.
    /// </summary>
    private const double TitleWeight = 10d;
    private const double SummaryWeight = 5d;
    private const double HeadingWeight = 3d;

    /// <summary>
    /// Ranks the articles for <paramref name="query"/>, strongest first. An empty list
    /// when no word of the query names anything the articles are about.
    /// </summary>
    public static IReadOnlyList<HelpArticleSummary> Rank(IReadOnlyList<HelpArticle> articles, string query, CompareInfo compare)
    {
        var terms = Terms(query, compare);
        // Either case scores nothing, and returning early avoids a zero-sized matrix.
        if (terms.Length == 0 || articles.Count == 0)
        {
            return [];
        }

        // Where every term sits in every article.
        var occurrences = new (bool Title, bool Summary, bool Section, int Mentions)[articles.Count, terms.Length];
        var documents = new int[terms.Length];

        for (var article = 0; article < articles.Count; article++)
        {
            var candidate = articles[article];

            for (var term = 0; term < terms.Length; term++)
            {
                var word = terms[term];
                var hit = (
                    Title: Contains(compare, candidate.Title, word),
                    Summary: Contains(compare, candidate.Summary, word),
                    Section: candidate.Sections.Any(section => Contains(compare, section, word)),
                    Mentions: Mentions(compare, candidate.Text, word));

                occurrences[article, term] = hit;
                if (hit.Title || hit.Summary || hit.Section || hit.Mentions > 0)
                {
                    documents[term]++;
                }
            }
        }

        // Inverse document frequency of the query's terms over the articles.
        var idf = new double[terms.Length];
        for (var term = 0; term < terms.Length; term++)
        {
            // With N articles and d of them holding a term, the idf is ln((N+1)/d): for N=9 and
            // d=9 it is ln(10/9), about 0.105, so even a term every article holds still counts. A
            // term no article holds counts 0.
            idf[term] = documents[term] is 0 ? 0d : Math.Log((articles.Count + 1d) / documents[term]);
        }

        // How much of the query belongs to the whole library — the coordination factor
        // is taken against this, not against one article.
        var totalIdf = idf.Sum();

        var scored = new List<(HelpArticleSummary Summary, double Score, int Position)>();

        for (var article = 0; article < articles.Count; article++)
        {
            var rawScore = 0d;
            var idfMatched = 0d;

            for (var term = 0; term < terms.Length; term++)
            {
                var (title, summary, section, mentions) = occurrences[article, term];

                var weight = (title ? TitleWeight : 0d)
                    + (summary ? SummaryWeight : 0d)
                    + (section ? HeadingWeight : 0d)
                    + (mentions > 0 ? 1 + Math.Log(mentions) : 0d);

                if (weight <= 0d)
                {
                    continue;
                }

                rawScore += idf[term] * weight;
                idfMatched += idf[term];
            }

            // A positive score needs at least one matched term of positive idf; articles scoring 0
            // are left out entirely.
            if (rawScore <= 0d)
            {
                continue;
            }

            if (totalIdf > 0d)
            {
                // The coordination factor counts the terms an article carries, weighted
                // by their inverse document frequency.
                rawScore *= idfMatched / totalIdf;
            }

            var found = articles[article];
            // Position is the article's index in the slug-sorted list, which is what makes the
            // tie-break stable.
            scored.Add((new HelpArticleSummary(found.Slug, found.Title, found.Summary, MatchedSections(found, terms, idf, compare)), rawScore, article));
        }

        // Ties keep the order of the articles, so the same question gives the same
        // answer every time.
        return
        [
            .. scored
                .OrderByDescending(entry => entry.Score)
                .ThenBy(entry => entry.Position)
                .Select(entry => entry.Summary),
        ];
    }

    /// <summary>
    /// The terms of a query: its words, in the order the reader wrote them, without the
    /// duplicates. The same word written twice is searched once.
    /// </summary>
    private static string[] Terms(string query, CompareInfo compare)
    {
        var words = new List<string>();

        // Splitting on null splits on any whitespace.
        foreach (var raw in (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var word = TrimPunctuation(raw);
            // Duplicates are found under the culture's rules, so "Bière" and "biere" count as one
            // term.
            if (word.Length == 0 || words.Any(known => compare.Compare(known, word, Rules) is 0))
            {
                continue;
            }

            words.Add(word);
        }

        // Single letters are dropped, unless the query holds nothing else.
        var meaningful = words.Where(word => word.Length > 1).ToArray();
        // A query of only single letters, such as "a", is still searched rather than returning
        // nothing.
        return meaningful.Length is 0 ? [.. words] : meaningful;
    }

    /// <summary>The punctuation a typed word drags along — the marks of its own edges, never of its letters.</summary>
    private static string TrimPunctuation(string word)
    {
        static bool IsEdgePunctuation(char character) =>
            char.IsPunctuation(character) || char.IsSymbol(character); // '+', '^' and '~' are symbols, not punctuation

        var start = 0;
        while (start < word.Length && IsEdgePunctuation(word[start]))
        {
            start++;
        }

        var end = word.Length;
        while (end > start && IsEdgePunctuation(word[end - 1]))
        {
            end--;
        }

        return word[start..end];
    }

    /// <summary>
    /// The sections of an article that match a question — named by their
    /// headings, strongest first, ties in the order they are written.
    /// </summary>
    private static IReadOnlyList<string> MatchedSections(HelpArticle article, string[] terms, double[] idf, CompareInfo compare)
    {
        var scored = new List<(string Section, double Score, int Position)>();
        var position = 0;

        foreach (var (heading, body) in Sections(article.Text))
        {
            var score = 0d;

            for (var term = 0; term < terms.Length; term++)
            {
                if (Contains(compare, heading, terms[term]) || Contains(compare, body, terms[term]))
                {
                    // A section scores by the idf of the distinct terms it holds, not by how often
                    // they appear.
                    score += idf[term];
                }
            }

            if (score > 0d)
            {
                scored.Add((heading, score, position));
            }

            position++;
        }

        return [.. scored.OrderByDescending(section => section.Score).ThenBy(section => section.Position).Take(MatchedSectionCount).Select(section => section.Section)];
    }

    /// <summary>
    /// The sections of a help text, each with the text written under its heading —
    /// <c>##</c> opens a section and <c>###</c> stays under the heading above it. Text
    /// before the first heading belongs to no section.
    /// </summary>
    private static IEnumerable<(string Heading, string Body)> Sections(string text)
    {
        string? heading = null;
        var body = new StringBuilder();

        // Splitting on '\n' alone leaves a '\r' on Windows line endings; the heading's Trim
        // removes it, while body lines keep it.
        foreach (var line in text.Split('\n'))
        {
            // Only "## " with its space opens a section; "###" fails this check and stays in the
            // body of the heading above it.
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                if (heading is not null)
                {
                    yield return (heading, body.ToString());
                }

                heading = line[3..].Trim();
                body.Clear();
                continue;
            }

            if (heading is not null)
            {
                body.Append(line).Append('\n');
            }
        }

        if (heading is not null)
        {
            yield return (heading, body.ToString());
        }
    }

    /// <summary>Whether the text holds the term under the culture's rules.</summary>
    private static bool Contains(CompareInfo compare, string text, string term) =>
        text.Length > 0 && compare.IndexOf(text, term, Rules) >= 0;

    /// <summary>How often the text holds the term, without overlaps, capped.</summary>
    private static int Mentions(CompareInfo compare, string text, string term)
    {
        var count = 0;
        var from = 0;

        while (count < MentionCap && from < text.Length)
        {
            var found = compare.IndexOf(text, term, from, Rules);
            if (found < 0)
            {
                break;
            }

            count++;
            // Advancing by the term's length keeps matches from overlapping, and the minimum of 1
            // keeps the loop moving even for an empty term.
            from = found + Math.Max(1, term.Length);
        }

        return count;
    }
}
