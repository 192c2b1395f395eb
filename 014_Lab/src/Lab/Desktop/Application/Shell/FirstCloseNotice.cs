using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Application.Shell;

/// <summary>Decides whether the close-to-tray toast should be announced.</summary>
public static class FirstCloseNotice
{
    /// <summary>True only the first time the X closes to the tray — never once the hint has been shown, and not when minimising to the tray is off (see <see cref="StartupSettings.CloseToTray"/>).</summary>
    public static bool ShouldShow(StartupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Both flags come from the settings; this only reads them, so marking the hint shown is
        // left to the caller.
        return settings.CloseToTray && !settings.TrayHintShown;
    }
}
