using System.Collections.Concurrent;
using System.Globalization;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Web.Help;

/// <summary>
/// The reader's eyes on the help of this installation
/// (<seealso cref="IHelpLibrary"/>). Looks at
/// <c>wwwroot/help/&lt;version&gt;/&lt;culture&gt;/</c> against the
/// <seealso cref="AppInfo.Version"/> of the running application, so a
/// help that belongs to another version is never read by this station and a station
/// without help is told so plainly.
/// </summary>
/// <remarks>
/// Outside a request no culture can be named for the station and the default
/// applies. The folder listing is cached for as long as this
/// library is: an update writes a new folder under a new version and the next launch is
/// a new library.
/// </remarks>
public sealed class HelpLibrary : IHelpLibrary
{
    /// <summary>The most articles a reader may be offered in one answer.</summary>
    public const int MaxLimit = 50;

    /// <summary>How many suggestions a missing article is answered with at most.</summary>
    private const int SuggestionCount = 5;

    /// <summary>The version the running application carries.</summary>
    private readonly string _productVersion;

    /// <summary>
    /// The web root the help folders are read from
    /// (<seealso cref="EmbeddedWebHost.StaticRoot"/> in production).
    /// </summary>
    private readonly string _webRootPath;

    /// <summary>
    /// The article folders read so far, keyed by the path of the folder
    /// (<seealso cref="HelpBundle.ArticlesPath"/>) — a folder of an installation is
    /// the same folder for as long as the installation is the process's, and an update
    /// moves to a new folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<IReadOnlyList<HelpArticle>>> _folders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The culture of the station, if the caller can name one (null outside a request).</summary>
    private readonly Func<string?> _stationCulture;

    /// <param name="webRootPath">
    /// The web root the help is read from — <see cref="EmbeddedWebHost.StaticRoot"/> in
    /// production.
    /// </param>
    /// <param name="productVersion">The running application's version (<see cref="AppInfo.Version"/> in production).</param>
    /// <param name="stationCulture">
    /// The culture of the station a request is coming from, or null when there is no
    /// request. Defaults to the default UI culture of the process, else the current
    /// UI culture.
    /// </param>
    public HelpLibrary(string webRootPath, string productVersion, Func<string?>? stationCulture = null)
    {
        _webRootPath = webRootPath ?? string.Empty;
        _productVersion = productVersion ?? string.Empty;
        _stationCulture = stationCulture ?? (static () =>
            (CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture).Name);
    }

    /// <summary>
    /// The installation's own help library: the web root of this process, its version,
    /// the station's culture.
    /// </summary>
    public static HelpLibrary ForInstallation()
    {
        return new HelpLibrary(EmbeddedWebHost.StaticRoot, AppInfo.Version);
    }

    /// <summary>
    /// Finds help articles by what they are about (<seealso cref="HelpSearch.Rank"/>).
    /// An empty <paramref name="query"/> browses every article — in the order of
    /// their slugs — which is how a reader is first shown the scope of a
    /// version.
    /// </summary>
    public HelpSearchResult Search(string query, string? culture = null, int limit = 10)
    {
        // Any failure comes back with empty articles, so the caller must check it before reading
        // them.
        var (bundle, stationCulture, articles, failure, diagnostic) = Open(culture);

        if (failure is not null)
        {
            // On failure no culture was actually opened, so the answer names none rather than the
            // bundle's guess.
            return new HelpSearchResult(bundle.Version, _productVersion, string.Empty, stationCulture, bundle.Cultures, 0, [], failure, diagnostic);
        }

        IReadOnlyList<HelpArticleSummary> results;
        int total;

        // Browsing ignores the limit, so every article is returned; only a real query is capped.
        if (string.IsNullOrWhiteSpace(query))
        {
            results = [.. articles.Select(article => new HelpArticleSummary(article.Slug, article.Title, article.Summary, []))];
            total = results.Count;
        }
        else
        {
            var ranked = HelpSearch.Rank(articles, query, CompareInfoOf(bundle.Culture));
            total = ranked.Count;
            // A limit of zero or below still yields one result and anything above MaxLimit yields
            // 50, while total keeps the full count of matches.
            results = [.. ranked.Take(Math.Clamp(limit, 1, MaxLimit))];
        }

        return new HelpSearchResult(bundle.Version, _productVersion, bundle.Culture, stationCulture, bundle.Cultures, total, results, null, null);
    }

    /// <summary>
    /// Reads the whole of an article. When
    /// <paramref name="article"/> names no article after all, <see cref="HelpReadResult.Article"/>
    /// is null and the reader is shown <see cref="HelpReadResult.Suggestions"/> in its
    /// place — a reader with nowhere to go is no reader at all.
    /// </summary>
    public HelpReadResult Read(string article, string? culture = null)
    {
        var (bundle, stationCulture, articles, failure, diagnostic) = Open(culture);

        if (failure is not null)
        {
            return new HelpReadResult(bundle.Version, _productVersion, string.Empty, stationCulture, bundle.Cultures, null, [], failure, diagnostic);
        }

        var slug = SlugOf(article);

        if (articles.FirstOrDefault(candidate => string.Equals(candidate.Slug, slug, StringComparison.OrdinalIgnoreCase)) is { } found)
        {
            return new HelpReadResult(bundle.Version, _productVersion, bundle.Culture, stationCulture, bundle.Cultures, found, [], null, null);
        }

        // An empty name gets no suggestions, because ranking an empty query finds nothing anyway.
        var suggestions = slug.Length == 0
            ? []
            : HelpSearch.Rank(articles, slug.Replace('-', ' '), CompareInfoOf(bundle.Culture)).Take(SuggestionCount).ToArray();

        return new HelpReadResult(
            bundle.Version,
            _productVersion,
            bundle.Culture,
            stationCulture,
            bundle.Cultures,
            null,
            suggestions,
            HelpLookupFailure.ArticleMissing,
            slug.Length == 0 ? "No article was named." : $"The help for version {bundle.Version} has no article '{slug}'.");
    }

