/*
 * Lays out a collection list, an optional editor, a draggable splitter and an inspector side panel
 * in one container. While the editor is open, the list stays in the markup but hidden, and the
 * editor section appears beside it. The inspector shows either the selected item, with an optional
 * head row, or a no-selection note. After the first render, the splitter and inspector element
 * references go to a JavaScript attach call, and disposal passes the splitter to a matching detach
 * call. Both calls run through an InteropGuard with a label and a message naming the effect of
 * failure.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

public class CollectionLayout : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public string CollectionLabel { get; set; } = "Collection";

    [Parameter]
    public string InspectorLabel { get; set; } = "Details";

    [Parameter]
    public string EditorLabel { get; set; } = "Editor";

    [Parameter]
    public string? WidthKey { get; set; }

    [Parameter]
    [EditorRequired]
    public RenderFragment? Collection { get; set; }

    [Parameter]
    public RenderFragment? Inspector { get; set; }

    [Parameter]
    public bool HasSelection { get; set; }

    [Parameter]
    public string? SelectionKey { get; set; }

    [Parameter]
    public string? InspectorTitle { get; set; }

    [Parameter]
    public RenderFragment? InspectorActions { get; set; }

    [Parameter]
    public RenderFragment? Editor { get; set; }

    [Parameter]
    public bool EditorOpen { get; set; }

    [Parameter]
    public string? NoSelectionText { get; set; }

    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Shared by the attach and detach calls; each call passes its function name and text
    /// describing what a failure leaves behind.
    /// </summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Web layout");
    private ElementReference _splitter;
    private ElementReference _inspector;
    /// <summary>
    /// Keeps the attach call to a single run.
    /// </summary>
    private bool _wired;

    /// <summary>
    /// Both conditions are needed: EditorOpen with a null Editor keeps the list visible and renders
    /// no editor section.
    /// </summary>
    private bool ShowEditor => EditorOpen && Editor != null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-collection");

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "ui-collection-list");
        builder.AddAttribute(4, "aria-label", CollectionLabel);
        // Hiding the list rather than removing it keeps its rendered components alive while the
        // editor is shown, so they come back with their state when it closes.
        builder.AddAttribute(5, "hidden", ShowEditor);
        builder.AddContent(6, Collection);
        builder.CloseElement();

        if (ShowEditor)
        {
            builder.OpenElement(7, "section");
            builder.AddAttribute(8, "class", "ui-collection-editor");
            builder.AddAttribute(9, "aria-label", EditorLabel);
            builder.AddContent(10, Editor);
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ui-collection-splitter");
        builder.AddAttribute(13, "title", L["Splitter_Resize"].Value);
        builder.AddElementReferenceCapture(14, element => _splitter = element);
        builder.AddMarkupContent(15, "<span class=\"ui-collection-splitter-line\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "aside");
        builder.AddAttribute(18, "class", "ui-collection-inspector");
        builder.AddAttribute(19, "aria-label", InspectorLabel);
        // A null SelectionKey leaves the attribute off the element.
        builder.AddAttribute(20, "data-selection-key", SelectionKey);
        builder.AddElementReferenceCapture(21, element => _inspector = element);

        // Inspector content needs both a selection and a fragment; if either is missing, the
        // no-selection note is shown instead.
        if (HasSelection && Inspector != null)
        {
            // The head row appears when there is a non-blank title or any actions. With actions
            // only, the title span is still rendered, empty.
            if (!string.IsNullOrWhiteSpace(InspectorTitle) || InspectorActions != null)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "ui-collection-inspector-head");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "ui-inspector-title");
                builder.AddContent(26, InspectorTitle);
                builder.CloseElement();

                if (InspectorActions != null)
                {
                    builder.AddContent(27, InspectorActions);
                }

                builder.CloseElement();
            }

            builder.AddContent(28, Inspector);
        }
        else
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "ui-empty-state ui-collection-no-selection");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "ui-empty-text");
            // A caller's text wins even when it is empty; only null falls back to the localized
            // default.
            builder.AddContent(33, NoSelectionText ?? L["Common_SelectAnItem"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Element references are valid only after rendering, so the attach call waits for the
        // first render.
        if (firstRender && !_wired)
        {
            _wired = true;

            await _interop.WiringAsync(
                "fentatiaMasterDetail.attachCollectionSplitter",
                "the divider will not drag",
                () => JS.InvokeVoidAsync("fentatiaMasterDetail.attachCollectionSplitter",
                    _splitter, _inspector, 280, WidthKey).AsTask());
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal detaches through the same guard, passing the splitter element that was
        // attached.
        await _interop.WiringAsync(
            "fentatiaMasterDetail.detachSplitter",
            "its drag listeners stay behind",
            () => JS.InvokeVoidAsync("fentatiaMasterDetail.detachSplitter", _splitter).AsTask());
    }
}
