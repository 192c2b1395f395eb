/*
 * Exposes the desktop shell to MCP clients for automated UI testing, and each tool forwards to one
 * IUiAutomationService call and reshapes its answer. Most tools that change something read
 * GetStateAsync again afterwards, so the reply shows the state the shell actually reached rather
 * than the requested one. Failures go through McpToolSupport.Error with a hint. Where the service
 * offers visible candidates, the hint lists them; otherwise it suggests the next step.
 * UiSelectPathParser holds the escape rules of the '/'-separated path form that ui_select
 * documents.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// MCP tools for automated UI testing: observing (<c>ui_state</c>),
/// capturing (<c>ui_screenshot</c>) and driving the desktop shell
/// (<c>ui_navigate</c>, <c>ui_scroll</c>, <c>ui_set_theme</c>, <c>ui_resize</c>,
/// <c>ui_click</c>, <c>ui_select</c>, <c>ui_set_text</c>). Wraps
/// <see cref="IUiAutomationService"/>.
/// </summary>
[McpServerToolType]
public sealed class UiTools(IUiAutomationService ui)
{
    /// <summary>
    /// The reply copies the listed state properties, and each anonymous member takes its property's
    /// name.
    /// </summary>
    [McpServerTool(Name = "ui_state", ReadOnly = true, Idempotent = true, OpenWorld = false), Description(
        "Reports the desktop shell's UI state: the active page, the available pages, the applied theme, " +
        "the window size/visibility and the loopback address this instance serves its UI on. Call this " +
        "first to orient before navigating or capturing.")]
    public async Task<object> UiState()
    {
        // None of these tools take a cancellation token, so every service call runs to completion.
        UiAutomationState state = await ui.GetStateAsync();
        return new
        {
            state.CurrentPage, state.Pages, state.PageNames, state.Theme,
            state.WindowWidth, state.WindowHeight, state.IsVisible, state.ShellUrl
        };
    }

    /// <summary>
    /// A failed navigation is diagnosed from a fresh state read rather than from the failure
    /// message alone.
    /// </summary>
    [McpServerTool(Name = "ui_navigate", Idempotent = true, OpenWorld = false), Description(
        "Activates a page of the desktop shell by its stable name: 'Welcome' (while the station keeps " +
        "it on the rail), 'View', 'Process', 'Logic', 'Connector', 'Users', 'Validation', 'Events', " +
        "'Agent', 'Settings', 'Account'. Those names are English on every station whatever language its " +
        "interface reads in; the label the rail shows in that language is accepted too. A role that may " +
        "not reach a page does not carry it, so ui_state is what lists the pages this session has " +
        "(pageNames, and pages for the labels). Follow with ui_screenshot to see the result.")]
    public async Task<object> UiNavigate([Description(
        "The page's stable English name, or the label the rail shows in the station's language. " +
        "Case-insensitive; ui_state lists both.")] string page)
    {
        // Success here means only that the service reports the attempt worked; the page reported
        // is read separately afterwards.
        UiInteractionResult attempt = await ui.NavigateAsync(page);
        if (!attempt.Success)
        {
            // A page that is off this session's rail carries no button, so the automation
            // cannot open it.
            UiAutomationState offered = await ui.GetStateAsync();
            // No pages at all means the shell is not loaded yet, which is checked before any name
            // matching.
            if (offered.Pages.Count == 0)
                return McpToolSupport.Error(attempt.Message, "The shell has not finished loading, so it " +
                    "carries no pages yet. Retry in a moment; ui_state says when it is up.");
            // The requested name is trimmed and matched as a case-insensitive substring against
            // both labels and stable names. For example, "sett" matches "Settings", so such a
            // request counts as an existing page that failed to open.
            string wanted = page.Trim();
            bool offeredHere = offered.Pages.Concat(offered.PageNames)
                .Any(candidate => candidate.Contains(wanted, StringComparison.OrdinalIgnoreCase));
            // Offered joins stable names with their labels; name "View" with label "Vue" gives
            // "View (Vue)", and identical ones print once. When the two lists differ in length, it
            // lists only the labels.
            return offeredHere
                ? McpToolSupport.Error($"The shell did not open '{page}'.",
                    $"It is still on '{offered.CurrentPage}'. The page exists, so try again once the " +
                    "station has finished what it is doing.")
                : McpToolSupport.Error($"Unknown page '{page}'.", $"Available pages: {Offered(offered)}.");
        }

        // The state is read again after success so that CurrentPage is the page the shell shows
        // now.
        UiAutomationState state = await ui.GetStateAsync();
        return new { success = true, state.CurrentPage };
    }

    /// <summary>The page names ui_navigate takes, followed by the labels that stand for them.</summary>
    private static string Offered(UiAutomationState state) =>
        state.PageNames.Count != state.Pages.Count
            ? string.Join(", ", state.Pages)
            : string.Join(", ", state.PageNames.Zip(state.Pages, (name, label) =>
                string.Equals(name, label, StringComparison.Ordinal) ? name : $"{name} ({label})"));

    /// <summary>
    /// The state is read after the capture, so the reported page and window size are those at the
    /// end of the capture.
    /// </summary>
    [McpServerTool(Name = "ui_screenshot", ReadOnly = true, OpenWorld = false), Description(
        "Captures the application window as shown on screen into a PNG file and returns its absolute " +
        "path — read that file to see the UI. Optionally captures one unique, visible " +
        "documentation region instead of the whole window. Shows/restores the window first when it " +
        "is hidden to the tray.")]
    public async Task<object> UiScreenshot([Description(
        "Optional exact data-doc-region name. Missing, hidden or duplicate regions fail and list the " +
        "visible regions; the tool never falls back to a full-window capture.")] string? region = null)
    {
        UiScreenshotResult capture = await ui.CaptureScreenshotAsync(region);
        UiAutomationState state = await ui.GetStateAsync();
        // A failed capture never returns a path.
        if (!capture.Success)
        {
            // A null Region marks a whole-window attempt. A blank error there is replaced with a
            // generic reason, so the reply never carries an empty error.
            if (capture.Region is null)
                return new
                {
                    success = false,
                    error = string.IsNullOrWhiteSpace(capture.Error)
                        ? "Screenshot capture failed (the shell webview is not ready or produced no frame)."
                        : capture.Error,
                    state.CurrentPage
                };
            // A failed region capture echoes the region and the visible regions so the caller can
            // pick a valid name.
            return new
            {
                success = false, error = capture.Error, state.CurrentPage,
                capture.Region, capture.VisibleRegions
            };
        }

        // Only region captures add the region name and its pixel size, and both successful shapes
        // carry the file path.
        return capture.Region is null
            ? new { path = capture.Path, state.CurrentPage, state.Theme, state.WindowWidth, state.WindowHeight }
            : new
            {
                path = capture.Path, state.CurrentPage, state.Theme,
                state.WindowWidth, state.WindowHeight,
                region = capture.Region,
                pixelWidth = capture.PixelWidth,
                pixelHeight = capture.PixelHeight
            };
    }

    [McpServerTool(Name = "ui_scroll", OpenWorld = false), Description(
        "Scrolls the active page's main scroll region: to 'top'/'bottom', or by viewport-pages. " +
        "Returns the offsets (and whether the end was reached) so you can sweep a long page — " +
        "follow each step with ui_screenshot. Errors when the current page has nothing to scroll.")]
    public async Task<object> UiScroll([Description(
        "Absolute target: 'top' or 'bottom'. Omit to scroll by pages.")] string? to = null,
        [Description("Viewport-pages to scroll by; positive = down, negative = up. Default 1.")]
        int? byPages = null)
    {
        // The target maps as follows: missing or blank gives null (scroll by byPages), "top" gives
        // 0, "bottom" gives double.MaxValue, and anything else gives -1. Whitespace such as "  "
        // trims to "" and counts as missing.
        double? target = to?.Trim().ToLowerInvariant() switch
        {
            null or "" => null,
            "top" => 0,
            "bottom" => double.MaxValue,
            _ => -1 // sentinel: unparseable
        };

        // -1 cannot come from a valid target, since the only valid offsets produced are 0 and
        // MaxValue, so it marks unparseable input.
        if (target is -1)
            return McpToolSupport.Error($"Unknown scroll target '{to}'.",
                "Use 'top', 'bottom', or byPages.");

        // byPages is passed on as given, including null. A null answer means the page has no
        // scroll region to move.
        UiScrollState? state = await ui.ScrollAsync(target, byPages);
        return state is null
            ? McpToolSupport.Error("Nothing to scroll on the current page.",
                "The page content fits the window — capture directly with ui_screenshot.")
            : new
            {
                verticalOffset = state.VerticalOffset,
                viewportHeight = state.ViewportHeight,
                extentHeight = state.ExtentHeight,
                atEnd = state.AtEnd
            };
    }

    [McpServerTool(Name = "ui_set_theme", Idempotent = true, OpenWorld = false), Description(
        "Applies the station's theme: System, Light or Dark. It is what the station window shows and " +
        "what every network browser that has not picked its own theme follows; a browser that picked " +
        "its own keeps it, and a visitor of the public demonstration keeps theirs. " +
        "Persists like the station window's title-bar theme keys (in the configuration, carried by a " +
        "backup) — restore the original value when done auditing.")]
    public async Task<object> UiSetTheme([Description("System, Light or Dark.")] string theme)
    {
        // Parse failures return the error that TryParseOptional built.
        if (!McpToolSupport.TryParseOptional(theme, out AppTheme? parsed, out object? error))
            return error;
        // TryParseOptional can succeed with no value, but this tool needs one, so that case
        // becomes an error.
        if (parsed is null)
            return McpToolSupport.Error("Theme is required.", "Valid values: System, Light, Dark.");

        // The theme is read back from the state instead of echoing the parsed value.
        await ui.SetThemeAsync(parsed.Value);
        return new { theme = (await ui.GetStateAsync()).Theme };
    }

    [McpServerTool(Name = "ui_resize", Idempotent = true, OpenWorld = false), Description(
        "Resizes the restored application window (device-independent units, clamped to the window " +
        "minimum) — useful to audit compact layouts. Returns the applied size.")]
    public async Task<object> UiResize(
        [Description("Window width in device-independent units.")] int width,
        [Description("Window height in device-independent units.")] int height)
    {
        // The size reported is the one ResizeAsync answers with, which can differ from the request
        // when it is clamped.
        UiAutomationState state = await ui.ResizeAsync(width, height);
        return new { windowWidth = state.WindowWidth, windowHeight = state.WindowHeight };
    }

    [McpServerTool(Name = "ui_click", OpenWorld = false), Description(
        "Clicks the visible button / hyperlink / checkbox / toggle whose text matches (case-insensitive " +
        "substring) on the current page; a checkbox or toggle is found by its field label and the result " +
        "reports the landed state (checked/unchecked). While a drop-down list is open its options match " +
        "too, so the row is reached by the same gesture that opened the list (ui_select picks it as well). " +
        "Other clicks are dispatched asynchronously — follow with ui_screenshot to observe the effect. On " +
        "ambiguity the matching labels come back with a hint to pass index.")]
    public async Task<object> UiClick([Description("Visible text of the element to click.")] string text,
        [Description("Zero-based pick among multiple matches.")] int? index = null) =>
        ToResult(await ui.ClickAsync(text, index));

    /// <summary>
    /// The value is checked before the UI is touched, so a refused JSON kind changes nothing on
    /// screen.
    /// </summary>
    [McpServerTool(Name = "ui_set_text", OpenWorld = false), Description(
        "Writes a value into the text box identified by its field label (the label/description next to " +
        "it, case-insensitive substring), committing the binding like typing would: the field hears the " +
        "value and the focus leaves the box, so a name or an address that confirms when the operator " +
        "leaves it is really written. Answers only after reading the field back, and says what it holds " +
        "instead — a validating field's own refusal above all. The value is text or a number — a numeric " +
        "field takes 3 as readily as \"3\".")]
    public async Task<object> UiSetText(
        [Description("Field label identifying the text box.")] string label,
        [Description("The value to write: text, or a number for a numeric field.")] System.Text.Json.JsonElement text,
        [Description("Zero-based pick among multiple matches.")] int? index = null)
    {
        // For example, true, null, an object or an array fails here with its ValueKind named in
        // the hint.
        if (!TryReadValue(text, out string value))
            return McpToolSupport.Error("The value to write must be text or a number.",
                $"Received JSON {text.ValueKind}. Pass the text to type, or a bare number for a " +
                "numeric field.");
        UiInteractionResult attempt = await ui.SetTextAsync(label, value, index);
        // Without candidates, a failure means the field did not keep the value, so the hint says
        // it is not in force.
        return attempt.Success
            ? new { success = true, message = attempt.Message }
            : McpToolSupport.Error(attempt.Message, attempt.Candidates is { Count: > 0 }
                ? "Visible candidates: " + string.Join("; ", attempt.Candidates)
                : "The value is not in force. Write one the field accepts, or read the page with ui_screenshot.");
    }

    /// <summary>
    /// The path goes to the service unsplit; UiSelectPathParser defines how its segments and
    /// escapes read.
    /// </summary>
    [McpServerTool(Name = "ui_select", OpenWorld = false), Description(
        "Selects an item by its visible text: a '/'-separated path walks a tree (expanding along the way, " +
        "e.g. 'Variables/MyVar' or 'Model/Operate/Unit 1'; the View page's screen list is walked by folder names, without the count a folder row shows); " +
        "a single segment also matches list, tab-strip and combo-box items and rows of the shared data grid " +
        "on the current page — a row is picked by the click that selects it, so the settings column opens on " +
        "it as it does by hand, and it is matched by the text its cells read (field values included). A grid " +
        "whose rows do not select says so instead of being clicked. A last segment the tree does not carry " +
        "is looked for in the panel the walk opened, so 'MyModel/Definition/Channels/Ambient' reaches the " +
        "model screen and then picks its channel row.")]
    public async Task<object> UiSelect([Description(
            "Tree path ('A/B/C') or single item text; each segment after the first matches among the " +
            "descendants of the previously matched node, so same-named branches elsewhere in the tree do " +
            "not collide, and a final segment the tree has no item for is looked for in the panel that " +
            "node opened (a grid row above all). Use \\/ for a literal slash in a name (and \\\\ for a " +
            "literal backslash).")] string path,
        [Description(
            "Zero-based pick among multiple matches of the last segment — on a tree path, counted among " +
            "the candidates under the previously matched node (document order), not across the whole panel.")]
        int? index = null) => ToResult(await ui.SelectAsync(path, index));

    /// <summary>A value the system types is text or a bare number; anything else is
    /// refused.</summary>
    private static bool TryReadValue(System.Text.Json.JsonElement value, out string text)
    {
        // String and Number are the only kinds accepted.
        switch (value.ValueKind)
        {
            case System.Text.Json.JsonValueKind.String:
                // GetString returns null only for a JSON null, so the fallback merely satisfies
                // the nullable type.
                text = value.GetString() ?? string.Empty;
                return true;
            case System.Text.Json.JsonValueKind.Number:
                // The raw JSON text is used, so 3 becomes "3" and 2.50 or 1e3 keep exactly the
                // form sent.
                text = value.GetRawText();
                return true;
            // Null, True, False, Object, Array and Undefined all fall here.
            default:
                text = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// ToResult is shared by ui_click and ui_select, so both fail with the same
    /// candidates-or-advice hint.
    /// </summary>
    private static object ToResult(UiInteractionResult result) => result.Success
        ? new { success = true, message = result.Message }
        : McpToolSupport.Error(result.Message,
            result.Candidates is { Count: > 0 } ? "Visible candidates: " + string.Join("; ", result.Candidates) : "Check the current page with ui_screenshot, or navigate first.");
}

/// <summary>
/// The '/'-separated path form <c>ui_select</c> takes: an escaped segment ('\/' for a slash,
/// '\\' for a backslash inside a single name) stays one name.
/// </summary>
internal static class UiSelectPathParser
{
    /// <summary>Trimmed, non-empty segments of <paramref name="path"/>; backslash escapes
    /// guard only an immediately following '/' or '\' (any other backslash is literal).</summary>
    public static string[] Split(string path)
    {
        // A null path is read as empty and yields no segments.
        path ??= string.Empty;
        var segments = new List<string>();
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < path.Length; i++)
        {
            char c = path[i];
            // Only a following '/' or '\' is escaped, and both characters are consumed. "A\/B/C"
            // gives ["A/B", "C"], while "A\x" and a trailing backslash keep the backslash as a
            // literal.
            if (c == '\\' && i + 1 < path.Length && (path[i + 1] == '/' || path[i + 1] == '\\'))
            {
                current.Append(path[i + 1]);
                i++;
            }
            else if (c == '/')
            {
                // An unescaped slash closes the segment, even an empty one; empty segments are
                // dropped at the end.
                segments.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last segment is always added, even when empty.
        segments.Add(current.ToString());
        // Trimming happens after unescaping, and blank segments are dropped. "/ A //B/" gives
        // ["A", "B"], and "  " gives an empty array.
        return [.. segments.Select(s => s.Trim()).Where(s => s.Length > 0)];
    }
}
