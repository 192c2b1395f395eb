using System.Globalization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// How a chart's popovers read and write a position on an axis: a plain number in the station's
/// decimal style, or an instant of an absolute time axis as an OLE Automation date shown in a
/// <c>datetime-local</c> field. Empty text is no position.
/// </summary>
internal static class ChartAxisEntry
{
    private const string StampFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>A number as the station writes it; nothing for no position.</summary>
    public static string Written(double? value, DecimalSeparatorStyle separator) =>
        value is { } number && double.IsFinite(number)
            ? StationDecimal.Write(number, "0.###############", separator)
            : string.Empty;

    /// <summary>A typed number, or no position when it is empty or does not read.</summary>
    public static double? Reading(string? text, DecimalSeparatorStyle separator) =>
        TryReading(text, separator, out var value) ? value : null;

    /// <summary>
    /// Reads a typed number: empty text is read as no position; text that is not a finite number is refused.
    /// </summary>
    public static bool TryReading(string? text, DecimalSeparatorStyle separator, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!StationDecimal.TryRead(text, separator, out var number) || !double.IsFinite(number)) return false;
        value = number;
        return true;
    }

    /// <summary>The <c>datetime-local</c> value of an OLE Automation date; nothing for no position.</summary>
    public static string Stamp(double? oaDate)
    {
        if (oaDate is not { } date || !double.IsFinite(date)) return string.Empty;
        try
        {
            return DateTime.FromOADate(date).ToString(StampFormat, CultureInfo.InvariantCulture);
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>A picked instant as an OLE Automation date, or no position when it does not read.</summary>
    public static double? Instant(string? text) => TryInstant(text, out var value) ? value : null;

    /// <summary>Reads a picked <c>datetime-local</c> value: empty is no position; an unreadable one is refused.</summary>
    public static bool TryInstant(string? text, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant)) return false;
        value = instant.ToOADate();
        return true;
    }
}
