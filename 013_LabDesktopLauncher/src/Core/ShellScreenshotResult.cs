/*
 * Result record for a shell screenshot: status, error, regions, optional pixel size.
 */
namespace Lab.Desktop.Launcher.Core;

public sealed record ShellScreenshotResult(
    bool Success,
    string Error,
    IReadOnlyList<string> VisibleRegions,
    string? Region = null,
    int? PixelWidth = null,
    int? PixelHeight = null);
