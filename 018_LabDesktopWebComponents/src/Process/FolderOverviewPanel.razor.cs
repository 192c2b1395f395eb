/*
 * Renders a folder node's children as a wall of cards under a panel header. Each card opens its
 * node when clicked. Non-fixed nodes also get a remove button, unless the cascading layout marks
 * details read-only. Before each render, OnParametersSet hands the identity of the first child
 * that IsMarked accepts to the MarkReveal. Rendering captures the wall element, and after every
 * render the reveal is spent through JS interop against that element.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Process <c>Folder</c> example: its children laid out as a wall of big
/// clickable icon cards — what an ordinary folder does. It renders the folder's
/// <see cref="ProcessNode.Children"/> and nothing else.
/// </summary>
public class FolderOverviewPanel : ComponentBase
{
    /// <summary>The marked-node wake source: a card flashes when this source is handed a mark
    /// whose target is one of its children.</summary>
    private readonly MarkReveal _reveal = new("Folder wall", Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Web);

    /// <summary>
    /// Filled by the element-reference capture during rendering. OnAfterRenderAsync runs only after
    /// a render, so it reads a captured reference.
    /// </summary>
    private ElementReference _wall;

    [Parameter, EditorRequired] public ProcessNode Folder { get; set; } = null!;

    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    [Parameter] public string? Sub { get; set; }

    [Parameter] public string? EmptyText { get; set; }

    [Parameter] public EventCallback<ProcessNode> OpenNode { get; set; }

    [Parameter] public EventCallback<ProcessNode> OnRemove { get; set; }

    /// <summary>Child-identity → "is this one marked" — true for at most one child at a time.</summary>
    [Parameter] public Func<ProcessNode, bool>? IsMarked { get; set; }

    /// <summary>The Process page's active surface layout (detail form, details read-only or not).</summary>
    [CascadingParameter] private MasterDetailLayout? Scaffold { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    private string Glyph => Folder.Glyph;

    private IReadOnlyList<ProcessNode> Children => Folder.Children;

    /// <summary>
    /// Only an explicit true on DetailReadOnly hides removal: with no cascading layout, null !=
    /// true gives true and removal is allowed.
    /// </summary>
    private bool CanRemove => Scaffold?.DetailReadOnly != true;

    /// <summary>
    /// Built once and shared by every instance of the panel.
    /// </summary>
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Glyph);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "Sub", Sub);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "as-overview");
        builder.AddElementReferenceCapture(7, value => _wall = value);

        foreach (var child in Children)
        {
            // Without a predicate every card renders unmarked.
            var marked = IsMarked?.Invoke(child) ?? false;
            var name = child.DisplayName(L);

            builder.OpenElement(8, "div");
            // The same marked flag drives both the class suffix and the extra attributes, so a
            // card's class and attributes agree.
            builder.AddAttribute(9, "class", "as-overview-card " + MarkReveal.ClassOf(marked));
            builder.AddMultipleAttributes(10, MarkReveal.Attributes(marked));

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "as-overview-open");
            // Each foreach iteration has its own child variable, so each button's lambda opens its
            // own node rather than the last one.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNode.InvokeAsync(child)));

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "as-overview-icon");
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Glyph", child.Glyph);
            builder.AddComponentParameter(19, "Size", 22);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(20, "\r\n                ");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "as-overview-name");
            builder.AddAttribute(23, "title", name);
            builder.AddContent(24, name);
            builder.CloseElement();
            builder.CloseElement();

            // Fixed children never get a remove button; other kinds get one only while CanRemove
            // holds.
            if (child.Kind != ProcessNodeKind.Fixed && CanRemove)
            {
                builder.OpenComponent<IconButton>(25);
                builder.AddComponentParameter(26, "Glyph", RemoveGlyph);
                builder.AddComponentParameter(27, "Tooltip", L["Overview_Remove"].Value);
                builder.AddComponentParameter(28, "Danger", true);
                builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, () => OnRemove.InvokeAsync(child)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // The placeholder goes inside the wall div, which is closed after this block. A supplied
        // EmptyText takes precedence over the localized default.
        if (Children.Count == 0)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "field-description as-overview-empty");
            builder.AddContent(32, EmptyText ?? L["Overview_Empty"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Passes null when there is no predicate, and also when no child matches. Otherwise it
        // passes the first matching child's identity tuple. The cast gives the conditional a
        // nullable tuple type so both branches agree.
        _reveal.Track(IsMarked is null ? ((ProcessNodeKind, Guid?, string)?)null :
            Children.FirstOrDefault(IsMarked)?.Identity);
    }

    /// <summary>
    /// Runs after every render, not just the first, so a mark that changes on later parameter
    /// updates is still spent.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) => await _reveal.SpendAsync(JS, _wall);
}
