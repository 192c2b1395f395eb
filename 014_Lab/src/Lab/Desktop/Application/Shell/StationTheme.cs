/*
 * Holds the theme the station shows and tells listeners when it changes. Restore sets the theme
 * without writing it; Apply also hands it to SaveCallback. Both put the theme on screen before
 * raising Changed.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Shell;

public sealed class StationTheme
{
    public const string LightToken = "light";
    public const string DarkToken = "dark";
    public const string SystemToken = "system";
    public AppTheme Current
    {
        get;
        private set;
    }
    public event EventHandler<AppTheme>? Changed;

    public Func<AppTheme, Task>? SaveCallback
    {
        get;
        set;
    }

    public void Restore(AppTheme theme, Action<AppTheme>? putOnScreen = null)
    {
        Set(theme, false, putOnScreen);
    }

    public void Apply(AppTheme theme, Action<AppTheme>? putOnScreen = null)
    {
        Set(theme, true, putOnScreen);
    }

    /// <summary>
    /// Whether the page shows the light theme, given the operating system's appearance.
    /// </summary>
    public bool IsEffectiveLight(bool systemIsDark)
    {
        // AppTheme.System and any other value follow the operating system: light exactly when
        // systemIsDark is false.
        return Current switch
        {
            AppTheme.Dark => false,
            AppTheme.Light => true,
            _ => !systemIsDark,
        };
    }

    public string PageToken => PageTokenFor(Current);

    public static string PageTokenFor(AppTheme theme)
    {
        // Any theme other than Light or Dark maps to the system token, matching IsEffectiveLight.
        return theme switch
        {
            AppTheme.Light => LightToken,
            AppTheme.Dark => DarkToken,
            _ => SystemToken,
        };
    }

    public static string SystemAppearanceToken(bool systemIsDark)
    {
        return systemIsDark ? DarkToken : LightToken;
    }

    private void Set(AppTheme theme, bool persist, Action<AppTheme>? putOnScreen)
    {
        // Current is updated first so a putOnScreen or Changed handler reading Current sees the
        // new theme; Changed fires after a save has started, not after it has finished.
        Current = theme;
        putOnScreen?.Invoke(theme);
        if (persist)
        {
            Persist(theme);
        }

        Changed?.Invoke(this, theme);
    }

    private void Persist(AppTheme theme)
    {
        // The callback is read once into a local so a change between the null test and the call
        // cannot leave it null.
        var save = SaveCallback;
        if (save is null)
        {
            return;
        }

        // The save is not awaited: the caller returns at once, and any failure is logged by
        // PersistAsync rather than thrown.
        _ = PersistAsync(save, theme);
    }

    private static async Task PersistAsync(Func<AppTheme, Task> save, AppTheme theme)
    {
        try
        {
            await save(theme).ConfigureAwait(false);
        }
        catch (Exception cause)
        {
            // Saving the theme is best effort: the in-memory theme the screen shows must not
            // be undone by a failed write, but the next launch would then open on the one
            // before it, so the log explains why.
            AppLog.For(Domain.Components.Communication.Primitives.LogSource.App)
                .Warning(cause, "The station theme {Theme} is on screen but was not written to the configuration database, so the next start opens on the theme before it.", theme);
        }
    }
}
