using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Domain.Features.Settings;

public sealed class LocalizationSettings
{
    public const int SingletonId = 1;
    public const int MinimumDecimalPlaces = 0;
    public const int MaximumDecimalPlaces = 6;

    public int Id { get; set; } = SingletonId;

    public DateFormat DateFormat { get; set; }

    public TimeFormat TimeFormat { get; set; }

    public int DecimalPlaces { get; set; } = 2;

    public DecimalSeparatorStyle DecimalSeparator { get; set; }

    /// <summary>Exact culture tag chosen by an administrator, or blank for automatic detection.</summary>
    public string InterfaceLanguage { get; set; } = string.Empty;

    public AppTheme Theme { get; set; }
}
