using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// One action in a <see cref="ContextMenu"/> — and, when it carries child
/// content, one level further into it.
///
/// A leaf renders a button that closes the whole menu and runs
/// <see cref="OnClick"/>. A parent renders the same row plus a submenu panel,
/// opened by hovering or clicking the row. Which submenu of a level is open is
/// kept by the level's <see cref="SubmenuSiblings"/>.
/// </summary>
public class MenuItem : ComponentBase, IDisposable
{
    readonly InteropGuard _interop = new(LogSource.Web, "Web context menu");

    // The level used when no parent cascades one to this item. Created once,
    // so the same row never ends up on a different level per access.
    SubmenuSiblings? _ownLevel;

    // One level down, for the children this item's submenu renders. Whoever is
    // open among those belongs here rather than in `Level`.
    SubmenuSiblings? _childLevel;

    /// <summary>
    /// Each pending wait owns its own source; a completed wait compares the field with the source
    /// it was started with, so a wait replaced or cancelled meanwhile does nothing when it wakes.
    /// </summary>
    CancellationTokenSource? _pendingFold;
    CancellationTokenSource? _pendingSwitch;
    /// <summary>
    /// Set only by OpenSubmenu and cleared only by CloseSubmenu, which keeps the level's record of
    /// the open submenu in step with this flag.
    /// </summary>
    bool _submenuOpen;
    /// <summary>
    /// False from each opening until the first render after it, so the page wiring runs once per
    /// opening rather than on every render.
    /// </summary>
    bool _clamped;
    /// <summary>
    /// Set first in Dispose and checked both before and inside the dispatched callback, because a
    /// pause can finish after the component has gone.
    /// </summary>
    bool _disposed;
    ElementReference _panel;

    // Handed to the page the first time the submenu opens and reused for every
    // later opening, so the page can always call back here.
    DotNetObjectReference<MenuItem>? _self;

    /// <summary>The pending wait to take over from an open sibling. Complete before any
    /// wait has started.</summary>
    internal Task SwitchSettled { get; private set; } = Task.CompletedTask;

    /// <summary>The pending pause before the submenu folds after the pointer left. Complete
    /// before the pointer has ever left.</summary>
    internal Task FoldSettled { get; private set; } = Task.CompletedTask;

    /// <summary>True on a row whose action is destructive. Coloured as critical, so the reader
    /// sees it before taking it.</summary>
    [Parameter] public bool Danger { get; set; }

    /// <summary>True while the action cannot be taken. A disabled parent cannot be opened
    /// either.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Text shown to a reader who holds the pointer on the row.</summary>
    [Parameter] public string? Tooltip { get; set; }

    /// <summary>The submenu. Given children, the row is a parent and <see cref="OnClick"/>
    /// is ignored.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Given instead of children: what the row does, which makes it a leaf.
    /// The whole menu is closed and then the action runs.</summary>
    [Parameter] public EventCallback OnClick { get; set; }

    /// <summary>The label.</summary>
    [Parameter] public string Label { get; set; } = string.Empty;

    /// <summary>An icon from the host's glyph theme, before the label.</summary>
    [Parameter] public string? Glyph { get; set; }

    /// <summary>Renders a divider instead of a row. It gets none of the row's
    /// behaviour — no menu item role, no click.</summary>
    [Parameter] public bool Separator { get; set; }

    /// <summary>The menu this row is a command of. Cascaded rather than looked up:
    /// the nearest one is the right one.</summary>
    [CascadingParameter] public ContextMenu? Menu { get; set; }

    /// <summary>The submenus this row belongs to, cascaded by the parent item whose
    /// submenu renders it. A row with no parent item finds it null and owns a level
    /// of its own.</summary>
    [CascadingParameter] public SubmenuSiblings? Siblings { get; set; }

    [Inject] IJSRuntime JS { get; set; } = null!;

    /// <summary>The level this row shares with its siblings, for the whole
    /// life of the component.</summary>
    SubmenuSiblings Level => Siblings ?? (_ownLevel ??= new());

    /// <summary>The level this item's own children open in — one further out than
    /// wherever this item sits. Created once.</summary>
    SubmenuSiblings ChildLevel => _childLevel ??= Level.Nested();

