namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Host-side UI automation: drives the live application and captures it, without a human.
/// Implementations live where the runtime-specific screen and page handles are.
/// </summary>
public interface IUiAutomationService
{
    /// <summary>
    /// False for a host that has no document to drive.
    /// </summary>
    bool HasWindow => true;

    /// <summary>
    /// Current state by value.
    /// </summary>
    Task<UiAutomationState> GetStateAsync();

    /// <summary>Drives by visible text.</summary>
    Task<UiInteractionResult> NavigateAsync(string page);

    /// <summary>
    /// Captures the document, optionally limited to a region.
    /// </summary>
    Task<UiScreenshotResult> CaptureScreenshotAsync(string? region = null);

    /// <summary>Sets the application theme.</summary>
    Task SetThemeAsync(Domain.Features.Settings.Primitives.AppTheme theme);

    /// <summary>Scrolls the content region to an offset or by pages.</summary>
    Task<UiScrollState> ScrollAsync(double? toVerticalOffset = null, int? byPages = null);

    /// <summary>
    /// Resizes the content the application renders in and reports the resulting state.
    /// </summary>
    Task<UiAutomationState> ResizeAsync(int width, int height);

    /// <summary>
    /// Clicks the element whose visible text matches.
    /// </summary>
    Task<UiInteractionResult> ClickAsync(string text, int? index = null);

    /// <summary>Replaces the value of the field whose label matches.</summary>
    Task<UiInteractionResult> SetTextAsync(string label, string text, int? index = null);

    /// <summary>
    /// Selects an option by path rather than by index.
    /// </summary>
    Task<UiInteractionResult> SelectAsync(string path, int? index = null);
}
