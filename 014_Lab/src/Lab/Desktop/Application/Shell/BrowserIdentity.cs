namespace Lab.Desktop.Application.Shell;

/// <summary>What the browser says about itself — its name and its operating system, as the user would
/// say them. Either is empty where the user agent names none the parser knows.
/// <para>
/// Parsed with deliberately small substring tests rather than a library; the user agent is self-declared
/// and nothing is gated on it.
/// </para>
/// <para>
/// <b>Ordering is load-bearing</b>, because user agents OVERLAP between browsers: Chrome's and Safari's
/// both contain "like Gecko", and every Chromium derivative contains "Chrome/". <c>Edg/</c> first,
/// <c>OPR/</c>/<c>Opera</c> next, then Samsung Internet, then <c>Firefox</c>, then <c>CriOS/</c> together
/// with <c>Chrome/</c>, and <c>Safari/</c> last only together with <c>Version/</c> — so no test
/// touches "like Gecko", <c>Mozilla/5.0</c>, or <c>WebKit</c>.
/// </para>
/// </summary>
public sealed record BrowserIdentity(string Browser, string System)
{
    /// <summary>A user agent that was missing or blank.</summary>
    public static BrowserIdentity Unknown { get; } = new(string.Empty, string.Empty);

    public static BrowserIdentity FromUserAgent(string? userAgent)
    {
        // Null, empty and whitespace-only agents all map to the shared Unknown instance.
        if (string.IsNullOrWhiteSpace(userAgent))
        {
            return Unknown;
        }

        return new BrowserIdentity(BrowserOf(userAgent), SystemOf(userAgent));
    }

    private static string BrowserOf(string agent)
    {
        // Edge agents also contain "Chrome/" and "Safari/", so Edge must be tested before either.
        if (Has(agent, "Edg/") || Has(agent, "EdgA/") || Has(agent, "EdgiOS/"))
        {
            return "Edge";
        }

        // Opera agents also carry "Chrome/", so Opera must be tested before Chrome.
        if (Has(agent, "OPR/") || Has(agent, "Opera"))
        {
            return "Opera";
        }

        // Samsung Internet also carries "Chrome/", so it must be tested before Chrome.
        if (Has(agent, "SamsungBrowser/"))
        {
            return "Samsung Internet";
        }

        if (Has(agent, "Firefox/") || Has(agent, "FxiOS/"))
        {
            return "Firefox";
        }

        if (Has(agent, "CriOS/") || Has(agent, "Chrome/") || Has(agent, "Chromium/"))
        {
            // Chrome agents also contain "Safari/", which is why the Safari test comes after this
            // one.
            return "Chrome";
        }

        // Last, and needing its twin: "like Gecko" and WebKit both mean NOTHING here.
        return Has(agent, "Safari/") && Has(agent, "Version/") ? "Safari" : string.Empty;
    }

    private static string SystemOf(string agent)
    {
        // Mobile before desktop — an iPhone and iPad also contain "Mac OS X", an Android "Linux".
        if (Has(agent, "iPad"))
        {
            return "iPad";
        }

        if (Has(agent, "iPhone"))
        {
            return "iPhone";
        }

        if (Has(agent, "Android"))
        {
            return "Android";
        }

        // Windows is tested before the ChromeOS, macOS and Linux checks.
        if (Has(agent, "Windows"))
        {
            return "Windows";
        }

        // ChromeOS is tested before the final Linux check.
        if (Has(agent, "CrOS"))
        {
            return "ChromeOS";
        }

        if (Has(agent, "Macintosh") || Has(agent, "Mac OS X"))
        {
            return "macOS";
        }

        // Linux is last, because Android agents also name it and are caught earlier.
        return Has(agent, "Linux") ? "Linux" : string.Empty;
    }

    /// <summary>
    /// Ordinal and case-sensitive: "windows" in lower case does not match.
    /// </summary>
    private static bool Has(string agent, string part) => agent.Contains(part, StringComparison.Ordinal);
}
