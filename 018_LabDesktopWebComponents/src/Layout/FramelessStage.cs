using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Users;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// This circuit's frameless modes, fullscreen and expanded, published onwards as
/// <see cref="CircuitLayoutState"/>. A host circuit drives the native window directly;
/// a device circuit holds the fullscreen order for its browser.
/// </summary>
internal sealed class FramelessStage(CircuitLayoutState layout, CircuitOrigin origin, IShellWindow? window)
{
    /// <summary>
    /// The status bar shows by default, matching CircuitLayoutState's default.
    /// </summary>
    private Boolean _showStatusBar = true;

    /// <summary>The fullscreen order a device circuit still owes its browser window; last one wins.</summary>
    private Boolean? _pendingBrowserFullscreen;

    public Boolean IsFullScreen { get; private set; }

    public Boolean IsExpanded { get; private set; }

    /// <summary>Whether this circuit paints its surface edge to edge, chrome retired.</summary>
    public Boolean IsFrameless => IsFullScreen || IsExpanded;

    public void SetFullScreen(Boolean active)
    {
        if (IsFullScreen == active)
        {
            return;
        }

        IsFullScreen = active;
        // Entering fullscreen drops expanded, so at most one frameless mode holds.
        if (active)
        {
            IsExpanded = false;
        }

        // Publishes before driving the window, so layout state leads the native or browser change.
        Publish();
        if (origin.IsHost)
        {
            window?.SetFullScreen(active);
        }
        else
        {
            // A device circuit cannot drive the window here; the order waits for
            // TakePendingBrowserOrder, and a later call overwrites it.
            _pendingBrowserFullscreen = active;
        }
    }

    public void ToggleFullScreen()
    {
        SetFullScreen(!IsFullScreen);
    }

    public void SetExpanded(Boolean active)
    {
        if (IsExpanded == active)
        {
            return;
        }

        // Only one frameless mode at a time.
        if (active && IsFullScreen)
        {
            // Fullscreen is cleared directly without a second Publish; the one Publish below
            // covers both changes.
            IsFullScreen = false;
            if (origin.IsHost)
            {
                window?.SetFullScreen(false);
            }
            else
            {
                _pendingBrowserFullscreen = false;
            }
        }

        IsExpanded = active;
        Publish();
    }

    public void ToggleExpand()
    {
        SetExpanded(!IsExpanded);
    }

    public void Exit()
    {
        // Fullscreen is cleared first, then expanded; each publishes only if it changed.
        SetFullScreen(false);
        SetExpanded(false);
    }

    /// <summary>Sets whether the status bar shows in the frameless state, publishing only on a change.</summary>
    public void SetStatusBar(Boolean showStatusBarInFullScreen)
    {
        if (_showStatusBar == showStatusBarInFullScreen)
        {
            return;
        }

        _showStatusBar = showStatusBarInFullScreen;
        Publish();
    }

    /// <summary>Takes the pending fullscreen order once, clearing it.</summary>
    public Boolean? TakePendingBrowserOrder()
    {
        // Read-and-clear, so each order is taken at most once; null means nothing pending.
        var pending = _pendingBrowserFullscreen;
        _pendingBrowserFullscreen = null;
        return pending;
    }

    private void Publish()
    {
        // Layout sees either frameless mode as fullscreen.
        layout.SetDashboardView(IsFrameless, _showStatusBar);
    }
}
