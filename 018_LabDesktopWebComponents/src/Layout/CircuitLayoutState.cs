/*
 * Holds the circuit's dashboard view flags, which only SetDashboardView can change; the status bar
 * starts out shown.
 */
namespace Lab.Desktop.Web.Components.Layout;

public sealed class CircuitLayoutState
{
    public Boolean IsFullScreen { get; private set; }

    public Boolean ShowStatusBarInFullScreen { get; private set; } = true;

    public event Action? Changed;

    public void SetDashboardView(Boolean isFullScreen, Boolean showStatusBarInFullScreen)
    {
        // An identical call returns here without raising Changed.
        if (IsFullScreen == isFullScreen && ShowStatusBarInFullScreen == showStatusBarInFullScreen)
        {
            return;
        }

        IsFullScreen = isFullScreen;
        ShowStatusBarInFullScreen = showStatusBarInFullScreen;
        Changed?.Invoke();
    }
}
