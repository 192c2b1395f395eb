using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The rule by which the welcome page is offered and where the app opens.
/// </summary>
public static class WelcomeEntry
{
    /// <summary>The navigable path.</summary>
    public const string Route = "/welcome";

    /// <summary>The path of the view pane.</summary>
    public const string ViewRoute = "/view";

    /// <summary>
    /// The permissions the welcome page is shown for.
    /// </summary>
    public const LocalPermission Permissions
        = (LocalPermission)0xC8A4;

    /// <summary>
    /// Whether the welcome page is shown: always in the visitor showcase,
    /// otherwise where the station shows it and the effective permissions
    /// include any of <see cref="Permissions"/>.
    /// </summary>
    public static bool IsShown(bool visitorShowcase, bool stationShowsIt, LocalPermission effective)
        => visitorShowcase || (stationShowsIt && (effective & Permissions) != 0);

    /// <summary>
    /// The permissions the route requires — <see cref="Permissions"/> on a
    /// station, none in the visitor showcase.
    /// </summary>
    public static LocalPermission RoutePermissions(bool visitorShowcase)
        => visitorShowcase ? LocalPermission.None : Permissions;

    /// <summary>Whether the page may be left by its dismiss control.</summary>
    public static bool OffersDismiss(bool visitorShowcase)
        => !visitorShowcase;

    /// <summary>
    /// Whether the page carries the language notice — only in the visitor
    /// showcase.
    /// </summary>
    public static bool CarriesLanguageNotice(bool visitorShowcase)
        => visitorShowcase;

    /// <summary>
    /// Whether the app opens on the welcome page at the given path.
    /// </summary>
    public static bool OpensOn(string path, bool shown)
        => shown && IsDefaultRoute(path);

    /// <summary>
    /// Whether a path is one of the app's default routes.
    /// </summary>
    public static bool IsDefaultRoute(string path) => path is "/" or "/home";
}
