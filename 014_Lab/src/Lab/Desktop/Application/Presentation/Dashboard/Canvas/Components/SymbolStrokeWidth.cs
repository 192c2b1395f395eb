using System.Globalization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The stroke width a strokeWidth slot writes onto an element: a finite width above zero, written
/// invariantly so the style reads it the same on every station.
/// </summary>
public static class SymbolStrokeWidth
{
    /// <summary>Whether <paramref name="value"/> draws a stroke: finite and above zero.</summary>
    public static bool IsValid(double value) => double.IsFinite(value) && value > 0d;

    /// <summary>The width as the style takes it, at most three decimals; false for a width that draws nothing.</summary>
    public static bool TryFormat(double value, out string formatted)
    {
        formatted = IsValid(value) ? value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
        return formatted.Length > 0 && formatted != "0";
    }
}
