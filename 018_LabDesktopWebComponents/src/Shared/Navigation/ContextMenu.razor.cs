using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// One flyout surface, mounted through <see cref="PopupContent"/>: opened at a pointer position with <c>ShowAt</c> or
/// anchored to a button with <c>ShowFor</c>, dismissed by any press outside it and by the page scrolling away; the
/// rows clicked inside it are its own. It takes the keyboard while open, and its rows are written in the
/// <c>ui-ctx-*</c> grammar.
/// </summary>
public class ContextMenu : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Per instance — two menus on one page are both watched while both are open, so every
    /// view must own its name alone.
    /// </summary>
    private readonly string _watchToken = "ctx-" + Guid.NewGuid().ToString("N");

    /// <summary>Which of this menu's rows has its submenu open; handed down to the rows.</summary>
    private readonly SubmenuSiblings _rows = new();

    private readonly InteropGuard _interop = new(LogSource.Web, "Web context menu");
    private bool _open;
    private double _x;
    private double _y;
    private ElementReference? _anchor;
    private RenderFragment? _content;
    private ElementReference _menu;

    /// <summary>Whether this view currently holds the document-level dismiss watcher.</summary>
    private bool _watching;
    private bool _keyboardTaken;
    private bool _focusToGiveBack;
    private DotNetObjectReference<ContextMenu>? _self;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed menu draws nothing, which removes the scrim and the popup together.
        if (!_open)
        {
            return;
        }

        builder.OpenComponent<PopupContent>(0);
        builder.AddComponentParameter(1, "Token", _watchToken);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)Panel);
        builder.CloseComponent();
    }

    private void Panel(RenderTreeBuilder builder)
    {
        // Positioned by inline style rather than through a class: two of these can be open
        // at once, and giving each its own coordinates there costs nothing. Anchored, it
        // is placed by the script instead and left hidden until it sits on the button,
        // so the first draw is not visible.
        // The panel sits in a document scrim (one backdrop, not the grey full-screen
        // overlay dialogs use): a press outside this menu falls on the scrim and is
        // swallowed, so it only dismisses — never activates whatever it landed on.
        // Right-clicks are swallowed too, so rows opt out of the browser's own menu.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-ctx-scrim");
        // Prevent and stop both apply, so a right-click on the scrim neither opens the browser
        // menu nor reaches anything underneath.
        builder.AddEventPreventDefaultAttribute(2, "oncontextmenu", true);
        builder.AddEventStopPropagationAttribute(3, "oncontextmenu", true);
        // A press on the scrim around the menu closes it.
        builder.AddAttribute(4, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ui-ctx-menu");
        builder.AddAttribute(7, "style", MenuStyle);
        builder.AddAttribute(8, "tabindex", "-1");
        builder.AddAttribute(9, "role", "menu");
        // Presses inside the menu stop here so they never reach the scrim's Close.
        builder.AddEventStopPropagationAttribute(10, "onmousedown", true);
        builder.AddElementReferenceCapture(11, captured => _menu = captured);

        builder.OpenComponent<CascadingValue<ContextMenu>>(12);
        builder.AddComponentParameter(13, nameof(CascadingValue<ContextMenu>.Value), this);
        // Both cascades are fixed because the menu instance and _rows never change, which spares
        // the rows from tracking the values.
        builder.AddComponentParameter(14, nameof(CascadingValue<ContextMenu>.IsFixed), true);
        builder.AddComponentParameter(15, nameof(CascadingValue<ContextMenu>.ChildContent), (RenderFragment)Rows);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void Rows(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<SubmenuSiblings>>(0);
        builder.AddComponentParameter(1, nameof(CascadingValue<SubmenuSiblings>.Value), _rows);
        builder.AddComponentParameter(2, nameof(CascadingValue<SubmenuSiblings>.IsFixed), true);
        builder.AddComponentParameter(3, nameof(CascadingValue<SubmenuSiblings>.ChildContent),
            (RenderFragment)(content => content.AddContent(0, _content)));
        builder.CloseComponent();
    }

    private string MenuStyle =>
        _anchor is not null
            ? "left:0;top:0;visibility:hidden"
            : FormattableString.Invariant($"left:{_x}px;top:{_y}px");

    /// <summary>
    /// Shows the row's menu at the cursor. A fixed element sits at the viewport's
    /// own origin, so the coordinates the browser hands over read as panel positions,
    /// clamped to the viewport once drawn.
    /// </summary>
    public void ShowAt(double x, double y, RenderFragment content)
    {
        _anchor = null;
        _x = x;
        _y = y;
        _content = content;
        _open = true;
        // A fresh open clears the watch and keyboard flags, so the next render wires them again
        // for this content; a watch still held by the browser is not released first.
        _watching = false;
        _keyboardTaken = false;
        StateHasChanged();
    }

    /// <summary>
    /// Shows the menu anchored to a button; the script places it against the button once
    /// drawn, and the menu is dismissed when the button scrolls away.
    /// </summary>
    public void ShowFor(ElementReference anchor, RenderFragment content)
    {
        _anchor = anchor;
        _content = content;
        _open = true;
        _watching = false;
        _keyboardTaken = false;
        StateHasChanged();
    }

    /// <summary>Closes the menu; its document-level listeners are released after the next render.</summary>
    public void Close()
    {
        // Repeated closes, such as a dismiss arriving after Escape, cause no extra render.
        if (!_open)
        {
            return;
        }

        _open = false;
        StateHasChanged();
    }

    /// <summary>Called from the document listener the open element attached.</summary>
    [JSInvokable]
    public void OnDismiss() => Close();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A closed menu gives back its dismiss watcher and the keyboard first.
        if (!_open)
        {
            // The cleanup runs after a render, so the scrim has already been removed from the page
            // before the listeners go.
            await StopWatchingAsync();
            await GiveKeyboardBackAsync();
            return;
        }

        if (_anchor is { } anchor)
        {
            await _interop.WiringAsync(
                "fentatiaContextMenu.openAtAnchor",
                "the menu is not placed against the button that opened it",
                () => JS.InvokeVoidAsync(
                    "fentatiaContextMenu.openAtAnchor", _menu, anchor).AsTask());

            if (!_watching)
            {
                _self ??= DotNetObjectReference.Create(this);
                // _watching takes the guard's result, so a failed watch is tried again on the next
                // render.
                _watching = await _interop.WiringAsync(
                    "fentatiaPopupDismiss.watch",
                    "the menu stays open when the button it points at scrolls away",
                    () => JS.InvokeVoidAsync(
                        "fentatiaPopupDismiss.watch", _watchToken, anchor, _self).AsTask());
            }

            // The keyboard is taken only after placement, once the menu is in the right spot.
            await TakeKeyboardAsync();
            return;
        }

        // This runs on every render while open, so the menu is clamped again whenever it redraws.
        await _interop.WiringAsync(
            "fentatiaContextMenu.clampToViewport",
            "the menu can open past the edge of the window",
            () => JS.InvokeVoidAsync("fentatiaContextMenu.clampToViewport", _menu).AsTask());

        if (!_watching)
        {
            _self ??= DotNetObjectReference.Create(this);
            _watching = await _interop.WiringAsync(
                "fentatiaContextMenu.watchFromPoint",
                "the menu stays open when what it was opened over scrolls away",
                () => JS.InvokeVoidAsync(
                    "fentatiaContextMenu.watchFromPoint", _watchToken, _menu, _x, _y, _self).AsTask());
        }

        await TakeKeyboardAsync();
    }

    /// <summary>
    /// Puts the keyboard in the menu once it is drawn, and remembers whether it got it
    /// so closing can give it back.
    /// </summary>
    private async Task TakeKeyboardAsync()
    {
        if (_keyboardTaken)
        {
            return;
        }

        // Marked before the call, so a failure is not retried on every render.
        _keyboardTaken = true;
        _self ??= DotNetObjectReference.Create(this);

        var taken = false;
        await _interop.WiringAsync(
            "fentatiaContextMenu.keyboard",
            "the open menu does not take the keyboard, and Escape does not close it",
            async () => taken = await JS.InvokeAsync<bool>(
                "fentatiaContextMenu.keyboard", _watchToken, _menu, _self).AsTask());
        // Focus is only restored when the script reports it actually took the focus.
        _focusToGiveBack = taken;
    }

    /// <summary>
    /// Gives the keyboard back to whatever held it before the menu opened, once,
    /// however many renders the close takes.
    /// </summary>
    private async Task GiveKeyboardBackAsync()
    {
        if (!_focusToGiveBack)
        {
            return;
        }

        // Cleared first, so overlapping renders or disposal restore focus at most once.
        _focusToGiveBack = false;
        await _interop.WiringAsync(
            "fentatiaContextMenu.restoreFocus",
            "the keyboard stays on the closed menu instead of going back where it came from",
            () => JS.InvokeVoidAsync("fentatiaContextMenu.restoreFocus", _watchToken).AsTask());
    }

    /// <summary>Releases this view's document-level dismiss watcher, once.</summary>
    private async ValueTask StopWatchingAsync()
    {
        if (!_watching)
        {
            return;
        }

        _watching = false;
        await _interop.WiringAsync(
            "fentatiaPopupDismiss.close",
            "the closed menu leaves its dismiss watcher behind in the browser",
            () => JS.InvokeVoidAsync("fentatiaPopupDismiss.close", _watchToken).AsTask());
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Disposal while still open releases the watcher and focus before the object reference is
        // freed, because the script holds that reference.
        await StopWatchingAsync();
        await GiveKeyboardBackAsync();
        _self?.Dispose();
    }
}
