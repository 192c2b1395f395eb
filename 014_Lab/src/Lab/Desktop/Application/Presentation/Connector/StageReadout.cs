using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// How a stage value is shown as a number: a Float tag is single precision in the station while
/// its stage echo is a double, so the value is rounded back to single precision first and no digit
/// appears that the station never wrote.
/// </summary>
public static class StageReadout
{
    /// <summary>The most decimals a reading is shown with when no count is given.</summary>
    public const int MostPlaces = 6;

    /// <summary>The pattern an entry fill-in is written with.</summary>
    private const string EntryFormat = "0.######";

    /// <summary>The reading, or a dash while no value is known.</summary>
    public static string Text(
        double? value,
        OpcUaDataType type,
        ILocalizationService localization,
        int? places = null)
    {
        if (value is null)
        {
            // An em dash, not empty text, so a missing reading still shows something.
            return "—";
        }

        // Rounding comes first so the finite check and the place count see the value the station
        // actually holds.
        var shown = Nearest(value.Value, type);
        if (!double.IsFinite(shown))
        {
            // NaN and infinities are written invariantly.
            return shown.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return ScalarReadout.Number(
            shown, places ?? ReadoutPlaces.Of(shown, MostPlaces), localization);
    }

    /// <summary>A stage value as an entry fill-in, or empty while none is held.</summary>
    public static string Entry(
        double? value, OpcUaDataType type, DecimalSeparatorStyle separator) =>
        value is null
            ? string.Empty
            : StationDecimal.Write(Nearest(value.Value, type), EntryFormat, separator);

    /// <summary>A Float is rounded to single precision; everything else is kept whole.</summary>
    private static double Nearest(double stage, OpcUaDataType type) =>
        type is OpcUaDataType.Float ? ValueConversion.AtFloatPrecision(stage) : stage;
}
