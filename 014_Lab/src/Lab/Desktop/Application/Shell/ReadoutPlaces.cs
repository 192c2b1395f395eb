using System.Globalization;

namespace Lab.Desktop.Application.Shell;

/// How many decimal places of a changing value are worth showing. The "most" ceiling caps what
/// noise in the last digits can cost, so a readout only moves when its shown value does.
public static class ReadoutPlaces
{
    /// <summary>The most decimal places a readout asks for itself when a tag does not decide
    /// them (<see cref="OfTag"/>).</summary>
    public const int ReadingMost = 6;

    /// <summary>Where a tag's value shows its decimals: the tag's own setting when it has one
    /// (at most 15), otherwise the places the value itself needs, up to <see cref="ReadingMost"/>.</summary>
    public static int OfTag(bool decimalsEnabled, int decimals, double value) =>
        decimalsEnabled ? Math.Clamp(decimals, 0, 15) : Of(value, ReadingMost);

    /// <summary>The number of decimal places a value is shown with — at most <paramref name="most"/>
    /// (itself at most 15), computed from the number itself: trailing zeros are not counted, so a
    /// whole value keeps none at all.
    ///
    /// NaN and ±Infinity are 0.</summary>
    public static int Of(double value, int most)
    {
        // Out-of-range requests are pulled into 0..15, so a negative most gives 0 places and a
        // large one gives 15.
        var clamped = Math.Clamp(most, 0, 15);
        // With no places allowed, or a value that is not finite, there is nothing to count.
        if (clamped == 0 || !double.IsFinite(value)) return 0;

        // "0.##…" up to the requested most, so the invariant printer drops the trailing zeros.
        var text = value.ToString("0." + new string('#', clamped), CultureInfo.InvariantCulture);
        // Invariant culture guarantees '.' as the separator, so this search is culture
        // independent.
        var point = text.IndexOf('.', StringComparison.Ordinal);
        // For example, 1.2300 with most 6 prints "1.23", with the point at index 1 and length 4,
        // giving 2; 3.0 prints "3", which has no point and gives 0.
        return point >= 0 ? text.Length - point - 1 : 0;
    }
}
