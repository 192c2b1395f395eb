/*
 * Builds a tree whose top-level rows are TreeNode components, one for each visible item. Keyboard
 * state is derived from the consumer's callbacks on every use rather than stored. ActiveRowId and
 * VisibleRows each walk Items depth-first, skipping hidden items with their subtrees, and descend
 * only into nodes that both HasChildren and IsExpanded report open. ActiveRowId builds row ids as
 * the tree's prefix plus "-" and the index at each level. This matches the RowId handed to
 * top-level nodes, so aria-activedescendant can point at the selected row.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

// Renders a hierarchical list of a root collection as a keyboard-navigable tree.
// It owns only rendering, the active descendant and the row-level key
// shortcuts; the consumer injects selection (IsSelected), expansion
// (IsExpanded/IsExpandedChanged), visibility (IsVisible), the row markup
// (NodeTemplate) and the actions (OnSelect, OnActivate, OnKeyboardSelect,
// OnContextMenu, OnRenameCommit/Cancel) as callbacks. Nodes receive a callback
// that returns keyboard focus to the tree element.
// HasChildren says whether a node can be expanded at all, while Children yields
// the nodes of the next tree level.
public class TreeView<TItem> : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    /// <summary>
    /// With these defaults an unconfigured tree is flat, fully visible and unselected, and
    /// expansion requests are ignored.
    /// </summary>
    [Parameter] public Func<TItem, IReadOnlyList<TItem>> Children { get; set; } = _ => Array.Empty<TItem>();
    [Parameter] public Func<TItem, bool> HasChildren { get; set; } = _ => false;
    [Parameter] public Func<TItem, bool> IsVisible { get; set; } = _ => true;
    [Parameter] public Func<TItem, bool> IsExpanded { get; set; } = _ => false;
    [Parameter] public Action<TItem, bool> IsExpandedChanged { get; set; } = (_, _) => { };
    [Parameter] public Func<TItem, bool> IsSelected { get; set; } = _ => false;
    [Parameter] public Func<TItem, bool> IsRenaming { get; set; } = _ => false;
    [Parameter] public Func<TItem, string> RenameText { get; set; } = _ => string.Empty;
    [Parameter] public EventCallback<TItem> OnSelect { get; set; }
    [Parameter] public EventCallback<TItem> OnActivate { get; set; }
    [Parameter] public EventCallback OnKeyboardSelect { get; set; }
    [Parameter] public EventCallback<(TItem Item, double X, double Y)> OnContextMenu { get; set; }
    [Parameter] public EventCallback<(TItem Item, string Name)> OnRenameCommit { get; set; }
    [Parameter] public EventCallback OnRenameCancel { get; set; }
    [Parameter, EditorRequired] public RenderFragment<TItem> NodeTemplate { get; set; } = default!;
    [Parameter] public Func<TItem, string>? ItemName { get; set; }
    [Parameter] public Func<TItem, string>? GroupTitle { get; set; }

    /// <summary>
    /// A fresh GUID per component instance keeps row ids distinct when several trees share a page.
    /// </summary>
    private readonly string _treeId = $"tree-{Guid.NewGuid():N}";
    private ElementReference _tree;

    /// <summary>
    /// Passed to every node as ReturnKeyboard. The container has tabindex 0, so it can take focus
    /// and receive the key shortcuts again.
    /// </summary>
    private async Task ReturnKeyboardAsync() => await ElementFocus.TryFocusAsync(_tree, true);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ui-tree");
        __builder.AddAttribute(2, "role", "tree");
        __builder.AddAttribute(3, "tabindex", "0");
        // Recomputed on every render from the current selection. When no visible row is selected
        // this is null, and Blazor then omits the attribute.
        __builder.AddAttribute(4, "aria-activedescendant", ActiveRowId());
        __builder.AddAttribute<KeyboardEventArgs>(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // The element reference is captured so keyboard focus can be returned to
        // the tree.
        __builder.AddElementReferenceCapture(6, __value => { _tree = __value; });
        // Only the group of the last heading is remembered, so a title that returns after another
        // group gets a second heading. Groups A, A, B, A render headings A, B, A.
        string? previousGroup = null;
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            // Hidden items are skipped before the group check, so they neither emit nor break a
            // heading run.
            if (!IsVisible(item)) continue;
            // When the consumer names a group for a top-level item and it differs
            // from the previous one, a presentational heading is rendered before
            // the item. Nested children carry no groups.
            var group = GroupTitle?.Invoke(item);
            // A null or empty title emits no heading and keeps previousGroup. Groups A, null, A
            // therefore render a single heading A.
            if (group is { Length: > 0 } && !string.Equals(group, previousGroup, StringComparison.Ordinal))
            {
                __builder.OpenElement(7, "div");
                __builder.AddAttribute(8, "class", "ui-tree-group");
                __builder.AddAttribute(9, "role", "presentation");
                __builder.AddContent(10, group);
                __builder.CloseElement();
                previousGroup = group;
            }
            __builder.OpenComponent<TreeNode<TItem>>(11);
            __builder.AddComponentParameter(12, "Item", item);
            __builder.AddComponentParameter(13, "Level", 0);
            // The index counts hidden items too, so ids stay stable when visibility changes. The
            // third item is always "-2", even if the first is hidden.
            __builder.AddComponentParameter(14, "RowId", $"{_treeId}-{i}");
            __builder.AddComponentParameter(15, "Children", Children);
            __builder.AddComponentParameter(16, "HasChildren", HasChildren);
            __builder.AddComponentParameter(17, "IsVisible", IsVisible);
            __builder.AddComponentParameter(18, "IsExpanded", IsExpanded);
            __builder.AddComponentParameter(19, "IsExpandedChanged", IsExpandedChanged);
            __builder.AddComponentParameter(20, "IsSelected", IsSelected);
            __builder.AddComponentParameter(21, "OnSelect", EventCallback.Factory.Create<TItem>(this, OnSelect));
            __builder.AddComponentParameter(22, "OnActivate", EventCallback.Factory.Create<TItem>(this, OnActivate));
            __builder.AddComponentParameter(23, "OnContextMenu", EventCallback.Factory.Create<(TItem Item, double X, double Y)>(this, OnContextMenu));
            __builder.AddComponentParameter(24, "IsRenaming", IsRenaming);
            __builder.AddComponentParameter(25, "RenameText", RenameText);
            __builder.AddComponentParameter(26, "OnRenameCommit", EventCallback.Factory.Create<(TItem Item, string Name)>(this, OnRenameCommit));
            __builder.AddComponentParameter(27, "OnRenameCancel", EventCallback.Factory.Create(this, OnRenameCancel));
            __builder.AddComponentParameter(28, "ReturnKeyboard", new Func<Task>(ReturnKeyboardAsync));
            __builder.AddComponentParameter(29, "ItemName", ItemName);
            __builder.AddComponentParameter(30, "NodeTemplate", NodeTemplate);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }

    private string? ActiveRowId()
    {
        string? found = null;
        Find(Items, _treeId);
        return found;

        // The loop condition and the early return stop the search at the first selected visible
        // row in display order. A selected item under a collapsed parent is never reached, so the
        // result is null.
        void Find(IReadOnlyList<TItem> items, string prefix)
        {
            for (var i = 0; i < items.Count && found is null; i++)
            {
                var item = items[i];
                var rowId = $"{prefix}-{i}";
                if (!IsVisible(item)) continue;
                if (IsSelected(item))
                {
                    found = rowId;
                    return;
                }
                if (HasChildren(item) && IsExpanded(item)) Find(Children(item), rowId);
            }
        }
    }

    /// <summary>
    /// Returns the rows in the order they appear on screen, which is the order the arrow keys step
    /// through.
    /// </summary>
    private List<TItem> VisibleRows()
    {
        var rows = new List<TItem>();
        Walk(Items);
        return rows;

        void Walk(IReadOnlyList<TItem> items)
        {
            foreach (var item in items)
            {
                if (!IsVisible(item)) continue;
                rows.Add(item);
                if (HasChildren(item) && IsExpanded(item)) Walk(Children(item));
            }
        }
    }

    /// <summary>
    /// The null check lets a consumer pass a null IsSelected; the tree then behaves as if nothing
    /// is selected.
    /// </summary>
    private bool IsRowSelected(TItem r) => IsSelected?.Invoke(r) ?? false;

    // Row shortcuts: arrows step through the visible rows, Right/Left expand or
    // collapse, Enter selects the current row. Keyboard selections are reported
    // through OnKeyboardSelect.
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        var rows = VisibleRows();
        if (rows.Count == 0) return;
        // Only the first selected row counts; with no selection the index is -1.
        var index = rows.FindIndex(IsRowSelected);
        switch (e.Key)
        {
            case "ArrowDown":
                // Moves down but clamps at the last row. With three rows and index 2 it re-selects
                // rows[2]; with no selection it picks rows[0].
                await OnSelect.InvokeAsync(index >= 0 ? rows[Math.Min(index + 1, rows.Count - 1)] : rows[0]);
                await OnKeyboardSelect.InvokeAsync();
                break;
            case "ArrowUp":
                // Up from the first row, or from no selection, selects rows[0].
                await OnSelect.InvokeAsync(index > 0 ? rows[index - 1] : rows[0]);
                await OnKeyboardSelect.InvokeAsync();
                break;
            case "ArrowRight":
                // Right and Left only expand or collapse the current row through
                // IsExpandedChanged. They never move the selection to a child or to the parent.
                if (index >= 0 && HasChildren(rows[index]) && !IsExpanded(rows[index])) IsExpandedChanged(rows[index], true);
                break;
            case "ArrowLeft":
                if (index >= 0 && HasChildren(rows[index]) && IsExpanded(rows[index])) IsExpandedChanged(rows[index], false);
                break;
            // Enter with no selected row does nothing; otherwise it reports the current row again.
            // Keys not listed are ignored.
            case "Enter" when index >= 0:
                await OnSelect.InvokeAsync(rows[index]);
                await OnKeyboardSelect.InvokeAsync();
                break;
        }
    }
}
