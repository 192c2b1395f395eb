using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Win32;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Starts the station with the user's Windows session, hidden in the tray: a value under the user's Run key naming
/// this executable with <c>--tray</c>. Available on Windows only, for an executable whose path is known.
/// </summary>
internal sealed class AutostartManager : IAutostartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FentatiaLab";

    public bool IsAvailable => OperatingSystem.IsWindows() && Environment.ProcessPath is not null;

    private static string Command => $"\"{Environment.ProcessPath}\" --tray";

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows() || !IsAvailable)
        {
            return false;
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
    }

    public void Enable()
    {
        if (!OperatingSystem.IsWindows() || !IsAvailable)
        {
            throw new PlatformNotSupportedException("Starting with the session is available on Windows only.");
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        key.SetValue(ValueName, Command, RegistryValueKind.String);
    }

    public void Disable()
    {
        if (!OperatingSystem.IsWindows() || !IsAvailable)
        {
            throw new PlatformNotSupportedException("Starting with the session is available on Windows only.");
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
