using System.Globalization;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// How a date and time is written for a person: in the station's local time, in the date and
/// time formats the station chose. Without a localization service (a test, a driver, a page
/// before the service exists) the invariant ISO forms are written.
/// </summary>
public static class DateTimeReadout
{
    /// <summary>The date alone.</summary>
    public static string Date(DateTimeOffset value, ILocalizationService? localization = null) =>
        localization is null
            ? value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : localization.FormatDate(value);

    /// <summary>The time of day alone.</summary>
    public static string Time(DateTimeOffset value, ILocalizationService? localization = null) =>
        localization is null
            ? value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : localization.FormatTime(value);

    /// <summary>The date and the time of day.</summary>
    public static string DateAndTime(DateTimeOffset value, ILocalizationService? localization = null) =>
        localization is null
            ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : localization.FormatDateTime(value);

    /// <summary>The date and the time to the millisecond, as a record's timestamp is written.</summary>
    public static string Timestamp(DateTimeOffset value, ILocalizationService? localization = null) =>
        localization is null
            ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            : localization.FormatTimestamp(value);

    /// <summary>The zone the readouts are written in: the station's offset from UTC now,
    /// e.g. "UTC+01:00", or "UTC" where there is none.</summary>
    public static string ZoneLabel()
    {
        var offset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.UtcNow);
        if (offset == TimeSpan.Zero)
            return "UTC";
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        return "UTC" + sign + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }
}
