/*
 * Renders the consent prompt for a pending crash report inside the shared Dialog, which is open
 * exactly while Crash is set. The body shows the crash detail text with a copy button. The footer
 * holds an always-send checkbox and the don't-send and send buttons, which report the checkbox
 * choice to the parent through OnDismiss or OnSubmit. OnParametersSet resets the checkbox and the
 * copy readback whenever a different PendingCrash object arrives, and it forces the checkbox off
 * on a read-only station. A CancellationTokenSource times the copy readback, and a newer copy, a
 * new crash or disposal cancels it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Shared.Feedback
{
    public class CrashConsentDialog : ComponentBase, IDisposable
    {
        private bool _alwaysSend;
        /// <summary>
        /// Holds the crash that the current checkbox and readback state belong to; OnParametersSet
        /// compares it with Crash by reference.
        /// </summary>
        private PendingCrash? _shown;

        // Copy the technical detail. If the clipboard write is refused we say so
        // instead of printing a reassurance the operator cannot verify; the detail
        // stays selectable text in the <pre> for copying by hand.
        private bool _copied;
        private bool _copyRefused;
        /// <summary>
        /// Owns the 1.5s readback timer; each copy replaces it.
        /// </summary>
        private CancellationTokenSource? _copyCts;

        [Parameter] public PendingCrash? Crash { get; set; }
        [Parameter] public EventCallback<bool> OnSubmit { get; set; }
        [Parameter] public EventCallback<bool> OnDismiss { get; set; }
        [Parameter] public bool StationReadOnly { get; set; }

        [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;
        [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> L { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddComponentParameter(1, "Open", Crash is not null);
            builder.AddComponentParameter(2, "Title", L["Crash_Title"].Value);
            // Closing through the Dialog by Escape or a scrim click takes the same DismissAsync
            // path as the don't-send button.
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, DismissAsync));
            builder.AddComponentParameter(4, "Wide", true);
            builder.AddComponentParameter(5, "Scrollable", true);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                var crash = Crash;
                if (crash is null) return;

                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "field-description");
                content.AddContent(9, L["Crash_Lead"].Value);
                content.CloseElement();

                content.OpenElement(10, "div");
                content.AddAttribute(11, "class", "ui-crash-log");

                content.OpenElement(12, "div");
                content.AddAttribute(13, "class", "ui-crash-logbar");

                content.OpenElement(14, "span");
                content.AddAttribute(15, "class", "ui-crash-logbar-label");
                content.AddContent(16, L["Crash_DetailLabel"].Value);
                content.CloseElement();

                content.OpenComponent<Button>(17);
                content.AddComponentParameter(18, "Class", "ui-crash-copy");
                content.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, CopyAsync));
                // The label is read from CopyLabel on every render, so during the readback it
                // switches to the copied or refused text.
                content.AddAttribute(20, "ChildContent", (RenderFragment)(label => label.AddContent(21, CopyLabel)));
                content.CloseComponent();

                content.CloseElement();

                content.OpenElement(22, "pre");
                content.AddAttribute(23, "class", "ui-crash-detail");
                content.AddContent(24, crash.BuildDetail());
                content.CloseElement();

                content.CloseElement();
            }));
            builder.AddAttribute(25, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenComponent<Checkbox>(26);
                footer.AddComponentParameter(27, "Value", _alwaysSend);
                footer.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _alwaysSend = v));
                footer.AddComponentParameter(29, "Disabled", StationReadOnly);
                // On a read-only station the checkbox is disabled and its tooltip gives the
                // runtime-stopped refusal text; otherwise the tooltip is null.
                footer.AddComponentParameter(30, "Tooltip", StationReadOnly ? StationLockRefusalText.RuntimeStopped(Vocabulary) : null);
                footer.AddComponentParameter(31, "Label", L["Crash_AlwaysSend"].Value);
                footer.CloseComponent();

                footer.AddMarkupContent(32, "<div class=\"ui-row-end\"></div>");

                footer.OpenComponent<Button>(33);
                footer.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create(this, DismissAsync));
                footer.AddAttribute(35, "ChildContent", (RenderFragment)(label => label.AddContent(36, L["Crash_DontSend"].Value)));
                footer.CloseComponent();

                footer.OpenComponent<Button>(37);
                footer.AddComponentParameter(38, "Accent", true);
                footer.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create(this, SubmitAsync));
                footer.AddAttribute(40, "ChildContent", (RenderFragment)(label => label.AddContent(41, L["Crash_Send"].Value)));
                footer.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private async Task CopyAsync()
        {
            var crash = Crash;
            if (crash is null) return;
            // ok stays false unless the clipboard call returns true, so any other outcome shows
            // the refused readback.
            var ok = false;
            await InteropGuard.OptionalAsync(async () => ok = await JS.InvokeAsync<bool>(
                "fentatiaClipboard.copy", crash.BuildDetail()));
            await FlashAsync(ok);
        }

        /// <summary>
        /// Copied is checked before refused, and the plain copy text shows when neither flag is
        /// set. FlashAsync always sets exactly one of the two flags.
        /// </summary>
        private string CopyLabel => _copied ? L["Crash_Copied"] : _copyRefused ? L["Crash_CopyRefused"] : L["Crash_Copy"];

        // The readback shows for 1.5s and then clears.
        private async Task FlashAsync(bool copied)
        {
            // Cancelling the previous timer makes its pending Delay throw, so an older readback
            // cannot clear the flags of this newer one. The old source is disposed once it has
            // been cancelled.
            _copyCts?.Cancel();
            _copyCts?.Dispose();
            _copyCts = new CancellationTokenSource();
            var token = _copyCts.Token;

            _copied = copied;
            _copyRefused = !copied;
            // The re-render goes through InvokeAsync so it runs on the component's dispatcher,
            // including the second one that follows the awaited timer.
            await InvokeAsync(StateHasChanged);

            try
            {
                // Example: a copy at t=0 and another at t=1s. The second copy cancels the first,
                // so the first copy never clears the flags, and the readback clears at t=2.5s.
                await Task.Delay(1500, token);
                _copied = false;
                _copyRefused = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (TaskCanceledException)
            {
                // A newer copy or crash replaced this readback.
            }
        }

        public void Dispose()
        {
            _copyCts?.Cancel();
            _copyCts?.Dispose();
        }

        /// <summary>
        /// The always-send choice is sent as true only when the box is ticked and the station is
        /// not read-only; a read-only station always reports false.
        /// </summary>
        private Task SubmitAsync() => OnSubmit.InvokeAsync(_alwaysSend && !StationReadOnly);
        private Task DismissAsync() => OnDismiss.InvokeAsync(_alwaysSend && !StationReadOnly);

        protected override void OnParametersSet()
        {
            // The comparison is by reference: passing the same PendingCrash again keeps the
            // checkbox and readback, while a new object resets them even if its contents are
            // equal.
            if (!ReferenceEquals(_shown, Crash))
            {
                _shown = Crash;
                _alwaysSend = false;
                // Cancelling stops an earlier readback from changing the flags after the new crash
                // appears; the next FlashAsync disposes this source.
                _copyCts?.Cancel();
                _copied = false;
                _copyRefused = false;
            }

            // This check runs on every parameter set, so switching to read-only while the dialog
            // stays open clears a ticked box.
            if (StationReadOnly)
            {
                _alwaysSend = false;
            }
        }
    }
}