    static readonly string ChevronGlyph = char.ConvertFromUtf32(0xE48A);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Separator)
        {
            builder.AddMarkupContent(0, "<div class=\"ui-ctx-separator\" role=\"separator\"></div>");
            return;
        }

        if (ChildContent is null)
        {
            builder.OpenElement(1, "button");
            builder.AddAttribute(2, "type", "button");
            // A null class part leaves a trailing space, "ui-ctx-item ", which the browser
            // ignores.
            builder.AddAttribute(3, "class", "ui-ctx-item " + (Danger ? "danger" : null));
            builder.AddAttribute(4, "role", "menuitem");
            builder.AddAttribute(5, "disabled", Disabled);
            builder.AddAttribute(6, "title", Tooltip);
            // A leaf has no hover handlers, so resting on it neither opens nor folds anything;
            // only a parent's wrapper tracks the pointer.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            if (!string.IsNullOrEmpty(Glyph))
            {
                builder.OpenComponent<Icon>(8);
                builder.AddComponentParameter(9, "Glyph", Glyph);
                builder.AddComponentParameter(10, "Size", 15);
                builder.AddComponentParameter(11, "Color", Danger ? "var(--color-critical)" : null);
                builder.AddComponentParameter(12, "Class", "ui-ctx-glyph");
                builder.CloseComponent();
            }
            builder.OpenElement(13, "span");
            builder.AddContent(14, Label);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "ui-ctx-sub");
        builder.AddAttribute(17, "role", "none");
        // The handlers sit on the wrapper around both row and panel, so moving from the row into
        // its submenu does not count as leaving.
        builder.AddAttribute(18, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, PointerEntered));
        builder.AddAttribute(19, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, PointerLeft));

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        // The "open" class and aria-expanded read the same flag, so the styling and the announced
        // state cannot disagree.
        builder.AddAttribute(22, "class", "ui-ctx-item ui-ctx-parent " + (_submenuOpen ? "open" : null));
        builder.AddAttribute(23, "role", "menuitem");
        builder.AddAttribute(24, "disabled", Disabled);
        builder.AddAttribute(25, "title", Tooltip);
        builder.AddAttribute(26, "aria-haspopup", "menu");
        builder.AddAttribute(27, "aria-expanded", _submenuOpen ? "true" : "false");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSubmenu));
        if (!string.IsNullOrEmpty(Glyph))
        {
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Glyph", Glyph);
            builder.AddComponentParameter(31, "Size", 15);
            builder.AddComponentParameter(32, "Class", "ui-ctx-glyph");
            builder.CloseComponent();
        }
        builder.OpenElement(33, "span");
        builder.AddContent(34, Label);
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n");
        builder.OpenComponent<Icon>(36);
        builder.AddComponentParameter(37, "Glyph", ChevronGlyph);
        builder.AddComponentParameter(38, "Size", 13);
        builder.AddComponentParameter(39, "Class", "ui-ctx-chevron");
        builder.CloseComponent();
        builder.CloseElement();

        if (_submenuOpen)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "ui-ctx-panel");
            builder.AddAttribute(42, "role", "menu");
            builder.AddAttribute(43, "aria-label", Label);
            // Captured only while the panel is rendered; OnAfterRenderAsync reads it just after an
            // opening, when the capture has run.
            builder.AddElementReferenceCapture(44, value => _panel = value);
            builder.OpenComponent<CascadingValue<SubmenuSiblings>>(45);
            builder.AddComponentParameter(46, "Value", ChildLevel);
            // Fixed because ChildLevel is created once and never replaced, so the children need
            // not track a changing value.
            builder.AddComponentParameter(47, "IsFixed", true);
            builder.AddComponentParameter(48, "ChildContent", (RenderFragment)(child => child.AddContent(49, ChildContent)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Closes the whole menu and runs the action.</summary>
    async Task RunAsync()
    {
        // The menu is closed before the action runs, so an action that opens another menu or
        // dialog is not covered by this one.
        Menu?.Close();
        await OnClick.InvokeAsync();
    }

    /// <summary>Opens a parent's submenu; a no-op on a disabled parent, or one already open.</summary>
    void OpenSubmenu()
    {
        if (Disabled || _submenuOpen)
        {
            return;
        }

        // An explicit opening takes the place of a pending timed take-over, and the level is told
        // this row has stopped waiting.
        CancelPendingSwitch();

        _submenuOpen = true;
        // Cleared so the newly rendered panel is handed to the page again after this opening.
        _clamped = false;

        Level.Opened(this);
    }

    /// <summary>
    /// The pointer arrived on the row or its submenu. An open submenu stays open
    /// and a pending fold is cancelled; otherwise the submenu opens at once, or,
    /// when a sibling's submenu is open, after the pointer has rested a moment.
    /// </summary>
    void PointerEntered()
    {
        // Cancelled first, even on a disabled row, so coming back inside the pause always keeps an
        // open submenu open.
        CancelPendingFold();

        if (_submenuOpen)
        {
            Level.OpenListReached();
            return;
        }

        if (Disabled)
        {
            return;
        }

        if (Level.AnotherIsOpen(this))
        {
            // Not yet: a pointer moving down a column passes through rows it
            // does not mean to open any submenu for.
            WaitToTakeOver();
            return;
        }

        OpenSubmenu();
    }

    /// <summary>
    /// The pointer has left the row and its submenu. A pending take-over is
    /// abandoned, and an open submenu folds after a pause.
    /// </summary>
    void PointerLeft()
    {
        // Leaving before the pause ends abandons the take-over, so a row the pointer only crossed
        // never opens.
        CancelPendingSwitch();

        if (!_submenuOpen)
        {
            return;
        }

        CancelPendingFold();

        // Not at once: a return inside the pause abandons the fold.
        _pendingFold = new();
        // Kept so callers can await the fold; it completes, without throwing, whether the fold ran
        // or was abandoned.
        FoldSettled  = FoldAfterPauseAsync(_pendingFold);
    }

    async Task FoldAfterPauseAsync(CancellationTokenSource pending)
    {
        try
        {
            await Level.PauseAsync(pending.Token);

            if (_disposed)
            {
                return;
            }

            await InvokeAsync(() =>
            {
                // A second check on the renderer's thread: between the pause and this dispatch the
                // fold may have been replaced or cancelled.
                if (_disposed || !ReferenceEquals(_pendingFold, pending))
                {
                    return;
                }

                CloseSubmenu();
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // The pointer came back, or the fold was replaced.
        }
        catch (ObjectDisposedException)
        {
            // The component went away during the pause.
        }
    }

    void CloseSubmenu()
    {
        // Closing by any path drops a pending fold, so a fold begun earlier cannot act on a later
        // opening.
        CancelPendingFold();

        _submenuOpen = false;
        Level.Closed(this);
    }

    /// <summary>Arms this parent to open once the pointer has rested a moment.
    /// Leaving the row cancels this.</summary>
    void WaitToTakeOver()
    {
        CancelPendingSwitch();

        _pendingSwitch = new();

        // The level is told before the pause starts, so it knows of this wait from its very
        // beginning.
        Level.Waits(this);

        SwitchSettled = TakeOverAfterPauseAsync(_pendingSwitch);
    }

    async Task TakeOverAfterPauseAsync(CancellationTokenSource pending)
    {
        try
        {
            await Level.PauseAsync(pending.Token);

            if (_disposed)
            {
                return;
            }

            await InvokeAsync(() =>
            {
                // A wait cancelled or replaced while the dispatch was queued must not open the
                // submenu.
                if (_disposed || !ReferenceEquals(_pendingSwitch, pending))
                {
                    return;
                }

                OpenSubmenu();
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // The pointer left, or the wait was replaced.
        }
        catch (ObjectDisposedException)
        {
            // The component went away during the pause.
        }
    }

    void CancelPendingSwitch()
    {
        CancellationTokenSource? pending = _pendingSwitch;
        if (pending is null)
        {
            return;
        }

        // Cleared before the level is told, so anything the level calls back on this row finds no
        // wait left to cancel.
        _pendingSwitch = null;

        // Tells the level this entry has stopped waiting.
        Level.StoppedWaiting(this);
        // Cancelled before disposal; the awaiting task sees the cancellation and ends quietly.
        pending.Cancel();
        pending.Dispose();
    }

    /// <summary>Lets go of a wait this row made, without opening and without
    /// altering an open submenu.</summary>
    internal void StopWaiting()
    {
        CancelPendingSwitch();
    }

    void CancelPendingFold()
    {
        CancellationTokenSource? pending = _pendingFold;
        if (pending is null)
        {
            return;
        }

        _pendingFold = null;

        pending.Cancel();
        pending.Dispose();
    }

    /// <summary>
    /// Closes this submenu, without a pause. A no-op when it is not open or the
    /// component is gone.
    /// </summary>
    internal void FoldNow()
    {
        if (!_submenuOpen || _disposed)
        {
            return;
        }

        CloseSubmenu();
        StateHasChanged();
    }

    /// <summary>Called by the page when the pointer has left the submenu panel.</summary>
    [JSInvokable]
    public void OnSubmenuLeft()
    {
        // The page may call back after the submenu has already closed, for example by a fold or
        // FoldNow.
        if (!_submenuOpen)
        {
            // Already closed by some other path, so a late call is inert.
            return;
        }

        CloseSubmenu();
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Once per opening, after the panel has been rendered.
        if (!_submenuOpen || _clamped)
        {
            return;
        }

        // Set before the await, so a render that happens while the call is in flight does not
        // start the wiring a second time.
        _clamped = true;

        // Once per item, not once per opening, and created before the wiring
        // runs, so the page always has something to call back.
        _self ??= DotNetObjectReference.Create(this);

        // The guard runs the wiring; the second argument is what goes missing if the call fails.
        await _interop.WiringAsync("fentatiaContextMenu.openSubmenu",
            "a submenu can open past the edge of the window, and the arrows cannot enter or leave it",
            () => JS.InvokeVoidAsync("fentatiaContextMenu.openSubmenu", _panel, _self!).AsTask());
    }

    public void Dispose()
    {
        // Set before anything is cancelled, so a pause that wakes during disposal finds the flag
        // already set.
        _disposed = true;

        CancelPendingFold();
        CancelPendingSwitch();

        // An open submenu held its level's slot; a closed one's Closed is a
        // no-op. Either way no sibling is left pointing at a dying component.
        Level.Closed(this);

        // Disposed last: the page loses its handle to this item only after the submenu is no
        // longer tracked as open.
        _self?.Dispose();
    }
}