    /// <summary>
    /// Opens the help the station may read: the one of its own version in the
    /// culture the reader asked for or the station uses (<seealso cref="HelpBundle.Match"/>),
    /// with the articles of that folder.
    /// </summary>
    private (HelpBundle Bundle, string StationCulture, IReadOnlyList<HelpArticle> Articles, HelpLookupFailure? Failure, string? Diagnostic) Open(string? culture)
    {
        var stationCulture = StationCultureName();
        var explicitCulture = !string.IsNullOrWhiteSpace(culture);
        // A culture the reader names is checked strictly below, while the station's own culture
        // may fall back through HelpBundle.Match.
        var wanted = explicitCulture ? culture!.Trim() : stationCulture;

        var bundle = new HelpBundle(_webRootPath, _productVersion, wanted);

        // No culture folder at all means no help for this version, whatever culture was asked for.
        if (bundle.Cultures.Count == 0)
        {
            return (bundle, stationCulture, [], HelpLookupFailure.NotInstalled, bundle.Diagnostic ?? $"No help is installed for version {bundle.Version}.");
        }

        // A culture the reader named outright must exist as written; it is not quietly swapped for
        // a neighbour.
        if (explicitCulture && !bundle.Cultures.Contains(wanted, StringComparer.OrdinalIgnoreCase))
        {
            return (bundle, stationCulture, [], HelpLookupFailure.CultureMissing, $"The help for version {bundle.Version} is not written in '{wanted}'.");
        }

        if (!bundle.IsInstalled || bundle.ArticlesPath is null)
        {
            // The failure depends on whether any installed culture could serve the wanted one:
            // none means the culture is missing, otherwise the folder itself is missing.
            var failure = HelpBundle.Match(wanted, bundle.Cultures) is null ? HelpLookupFailure.CultureMissing : HelpLookupFailure.NotInstalled;
            return (bundle, stationCulture, [], failure, bundle.Diagnostic);
        }

        IReadOnlyList<HelpArticle> articles;
        try
        {
            // Lazy makes concurrent first readers of one folder share a single read instead of
            // each listing the disk.
            articles = _folders.GetOrAdd(bundle.ArticlesPath, path => new Lazy<IReadOnlyList<HelpArticle>>(() => ReadFolder(path))).Value;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed read must not stay cached, or the Lazy would rethrow the same error on
            // every later request until restart.
            _folders.TryRemove(bundle.ArticlesPath, out _);
            AppLog.For(LogSource.Web, "Help").Warning(error, "The {Culture} help for version {Version} could not be read", bundle.Culture, bundle.Version);
            return (bundle, stationCulture, [], HelpLookupFailure.NotInstalled, $"The {bundle.Culture} help for version {bundle.Version} could not be read.");
        }

        if (articles.Count == 0)
        {
            // A help that carries no article says no more than no help at all.
            return (bundle, stationCulture, [], HelpLookupFailure.NotInstalled, $"The {bundle.Culture} help for version {bundle.Version} carries no article.");
        }

        return (bundle, stationCulture, articles, null, null);
    }

    /// <summary>The culture of the station a request is coming from, "en" if none can be named.</summary>
    private string StationCultureName()
    {
        var culture = _stationCulture();
        // A blank or missing culture falls back to "en", so Open always has a culture to look for.
        return string.IsNullOrWhiteSpace(culture) ? "en" : culture.Trim();
    }

    /// <summary>
    /// Reads a help folder: one article per page, ordered by slug — its slug
    /// is the page's name.
    /// </summary>
    private static IReadOnlyList<HelpArticle> ReadFolder(string path)
    {
        // Ordinal order makes browsing and tie-breaking in the search the same on every machine,
        // whatever the culture.
        return
        [
            .. Directory.EnumerateFiles(path, "*.html")
                .Select(file => HelpArticleText.Parse(
                    Path.GetFileNameWithoutExtension(file),
                    File.ReadAllText(file)))
                .OrderBy(article => article.Slug, StringComparer.Ordinal),
        ];
    }

    /// <summary>
    /// The slug a reader named — <c>backup</c>, <c>backup.html</c>, or a path or link
    /// to it with a query or fragment: only the last path segment without its
    /// extension is kept.
    /// </summary>
    private static string SlugOf(string article)
    {
        // A null name is treated like an empty one and ends up as the empty slug.
        var name = (article ?? string.Empty).Trim();

        // The fragment is cut before the query because a '?' after a '#' belongs to the fragment.
        var fragment = name.IndexOf('#');
        if (fragment >= 0)
        {
            name = name[..fragment];
        }

        var query = name.IndexOf('?');
        if (query >= 0)
        {
            name = name[..query];
        }

        // Trailing slashes are dropped first, so "help/backup/" still gives "backup" and not an
        // empty slug.
        name = name.TrimEnd('/');

        var slash = name.LastIndexOf('/');
        if (slash >= 0)
        {
            name = name[(slash + 1) ..];
        }

        return name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? name[..^".html".Length] : name;
    }

    /// <summary>The culture-aware comparison rules of a help culture (<seealso cref="HelpSearch"/>).</summary>
    private static CompareInfo CompareInfoOf(string culture)
    {
        try
        {
            // An unknown or malformed culture name falls back to invariant rules instead of
            // failing the search.
            return CultureInfo.GetCultureInfo(culture).CompareInfo;
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture.CompareInfo;
        }
    }
}
