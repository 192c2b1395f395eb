using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Application.Presentation.Settings;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Account;

/// <summary>
/// The form a person fills in to send a report. <see cref="InDialog"/> chooses the mode: in the dialog
/// a Close button sits beside Send; inline (on the report page) there is none. Both modes edit the one
/// shared <see cref="ReportFormState"/>, so what was typed survives switching between them, and both
/// send through the same <see cref="IFeedbackService"/>.
/// </summary>
public partial class ReportForm : ObservingComponent
{
    /// <summary>
    /// Shared with the key and the dialog; this component never owns its lifetime.
    /// </summary>
    [Inject] private ReportFormState Form { get; set; } = null!;
    /// <summary>The shared command gate, for availability and the refusal message.</summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    /// <summary>The account, for the refusal and the no-account notice.</summary>
    [Inject] private IAccountService AccountSvc { get; set; } = null!;
    /// <summary>Where reports are sent.</summary>
    [Inject] private IFeedbackService Feedback { get; set; } = null!;
    /// <summary>Where the outcome of a send is reported.</summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;
    /// <summary><see cref="Lab.Desktop.Web.Hosting.WebHostOptions.IsVisitorShowcase"/> decides about offering the gesture at all.</summary>
    [Inject] private WebHostOptions Host { get; set; } = null!;
    [Inject] private IStringLocalizer<AccountStrings> L { get; set; } = null!;

    /// <summary>
    /// True in the dialog: the refusal notice takes its short form, the no-capture note is left out,
    /// Send is accented and a Close button appears beside it.
    /// </summary>
    [Parameter] public bool InDialog { get; set; }

    /// <see cref="ObservingComponent"/> re-renders on any change to the form, the account, or the gate —
    /// the body's permission gate, no-account notice and send button all move with them.
    protected override void OnInitialized()
    {
        // Observing the form re-renders on summary, capture and sending changes, which drive the
        // send button and capture block.
        Observe(Form);
        // The no-account notice and the refusal follow the account.
        Observe(h => AccountSvc.Changed += h, h => AccountSvc.Changed -= h);
        // Same for the gate: availability and the refusal follow its changes.
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
    }

    // Availability and the refusal come from the shared StationReportAccess, as on the Report key.
    private bool Offered => StationReportAccess.IsOffered(Gate.Can(LocalPermission.ReportsSend), Host.IsVisitorShowcase);
    /// <summary>
    /// Recomputed on each read, so it always reflects the account and gate at render time.
    /// </summary>
    private ReportRefusal Refusal => StationReportAccess.RefusalOf(Gate.IsLocal, AccountSvc);

    /// <summary>True when the report would go without an account; the form then says so plainly.</summary>
    private bool GoesWithoutAccount => StationReportAccess.GoesWithoutAccount(AccountSvc);

    /// <summary>The refusal line shown instead of the form, short in the dialog.</summary>
    private string RefusalNotice => NoticeOf(Refusal, InDialog, L);

    /// <summary>
    /// The notice for a refusal — <see cref="ReportRefusal.None"/> means nothing to say.
    /// <paramref name="shortForm"/> picks the shorter wording.
    /// </summary>
    internal static string NoticeOf(ReportRefusal refusal, bool shortForm, IStringLocalizer text) => refusal switch
    {
        ReportRefusal.NotStationScreen => text[shortForm ? "Report_RefusedHere" : "Report_NotOnThisScreen"],
        ReportRefusal.NoCredential => text[shortForm ? "Report_RefusedNoCredential" : "Report_NoCredential"],
        _ => string.Empty
    };

    /// <summary>
    /// The same three conditions the body uses to decide what to show, plus the form's own
    /// readiness, so a stale click cannot send.
    /// </summary>
    private bool CanSendReportNow => Offered && Refusal is ReportRefusal.None && Form.CanSendNow;
    /// <summary>
    /// Sending takes precedence over a missing summary, so the tooltip never asks for a summary
    /// while a send is running; null means no hint.
    /// </summary>
    private string? SendReportHint => Form.IsSending ? L["Report_SendInProgress"].Value
        : !Form.HasSummary ? L["Report_SendNeedsSummary"].Value
        : null;

    /// <summary>The three kinds of report the form offers.</summary>
    private IReadOnlyList<ReportTypeOption> ReportTypeOptions =>
    [
        new ReportTypeOption(L["Report_KindBug"], L["Report_KindBugHint"], FeedbackKind.Bug),
        new ReportTypeOption(L["Report_KindSuggestion"], L["Report_KindSuggestionHint"], FeedbackKind.Suggestion),
        new ReportTypeOption(L["Report_KindDriver"], L["Report_KindDriverHint"], FeedbackKind.DriverRequest)
    ];

    /// <summary>The combobox's selected option — adapter over <see cref="Lab.Desktop.Application.Presentation.Feedback.ReportFormState.Kind"/>.</summary>
    private ReportTypeOption SelectedReportType
    {
        // First throws if the form's kind is not one of the three listed options, so a new
        // FeedbackKind needs an option here.
        get => ReportTypeOptions.First(option => option.Kind == Form.Kind);
        // A null selection from the combobox leaves the kind unchanged instead of clearing it.
        set => Form.Kind = value?.Kind ?? Form.Kind;
    }

    /// <summary>
    /// Goes through the selected option, so it inherits the same failure when the kind has no
    /// option.
    /// </summary>
    private string ReportHint => SelectedReportType.Hint;

    /// <summary>The label of a report kind, as shown in the combobox.</summary>
    private string KindLabel(FeedbackKind kind) => ReportTypeOptions.First(option => option.Kind == kind).Label;

    /// <summary>
    /// The line about a capture that could not be attached, or null when there's nothing to say.
    /// </summary>
    private string? CaptureProblemNotice => Form.CaptureProblem switch
    {
        ReportCaptureProblem.NotTaken => L["Report_CaptureNotTaken"].Value,
        ReportCaptureProblem.TooLarge => L["Report_CaptureUnfit"].Value,
        _ => null
    };

    /// <summary>
    /// Closes the shared state, which also hides the dialog hosting this form.
    /// </summary>
    private Task CloseAsync()
    {
        Form.Close();
        return Task.CompletedTask;
    }

    private async Task SubmitReportAsync()
    {
        // Rechecked here because permission, account or gate may change between render and click.
        if (!CanSendReportNow)
            return;
        // The form state owns the send; this component only turns the result into a feed entry.
        ReportSendResult? result = await Form.SendAsync(Feedback);
        // null when the send did not start.
        if (result is null)
            return;
        // The outcome is posted to the action feed.
        if (result.Outcome.Accepted)
            Feed.Report(result.Outcome.CaptureDropped ? L["Report_SentWithoutCapture", KindLabel(result.Kind)] : L["Report_Sent", KindLabel(result.Kind)]);
        else
            Feed.Report(result.Outcome.Error ?? L["Report_Failed"].Value, isError: true);
    }
}
