using System.Globalization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Parsing and formatting of typed numbers in chart input fields.
///
/// TWO families with DIFFERENT edge semantics, deliberately not merged:
/// - INTEGER (window/scroll/keep) — values are clamped to the allowed range.
/// - DECIMAL (indicator bounds) — values below one unit are kept as typed.
/// </summary>
internal static class NumericField
{
    /// <summary>
    /// Parse one integer draft and clamp it to <paramref name="min"/>..<paramref name="max"/>.
    ///
    /// Returns <c>true</c> when <paramref name="text"/> is a number; <paramref name="accepted"/>
    /// is then the clamped value and <paramref name="atTheEdge"/> tells whether clamping
    /// changed it. Returns <c>false</c> for garbage, with <paramref name="accepted"/> set to
    /// <paramref name="min"/>.
    /// </summary>
    internal static bool TryTake(
        string? text,
        int min,
        int max,
        out int accepted,
        out bool atTheEdge)
    {
        // Invariant culture, so parsing behaves the same whatever the user's locale is.
        if (!int.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out int number))
        {
            // The out value is set even on failure, as C# requires; callers should ignore it when
            // the result is false.
            accepted = min;
            atTheEdge = false;
            return false; // garbage — caller reverts to the committed value
        }

        // Example with a 1..3600 range: "5000" is accepted as 3600 with atTheEdge true, and "-3"
        // becomes 1.
        accepted = Math.Clamp(number, min, max);
        atTheEdge = accepted != number; // clamped to the range
        return true;
    }

    internal static bool TryTake(string? text, double min, double max, out double accepted)
    {
        // Invariant parsing accepts "NaN" and "Infinity", so the finite check is needed to reject
        // them.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
        {
            accepted = min;
            return false; // garbage or non-finite — caller reverts
        }

        accepted = Math.Clamp(number, min, max);
        return true;
    }

    /// <summary>
    /// Optional integer — EMPTY means "no value" and is accepted; otherwise as
    /// <see cref="TryTake(string?, int, int, out int, out bool)"/>.
    /// </summary>
    internal static bool TryTakeOptional(string? text, int min, int max, out int? accepted, out bool atTheEdge)
    {
        // Whitespace-only text counts as empty and is accepted as no value.
        if (string.IsNullOrWhiteSpace(text))
        {
            accepted = null;
            atTheEdge = false;
            return true;
        }

        // On failure atTheEdge is reset and accepted is null, so a rejected draft reports no
        // clamping.
        if (!TryTake(text, min, max, out int number, out atTheEdge))
        {
            accepted = null;
            atTheEdge = false;
            return false;
        }

        accepted = number;
        return true;
    }

    /// <summary>Optional complement — EMPTY means "no value on that side".</summary>
    internal static bool TryTakeOptional(string? text, out double? accepted)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            accepted = null;
            return true;
        }

        // Unlike the ranged decimal overload, this result is not clamped; any finite number is
        // kept as typed.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
        {
            accepted = null;
            return false;
        }

        accepted = number;
        return true;
    }

    /// <summary>The committed value as input TEXT (empty when unset) — invariant culture, so a
    /// decimal point round-trips.</summary>
    internal static string Bound(double? value) => value is double number
        ? number.ToString("0.##########", CultureInfo.InvariantCulture)
        : string.Empty;

    /// <summary>A committed window/scroll/keep value as input TEXT, with digit grouping.</summary>
    internal static string Write(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
