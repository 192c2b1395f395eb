using Avalonia;
using Lab.Desktop.Launcher.Core;

namespace Lab.Desktop.Launcher;

/// <summary>Starts the Avalonia program: <see cref="App"/> on the classic desktop lifetime, with the command line passed on (e.g. <c>--tray</c>).</summary>
internal static class Program
{
    /// <summary>The id the installed app's toasts are raised under.</summary>
    private const string ToastAppId = "Fentatia.Lab";

    /// <summary>The toast notifier of an installed app; null until set up, or when the system refused it.</summary>
    internal static WindowsToastNotifier? ToastNotifier { get; private set; }

    /// <summary>Why the toast notifier could not be set up, if it could not.</summary>
    internal static Exception? ToastNotifierFailure { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // An elevated copy started only to open a firewall rule does that and leaves, without a window.
        if (StationFirewallElevationCommand.TryHandle(args, out int exitCode))
        {
            return exitCode;
        }

        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Sets up the toast notifier for the installed app; a refusal is kept in <see cref="ToastNotifierFailure"/>.</summary>
    internal static void SetupToastNotifierForInstalledApp()
    {
        try
        {
            ToastNotifier = new WindowsToastNotifier(ToastAppId);
        }
        catch (Exception exception)
        {
            ToastNotifierFailure = exception;
        }
    }
}
