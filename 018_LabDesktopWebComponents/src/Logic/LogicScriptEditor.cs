using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Logic;
/// <summary>
/// A logic-script editor block: a small header (the field label + a "Browse…"
/// button), a <see cref="CodeEditor"/>, an optional one-line hint and caller
/// footer. Clicking Browse opens a <see cref="Dialog"/> with a
/// <see cref="TreeView{TItem}"/> of the project tree and a live reference to the
/// selected node; Insert drops that node's <c>ExpressionText</c> at the
/// <see cref="CodeEditor"/> caret.
///
/// The host supplies the value, hint and footer; the browse-tree roots come
/// from the page.
/// </summary>
public partial class LogicScriptEditor
{
    // Typed reference to the underlying CodeEditor, used to Insert at the caret.
    private Web.Components.Shared.Inputs.CodeEditor? _editor;
    // Picker dialog state. The roots are captured when the dialog opens; the
    // tree itself is rendered declaratively in the markup with a template.
    private IReadOnlyList<LogicNode> _pickerRoots = Array.Empty<LogicNode>();
    /// <summary>
    /// Bound to the Dialog's Open. Every Insert path and ClosePicker clear it.
    /// </summary>
    private bool _pickerOpen;
    private LogicNode? _pickerSelectedNode;

    [Parameter, EditorRequired]
    public Pages.Logic? Page { get; set; }

    [Parameter, EditorRequired]
    public string Header { get; set; } = string.Empty;

    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Forwarded to CodeEditor as the editor's minimum height in pixels; 56 unless the host sets
    /// it.
    /// </summary>
    [Parameter]
    public int MinHeightPx { get; set; } = 56;

    [Parameter]
    public string? Hint { get; set; }

    [Parameter]
    public RenderFragment? Footer { get; set; }

    [Inject]
    private IStringLocalizer<LogicStrings> L { get; set; } = default!;

    private Task OnValueChanged(string text)
        => ValueChanged.InvokeAsync(text);
    /// <summary>
    /// Opens the Browse dialog: captures the tree roots at the time of opening
    /// (so a later refresh doesn't rebuild mid-selection) and resets the
    /// selected node. The tree itself is rendered in the markup.
    /// </summary>
    private void OpenPicker()
    {
        // Page is EditorRequired but nullable; opening the picker without a host page throws here.
        _pickerRoots = Page!.BuildPickerRoots();
        // Clears the previous session's node so a node from old roots is never shown or inserted.
        _pickerSelectedNode = null;
        _pickerOpen = true;
    }
    /// <summary>
    /// Closing keeps the roots and selection; only OpenPicker resets them.
    /// </summary>
    private void ClosePicker() => _pickerOpen = false;
    /// <summary>
    /// The picker tree's expand/collapse callback: sets the node's
    /// <see cref="LogicNode.IsExpanded"/>, and lazily populates the node's
    /// children via <see cref="LogicNode.EnsureChildren"/> on expand.
    /// </summary>
    private void OnPickerExpanded(LogicNode node, bool expanded)
    {
        node.IsExpanded = expanded;
        if (expanded)
        {
            // Children are built only on first expand, so a collapse never discards or rebuilds
            // them.
            node.EnsureChildren();
        }
    }
    /// <summary>
    /// Selects <paramref name="node"/> in the picker. The Insert button enables
    /// if the node has a non-empty <see cref="LogicNode.ExpressionText"/>.
    /// </summary>
    private void SelectPickerNode(LogicNode node) => _pickerSelectedNode = node;
    /// <summary>
    /// Selects <paramref name="node"/> and inserts its
    /// <see cref="LogicNode.ExpressionText"/> at the editor caret, then closes
    /// the picker. A no-op if the node has no expression to insert (e.g. a device
    /// folder) — leaving the picker open so the user can keep browsing.
    /// </summary>
    private async Task ActivatePickerNode(LogicNode node)
    {
        _pickerSelectedNode = node;
        // Unlike Insert, a double-click always changes the selection, even on a node with nothing
        // to insert. The footer then shows the browse hint for that node.
        if (node is not null
            && !string.IsNullOrEmpty(node.ExpressionText))
        {
            // _editor is set by @ref only after the first render. Browse exists only in rendered
            // markup, so it is set by now. The picker closes only after the insert completes, so
            // it stays open if the insert throws.
            await _editor!.InsertAtCursorAsync(node.ExpressionText);
            _pickerOpen = false;
        }
    }
    /// <summary>
    /// Inserts the currently-selected picker node's expression at the editor
    /// caret and closes the picker. No-op when nothing is selected or the
    /// selected node has no expression.
    /// </summary>
    private async Task InsertPickerNode()
    {
        // Repeats the Insert button's disabled condition so the method stays a no-op if it is
        // invoked while the button state is out of date.
        if (_pickerSelectedNode is null || string.IsNullOrEmpty(_pickerSelectedNode.ExpressionText))
        {
            return;
        }
        await _editor!.InsertAtCursorAsync(_pickerSelectedNode.ExpressionText);
        _pickerOpen = false;
    }
    /// <summary>
    /// The icon+label row template for <see cref="TreeView{TItem}"/>. Single
    /// template reused for every node; uses the node's own
    /// <see cref="LogicNode.Glyph"/> when present (the icon only renders
    /// when there's a glyph).
    /// </summary>
    private RenderFragment<LogicNode> PickerNodeTemplate => node => builder =>
    {
        // Sequence numbers are fixed literals so the renderer can diff rows. Positions 2–4 are
        // skipped when there is no glyph, so the label keeps its numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        if (node.HasGlyph)
        {
            builder.OpenComponent<Icon>(2);
            builder.AddAttribute(3, nameof(Icon.Glyph), node.Glyph);
            builder.AddAttribute(4, nameof(Icon.Size), 16);
            builder.CloseComponent();
        }
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "ui-tree-label");
        // The title repeats the name so a label clipped by the tree width can still be read on
        // hover.
        builder.AddAttribute(7, "title", node.Name);
        builder.AddContent(8, node.Name);
        builder.CloseElement();
        builder.CloseElement();
    };
}
