namespace Lab.Desktop.Domain.Features.Settings.Primitives;

/// <summary>
/// Operator-selected theme mode. System follows the platform's current
/// preference.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// System follows the platform theme preference.
    /// </summary>
    System,
    Light,
    Dark,
}
