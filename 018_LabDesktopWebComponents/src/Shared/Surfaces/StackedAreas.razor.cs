/*
 * Lays out a two-slot stack beside a full-height settings pane and hands the browser the dividers
 * that resize them. BuildRenderTree writes a column with the top area, a splitter and the bottom
 * area, then a second splitter and the settings aside, capturing element references as it goes.
 * Those references only hold real elements after a render, so OnAfterRenderAsync passes them to
 * script once, on the first render, to attach dragging, and DisposeAsync asks the script to detach
 * both splitters. Every script call goes through one InteropGuard, each with a sentence on what
 * the user loses if it fails.
 */
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

/// <summary>
/// Two slots stacked one over the other, beside a settings pane that runs the full height.
/// </summary>
/// <remarks>
/// Its dividers do as they promise: the one between the slots trades height with them and
/// the one on the settings pane's inner edge sets its width.
/// </remarks>
public class StackedAreas : ComponentBase, IAsyncDisposable
{
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> L { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    private readonly InteropGuard _interop = new(LogSource.Web, "Web layout");

    /// <summary>
    /// Resource keys: the first gives the settings heading text, the second the source name the
    /// origin line falls back to when SettingsSource is null.
    /// </summary>
    public const string SettingsHeadingKey = "Stack_SettingsHeading";
    public const string UnitsSourceKey = "Stack_UnitsSource";
    /// <summary>
    /// Filled by the reference captures during render; they are empty until the first render
    /// completes, which is why wiring waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _stackSplitter;
    private ElementReference _widthSplitter;
    private ElementReference _top;
    private ElementReference _settings;
    /// <summary>
    /// Set before the first await so the attach calls cannot run a second time.
    /// </summary>
    private bool _wired;

    /// <summary>
    /// Passed unchanged as the last argument to the stack splitter's attach call; null is passed as
    /// null.
    /// </summary>
    [Parameter] public string? HeightKey { get; set; }

    /// <summary>
    /// Passed unchanged as the last argument to the settings splitter's attach call.
    /// </summary>
    [Parameter] public string? WidthKey { get; set; }

    [Parameter, EditorRequired] public RenderFragment TopHead { get; set; } = null!;
    [Parameter, EditorRequired] public RenderFragment Top { get; set; } = null!;
    [Parameter, EditorRequired] public RenderFragment BottomHead { get; set; } = null!;
    [Parameter, EditorRequired] public RenderFragment Bottom { get; set; } = null!;

    [Parameter] public string? TopLabel { get; set; }

    [Parameter] public string? BottomLabel { get; set; }

    [Parameter] public string? SettingsLabel { get; set; }

    [Parameter] public RenderFragment? Settings { get; set; }

    /// <summary>
    /// Gates three things together: the origin line, the actions in the head, and the settings body
    /// instead of the empty state.
    /// </summary>
    [Parameter] public bool HasSelection { get; set; }

    [Parameter] public string? SettingsTitle { get; set; }

    /// <summary>Which list is speaking, so settings that are about more than that list come with a name.</summary>
    [Parameter] public string? SelectionKey { get; set; }

    /// <summary>
    /// What the open settings belong to when they are not about the slot on top — the
    /// relation rows ride in the settings pane below a selected report.
    /// </summary>
    [Parameter] public string? SettingsSource { get; set; }

    /// <summary>The source line under the title; the origin, never a description of what the controls do.</summary>
    private string? SettingsOrigin => HasSelection && !string.IsNullOrWhiteSpace(SettingsTitle)
        ? $"{SettingsSource ?? L[UnitsSourceKey].Value} · {SettingsTitle}"
        : null;

    [Parameter] public RenderFragment? SettingsActions { get; set; }
    [Parameter] public string? NoSelectionText { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-split");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-stack");

        // Area and Splitter number their frames from 0, so each call sits in its own region;
        // without regions the repeated sequence numbers would confuse the renderer's diffing.
        builder.OpenRegion(4);
        Area(builder, "ui-stack-top", TopLabel ?? L["Stack_TopLabel"].Value, TopHead, Top, captured => _top = captured);
        builder.CloseRegion();

        builder.OpenRegion(5);
        Splitter(builder, "ui-stack-splitter", captured => _stackSplitter = captured);
        builder.CloseRegion();

        builder.OpenRegion(6);
        // The bottom area captures nothing: only the top section is handed to the stack splitter
        // script.
        Area(builder, "ui-stack-bottom", BottomLabel ?? L["Stack_BottomLabel"].Value, BottomHead, Bottom, null);
        builder.CloseRegion();

        builder.CloseElement();

        builder.OpenRegion(7);
        // The settings splitter comes after the stack column and before the aside, so it sits on
        // the aside's inner edge.
        Splitter(builder, "ui-collection-splitter", captured => _widthSplitter = captured);
        builder.CloseRegion();

        builder.OpenElement(8, "aside");
        builder.AddAttribute(9, "class", "ui-split-settings");
        builder.AddAttribute(10, "aria-label", SettingsLabel ?? L["Stack_SettingsLabel"].Value);
        builder.AddElementReferenceCapture(11, captured => _settings = captured);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "ui-split-settings-head");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ui-split-settings-name");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "ui-inspector-title");
        builder.AddContent(18, L[SettingsHeadingKey].Value);
        builder.CloseElement();

