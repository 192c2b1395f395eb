namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The appearance this circuit's page is actually painted in (light or dark), as the page reports
/// it. Charts and the code editor pick their palette from it and redraw on <see cref="Changed"/>.
/// </summary>
public interface IRenderedTheme
{
    /// <summary>True when the page is painted dark.</summary>
    bool IsDark { get; }

    /// <summary>Raised when the page's painted appearance changes.</summary>
    event EventHandler? Changed;

    /// <summary>Reads the page's appearance once and starts watching it.</summary>
    ValueTask SyncAsync();
}
