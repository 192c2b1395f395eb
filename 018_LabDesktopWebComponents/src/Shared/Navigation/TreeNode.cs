using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

// The file tree on its own: generic over the item type, knowing nothing of
// scenarios — the caller owns the data, the expansion, and the selection.
// Rows are pointer-first (click selects, double-click activates) with the
// keyboard reaching the same handlers in the caller, over the row Ids given
// here.

/// <summary>One node, recursing over its children; holds nothing of its own.</summary>
public class TreeNode<TItem> : ComponentBase
{
  // Inline glyphs from the icon font's Private Use Area, with the styling
  // supplied by the app stylesheet.
  private static readonly string ChevronRight = char.ConvertFromUtf32(0xE48A); // chevron-right
  private static readonly string ChevronDown = char.ConvertFromUtf32(0xE484);  // chevron-down

  [Parameter] [EditorRequired] public TItem Item { get; set; } = default!;
  [Parameter] public int Level { get; set; }
  [Parameter] public string RowId { get; set; } = string.Empty;
  [Parameter] public Func<TItem, IReadOnlyList<TItem>> Children { get; set; } = _ => Array.Empty<TItem>();
  [Parameter] public Func<TItem, bool> HasChildren { get; set; } = _ => false;
  [Parameter] public Func<TItem, bool> IsVisible { get; set; } = _ => true;
  [Parameter] public Func<TItem, bool> IsExpanded { get; set; } = _ => false;
  [Parameter] public Action<TItem, bool> IsExpandedChanged { get; set; } = (_, _) => { };
  [Parameter] public Func<TItem, bool> IsSelected { get; set; } = _ => false;
  [Parameter] public EventCallback<TItem> OnSelect { get; set; }
  [Parameter] public EventCallback<TItem> OnActivate { get; set; }
  [Parameter] public EventCallback<(TItem Item, double X, double Y)> OnContextMenu { get; set; }
  [Parameter] [EditorRequired] public RenderFragment<TItem> NodeTemplate { get; set; } = default!;
  // Naming a node the caller decides to rename — this node edits its own
  // text box while the caller supplies the draft and receives the outcome.
  [Parameter] public Func<TItem, bool> IsRenaming { get; set; } = _ => false;
  [Parameter] public Func<TItem, string> RenameText { get; set; } = _ => string.Empty;
  [Parameter] public EventCallback<(TItem Item, string Name)> OnRenameCommit { get; set; }
  [Parameter] public EventCallback OnRenameCancel { get; set; }
  // The control to hand the keyboard to, declined or not, once this node ends
  // its rename *by the keyboard* — left unset, nothing moves focus. The caller
  // supplies it (the manager), so this node needs no knowledge of its parent.
  [Parameter] public Func<Task>? ReturnKeyboard { get; set; }
  // The node's own name, spoken to a screen reader if the row carries no
  // other accessible text.
  [Parameter] public Func<TItem, string?>? ItemName { get; set; }
  [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = default!;

  private ElementReference _renameInput;
  /// <summary>
  /// True from the first focus of the rename box until the rename ends; it keeps later renders of
  /// the same rename from pulling focus back into the box.
  /// </summary>
  private bool _renameFocused;
  /// <summary>
  /// Set by an Enter or Escape keydown and read after the next render, when the rename has ended; a
  /// blur clears it, so an outside click never returns the keyboard.
  /// </summary>
  private bool _endedByKeyboard;
  /// <summary>
  /// Null until the first input event of a rename, so Enter with nothing typed still commits the
  /// shown text.
  /// </summary>
  private string? _draft;

  private string? SelectedState => IsSelected(Item) ? "true" : "false";
  /// <summary>
  /// An empty or missing name gives null, so no aria-label is written and the row's content
  /// provides the accessible text.
  /// </summary>
  private string? RowName { get { var n = ItemName?.Invoke(Item); return n is { Length: > 0 } ? n : null; } }
  private string ToggleLabel => IsExpanded(Item) ? L["Tree_Collapse"] : L["Tree_Expand"];
  /// <summary>
  /// Null on leaves, so aria-expanded is left off them rather than set to false.
  /// </summary>
  private string? ExpandedState => HasChildren(Item) ? (IsExpanded(Item) ? "true" : "false") : null;

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "div"); // ui-tree-node
    __builder.AddAttribute(1, "class", "ui-tree-node");
    __builder.OpenElement(2, "div"); // ui-tree-row
    __builder.AddAttribute(3, "class", "ui-tree-row " + (IsSelected(Item) ? "selected" : null));
    __builder.AddAttribute(4, "id", RowId);
    __builder.AddAttribute(5, "role", "treeitem");
    __builder.AddAttribute(6, "aria-label", RowName);
    __builder.AddAttribute(7, "aria-selected", SelectedState);
    __builder.AddAttribute(8, "aria-expanded", ExpandedState);
    // 16px per level plus 6px: level 0 is 6px, level 2 is 38px.
    __builder.AddAttribute(9, "style", $"padding-left:{Level * 16 + 6}px");
    __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Select));
    __builder.AddAttribute(11, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
    __builder.AddAttribute(12, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnRightClick));
    // Suppresses the browser menu only for the row; the element's own menu comes from
    // OnContextMenu.
    __builder.AddEventPreventDefaultAttribute(13, "oncontextmenu", true);

    if (HasChildren(Item))
    {
      __builder.OpenElement(14, "button"); // ui-tree-toggle
      __builder.AddAttribute(15, "type", "button");
      __builder.AddAttribute(16, "class", "ui-tree-toggle");
      __builder.AddAttribute(17, "title", ToggleLabel);
      // Kept out of the tab order and the accessibility tree; aria-expanded on the row gives
      // expansion state to the keyboard and screen reader.
      __builder.AddAttribute(18, "tabindex", "-1");
      __builder.AddAttribute(19, "aria-hidden", "true");
      __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpand));
      // Keeps a toggle click from also selecting the row through its onclick.
      __builder.AddEventStopPropagationAttribute(21, "onclick", true);
      __builder.OpenElement(22, "span");
      __builder.AddAttribute(23, "class", "ui-tree-chevron");
      __builder.AddContent(24, IsExpanded(Item) ? ChevronDown : ChevronRight);
      __builder.CloseElement(); // span
      __builder.CloseElement(); // button
    }
    else
    {
      // Takes the toggle's place on leaves, so their content lines up with rows that have a
      // chevron.
      __builder.AddMarkupContent(25, "<span class=\"ui-tree-toggle-spacer\"></span>");
    }

    __builder.OpenElement(26, "div"); // ui-tree-content
    __builder.AddAttribute(27, "class", "ui-tree-content");
    if (IsRenaming(Item))
    {
      __builder.OpenElement(28, "input");
      __builder.AddAttribute(29, "class", "ui-tree-rename");
      // Sets value only while rendering; the caller's draft text replaces what the box shows
      // whenever the node renders again.
      __builder.AddAttribute(30, "value", RenameText(Item));
      __builder.AddAttribute(31, "aria-label", L["Tree_RenameLabel"]);
      __builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, NoteDraft));
      __builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CommitRename(e.Value?.ToString())));
      __builder.AddAttribute(34, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, LeaveRename));
      __builder.AddAttribute(35, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRenameKeyDown));
      // Stops the row's keyboard handling in the caller, so arrows and Enter act only on the text
      // in the box.
      __builder.AddEventStopPropagationAttribute(36, "onkeydown", true);
      // Clicks inside the box must not reach the row, where they would select or open the item.
      __builder.AddEventStopPropagationAttribute(37, "onclick", true);
      __builder.AddEventStopPropagationAttribute(38, "ondblclick", true);
      __builder.AddElementReferenceCapture(39, value => _renameInput = value);
      __builder.CloseElement(); // input
    }
    else
    {
      __builder.AddContent(40, NodeTemplate(Item));
    }
    __builder.CloseElement(); // ui-tree-content
    __builder.CloseElement(); // ui-tree-row

    if (HasChildren(Item) && IsExpanded(Item))
    {
      __builder.OpenElement(41, "div"); // group
      __builder.AddAttribute(42, "role", "group");
      // Children is called again on each pass, so the caller's function should return the same
      // list every time within a render.
      for (var i = 0; i < Children(Item).Count; i++)
      {
        var child = Children(Item)[i];
        // A hidden child keeps its index, so the ids of its visible siblings keep their place.
        if (!IsVisible(child)) continue;
        __builder.OpenComponent<TreeNode<TItem>>(43);
        __builder.AddComponentParameter(44, nameof(Item), child);
        __builder.AddComponentParameter(45, nameof(Level), Level + 1);
        // Child ids extend the parent's with the child's index in the full list, skipped children
        // included, so hiding a sibling leaves the other ids unchanged: the third child of
        // "tree-0" is "tree-0-2".
        __builder.AddComponentParameter(46, nameof(RowId), $"{RowId}-{i}");
        __builder.AddComponentParameter(47, nameof(Children), Children);
        __builder.AddComponentParameter(48, nameof(HasChildren), HasChildren);
        __builder.AddComponentParameter(49, nameof(IsVisible), IsVisible);
        __builder.AddComponentParameter(50, nameof(IsExpanded), IsExpanded);
        __builder.AddComponentParameter(51, nameof(IsExpandedChanged), IsExpandedChanged);
        __builder.AddComponentParameter(52, nameof(IsSelected), IsSelected);
        // Callbacks are rewrapped with this node as receiver, so an event handled deep in the tree
        // still reaches the caller's original delegate.
        __builder.AddComponentParameter(53, nameof(OnSelect), EventCallback.Factory.Create<TItem>(this, OnSelect));
        __builder.AddComponentParameter(54, nameof(OnActivate), EventCallback.Factory.Create<TItem>(this, OnActivate));
        __builder.AddComponentParameter(55, nameof(OnContextMenu), EventCallback.Factory.Create<(TItem Item, double X, double Y)>(this, OnContextMenu));
        __builder.AddComponentParameter(56, nameof(IsRenaming), IsRenaming);
        __builder.AddComponentParameter(57, nameof(RenameText), RenameText);
        __builder.AddComponentParameter(58, nameof(OnRenameCommit), EventCallback.Factory.Create<(TItem Item, string Name)>(this, OnRenameCommit));
        __builder.AddComponentParameter(59, nameof(OnRenameCancel), EventCallback.Factory.Create(this, OnRenameCancel));
        __builder.AddComponentParameter(60, nameof(ReturnKeyboard), ReturnKeyboard);
        __builder.AddComponentParameter(61, nameof(ItemName), ItemName);
        __builder.AddComponentParameter(62, nameof(NodeTemplate), NodeTemplate);
        __builder.CloseComponent();
      }
      __builder.CloseElement(); // group
    }

    __builder.CloseElement(); // ui-tree-node
  }

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    if (!IsRenaming(Item))
    {
      // A rename this node was holding ended here. What happens next depends
      // on how it ended: Enter/Escape returns the keyboard to the caller's
      // control, while an outside click focuses nothing. Every rename ending
      // resets, so the next rename's first-focus is not blocked by the last one.
      var keyboard = _renameFocused && _endedByKeyboard;
      // All three flags are cleared before awaiting ReturnKeyboard, so a render during that await
      // sees a finished rename.
      _renameFocused = false;
      _endedByKeyboard = false;
      _draft = null;
      if (keyboard && ReturnKeyboard is not null) await ReturnKeyboard();
      return;
    }
    // Focus the box only once per rename; otherwise every render while renaming would move the
    // caret back into it.
    if (_renameFocused) return;
    _renameFocused = true;
    // Runs after render because the input and its element reference exist only once the frame has
    // been applied.
    await ElementFocus.TryFocusAsync(_renameInput, true);
  }

  private Task Select() => OnSelect.InvokeAsync(Item);

  private Task OnRenameKeyDown(KeyboardEventArgs e)
  {
    // The row sits a single keystroke from sibling-to-sibling navigation —
    // up and down arrows — so the keys the editor reads are swallowed here:
    // nothing reaches the container. Every key that reads a rename's edit is
    // a key that *ends* one, so arming the return is decided on exactly those
    // keys, before the edit is read.
    if (e.Key is "Enter" or "Escape") _endedByKeyboard = true;
    if (e.Key == "Escape") return OnRenameCancel.InvokeAsync();
    var text = RenameText(Item);
    // Enter commits the shown text here only while the typed draft matches
    // it (or nothing was typed); a changed draft is committed by the change
    // event instead.
    if (e.Key != "Enter" || (_draft is not null && !string.Equals(_draft, text, StringComparison.Ordinal)))
      return Task.CompletedTask;
    return CommitRename(text);
  }

  // The text as typed, kept for the Enter check above.
  private void NoteDraft(ChangeEventArgs e) => _draft = e.Value?.ToString();

  private Task CommitRename(string? name)
    => IsRenaming(Item) ? OnRenameCommit.InvokeAsync((Item, name ?? string.Empty)) : Task.CompletedTask;

  // Focus leaving the box ends the rename as a cancel. The rename can
  // already be over when this fires, which must then be a no-op, or the
  // cancel would run twice on the model.
  private Task LeaveRename() => IsRenaming(Item) ? (_endedByKeyboard = false, OnRenameCancel.InvokeAsync()).Item2 : Task.CompletedTask;

  private Task Activate() => OnActivate.InvokeAsync(Item);

  private void ToggleExpand() => IsExpandedChanged(Item, !IsExpanded(Item));

  // Right-clicking a row both makes it the selection — what a context menu
  // acts on — and reports the press at the pointer; the browser's own menu
  // is suppressed on the row so the component's one menu is the only one.
  private async Task OnRightClick(MouseEventArgs e)
  {
    // Selection comes first, so the menu opens on the row that was right-clicked.
    await OnSelect.InvokeAsync(Item);
    await OnContextMenu.InvokeAsync((Item, e.ClientX, e.ClientY));
  }
}
