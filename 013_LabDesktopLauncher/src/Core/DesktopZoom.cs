namespace Lab.Desktop.Launcher.Core;

/// <summary>The page zoom of the shell's web surface: valid factors, the factor behind a device pixel ratio, percent.</summary>
internal static class DesktopZoom
{
    /// <summary>The smallest and largest zoom the shell keeps (25 % to 500 %).</summary>
    public const double MinFactor = 0.25;
    public const double MaxFactor = 5.0;

    /// <summary>A finite, positive ratio or factor.</summary>
    public static bool IsValidFactor(double factor) => double.IsFinite(factor) && factor > 0;

    /// <summary>The factor within range; an invalid one gives 1.0.</summary>
    public static double SanitizeFactor(double factor) =>
        IsValidFactor(factor) ? Math.Clamp(factor, MinFactor, MaxFactor) : 1.0;

    /// <summary>The user's zoom: the page's device pixel ratio divided by the window's render scaling.</summary>
    public static double FactorFromDevicePixelRatio(double devicePixelRatio, double renderScaling) =>
        SanitizeFactor(devicePixelRatio / (IsValidFactor(renderScaling) ? renderScaling : 1.0));

    /// <summary>The factor in whole percent (1.2 gives 120).</summary>
    public static int ToPercent(double factor) => (int)Math.Round(SanitizeFactor(factor) * 100, MidpointRounding.AwayFromZero);
}