        // With HasSelection true, SettingsSource null and SettingsTitle "Alpha", this reads the
        // localized units source, then " · Alpha"; a blank title or no selection gives null and no
        // span.
        var origin = SettingsOrigin;
        if (!string.IsNullOrEmpty(origin))
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "ui-split-settings-origin");
            builder.AddContent(21, origin);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Actions land inside the head, after the name block, and only while something is
        // selected.
        if (HasSelection && SettingsActions is not null)
        {
            builder.AddContent(22, SettingsActions);
        }

        builder.CloseElement();

        // A selection without a Settings fragment still shows the empty state, not an empty body.
        if (HasSelection && Settings is not null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "ui-split-settings-body");
            // Carries SelectionKey onto the body element; a null key leaves the attribute off.
            builder.AddAttribute(25, "data-selection-key", SelectionKey);
            builder.AddContent(26, Settings);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "ui-empty-state ui-collection-no-selection");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "ui-empty-text");
            // Falls back to the shared "select an item" text when the caller gives none.
            builder.AddContent(31, NoSelectionText ?? L["Common_SelectAnItem"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One of the two stacked slots: its head line over its body.</summary>
    private static void Area(
        RenderTreeBuilder builder, string place, string label, RenderFragment head, RenderFragment body,
        Action<ElementReference>? capture)
    {
        // The place class is appended to the shared area class, e.g. "ui-stack-area ui-stack-top".
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ui-stack-area " + place);
        builder.AddAttribute(2, "aria-label", label);
        // Sequence 3 is simply skipped when there is no capture; that is allowed within the
        // region.
        if (capture is not null)
        {
            builder.AddElementReferenceCapture(3, capture);
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ui-stack-area-head");
        builder.AddContent(6, head);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ui-stack-area-body");
        builder.AddContent(9, body);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>A draggable divider with its drawn line.</summary>
    private void Splitter(RenderTreeBuilder builder, string kind, Action<ElementReference> capture)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", kind);
        builder.AddAttribute(2, "title", L["Splitter_Resize"].Value);
        builder.AddElementReferenceCapture(3, capture);
        // The line span's class is derived from the kind, so "ui-stack-splitter" yields
        // "ui-stack-splitter-line".
        builder.AddMarkupContent(4, "<span class=\"" + kind + "-line\"></span>");
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both attachments run in order on the first render only; later renders leave the script's
        // listeners as they are.
        if (firstRender && !_wired)
        {
            _wired = true;
            // The stack splitter gets the top section to resize, plus the numbers 200 and 240
            // exactly as written and the height key.
            await _interop.WiringAsync(
                "fentatiaMasterDetail.attachStackSplitter",
                "the divider between the areas will not drag",
                () => JS.InvokeVoidAsync(
                    "fentatiaMasterDetail.attachStackSplitter",
                    _stackSplitter, _top, 200, 240, HeightKey).AsTask());
            // The settings splitter gets the aside to resize, the number 280 and the width key.
            await _interop.WiringAsync(
                "fentatiaMasterDetail.attachCollectionSplitter",
                "the settings divider will not drag",
                () => JS.InvokeVoidAsync(
                    "fentatiaMasterDetail.attachCollectionSplitter",
                    _widthSplitter, _settings, 280, WidthKey).AsTask());
        }
    }

    /// <summary>
    /// Detaches both splitters whether or not the attach calls earlier succeeded.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The two splitters are detached with separate guarded calls, in the same order they were
        // attached.
        await _interop.WiringAsync(
            "fentatiaMasterDetail.detachSplitter",
            "its drag listeners stay behind",
            () => JS.InvokeVoidAsync("fentatiaMasterDetail.detachSplitter", _stackSplitter).AsTask());
        await _interop.WiringAsync(
            "fentatiaMasterDetail.detachSplitter",
            "its drag listeners stay behind",
            () => JS.InvokeVoidAsync("fentatiaMasterDetail.detachSplitter", _widthSplitter).AsTask());
    }
}
