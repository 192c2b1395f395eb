/*
 * Keeps the current culture preferences in memory and formats dates, times and numbers from them.
 * InitializeAsync loads the settings through a repository resolved from a fresh scope, replaces an
 * unsupported interface language with the system one and saves it, applies the effective language,
 * then raises Changed. UpdateAsync merges the supplied values over the current settings, saves the
 * result and swaps it in. The formatting methods read Settings on every call, so before
 * InitializeAsync finishes they use the defaults of a new LocalizationSettings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Admission;

/// <summary>
/// Loads and persists culture preferences and formats dates, times and numbers accordingly.
/// </summary>
internal sealed class LocalizationService(IServiceScopeFactory scopeFactory) : ILocalizationService
{
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;

    /// <summary>
    /// Entry i holds the pattern "N" + i, so indexes 0 to 15 are valid. For example, index 2 gives
    /// "N2", which turns 1234.5 into "1,234.50" with the dot style.
    /// </summary>
    private static readonly string[] FractionPatterns =
        Enumerable.Range(0, 16).Select(static i => "N" + i).ToArray();

    /// <summary>
    /// The comma style groups with ".", so 1234.5 at two places becomes "1.234,50".
    /// </summary>
    private static readonly NumberFormatInfo CommaDecimalFormat = CreateCulture(",", ".");
    private static readonly NumberFormatInfo DotDecimalFormat = CreateCulture(".", ",");

    /// <inheritdoc />
    public LocalizationSettings Settings { get; private set; } = new();

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Each call opens its own scope, so the repository lives only for this call and is
        // disposed when the method returns.
        await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        ILocalizationSettingsRepository repository = scope.ServiceProvider.GetRequiredService<ILocalizationSettingsRepository>();
        Settings = await repository.GetAsync(cancellationToken);
        // The settings are written back only when the stored language is replaced.
        if (!InterfaceLanguages.IsSupported(Settings.InterfaceLanguage))
        {
            Settings.InterfaceLanguage = InterfaceLanguages.ForSystem();
            await repository.SaveAsync(Settings, cancellationToken);
        }

        InterfaceLanguages.Apply(InterfaceLanguages.Effective(Settings.InterfaceLanguage, InterfaceLanguages.Override));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public async Task UpdateAsync(
        DateFormat? dateFormat = null,
        TimeFormat? timeFormat = null,
        DecimalSeparatorStyle? decimalSeparator = null,
        int? decimalPlaces = null,
        AppTheme? theme = null,
        string? interfaceLanguage = null,
        CancellationToken cancellationToken = default)
    {
        // A new object is built instead of changing Settings in place, so Settings keeps its old
        // values if SaveAsync throws. A null or unsupported interfaceLanguage keeps the current
        // one. DecimalPlaces is clamped, so a request for 9 is stored as 6.
        LocalizationSettings next = new()
        {
            DateFormat = dateFormat ?? Settings.DateFormat,
            TimeFormat = timeFormat ?? Settings.TimeFormat,
            DecimalSeparator = decimalSeparator ?? Settings.DecimalSeparator,
            DecimalPlaces = Math.Clamp(decimalPlaces ?? Settings.DecimalPlaces, 0, 6),
            Theme = theme ?? Settings.Theme,
            InterfaceLanguage = InterfaceLanguages.IsSupported(interfaceLanguage) ? interfaceLanguage! : Settings.InterfaceLanguage
        };

        await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        ILocalizationSettingsRepository repository = scope.ServiceProvider.GetRequiredService<ILocalizationSettingsRepository>();
        await repository.SaveAsync(next, cancellationToken);
        // Settings is assigned only after the save succeeds, and Changed is raised afterwards, so
        // handlers see the new values.
        Settings = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public string FormatDate(DateTimeOffset value) =>
        value.ToLocalTime().ToString(DateFormatPattern(Settings.DateFormat), CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public string FormatTime(DateTimeOffset value) =>
        value.ToLocalTime().ToString(TimeFormatPattern(Settings.TimeFormat), CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public string FormatDateTime(DateTimeOffset value) =>
        value.ToLocalTime().ToString($"{DateFormatPattern(Settings.DateFormat)} {TimeFormatPattern(Settings.TimeFormat)}", CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public string FormatTimestamp(DateTimeOffset value) =>
        value.ToLocalTime().ToString($"{DateFormatPattern(Settings.DateFormat)} {TimeFormatTimestampPattern(Settings.TimeFormat)}", CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public string FormatNumber(double value) => FormatNumber(value, Settings.DecimalPlaces);

    /// <inheritdoc />
    public string FormatNumber(double value, int decimalPlaces)
    {
        // The clamp keeps the index inside FractionPatterns. Callers may pass any count, and the
        // value loaded in InitializeAsync is not clamped.
        decimalPlaces = Math.Clamp(decimalPlaces, 0, 15);
        NumberFormatInfo format = FormatFor(Settings.DecimalSeparator);
        return value.ToString(FractionPatterns[decimalPlaces], format);
    }

    /// <summary>
    /// Any value other than the two named ones falls back to day-first order.
    /// </summary>
    private static string DateFormatPattern(DateFormat format) => format switch
    {
        DateFormat.MonthDayYear => "MM/dd/yyyy",
        DateFormat.YearMonthDay => "yyyy-MM-dd",
        _ => "dd/MM/yyyy"
    };

    /// <summary>
    /// With the invariant culture, "tt" renders AM or PM.
    /// </summary>
    private static string TimeFormatPattern(TimeFormat format) => format == TimeFormat.TwelveHour
        ? "hh:mm:ss tt"
        : "HH:mm:ss";

    /// <summary>
    /// Same as TimeFormatPattern, plus milliseconds through ".fff".
    /// </summary>
    private static string TimeFormatTimestampPattern(TimeFormat format) => format == TimeFormat.TwelveHour
        ? "hh:mm:ss.fff tt"
        : "HH:mm:ss.fff";

    private static NumberFormatInfo FormatFor(DecimalSeparatorStyle style) =>
        style == DecimalSeparatorStyle.Comma ? CommaDecimalFormat : DotDecimalFormat;

    private static NumberFormatInfo CreateCulture(string decimalSeparator, string groupSeparator)
    {
        // The invariant culture's NumberFormat is read-only, so it is cloned before the separators
        // are set. ReadOnly then stops anyone from changing these shared static instances.
        NumberFormatInfo format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberDecimalSeparator = decimalSeparator;
        format.NumberGroupSeparator = groupSeparator;
        return NumberFormatInfo.ReadOnly(format);
    }
}
