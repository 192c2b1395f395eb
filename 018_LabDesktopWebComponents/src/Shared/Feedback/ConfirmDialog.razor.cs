/*
 * Shows a modal yes/no prompt that a caller awaits. ConfirmAsync stores the title and message,
 * opens the panel and returns a task. The task completes with true when the confirm button is
 * pressed, and with false on the cancel button, Escape or a click on the scrim. BuildRenderTree
 * draws nothing while the dialog is closed. Once it is open, OnAfterRenderAsync attaches the
 * keyboard trap and focuses the cancel button; after Close hides the dialog, the next render
 * releases the trap. The _keyboardActive flag records whether this instance holds a trap, so
 * DisposeAsync releases only a trap it attached.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Components.Shared.Feedback
{
    public class ConfirmDialog : ComponentBase, IAsyncDisposable
    {
        // The markup uses the design system's semantic modal classes
        // (.ui-modal-scrim / .ui-modal). A modal that only looks like one but
        // does NOT trap Tab is not a modal: an operator could reach the
        // controls behind it. fentatiaModal.trap keeps Tab inside the panel
        // while the dialog is open.

        private bool _open;
        /// <summary>
        /// Holds the answer of the open prompt. It is null before the first prompt and after Close,
        /// so a later Close or ConfirmAsync finds nothing left to complete.
        /// </summary>
        private TaskCompletionSource<bool>? _tcs;
        private string _title = string.Empty;
        private string _message = string.Empty;

        private ElementReference _panel;
        private ElementReference _cancelButton;

        // One token per ConfirmDialog instance.
        private readonly string _trapToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The ids are unique per instance, so aria-labelledby and aria-describedby point at this
        /// dialog's own title and message when several dialogs are on the page. The -m suffix keeps
        /// the message id apart from the title id.
        /// </summary>
        private readonly string _titleId   = $"cfm-{Guid.NewGuid():N}";
        private readonly string _messageId = $"cfm-{Guid.NewGuid():N}-m";
        private bool _keyboardActive;

        [Parameter] public string? ConfirmText { get; set; }
        [Parameter] public string? CancelText { get; set; }

        [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> L { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;

        /// <summary>
        /// Formats the localized Confirm_DeleteMessage entry with the item name and what will be
        /// lost as its two arguments. It is static, so it needs no dialog instance.
        /// </summary>
        public static string DeleteMessage(string name, string whatDisappears, IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> text)
            => text["Confirm_DeleteMessage", name, whatDisappears];

        public Task<bool> ConfirmAsync(string title, string message)
        {
            // A second call while a prompt is still pending completes the earlier task with false
            // before the new prompt replaces it, so the earlier caller's await still returns.
            _tcs?.TrySetResult(false);
            _title = title;
            _message = message;
            _open = true;
            _tcs = new TaskCompletionSource<bool>();
            // ConfirmAsync is called from outside this component's own event handlers, so it
            // requests the re-render itself; without this the dialog would not appear.
            StateHasChanged();
            return _tcs.Task;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While closed the dialog renders nothing, and reopening it builds the whole tree
            // again.
            if (!_open) return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ui-modal-scrim");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnScrimClick));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ui-modal");
            builder.AddAttribute(5, "role", "dialog");
            builder.AddAttribute(6, "aria-modal", "true");
            builder.AddAttribute(7, "aria-labelledby", _titleId);
            builder.AddAttribute(8, "aria-describedby", _messageId);
            // Stops clicks inside the panel from bubbling to the scrim, whose handler would
            // otherwise cancel the prompt.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);
            builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(11, "tabindex", "-1");
            // Element references are filled only after rendering, which is why the trap and focus
            // calls run in OnAfterRenderAsync rather than here.
            builder.AddElementReferenceCapture(12, element => _panel = element);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "section-header ui-modal-title");
            builder.AddAttribute(15, "id", _titleId);
            builder.AddContent(16, _title);
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "field-description ui-modal-body");
            builder.AddAttribute(19, "id", _messageId);
            builder.AddContent(20, _message);
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "ui-modal-actions");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "ui-btn ui-btn-default");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(false)));
            builder.AddElementReferenceCapture(27, element => _cancelButton = element);
            // A caller-supplied label wins. With none, the localized Confirm_No text is used, and
            // Confirm_Yes for the confirm button below.
            builder.AddContent(28, CancelText ?? L["Confirm_No"].Value);
            builder.CloseElement();

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "ui-btn ui-btn-danger");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(true)));
            builder.AddContent(33, ConfirmText ?? L["Confirm_Yes"].Value);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The trap captures Tab while it is open; we release it when it
            // closes. The cancel button gets focus - the safe option by default.
            if (_open && !_keyboardActive)
            {
                // The flag is set before the awaits, so a render that happens while the interop
                // call is pending takes neither branch and does not attach a second trap.
                _keyboardActive = true;
                await InteropGuard.OptionalAsync(async () => await JS.InvokeVoidAsync(
                    "fentatiaModal.trap", _trapToken, _panel));
                await ElementFocus.TryFocusAsync(_cancelButton, true);
            }
            else if (!_open && _keyboardActive)
            {
                _keyboardActive = false;
                await ReleaseTrapAsync();
            }
        }

        private void OnScrimClick() => Close(false);

        private void OnKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Escape") Close(false);
        }

        private void Close(bool result)
        {
            // Clearing _open hides the dialog on the render that follows the button, scrim or key
            // event. The task is then completed and dropped, so it can be completed only once.
            _open = false;
            _tcs?.TrySetResult(result);
            _tcs = null;
        }

        private Task ReleaseTrapAsync()
            => InteropGuard.OptionalAsync(async () => await JS.InvokeVoidAsync("fentatiaModal.release", _trapToken));

        public async ValueTask DisposeAsync()
        {
            // Releases only a trap this instance attached; a dialog that is disposed while closed
            // makes no interop call.
            if (_keyboardActive)
            {
                _keyboardActive = false;
                await ReleaseTrapAsync();
            }
        }
    }
}
