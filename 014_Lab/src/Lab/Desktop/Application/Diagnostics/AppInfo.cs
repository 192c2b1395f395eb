using System.Reflection;
using System.Runtime.InteropServices;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>What the running program says about itself: its version and the platform it runs on.</summary>
public static class AppInfo
{
    /// <summary>The program's version as built (the informational version without its build metadata).</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>The version as a report shows it.</summary>
    public static string AppVersionLabel => "v" + Version;

    /// <summary>The operating system and architecture, as a report shows it.</summary>
    public static string PlatformLabel => $"{RuntimeInformation.OSDescription.Trim()} ({RuntimeInformation.OSArchitecture})";

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var metadata = informational.IndexOf('+', StringComparison.Ordinal);
            return metadata < 0 ? informational : informational[..metadata];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
