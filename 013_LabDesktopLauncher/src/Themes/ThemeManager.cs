using Avalonia.Platform;
using Avalonia.Styling;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Launcher.Themes;

/// <summary>
/// The station's one appearance choice (System, Light or Dark) as the native shell applies it: the Avalonia theme
/// variant, the token the pages read, and the save of a new choice.
/// </summary>
internal static class ThemeManager
{
    /// <summary>Stores a changed choice; set by the app once the localization settings are loaded.</summary>
    public static Func<AppTheme, Task>? SaveCallback { get; set; }

    /// <summary>The operator's choice.</summary>
    public static AppTheme Current { get; private set; } = AppTheme.System;

    /// <summary>Raised after the choice changed.</summary>
    public static event EventHandler<AppTheme>? ThemeChanged;

    /// <summary>The token the page's theme helper applies: light, dark or system.</summary>
    public static string PageToken => Current switch
    {
        AppTheme.Light => "light",
        AppTheme.Dark => "dark",
        _ => "system"
    };

    /// <summary>Takes the stored choice at start, without saving it again.</summary>
    public static void Initialize(AppTheme theme)
    {
        Current = theme;
        ApplyVariant();
    }

    /// <summary>Takes a new choice: applies it, saves it and tells the listeners.</summary>
    public static async Task SetAsync(AppTheme theme)
    {
        if (theme == Current)
        {
            return;
        }

        Current = theme;
        ApplyVariant();
        ThemeChanged?.Invoke(null, theme);
        if (SaveCallback is { } save)
        {
            await save(theme);
        }
    }

    /// <summary>The OS half of the theme as the page names it.</summary>
    public static string SystemAppearanceToken(bool systemIsDark) => systemIsDark ? "dark" : "light";

    /// <summary>Whether the shell shows light, reading the platform's appearance for the System choice.</summary>
    public static bool IsEffectiveLight() => IsEffectiveLight(SystemIsDark());

    /// <summary>Whether the shell shows light, given the platform's appearance.</summary>
    public static bool IsEffectiveLight(bool systemIsDark) => Current switch
    {
        AppTheme.Light => true,
        AppTheme.Dark => false,
        _ => !systemIsDark
    };

    private static bool SystemIsDark() =>
        Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;

    private static void ApplyVariant()
    {
        if (Avalonia.Application.Current is not { } app)
        {
            return;
        }

        app.RequestedThemeVariant = Current switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
