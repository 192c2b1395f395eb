using System;
using System.IO;
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Launcher.Core;

/// <summary>Restores the window where it was closed and keeps it on a screen that is still there.</summary>
/// <remarks>What <see cref="Save"/> records is the normal restored bounds, never the maximised rectangle,
/// together with whether the window was maximised. On a start with no record, or when the restored
/// window is off every screen or does not fit the work area of its screen, the window is shrunk to fit
/// and centred on that work area.
///
/// The file also carries the zoom factor, written from <see cref="UpdateZoom(double)"/> rather than from
/// <see cref="Capture"/>: zooming changes nothing about the window itself, so it must not reposition
/// anything, and the factor needs writing the moment it changes instead of waiting for a move or a resize.</remarks>
public sealed class WindowPlacementService
{
    private readonly string _path;
    private PixelPoint _normalPosition;
    private Size _normalSize;
    private bool _maximized;
    private bool _firstRun;
    private bool _judged;
    private double _zoomFactor = 1.0;

    public WindowPlacementService(IAppPaths paths)
    {
        _path = Path.Combine(paths.DataRoot, "window-placement.json");
        // The factor is sanitized on load, so an out-of-range or hand-edited value never reaches
        // the window. A missing file or field falls back to 1.0.
        _zoomFactor = DesktopZoom.SanitizeFactor(Load()?.Zoom ?? 1.0);
    }

    /// <summary>The desktop zoom factor the user set, or the default of 1 read back where none was ever saved.</summary>
    public double ZoomFactor => _zoomFactor;

    /// <summary>Starts the window where the previous one was and reports the size and state it reached.</summary>
    public void Bind(Window window)
    {
        // A record on disk is the best available evidence that this is not anyone's first start.
        SavedPlacement? saved = Load();
        // A first run always goes through ClampToWorkArea when the window is judged, whatever size
        // the window opens at.
        _firstRun = saved is null;

        if (saved is null)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Judging is deferred to Opened, when the frame and the screen it opens on are known.
            _normalSize = new Size(window.Width, window.Height);
        }
        else
        {
            // The startup location must be Manual, or the platform would replace the restored
            // position with its own placement.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = new PixelPoint(saved.X, saved.Y);
            window.Width = saved.Width;
            window.Height = saved.Height;
            _normalPosition = new PixelPoint(saved.X, saved.Y);
            _normalSize = new Size(saved.Width, saved.Height);
            _maximized = saved.Maximized;

            // The saved normal bounds stay attached to the window, so leaving Maximized restores them.
            if (saved.Maximized)
                window.WindowState = WindowState.Maximized;
        }

