using System.Globalization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>The free window's remaining time as the status bar counts it down, one tick a second.</summary>
internal static class CountdownReadout
{
    /// <summary>Minutes and seconds ("4:05"), with the hours in front once an hour or more is left ("1:04:05"); never negative.</summary>
    public static string Remaining(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }

        int hours = (int)remaining.TotalHours;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, remaining.Minutes, remaining.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", remaining.Minutes, remaining.Seconds);
    }
}
