/*
 * Names the two clock styles the localization service's UpdateAsync can select.
 */
namespace Lab.Desktop.Domain.Features.Settings.Primitives;

public enum TimeFormat
{
    TwentyFourHour,
    TwelveHour,
}
