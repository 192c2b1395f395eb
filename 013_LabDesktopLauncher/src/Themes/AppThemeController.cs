using Avalonia.Threading;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Launcher.Themes;

/// <summary>The station's appearance as the pages and agent tools change it: the shell's <see cref="ThemeManager"/>.</summary>
internal sealed class AppThemeController : IThemeController
{
    public AppThemeController()
    {
        ThemeManager.ThemeChanged += (_, theme) => Changed?.Invoke(this, theme);
    }

    public event EventHandler<AppTheme>? Changed;

    public AppTheme Current => ThemeManager.Current;

    /// <summary>Applies the choice on the UI thread, which owns the theme variant; the save follows there.</summary>
    public void Apply(AppTheme theme) =>
        Dispatcher.UIThread.Post(() => _ = ThemeManager.SetAsync(theme));
}
