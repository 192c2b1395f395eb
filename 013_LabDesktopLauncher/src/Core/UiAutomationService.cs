using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Answers the UI-automation commands of the MCP server by driving the real desktop
/// shell: <see cref="MainWindow"/> and the navigation of its web UI.
/// Navigation is never simulated here — <see cref="NavigateAsync"/> presses the very
/// rail button a user would, by asking the shell's web runtime to do it.
/// </summary>
internal sealed class UiAutomationService(
    MainWindow window,
    IShellWebView webView,
    IThemeController theme,
    EmbeddedWebHost webHost,
    IAppPaths paths) : IUiAutomationService
{
    // Screenshots are only ever pixels for a conversation, so instead of being disposed
    // one by one they age out: the newest are always kept, and anything older than a
    // week goes.
    private static readonly TimeSpan ScreenshotLifetime = TimeSpan.FromDays(7);
    private const int KeptScreenshots = 200;
    private readonly string screenshotsDirectory = Path.Combine(paths.DataRoot, "screenshots");

    private readonly IThemeController themeController = theme;

    // Only one capture runs at a time.
    private readonly SemaphoreSlim screenshotGate = new(1, 1);

    // States reported by the web UI when a written text is read back.
    private const string ChangedByTheField = "changed";
    private const string StillWriting = "writing";

    public async Task<UiAutomationState> GetStateAsync()
    {
        // The rail is read before the UI-thread callback, so the awaited script call is not made
        // inside it.
        var rail = await ReadRailAsync();
        return await Dispatcher.UIThread.InvokeAsync(() => SnapshotState(rail));
    }

    public async Task<UiInteractionResult> NavigateAsync(string page)
    {
        // A null or whitespace-only label becomes empty and is rejected below.
        var label = page?.Trim() ?? string.Empty;
        if (label.Length is 0)
        {
            return new(false, "A page label is required.");
        }

        // The rail stays empty until the web UI has rendered it, so an empty rail does
        // not mean "page not found". Ride that out up to ~4 s first; if the rail is still
        // empty after that, the switch that follows reports the genuine failure instead.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            // Only the page count is checked here. Whether the target page exists is left to the
            // navigate call.
            if ((await ReadRailAsync()).Pages.Count > 0)
            {
                break;
            }

            await Task.Delay(100);
        }

        // A click that did not switch the page is retaken once. A click that reports a
        // miss is not retried — that miss is a real, reported failure.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var interaction = ParseInteraction(
                await webView.ExecuteScriptAsync(Helper("navigate(" + JsonSerializer.Serialize(label) + ")")));
            if (!interaction.Success)
            {
                // A miss reported by the web UI ends the call without a retry.
                return interaction;
            }

            if (await SwitchedAsync(label))
            {
                return new UiInteractionResult(true, $"Opened '{label}'.");
            }
        }

        // Two clicks, each followed by up to about 4 s of polling, can take roughly 8 s before
        // this is returned.
        return new UiInteractionResult(false, $"The shell did not open '{label}'.");
    }

    /// <summary>
    /// Waits up to ~4 s for the shell's real navigation to show up on the rail and
    /// confirms it once there.
    /// </summary>
    private async Task<bool> SwitchedAsync(string label)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (IsPage(await ReadRailAsync(), label))
            {
                return true;
            }

            await Task.Delay(100);
        }

        return false;
    }

    /// <summary>True when the shell has actually switched to the requested page.</summary>
    private static bool IsPage(in RailSnapshot rail, string label)
    {
        // A case-insensitive substring match: asking for "set" is satisfied by a current page of
        // "Settings".
        return Carries(rail.Current, label) || Carries(rail.CurrentName, label);
    }

    private static bool Carries(string current, string label)
        => current.Length > 0 && current.Contains(label, StringComparison.OrdinalIgnoreCase);

    public async Task<UiScreenshotResult> CaptureScreenshotAsync(string? region = null)
    {
        // Serialises captures so pruning and file creation from two calls never interleave.
        await screenshotGate.WaitAsync();
        try
        {
            return await CaptureScreenshotCoreAsync(region);
        }
        finally
        {
            screenshotGate.Release();
        }
    }

    private async Task<UiScreenshotResult> CaptureScreenshotCoreAsync(string? region)
    {
        await EnsureWindowShownAsync();

        // Gives a window that was just shown or restored a moment before its frame is taken.
        await Task.Delay(300);

        Directory.CreateDirectory(screenshotsDirectory);
        // Pruning runs before the new file is created, so the capture about to be written is never
        // counted against the 200 or removed.
        PruneScreenshots();
        // The millisecond timestamp keeps names distinct between captures, which the gate runs one
        // at a time. The "ui-" prefix and ".png" extension are what pruning matches, so renaming
        // either stops these files from ageing out.
        var path = Path.Combine(screenshotsDirectory, $"ui-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}.png");

        ShellScreenshotResult capture;
        // The stream is disposed before the result is checked, so the file is closed by the time
        // it may need deleting.
        await using (var stream = File.Create(path))
        {
            capture = await webView.CapturePngAsync(stream, region);
        }

        // A capture that failed, or that came back for another region than the one asked
        // for, is discarded and reported as a failure.
        if (!capture.Success || !string.Equals(capture.Region, region, StringComparison.Ordinal))
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }

            var description = $"'{region ?? "<full window>"}'";
            var error = !capture.Success
                ? capture.Error ?? "Screenshot capture failed (the shell webview produced no frame)."
                : $"Screenshot capture returned region '{capture.Region ?? "<full window>"}' " +
                  $"instead of {description}.";

            // A failure reports the requested region, not the one returned, and has no path or
            // size, but still passes on the regions the shell could see.
            return new UiScreenshotResult(null, region, null, null, error, capture.VisibleRegions);
        }

        return new UiScreenshotResult(path, capture.Region, capture.PixelWidth, capture.PixelHeight, Error: null, VisibleRegions: capture.VisibleRegions);
    }

    /// <summary>
    /// Ages out screenshots that only ever existed as pixels for a conversation.
    /// </summary>
    private void PruneScreenshots()
    {
        try
        {
            var newestFirst = new DirectoryInfo(screenshotsDirectory)
                .GetFiles("ui-*.png")
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .ToList();
            var cutoff = DateTime.UtcNow - ScreenshotLifetime;

            for (var index = 0; index < newestFirst.Count; index++)
            {
                // A file survives only while it is both among the 200 newest and younger than a
                // week. For example, 250 files written today lose their oldest 50, and a single
                // file from eight days ago is deleted even though it is within the 200.
                if (index < KeptScreenshots && newestFirst[index].LastWriteTimeUtc >= cutoff)
                {
                    continue;
                }

                try
                {
                    newestFirst[index].Delete();
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Pruning is advisory: the capture itself must not see a prune failure.
            if (ex is not (IOException or UnauthorizedAccessException))
            {
                throw;
            }
        }
    }

    public async Task SetThemeAsync(AppTheme theme)
    {
        await Dispatcher.UIThread.InvokeAsync(() => themeController.Apply(theme));
    }

    public async Task<UiScrollState?> ScrollAsync(double? toVerticalOffset = null, int? byPages = null)
    {
        var raw = await webView.ExecuteScriptAsync(Helper(
            $"scroll({toVerticalOffset?.ToString(CultureInfo.InvariantCulture) ?? "null"}, " +
            $"{byPages?.ToString(CultureInfo.InvariantCulture) ?? "null"})"));
        // The script host may return the text "null" rather than an empty result. Both mean there
        // is no scroll state.
        if (string.IsNullOrEmpty(raw) || raw == "null")
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            return new UiScrollState(
                root.GetProperty("offset").GetDouble(),
                root.GetProperty("viewport").GetDouble(),
                root.GetProperty("extent").GetDouble());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<UiAutomationState> ResizeAsync(int width, int height)
    {
        var rail = await ReadRailAsync();
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            EnsureWindowShown();
            // The requested size is raised to the window's minimum, so the reported size can be
            // larger than the one asked for.
            window.Width = Math.Max(width, window.MinWidth);
            window.Height = Math.Max(height, window.MinHeight);

            // Re-run measure/arrange now rather than on the next frame, so a caller that
            // reads the size or takes a screenshot straight after resizing sees the
            // resized window.
            window.UpdateLayout();
            return SnapshotState(rail);
        });
    }

    private UiAutomationState SnapshotState(in RailSnapshot rail)
    {
        // Bounds can still be zero before the first layout, in which case the requested size is
        // reported.
        var width = window.Bounds.Width > 0 ? window.Bounds.Width : window.Width;
        var height = window.Bounds.Height > 0 ? window.Bounds.Height : window.Height;

        return new UiAutomationState(
            rail.Current,
            rail.Pages,
            rail.Names,
            themeController.Current.ToString(),
            (int)Math.Round(width),
            (int)Math.Round(height),
            window.IsVisible,
            webHost.LoopbackUrl);
    }

    private async Task<RailSnapshot> ReadRailAsync()
    {
        var raw = await webView.ExecuteScriptAsync(Helper("rail()"));
        if (string.IsNullOrEmpty(raw) || raw == "null")
        {
            return RailSnapshot.None;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            return new RailSnapshot(
                ReadStrings(root, "pages"),
                ReadStrings(root, "names"),
                ReadString(root, "current"),
                ReadString(root, "currentName"));
        }
        catch (JsonException)
        {
            return RailSnapshot.None;
        }
    }

    private async Task EnsureWindowShownAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(EnsureWindowShown);
    }

    private void EnsureWindowShown()
    {
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
    }

    public async Task<UiInteractionResult> ClickAsync(string text, int? index = null)
    {
        var raw = await webView.ExecuteScriptAsync(
            Helper($"click({JsonSerializer.Serialize(text ?? string.Empty)}, {Index(index)})"));
        return ParseInteraction(raw);
    }

    public async Task<UiInteractionResult> SetTextAsync(string label, string text, int? index = null)
    {
        // Null inputs are sent to the script as empty strings rather than as null.
        label ??= string.Empty;
        text ??= string.Empty;

        // Write once, then read the field back. If the field itself changed the value
        // afterwards, write it once more and confirm again.
        var first = await WriteTextAsync(label, text, index, withEnter: false);
        if (!first.Success)
        {
            return first;
        }

        var settled = await ConfirmTextAsync(label, text, index);
        // Only the "changed" state leads to a second write. Any other state, successful or not, is
        // final.
        if (!string.Equals(settled.State, ChangedByTheField, StringComparison.Ordinal))
        {
            return settled.Result; // unchanged, or never settled within the settle loop
        }

        // The field kept a stale value: write it again once.
        if (!(await WriteTextAsync(label, text, index, withEnter: true)).Success)
        {
            // If the second write fails, the earlier confirmation is reported, not the write
            // error.
            return settled.Result;
        }

        return (await ConfirmTextAsync(label, text, index)).Result;
    }

    private async Task<UiInteractionResult> WriteTextAsync(
        string label, string text, int? index, bool withEnter)
    {
        var raw = await webView.ExecuteScriptAsync(Helper(
            $"setText({JsonSerializer.Serialize(label)}, {JsonSerializer.Serialize(text)}, {Index(index)}, {(withEnter ? "true" : "false")})"));
        return ParseInteraction(raw);
    }

    /// <summary>
    /// Reads the text back after a short settle, polling up to ten times. It returns on
    /// the first definitive failure, or once two readings in a row have succeeded.
    /// </summary>
    private async Task<(string State, UiInteractionResult Result)> ConfirmTextAsync(
        string label, string text, int? index)
    {
        var raw = Helper(
            $"confirmText({JsonSerializer.Serialize(label)}, {JsonSerializer.Serialize(text)}, {Index(index)})");

        // Two successful readings in a row are the signal that the field has settled.
        const int StabilityRequired = 2;
        var settled = 0;
        // Starts as "still writing" with a no-response result, which is what comes back if none of
        // the ten readings replaces it.
        var last = (State: StillWriting, Result: new UiInteractionResult(false, "The web UI did not respond (is it still loading?)."));

        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(200);
            // Each reading waits 200 ms first, so the loop takes at most about 2 s.
            var current = last = ParseConfirmation(await webView.ExecuteScriptAsync(raw));

            if (!current.Result.Success)
            {
                // A field that is still being written keeps the loop waiting for a
                // definitive answer; any other failure is reported as it is.
                if (!string.Equals(current.State, StillWriting, StringComparison.Ordinal))
                {
                    return current;
                }

                // A "still writing" reading breaks the run, so two successes must follow each
                // other with no reading in between.
                settled = 0;
            }
            else if (++settled == StabilityRequired)
            {
                return current;
            }
        }

        return last;
    }

    private static (string State, UiInteractionResult Result) ParseConfirmation(string? raw)
    {
        var result = ParseInteraction(raw);
        // An empty or "null" reply counts as "still writing", so the confirm loop keeps polling
        // instead of failing straight away.
        if (string.IsNullOrEmpty(raw) || raw == "null")
        {
            return (StillWriting, result);
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            return (
                document.RootElement.TryGetProperty("state", out var state)
                    ? state.GetString() ?? string.Empty
                    : string.Empty,
                result);
        }
        catch (JsonException)
        {
            // Unparsable JSON is also treated as "still writing". The result beside it is the
            // parse-failure message from ParseInteraction.
            return (StillWriting, result);
        }
    }

    public async Task<UiInteractionResult> SelectAsync(string path, int? index = null)
    {
        // Split into ancestor segments plus the final item, so that the earlier segments
        // can be opened first (see UiSelectPathParser).
        path = path?.Trim() ?? string.Empty;
        if (path.Length is 0)
        {
            return new UiInteractionResult(false, "A path (or item text) to select is required.");
        }

        var segments = UiSelectPathParser.Split(path);

        // A real group path goes hierarchy-first: each segment is stepped into in turn,
        // with the segments before it as its ancestors. If the final item is not found
        // that way, the flat match inside its group is tried instead.
        if (segments.Length > 1)
        {
            for (var i = 0; i < segments.Length; i++)
            {
                var isLast = i == segments.Length - 1;
                var script =
                    $"treeStep({JsonSerializer.Serialize(segments[i])}, {(isLast ? "true" : "false")}, {(isLast ? Index(index) : "null")}, " +
                    $"{JsonSerializer.Serialize(segments[..i])})";
                var step = ParseInteraction(await webView.ExecuteScriptAsync(Helper(script)));
                if (!step.Success)
                {
                    return isLast
                        ? await SelectInsidePanelAsync(segments, index, treeFailure: step)
                        : step;
                }

                // Give a just-expanded panel a moment to draw before the next step.
                if (!isLast)
                {
                    await Task.Delay(250);
                }
            }

            return new UiInteractionResult(true, $"Selected '{path}'.");
        }

        // No ancestor to open: try a visible tree row first, then the flat match.
        var item = JsonSerializer.Serialize(segments.Length == 1 ? segments[0] : path);

        var selected = ParseInteraction(
            await webView.ExecuteScriptAsync(Helper($"treeStep({item}, true, {Index(index)})")));
        if (selected.Success)
        {
            return selected;
        }

        // The flat match runs only when the tree step failed, and its result replaces the tree
        // step's result.
        return ParseInteraction(await webView.ExecuteScriptAsync(Helper($"selectFlat({item}, {Index(index)})")));
    }

    /// <summary>
    /// Fallback when the final path segment was not found as a tree row: opens its group
    /// and then tries the flat match for the final item, twice at most. If the group
    /// itself cannot be opened, the original tree failure is returned.
    /// </summary>
    private async Task<UiInteractionResult> SelectInsidePanelAsync(
        string[] segments, int? index, UiInteractionResult treeFailure)
    {
        // This is safe because the method is only reached when there are at least two segments.
        // The group is the next-to-last segment, and its own ancestors are everything before it.
        var group = segments[^2];

        if (!ParseInteraction(await webView.ExecuteScriptAsync(Helper(
                $"treeStep({JsonSerializer.Serialize(group)}, true, null, {JsonSerializer.Serialize(segments[..^2])})"))).Success)
        {
            // If the group cannot be opened, the original tree-step error explains the failure
            // better than the group's.
            return treeFailure;
        }

        var result = new UiInteractionResult(false, "The web UI did not respond (is it still loading?).");
        // Stops at the first success. Each try waits 300 ms so the opened group has time to draw.
        for (var attempt = 0; attempt < 2 && !result.Success; attempt++)
        {
            await Task.Delay(300);
            result = ParseInteraction(await webView.ExecuteScriptAsync(Helper(
                $"selectFlat({JsonSerializer.Serialize(segments[^1])}, {Index(index)})")));
        }

        return result;
    }

    private static string Index(int? index) =>
        index?.ToString(CultureInfo.InvariantCulture) ?? "null";

    /// <summary>Wraps a helper call in the shell's UI-automation script.</summary>
    private static string Helper(string call) => UiAutomationScript.Call(call);

    private static UiInteractionResult ParseInteraction(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw == "null")
        {
            return new UiInteractionResult(false, "The web UI did not respond (is it still loading?).");
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            var success = root.TryGetProperty("success", out var okProperty) &&
                          okProperty.ValueKind == JsonValueKind.True;
            var message = root.TryGetProperty("message", out var messageProperty)
                ? messageProperty.GetString() ?? string.Empty
                : string.Empty;

            IReadOnlyList<string>? candidates = null;
            if (root.TryGetProperty("candidates", out var candidateProperty) &&
                candidateProperty.ValueKind == JsonValueKind.Array)
            {
                // Candidates stay null, not empty, when the reply has no array, so callers can
                // tell "none offered" from "empty list".
                candidates = [.. candidateProperty.EnumerateArray().Select(x => x.GetString() ?? string.Empty)];
            }

            return new UiInteractionResult(success, message, candidates);
        }
        catch (JsonException)
        {
            return new UiInteractionResult(false, "Could not parse the web UI result.");
        }
    }

    internal static string ReadString(JsonElement root, string property)
    {
        // A missing property reads as an empty string. GetString throws if the property is present
        // but holds a non-string value.
        return root.TryGetProperty(property, out var value) ? value.GetString() ?? string.Empty : string.Empty;
    }

    internal static IReadOnlyList<string> ReadStrings(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Empty and non-string entries are dropped, so Pages and Names hold only non-empty labels.
        return [.. value.EnumerateArray().Select(x => x.GetString() ?? string.Empty).Where(s => s.Length > 0)];
    }

    private readonly record struct RailSnapshot(
        IReadOnlyList<string> Pages,
        IReadOnlyList<string> Names,
        string Current,
        string CurrentName)
    {
        /// <summary>
        /// The fallback for an empty or unreadable rail: no pages and an empty current page, which
        /// IsPage never matches.
        /// </summary>
        public static RailSnapshot None => new([], [], string.Empty, string.Empty);
    }
}