        // Opened judges windows that start out normal. A window restored as maximised is judged
        // later, on its first change to normal.
        window.Opened += (_, _) => JudgeWhenNormal(window);
        window.PositionChanged += (_, _) => CaptureWhenSettled(window);
        window.Resized += (_, _) => CaptureWhenSettled(window);
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property != Window.WindowStateProperty)
                return;

            // FullScreen counts as maximised too. Neither state's geometry is captured, and both
            // are restored as maximised.
            _maximized = window.WindowState is WindowState.Maximized or WindowState.FullScreen;

            // Judging once means waiting for the first moment the window is genuinely normal; if that
            // moment has already happened, the Opened handler had nothing to do and needs none now.
            Dispatcher.UIThread.Post(() => { JudgeWhenNormal(window); Capture(window); });
        };
        window.Closing += (_, _) => Save(window);
    }

    /// <summary>Runs once, the first time the window is in its normal state and Avalonia has measured the
    /// frame it will actually occupy -- the one quantity a judgement of "does this fit" can rest on.</summary>
    private void JudgeWhenNormal(Window window)
    {
        // The judgement happens only once per Bind. Later moves off-screen are saved as they are.
        if (_judged || window.WindowState != WindowState.Normal)
            return;

        _judged = true;

        if (_firstRun || IsLost(window) || !FitsOnScreen(window))
            ClampToWorkArea(window);

        Capture(window);
    }

    /// <summary>True when no screen contains the middle of the frame's top edge.
    /// Using the <b>frame</b> rather than client width matters on Windows, where the invisible resize
    /// border and the title bar both extend past what the client area alone measures.</summary>
    private static bool IsLost(Window window)
    {
        // FrameSize is in device-independent units, but Position is in pixels. A 1000-wide frame
        // at scaling 1.5 is 1500 px, so the probe point sits 750 px right of Position.X.
        double frameWidth = (window.FrameSize ?? window.ClientSize).Width * window.RenderScaling;
        var centre = new PixelPoint(
            window.Position.X + (int)(frameWidth / 2),
            window.Position.Y);

        return window.Screens.ScreenFromPoint(centre) is null;
    }

    /// <summary>Whether the window, at its present size, fits inside the usable work area of the screen that
    /// will hold it.</summary>
    private static bool FitsOnScreen(Window window)
    {
        Avalonia.Platform.Screen? screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
            return true;

        // WorkingArea is in pixels and Width is in device-independent units. A 2560 px work area
        // at scaling 1.25 compares against 2048. A zero or negative scaling is treated as 1.
        double scaling = screen.Scaling > 0 ? screen.Scaling : 1;
        double screenWidth = screen.WorkingArea.Width / scaling;
        double screenHeight = screen.WorkingArea.Height / scaling;

        return window.Width <= screenWidth && window.Height <= screenHeight;
    }

    /// <summary>Defers one sample until the move or resize in flight has been processed.</summary>
    private void CaptureWhenSettled(Window window)
        => Dispatcher.UIThread.Post(() => Capture(window));

    /// <summary>Records the present normal geometry, skipping states and sizes that are not worth restoring.</summary>
    private void Capture(Window window)
    {
        // Geometry while maximised belongs to the work area, not to anything the person chose, and saving
        // it would restore the window maximised at exactly that size.
        if (window.WindowState != WindowState.Normal)
            return;

        // Zero is Avalonia's value before the platform has told it the window's real size, and a zero-width
        // window is not a window there is any sense in restoring -- it is a measurement that has not happened.
        if (window.ClientSize is { Width: > 0, Height: > 0 } size)
        {
            _normalPosition = window.Position;
            _normalSize = size;
        }
    }

    public void Save(Window window)
    {
        // Capture must run first. It is a no-op while maximised, which leaves the last normal
        // bounds in place to be saved alongside the maximised flag.
        Capture(window);
        _maximized = window.WindowState is WindowState.Maximized or WindowState.FullScreen;
        Write();
    }

    /// <summary>Records the zoom commanded to it in the one file this service owns.</summary>
    /// <remarks>A no-op when the factor is already the one on disk, so the visit-driven application that
    /// keeps the drawer and dialogs in step does not rewrite a file whose contents have not changed.</remarks>
    /// <param name="factor">The zoom the owner's ladder resolved; it is sanitized before it is stored.</param>
    public void UpdateZoom(double factor)
    {
        double clamped = DesktopZoom.SanitizeFactor(factor);
        // Exact equality holds up here because both values came through the same sanitizer.
        if (clamped == _zoomFactor)
            return;

        _zoomFactor = clamped;
        Write();
    }

    /// <summary>Writes the whole record in one go.</summary>
    private void Write()
    {
        try
        {
            var placement = new SavedPlacement(_normalPosition.X, _normalPosition.Y,
                _normalSize.Width, _normalSize.Height, _maximized, _zoomFactor);
            // The whole file is replaced each time, so placement and zoom are always written
            // together.
            File.WriteAllText(_path, JsonSerializer.Serialize(placement));
        }
        catch
        {
            // A placement that cannot be written is simply not restored next time.
        }
    }

    private SavedPlacement? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<SavedPlacement>(File.ReadAllText(_path))
                : null;
        }
        catch
        {
            // An unreadable record is treated as no record at all.
            return null;
        }
    }

    /// <summary>Shrinks the window to fit the work area of the screen it will end up on and centres it there.</summary>
    private void ClampToWorkArea(Window window)
    {
        Avalonia.Platform.Screen? screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
            return;

        PixelRect area = screen.WorkingArea;
        double scaling = screen.Scaling > 0 ? screen.Scaling : 1;

        // The window is capped at 95% of the work area. A 1920 px area at scaling 1 allows at most
        // 1824 wide, and a smaller window keeps its size.
        double width = Math.Min(window.Width, area.Width / scaling * 0.95);
        double height = Math.Min(window.Height, area.Height / scaling * 0.95);

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Width = width;
        window.Height = height;

        // Width times scaling converts back to pixels before centring. For example, (1920 − 1824)
        // / 2 leaves 48 px on each side.
        window.Position = new PixelPoint(
            area.X + (int)((area.Width - width * scaling) / 2),
            area.Y + (int)((area.Height - height * scaling) / 2));
    }

    /// <summary>The record on disk. Each field has a default on read, so a record written by an earlier
    /// version of the shell -- one that knew nothing about the zoom factor -- still loads.</summary>
    private sealed record SavedPlacement(
        int X, int Y, double Width, double Height, bool Maximized, double Zoom);
}
