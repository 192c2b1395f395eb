/*
 * Renders a toolbar button and, beside it, a dialog for printing a sample of a report template to
 * a printer queue. Clicking the button runs OpenAsync, which reads the name of the template's
 * finished sample run and the installed printer queues from the template service, keeping any
 * failure text for display. The user picks a queue, and SendAsync prints through the same service
 * and reports success or refusal to the action feed. Three flags, _open, _loading and _sending,
 * decide what the dialog shows and which actions respond. Close is ignored while a print is in
 * flight.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The report builder's toolbar "Print" button and the dialog behind it. It reads the template's finished
/// sample run and sends it to one of this station's printer queues (<see
/// cref="IReportTemplateService.PrintSampleAsync"/>).
/// </summary>
public class ReportSampleCommand : ComponentBase
{
    /// <summary>
    /// The template being designed - its <see cref="ReportTemplate.Id"/> selects what is printed and its name
    /// goes into the feed's report. Nothing here edits it.
    /// </summary>
    [Parameter, EditorRequired] public ReportTemplate Template { get; set; } = null!;

    /// <summary>On, dims the button - the editor is read-only.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Why printing is unusable right now, shown as the button's tooltip in place of its purpose.</summary>
    [Parameter] public string? BlockReason { get; set; }

    /// <summary>
    /// Off, the button drops out of the pane outright and the dialog does not open.
    /// </summary>
    [Parameter] public bool Permitted { get; set; } = true;

    [Inject] private IReportTemplateService Templates { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    /// <summary>
    /// Consulted through ConnectionDispatch.RefusesWrite before sending; if that call returns true,
    /// nothing is printed.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>Shared vocabulary.</summary>
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    /// <summary>The engine's own refusal reasons.</summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;

    /// <summary>This layer's markup.</summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;

    /// <summary>
    /// _open drives the dialog's visibility, _loading shows the reading message in place of the
    /// body, and _sending disables every dialog control and blocks Close.
    /// </summary>
    private bool _open;
    private bool _loading;
    private bool _sending;

    /// <summary>The name of the finished run the sample is filled with, read when the dialog opened - null
    /// while it loads, when the template was never run or when the read failed.</summary>
    private string? _sampleRunName;

    /// <summary>Why the read produced no sample - a refusal worth naming rather than "no run to print".</summary>
    private string? _sampleRunError;

    /// <summary>The queue the print goes to, <see cref="string.Empty"/> until one is chosen.</summary>
    private string _queue = string.Empty;

    /// <summary>
    /// Queue names from the last successful read; empty when none are installed or the read failed.
    /// </summary>
    private IReadOnlyList<string> _queues = Array.Empty<string>();
    /// <summary>
    /// Localized text for a failed queue read, shown as a banner under the picker.
    /// </summary>
    private string? _queueError;

    /// <summary>
    /// Example: with run "R1" found and _queue empty, this is false, so the Send button is disabled
    /// and SendAsync returns at once.
    /// </summary>
    private bool CanSend => !_sending && _sampleRunName is not null && !string.IsNullOrWhiteSpace(_queue);

    /// <summary>The printer glyph.</summary>
    internal static readonly string PrintGlyph = char.ConvertFromUtf32(0xEEAD);

    /// <summary>
    /// Builds a fresh list with an empty entry first, so the picker always has a "nothing chosen"
    /// item; installed ["A", "B"] gives ["", "A", "B"].
    /// </summary>
    private IReadOnlyList<string> QueueOptions
    {
        get
        {
            var options = new List<string> { string.Empty };
            options.AddRange(_queues);
            return options;
        }
    }

    /// <summary>
    /// The empty entry reads as a "no installed queues" prompt when the list is empty and as
    /// "choose a queue" otherwise; real queues show their own names.
    /// </summary>
    private string QueueOptionLabel(string queue) =>
        queue.Length == 0 ? L[_queues.Count == 0 ? "Sample_NoInstalledQueues" : "Sample_ChooseQueue"] : queue;

    internal async Task OpenAsync()
    {
        // Leaves the dialog closed when printing is not permitted or the editor is disabled.
        if (!Permitted || Disabled)
        {
            return;
        }

        _open = true;
        _loading = true;
        _queueError = null;
        _sampleRunError = null;
        // Renders the open dialog with its reading message before the awaits, so the user sees
        // progress while both reads run.
        StateHasChanged();
        try
        {
            // A null result means no finished run: the name stays null with no error, and the body
            // shows the "no finished run" banner.
            _sampleRunName = (await Templates.GetSampleRunAsync())?.Name;
        }
        catch (Exception exception)
        {
            // A refusal is not "no run to print": keep its reason so the dialog can name it.
            _sampleRunName = null;
            _sampleRunError = exception.Message;
        }

        // A separate try, so the queues are still listed after the sample read fails.
        try
        {
            _queues = await Templates.GetInstalledPrinterQueuesAsync();
            // A queue chosen at an earlier opening survives only if it is still installed,
            // compared case-insensitively; "LabelA" stays chosen when "labela" is installed.
            if (!_queues.Contains(_queue, StringComparer.OrdinalIgnoreCase))
            {
                _queue = string.Empty;
            }
        }
        catch (Exception exception)
        {
            _queues = Array.Empty<string>();
            _queue = string.Empty;
            // The exception's message is formatted into the localized text.
            _queueError = L["Sample_QueuesFailed", exception.Message];
        }
        finally
        {
            // Clears loading in every case; the event callback re-renders once this task
            // completes.
            _loading = false;
        }
    }

    /// <summary>
    /// Shared by the dialog's own close and the Cancel button.
    /// </summary>
    private void Close()
    {
        if (_sending)
        {
            return;
        }

        _open = false;
    }

    private async Task SendAsync()
    {
        // Checks CanSend again here as well as through the disabled button, and stops when the
        // write is refused.
        if (!CanSend || ConnectionDispatch.RefusesWrite(StationMutations, Feed))
        {
            return;
        }

        // Set before awaiting, so the next render disables the picker, Cancel and Send, and Close
        // does nothing.
        _sending = true;
        try
        {
            await Templates.PrintSampleAsync(Template.Id, _queue);
            // Reported through the feed; the dialog closes.
            Feed.Report(L["Sample_Sent", Template.Name, _queue], false);
            // Only success closes the dialog; on failure it stays open with its queue chosen, so
            // the user can send again.
            _open = false;
        }
        catch (Exception exception)
        {
            // The service's refusal reasons select their own catalog entries.
            Feed.Report(L["Sample_NotSent",
                ProcedureRefusalText.Of(exception, LayerText, Vocabulary) ?? exception.Message], true);
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>
    /// The dialog is always in the tree; its Open parameter, not its presence, shows or hides it.
    /// Sequence numbers are fixed per call site, as Blazor's diffing requires.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolbarButton>(0);
        builder.AddComponentParameter(1, "Glyph", PrintGlyph);
        builder.AddComponentParameter(2, "Label", L["Sample_Print"].Value);
        builder.AddComponentParameter(3, "Tooltip", BlockReason ?? L["Sample_PrintPurpose"].Value);
        builder.AddComponentParameter(4, "Permitted", Permitted);
        builder.AddComponentParameter(5, "Disabled", Disabled);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, OpenAsync));
        builder.CloseComponent();

        builder.OpenComponent<Dialog>(7);
        builder.AddComponentParameter(8, "Open", _open);
        builder.AddComponentParameter(9, "Title", L["Sample_DialogTitle"].Value);
        builder.AddComponentParameter(10, "OnClose", EventCallback.Factory.Create(this, Close));
        // Body and footer are passed as method groups, so each render reads the fields as they are
        // then.
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderDialogBody);
        builder.AddAttribute(12, "Footer", (RenderFragment)RenderDialogFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the note, then either the reading message (returning early) or one of three source
    /// states, then the queue picker, any queue error and a closing note.
    /// </summary>
    private void RenderDialogBody(RenderTreeBuilder body)
    {
        body.OpenElement(0, "div");
        body.AddAttribute(1, "class", "field-description");
        body.AddContent(2, L["Sample_DialogNote"].Value);
        body.CloseElement();

        if (_loading)
        {
            body.OpenElement(3, "div");
            body.AddAttribute(4, "class", "field-description as-mt");
            body.AddContent(5, L["Sample_Reading"].Value);
            body.CloseElement();
            return;
        }

        // Copied to locals so the banner lambdas capture this render's values.
        var sampleRunError = _sampleRunError;
        var sampleRunName = _sampleRunName;
        // A read error takes precedence over the run name; the error path in OpenAsync also clears
        // the name.
        if (sampleRunError is not null)
        {
            var note = L["Sample_ArchiveUnreadableNote", sampleRunError].Value;
            body.OpenComponent<Banner>(6);
            body.AddComponentParameter(7, "Severity", Banner.BannerSeverity.Caution);
            body.AddComponentParameter(8, "Title", L["Sample_ArchiveUnreadable"].Value);
            body.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, note)));
            body.CloseComponent();
        }
        else if (sampleRunName is not null)
        {
            body.OpenElement(10, "div");
            body.AddAttribute(11, "class", "as-report-sample-source");
            body.OpenElement(12, "span");
            body.AddAttribute(13, "class", "field-label");
            body.AddContent(14, L["Sample_FilledWith"].Value);
            body.CloseElement();
            body.AddMarkupContent(15, " ");
            body.OpenElement(16, "span");
            body.AddContent(17, sampleRunName);
            body.CloseElement();
            body.CloseElement();
        }
        else
        {
            var note = L["Sample_NoFinishedRunNote"].Value;
            body.OpenComponent<Banner>(18);
            body.AddComponentParameter(19, "Severity", Banner.BannerSeverity.Caution);
            body.AddComponentParameter(20, "Title", L["Sample_NoFinishedRun"].Value);
            body.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(0, note)));
            body.CloseComponent();
        }

        body.OpenElement(22, "div");
        body.AddAttribute(23, "class", "ui-field-stack as-mt");
        body.OpenElement(24, "span");
        body.AddAttribute(25, "class", "input-label");
        body.AddContent(26, L["Sample_QueueLabel"].Value);
        body.CloseElement();
        body.AddMarkupContent(27, " ");
        body.OpenComponent<ComboBox<string, string>>(28);
        body.AddComponentParameter(29, "Items", QueueOptions);
        body.AddComponentParameter(30, "DisplaySelector", new Func<string, string>(QueueOptionLabel));
        body.AddComponentParameter(31, "ValueSelector", new Func<string, string>(queue => queue));
        body.AddComponentParameter(32, "Value", _queue);
        // Picking the empty entry sets _queue to empty, which makes CanSend false.
        body.AddComponentParameter(33, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _queue = value));
        body.AddComponentParameter(34, "AriaLabel", L["Sample_QueueField"].Value);
        // The picker is locked while sending and when there are no queues to choose.
        body.AddComponentParameter(35, "Disabled", _sending || _queues.Count == 0);
        body.CloseComponent();
        body.CloseElement();

        var queueError = _queueError;
        // This banner has no title; the localized failure text is its whole content.
        if (queueError is not null)
        {
            body.OpenComponent<Banner>(36);
            body.AddComponentParameter(37, "Severity", Banner.BannerSeverity.Caution);
            body.AddComponentParameter(38, "Class", "as-mt");
            body.AddAttribute(39, "ChildContent", (RenderFragment)(content => content.AddContent(0, queueError)));
            body.CloseComponent();
        }

        body.OpenElement(40, "div");
        body.AddAttribute(41, "class", "field-description as-mt");
        body.AddContent(42, L["Sample_QueueAcceptedNote"].Value);
        body.CloseElement();
    }

    /// <summary>
    /// Cancel is disabled while sending, matching the guard in Close.
    /// </summary>
    private void RenderDialogFooter(RenderTreeBuilder footer)
    {
        var cancelText = L["Sample_Cancel"].Value;
        footer.OpenComponent<Button>(0);
        footer.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create(this, Close));
        footer.AddComponentParameter(2, "Disabled", _sending);
        footer.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, cancelText)));
        footer.CloseComponent();

        footer.AddMarkupContent(4, " ");

        // The Send label switches to its sending text while the print is in flight.
        var sendText = _sending ? L["Sample_Sending"].Value : L["Sample_Send"].Value;
        footer.OpenComponent<Button>(5);
        footer.AddComponentParameter(6, "Accent", true);
        footer.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, SendAsync));
        // Follows CanSend, so a missing run, an empty queue or a send in progress disables it.
        footer.AddComponentParameter(8, "Disabled", !CanSend);
        footer.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, sendText)));
        footer.CloseComponent();
    }
}
