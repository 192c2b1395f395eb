/*
 * Adds setup, navigation, PNG capture (optionally of a region) and init-time scripts to the chart
 * bridge for the shell's web view.
 */
using System.IO;
using System.Threading.Tasks;
using Lab.Desktop.Launcher.Core.Charting;

namespace Lab.Desktop.Launcher.Core;

public interface IShellWebView : IShellChartBridge
{
    Task EnsureReadyAsync();

    void Navigate(string url);

    Task<ShellScreenshotResult> CapturePngAsync(Stream destination, string? region = null);

    Task AddInitScriptAsync(string js);
}
