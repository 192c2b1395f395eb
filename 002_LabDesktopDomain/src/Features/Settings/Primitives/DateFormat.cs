namespace Lab.Desktop.Domain.Features.Settings.Primitives;

/// <summary>
/// Operator-selected calendar-date presentation.
/// </summary>
public enum DateFormat
{
    /// <summary>
    /// Only the display order changes.
    /// </summary>
    DayMonthYear,
    MonthDayYear,
    YearMonthDay,
}
