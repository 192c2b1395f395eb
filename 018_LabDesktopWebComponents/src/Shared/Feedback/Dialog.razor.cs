/*
 * Provides the generic modal shell. When Open is true it renders a scrim and a labelled panel that
 * holds the title, ChildContent in a content area and, when one is given, Footer. The dialog never
 * closes itself: Escape, a scrim click (unless CloseOnScrim is false) and Enter (when OnDefault
 * has a handler) go to the parent through OnClose or OnDefault, and the parent is the one that
 * sets Open to false. After rendering, OnAfterRenderAsync attaches the keyboard trap and focuses
 * the panel on opening. It releases the trap once Open turns false or the component is disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Components.Shared.Feedback
{
    public class Dialog : ComponentBase, IAsyncDisposable
    {
        [Parameter] public bool Open { get; set; }
        [Parameter] public string Title { get; set; } = string.Empty;
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public RenderFragment? Footer { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        [Parameter] public EventCallback OnDefault { get; set; }
        [Parameter] public bool Wide { get; set; }
        [Parameter] public bool Scrollable { get; set; }

        // Escape always closes the dialog; this flag only decides whether a
        // click on the scrim does too.
        [Parameter] public bool CloseOnScrim { get; set; } = true;

        [Inject] private IJSRuntime JS { get; set; } = default!;

        private ElementReference _panel;
        private readonly string _trapToken = Guid.NewGuid().ToString("N");
        private readonly string _titleId = $"dlg-{Guid.NewGuid():N}";
        private bool _keyboardActive;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Open) return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ui-modal-scrim");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnScrimClick));

            builder.OpenElement(3, "div");
            // A null interpolates as empty text, so Wide false gives "ui-modal " and Wide true
            // gives "ui-modal ui-modal-wide". The content class below works the same way with
            // scroll.
            builder.AddAttribute(4, "class", $"ui-modal {(Wide ? "ui-modal-wide" : null)}");
            builder.AddAttribute(5, "role", "dialog");
            builder.AddAttribute(6, "aria-modal", "true");
            builder.AddAttribute(7, "aria-labelledby", _titleId);
            // Clicks inside the panel stop here, so they never reach the scrim handler.
            builder.AddEventStopPropagationAttribute(8, "onclick", true);
            builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            // tabindex -1 lets script focus the panel, which OnAfterRenderAsync relies on, without
            // adding the panel to the Tab order.
            builder.AddAttribute(10, "tabindex", "-1");
            builder.AddElementReferenceCapture(11, element => _panel = element);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "section-header ui-modal-title");
            builder.AddAttribute(14, "id", _titleId);
            builder.AddContent(15, Title);
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", $"ui-modal-content {(Scrollable ? "scroll" : null)}");
            builder.AddContent(18, ChildContent);
            builder.CloseElement();

            // A null Footer leaves out the footer element entirely.
            if (Footer is not null)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "ui-modal-footer");
                builder.AddContent(21, Footer);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Same as ConfirmDialog, except that focus goes to the panel itself
            // rather than to a fixed button. Trap first, then release, never
            // unconditional: the flag tracks what WE attached.
            if (Open && !_keyboardActive)
            {
                // The flag is set before the awaits, so a render during the pending interop call
                // does not attach a second trap.
                _keyboardActive = true;
                await InteropGuard.OptionalAsync(async () => await JS.InvokeVoidAsync(
                    "fentatiaModal.trap", _trapToken, _panel));
                await ElementFocus.TryFocusAsync(_panel, true);
            }
            else if (!Open && _keyboardActive)
            {
                _keyboardActive = false;
                await ReleaseTrapAsync();
            }
        }

        /// <summary>
        /// With CloseOnScrim false a scrim click does nothing, and Escape is then the keyboard way
        /// out.
        /// </summary>
        private async Task OnScrimClick() { if (CloseOnScrim) await OnClose.InvokeAsync(); }

        private async Task OnKeyDown(KeyboardEventArgs e)
        {
            // Escape asks the parent to close. Enter fires OnDefault only when a handler is bound,
            // and any other key is ignored.
            if (e.Key == "Escape") await OnClose.InvokeAsync();
            else if (e.Key == "Enter" && OnDefault.HasDelegate) await OnDefault.InvokeAsync();
        }

        private Task ReleaseTrapAsync()
            => InteropGuard.OptionalAsync(async () => await JS.InvokeVoidAsync("fentatiaModal.release", _trapToken));

        public async ValueTask DisposeAsync()
        {
            // Releases only a trap this instance attached.
            if (_keyboardActive)
            {
                _keyboardActive = false;
                await ReleaseTrapAsync();
            }
        }
    }
}
