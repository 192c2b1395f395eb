namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The native window that hosts the station's own webview. A host circuit drives its fullscreen
/// state through this seam; the launcher's main window implements it.
/// </summary>
public interface IShellWindow
{
    void SetFullScreen(bool active);
}
