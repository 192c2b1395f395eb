using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>The station's appearance as pages and agent tools read and change it; the shell that
/// owns the theme implements it.</summary>
public interface IThemeController
{
    /// <summary>Raised with the new theme whenever the station's theme changes.</summary>
    event EventHandler<AppTheme>? Changed;

    /// <summary>The theme the station shows now.</summary>
    AppTheme Current { get; }

    /// <summary>Applies (and keeps) the chosen theme.</summary>
    void Apply(AppTheme theme);
}
