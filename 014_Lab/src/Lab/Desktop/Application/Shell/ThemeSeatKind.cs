namespace Lab.Desktop.Application.Shell;

/// <summary>The kind of window a theme is served to (see <see cref="ThemeSeatRule"/>).</summary>
public enum ThemeSeatKind
{
    StationWindow,
    NetworkBrowser,
    Visitor
}
