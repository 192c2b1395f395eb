namespace Lab.Desktop.Launcher.Core;

/// <summary>When and at which size the shell's drawing surface starts before the window is first shown.</summary>
internal static class DrawingSurfaceStart
{
    /// <summary>Only a hidden window whose surface was neither requested nor started yet starts it early.</summary>
    public static bool ShouldStartWithoutWindow(bool isVisible, bool startedOrRequested) =>
        !isVisible && !startedOrRequested;

    /// <summary>The window's size in whole pixels, never below its minimum (an unset size counts as the minimum).</summary>
    public static (int Width, int Height) SizeFor(double width, double height, double minWidth, double minHeight) =>
        (Whole(width, minWidth), Whole(height, minHeight));

    private static int Whole(double value, double minimum) =>
        (int)Math.Ceiling(double.IsFinite(value) ? Math.Max(value, minimum) : minimum);
}
