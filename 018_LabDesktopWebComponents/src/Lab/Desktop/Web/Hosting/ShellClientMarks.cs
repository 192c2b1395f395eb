namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Resolves, from a request to the interface and before it is rendered, how the shell should draw
/// itself this time round.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this is read server side</b> instead of being set by a script at startup: a script sets it
/// <i>after</i> the page has been rendered and drawn, so the frame would be painted one way and then
/// change. Read on the server, the very first response already carries the right markers.
/// </para>
/// <para>
/// <b>Two channels:</b> a query names the marker for one navigation, and a cookie remembers it for
/// later requests. A query that is present wins; otherwise the cookie is read.
/// </para>
/// </remarks>
public sealed class ShellClientMarks
{
    /// <summary>The query parameter a host shell link carries (<c>?fentatiaHost=1</c>).</summary>
    public const string HostQueryKey = "fentatiaHost";

    /// <summary>The cookie a host shell link sets, which outlives one navigation and one document.</summary>
    public const string HostCookieName = "fentatia-host-shell";

    /// <summary>The query parameter carrying the operating system's light or dark setting.</summary>
    public const string OsThemeQueryKey = "fentatiaOsTheme";

    /// <summary>The cookie the operating system setting is remembered under.</summary>
    public const string OsThemeCookieName = "fentatia-os-theme";

    private const string Light = "light";
    private const string Dark = "dark";

    /// <summary>Reads the current request, which is valid for the whole life of this scoped service.</summary>
    public ShellClientMarks(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContext)
    {
        // With no current request both readers fall back: not a host shell, and no theme.
        Microsoft.AspNetCore.Http.HttpRequest? request = httpContext.HttpContext?.Request;
        IsHostShell = ReadsHostShell(request);
        OsTheme = ReadsOsTheme(request);
    }

    /// <summary>
    /// Whether this request comes from the host shell window rather than an ordinary browser window.
    /// </summary>
    public bool IsHostShell { get; }

    /// <summary>
    /// The light or dark setting, or <c>null</c> while nothing is known, in which case the document
    /// declares no mark at all and the shell's CSS follows its own media query.
    /// </summary>
    public string? OsTheme { get; }

    /// <summary>Whether the operating system declared a dark surface.</summary>
    public bool OsIsDark => OsTheme == Dark;

    /// <summary>
    /// The marker for one request, ignoring whatever a stale cookie says when the request settles the
    /// question itself.
    /// </summary>
    public static bool ReadsHostShell(Microsoft.AspNetCore.Http.HttpRequest? request)
    {
        if (request is null)
        {
            return false;
        }

        // A query present even with a value other than "1" settles the answer as false and
        // overrides a cookie saying "1", so a link can switch the marker off for that navigation.
        if (request.Query[HostQueryKey].Count > 0)
        {
            string? value = request.Query[HostQueryKey][0];
            // Only the exact value "1" counts; "true" or "yes" read as false.
            return value == "1";
        }

        return request.Cookies.TryGetValue(HostCookieName, out string? stored)
            && stored == "1";
    }

    /// <summary>
    /// The operating system's light or dark setting for one request.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A query that names the setting wins; a request that names nothing falls back on the cookie, and
    /// on nothing at all when there is no cookie. Anything else is read as no preference rather than
    /// guessed.
    /// </para>
    /// <para>
    /// A value that is absent or unrecognised comes back as <c>null</c>.
    /// </para>
    /// </remarks>
    public static string? ReadsOsTheme(Microsoft.AspNetCore.Http.HttpRequest? request)
    {
        if (request is null)
        {
            return null;
        }

        // As with the host marker, a present but unrecognised query value yields null rather than
        // falling through to the cookie.
        if (request.Query[OsThemeQueryKey].Count > 0)
        {
            return Normalize(request.Query[OsThemeQueryKey][0]);
        }

        return request.Cookies.TryGetValue(OsThemeCookieName, out string? stored)
            ? Normalize(stored)
            : null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Dark" or " dark" come back as null, not as dark.
    /// </summary>
    private static string? Normalize(string? token) => token switch
    {
        Light => Light,
        Dark => Dark,
        _ => null,
    };
}
