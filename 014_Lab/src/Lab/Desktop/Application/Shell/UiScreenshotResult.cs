namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Success depends on Path alone; Error, the sizes and VisibleRegions do not affect it.
/// </summary>
public sealed record UiScreenshotResult(string? Path, string? Region, int? PixelWidth, int? PixelHeight, string? Error, IReadOnlyList<string>? VisibleRegions)
{
    /// <summary>True if the screenshot file was produced; Path is null on any failure.</summary>
    public bool Success => Path != null;
}
