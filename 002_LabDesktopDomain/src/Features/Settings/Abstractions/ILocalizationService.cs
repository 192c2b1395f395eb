using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Owns the shared presentation vocabulary: date, time, decimal and interface
/// language preference. This service records the selection and formats text.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Null update arguments keep the current values.
    /// </summary>
    LocalizationSettings Settings { get; }
    event EventHandler? Changed;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task UpdateAsync(
        DateFormat? dateFormat = null,
        TimeFormat? timeFormat = null,
        DecimalSeparatorStyle? decimalSeparator = null,
        int? decimalPlaces = null,
        AppTheme? theme = null,
        string? interfaceLanguage = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These follow the current Settings, so results change after an update.
    /// </summary>
    string FormatDate(DateTimeOffset value);
    string FormatTime(DateTimeOffset value);
    string FormatDateTime(DateTimeOffset value);

    /// <summary>
    /// Operator timestamp text for a value.
    /// </summary>
    string FormatTimestamp(DateTimeOffset value);
    /// <summary>
    /// Uses the decimal places in Settings.
    /// </summary>
    string FormatNumber(double value);

    /// <summary>
    /// One-shot decimal override for a single value; does not change
    /// <see cref="Settings"/>.
    /// </summary>
    string FormatNumber(double value, int decimalPlaces);
}
