/*
 * Shows a modal message inside the app window and lets callers await its dismissal. ShowAsync
 * stores the title and message, opens the dialog and returns the task of a fresh
 * TaskCompletionSource. Close completes that task, either from the scrim, the button or Escape.
 * After each render, OnAfterRenderAsync compares _open with _keyboardActive: it installs the JS
 * trap keyed by _trapToken and focuses the panel once per opening, and it releases the trap once
 * per closing. DisposeAsync releases a trap that is still active.
 */
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Shared.Feedback;

/// <summary>
/// A custom, styled message dialog rendered entirely inside the app window —
/// unlike <c>window.alert</c> it shares the app's design language. Call
/// <see cref="ShowAsync"/> to raise it and await the operator's acknowledgement.
/// </summary>
public class MessageDialog : ComponentBase, IAsyncDisposable
{
    string _title = string.Empty;
    string _message = string.Empty;
    bool _open;
    /// <summary>
    /// Pending acknowledgement for the current ShowAsync caller; it is null when no caller is
    /// waiting.
    /// </summary>
    global::System.Threading.Tasks.TaskCompletionSource? _tcs;

    ElementReference _panel;
    /// <summary>
    /// Records whether the trap has been installed, so trap and release each run once per open and
    /// close cycle rather than on every render.
    /// </summary>
    bool _keyboardActive;
    /// <summary>
    /// Per-instance key that pairs each release call with its trap call.
    /// </summary>
    readonly string  _trapToken = global::System.Guid.NewGuid().ToString("N");
    /// <summary>
    /// Per-instance ids link the aria-labelledby and aria-describedby attributes to the title and
    /// body elements.
    /// </summary>
    readonly string  _titleId   = $"msg-{(global::System.Guid.NewGuid()):N}";
    readonly string  _messageId = $"msg-{(global::System.Guid.NewGuid()):N}-m";

    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Overrides the confirmation button's label. Defaults to a localised
    /// "Ok".
    /// </summary>
    [Parameter] public string? OkText { get; set; }

    /// <summary>
    /// Raises the dialog with the given title and message and returns a task
    /// that completes once the operator dismisses it.
    /// </summary>
    public global::System.Threading.Tasks.Task ShowAsync(string title, string message)
    {
        // Re-raising while open first completes the earlier caller's task, so that caller is not
        // left waiting on a replaced source.
        _tcs?.TrySetResult();
        _title   = title;
        _message = message;
        _open    = true;
        _tcs     = new global::System.Threading.Tasks.TaskCompletionSource();
        // Requests a render, because ShowAsync can be called from outside this component's own
        // event handlers.
        StateHasChanged();
        return _tcs.Task;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!_open)
        {
            return;
        }
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ui-modal-scrim");
        // Clicking the backdrop dismisses the dialog.
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "ui-modal");
        __builder.AddAttribute(5, "role", "dialog");
        __builder.AddAttribute(6, "aria-modal", "true");
        __builder.AddAttribute(7, "aria-labelledby", _titleId);
        __builder.AddAttribute(8, "aria-describedby", _messageId);
        // Stops panel clicks from bubbling to the scrim's handler, which would close the dialog.
        __builder.AddEventStopPropagationAttribute(9, "onclick", true);
        __builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Lets the panel take programmatic focus and receive keydown events.
        __builder.AddAttribute(11, "tabindex", "-1");
        __builder.AddElementReferenceCapture(12, value => _panel = value);
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "section-header ui-modal-title");
        __builder.AddAttribute(15, "id", _titleId);
        __builder.AddContent(16, _title);
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n            ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "field-description ui-modal-body");
        __builder.AddAttribute(20, "id", _messageId);
        __builder.AddContent(21, _message);
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n            ");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "ui-modal-actions");
        __builder.OpenElement(25, "button");
        __builder.AddAttribute(26, "type", "button");
        __builder.AddAttribute(27, "class", "ui-btn ui-btn-accent");
        __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddContent(29, OkText ?? L["Confirm_Ok"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is set before awaiting, so a render that finishes during the await does not
        // trap a second time.
        if (_open && !_keyboardActive)
        {
            _keyboardActive = true;
            await InteropGuard.OptionalAsync(async () =>
            {
                await JS.InvokeVoidAsync("fentatiaModal.trap", _trapToken, _panel);
            });
            await ElementFocus.TryFocusAsync(_panel, preventScroll: true);
        }
        else if (!_open && _keyboardActive)
        {
            _keyboardActive = false;
            await ReleaseTrapAsync();
        }
    }

    void OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { Close(); }
    }

    void Close()
    {
        _open = false;
        _tcs?.TrySetResult();
        // Cleared so that a later ShowAsync has no completed source to complete again.
        _tcs = null;
    }

    async global::System.Threading.Tasks.Task ReleaseTrapAsync()
    {
        await InteropGuard.OptionalAsync(async () =>
        {
            await JS.InvokeVoidAsync("fentatiaModal.release", _trapToken);
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Covers disposal while the dialog is still open, so the trap is not left installed.
        if (_keyboardActive)
        {
            _keyboardActive = false;
            await ReleaseTrapAsync();
        }
    }
}
