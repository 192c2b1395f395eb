using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// What the charting layer reads of the localization settings, as plain data.
/// </summary>
public sealed record ChartLocale(
    bool CommaDecimal,
    DateFormat DateFormat,
    TimeFormat TimeFormat)
{
    /// <summary>
    /// A comma-free, year-first, 24-hour locale, used when there are no localization settings to
    /// read.
    /// </summary>
    public static readonly ChartLocale Invariant = new ChartLocale(CommaDecimal: false, DateFormat.YearMonthDay, TimeFormat.TwentyFourHour);

    /// <summary>The decimal places shown; the localization settings' default unless given.</summary>
    public int DecimalPlaces { get; init; } = new LocalizationSettings().DecimalPlaces;

    /// <summary>The chart locale for the current localization settings.</summary>
    public static ChartLocale From(ILocalizationService localization)
    {
        // The settings are read once, so a chart locale does not follow later changes to the
        // settings.
        LocalizationSettings settings = localization.Settings;
        return new ChartLocale(settings.DecimalSeparator == DecimalSeparatorStyle.Comma, settings.DateFormat, settings.TimeFormat)
        {
            DecimalPlaces = settings.DecimalPlaces
        };
    }
}
