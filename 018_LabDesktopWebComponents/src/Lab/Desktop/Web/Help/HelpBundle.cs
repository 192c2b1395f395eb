using System.Globalization;
using System.IO;
using System.Text.Json;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Web.Help;

/// <summary>
/// The help that ships inside the application, for the product line being run.
///
/// The line is compiled into the application, so a page is always looked up for *this* product and
/// is never a fallback from another one. Where the installed help was exported in something other
/// than this station's culture is determined here, once, and every page is fetched on that basis.
/// </summary>
public sealed class HelpBundle
{
    public const string FolderName = "help";
    private const string ManifestFileName = "help.json";

    private readonly string? _culture;

    public HelpBundle(string webRootPath, string productVersion, string stationCulture)
    {
        Version = LineOf(productVersion);
        StationCulture = string.IsNullOrWhiteSpace(stationCulture) ? "en" : stationCulture.Trim();

        var folder = Path.Combine(webRootPath ?? string.Empty, FolderName, Version);
        var manifest = Path.Combine(folder, ManifestFileName);
        // Each early return leaves IsInstalled false and ArticlesPath unset, with Diagnostic
        // saying why.
        if (!File.Exists(manifest))
        {
            Diagnostic = $"No help is installed for version {Version}.";
            return;
        }

        string[] cultures;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            var root = document.RootElement;

            var exported = root.TryGetProperty("version", out var declared) ? declared.GetString() ?? string.Empty : string.Empty;
            // The manifest has to name exactly this line. A missing or non-string version compares
            // as empty, so it is rejected.
            if (!string.Equals(exported, Version, StringComparison.Ordinal))
            {
                Diagnostic = $"The installed help is written for version {exported}, not {Version}.";
                return;
            }

            IsCurrentDocumentation = root.TryGetProperty("current", out var current) && current.ValueKind is JsonValueKind.True;

            // Entries that are not strings, or that are blank, are skipped; a missing array means
            // no cultures, and Match then returns null.
            cultures = root.TryGetProperty("cultures", out var available) && available.ValueKind is JsonValueKind.Array
                ? [.. available.EnumerateArray()
                    .Where(entry => entry.ValueKind is JsonValueKind.String)
                    .Select(entry => entry.GetString())
                    .Where(entry => !string.IsNullOrWhiteSpace(entry))
                    .Select(entry => entry!)]
                : [];
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            Diagnostic = $"The installed help for version {Version} could not be read.";
            return;
        }

        Cultures = cultures;
        _culture = Match(StationCulture, cultures);
        if (_culture is null)
        {
            Diagnostic = $"The installed help for version {Version} does not include {StationCulture}.";
            return;
        }

        var directory = Path.Combine(folder, _culture);
        if (!Directory.Exists(directory))
        {
            Diagnostic = $"The {_culture} help for version {Version} is missing from this installation.";
            // Cleared so that Culture reports empty, and OnlineUrl then falls back to the station
            // culture.
            _culture = null;
            return;
        }

        ArticlesPath = directory;
        IsInstalled = true;
    }

    /// <summary>The line ("2026.0"), not the full version, so a point release reuses its help.</summary>
    public string Version { get; }

    public string StationCulture { get; }

    public bool IsInstalled { get; }

    /// <summary>
    /// Whether the help was exported from a version-less build, and therefore from what the online
    /// help shows under /docs. It decides where the panel points once an article is left: a point
    /// release that has no help of its own has nothing worse to offer than that page.
    /// </summary>
    public bool IsCurrentDocumentation { get; }

    /// <summary>Why there is nothing to show, for whoever asked. Not set once the help is installed.</summary>
    public string Diagnostic { get; }

    public IReadOnlyList<string> Cultures { get; } = Array.Empty<string>();

    /// <summary>The culture whose files are actually shipped.</summary>
    public string Culture => _culture ?? string.Empty;

    /// <summary>The directory holding every article for <see cref="Culture"/>; not set when not installed.</summary>
    public string ArticlesPath { get; }

    /// <summary>The page for a topic, as a path this application's static files serve.</summary>
    public string ArticleUrl(HelpTopic topic)
    {
        ArgumentNullException.ThrowIfNull(topic);
        return $"/{FolderName}/{Version}/{Culture}/{topic.FileName}{topic.Fragment}";
    }

    /// <summary>
    /// The same page on the help site, for the way out of the help panel. It is the whole subject,
    /// somewhere with navigation, a search box and links into the rest of the documentation -
    /// none of which belong in a drawer, and all of which the web has. The culture the station is
    /// asking for comes with it.
    /// </summary>
    public string OnlineUrl(HelpTopic topic)
    {
        ArgumentNullException.ThrowIfNull(topic);

        // Current documentation is published at /docs with no version segment; any other help is
        // published under /docs/{line}.
        var line = IsCurrentDocumentation ? string.Empty : "/" + Version;
        var culture = Culture.Length == 0 ? StationCulture : Culture;
        return $"https://www.quadatro.example/docs{line}/{topic.Slug}?culture={Uri.EscapeDataString(culture)}{topic.Fragment}";
    }

    /// <summary>
    /// "2026.0.0.0" and "2026.1.2" are the same line. Anything that is not numeric would make the
    /// result a path the server never produced, so it is treated as nothing at all.
    /// </summary>
    internal static string LineOf(string? productVersion)
    {
        var version = productVersion ?? string.Empty;

        // The SDK appends `+<commit>` for builds from an unreleased commit; stripping it is what
        // keeps that build on the same help as released builds of the line.
        var plus = version.IndexOf('+');
        if (plus >= 0) version = version[..plus];

        var dash = version.IndexOf('-');
        if (dash >= 0) version = version[..dash];

        var parts = version.Split('.');
        // Only a three-part numeric version, after any build metadata and prerelease suffix are
        // removed, gives a line: "2026.1.2-beta+abc" becomes "2026.1". Four-part versions fall
        // through to "0.0".
        if (parts.Length == 3 && parts.All(part => part.Length > 0 && part.All(char.IsAsciiDigit)))
            return parts[0] + "." + parts[1];

        return "0.0";
    }

    /// <summary>
    /// Picks the export for a station culture: the culture itself first, then a sibling of the same
    /// language.
    /// </summary>
    internal static string? Match(string stationCulture, IReadOnlyList<string> cultures)
    {
        static string Language(string culture)
        {
            var dash = culture.IndexOf('-');
            return dash < 0 ? culture : culture[..dash];
        }

        foreach (var culture in cultures)
            if (string.Equals(culture, stationCulture, StringComparison.OrdinalIgnoreCase)) return culture;

        var language = Language(stationCulture);
        // If there is no exact match, the first culture with the same language wins, by manifest
        // order: "de-AT" takes "de-DE" when "de-DE" is listed before "de".
        foreach (var culture in cultures)
            if (string.Equals(Language(culture), language, StringComparison.OrdinalIgnoreCase)) return culture;

        return null;
    }

    public static HelpBundle ForInstallation(string webRootPath)
    {
        var bundle = new HelpBundle(webRootPath, AppInfo.Version, CultureInfo.CurrentUICulture.Name);
        if (bundle.IsInstalled)
            AppLog.For(LogSource.Web, "Help")
                .Information("Offline help {Version} ({Culture}) ready", bundle.Version, bundle.Culture);
        else
            AppLog.For(LogSource.Web, "Help")
                .Warning("The help panel has nothing to open: {Reason} (looked under {Path})",
                    bundle.Diagnostic, Path.Combine(webRootPath, FolderName, bundle.Version));

        return bundle;
    }
}
