using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Builds the URL the shell points its WebView at on the embedded web host, and shapes reported
/// routes for storage.
/// </summary>
internal static class ShellNavigation
{
    /// <summary>The route used when no usable route is available.</summary>
    public const string DefaultRoute = "home";

    /// <summary>Joins a route onto the host's loopback origin without losing its query string and
    /// appends the host markers.</summary>
    public static string Url(EmbeddedWebHost webHost, string route, string osTheme) =>
        new Uri(new Uri(webHost.LoopbackUrl), $"{route}{(route.Contains('?') ? '&' : '?')}fentatiaHost=1&fentatiaOsTheme={osTheme}&fentatiaHostKey={webHost.HostKey}").ToString();

    /// <summary>
    /// Shapes a reported route for storage: bare path (keeping its query), fragment and host markers
    /// dropped, absolute targets refused. Unusable input degrades to the home route.
    /// </summary>
    public static string NormalizeRoute(string? reported)
    {
        // Leading slashes are trimmed so the route stays relative to the loopback origin.
        string route = (reported ?? string.Empty).Trim().TrimStart('/');
        int fragment = route.IndexOf('#');
        // The fragment is cut first so a '?' inside it is not taken as the query start.
        if (fragment >= 0) route = route[..fragment];

        string query = string.Empty;
        int mark = route.IndexOf('?');
        if (mark >= 0)
        {
            // Query pairs whose key matches a host marker, in any letter case, are dropped; empty
            // pairs from doubled '&' are removed too.
            query = string.Join('&', route[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(pair => !Markers.Contains(pair.Split('=')[0], StringComparer.OrdinalIgnoreCase)));
            route = route[..mark];
        }

        // Example: "/a/b?fentatiaHost=1&x=2#top" gives "a/b?x=2". An empty route, or one containing
        // "://", gives "home".
        return route.Length == 0 || route.Contains("://", StringComparison.Ordinal) ? DefaultRoute :
            query.Length == 0 ? route : route + "?" + query;
    }

    private static readonly string[] Markers = ["fentatiaHost", "fentatiaOsTheme", "fentatiaHostKey"];
}
