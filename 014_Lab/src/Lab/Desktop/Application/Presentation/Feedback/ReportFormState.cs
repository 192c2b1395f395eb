namespace Lab.Desktop.Application.Presentation.Feedback;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Feedback;
using Lab.Desktop.Domain.Features.Feedback.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Primitives;
using Microsoft.Extensions.Localization;

/// <summary>
/// The one state behind every door into the report form: each door shows and edits the same kind,
/// wording and screenshot, and sends through the same path.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="CaptureAndOpenAsync"/> takes a screenshot and opens the form; a second press while it runs
/// is dropped rather than queued.</para>
///
/// <para>
/// While the form is open, capturing, sending, or holds text a person typed, <see cref="IsInUse"/> is
/// true, and an agent's draft (<see cref="OpenAgentDraftAsync"/>) is refused instead of overwriting it.
/// </para>
/// </remarks>
public sealed class ReportFormState : ObservableState
{
    private string _summary = string.Empty;
    private string _details = string.Empty;
    private FeedbackKind _kind;
    private bool _includeCapture;
    private string _agentSummary;
    private string _agentDetails;
    private bool _captureFromAgentDraft;

    public FeedbackKind Kind
    {
        get => this._kind;
        set
        {
            if (this._kind != value)
            {
                this._kind = value;
                this.Raise();
            }
        }
    }

    public string Summary
    {
        get => this._summary;
        set
        {
            // Null is stored as empty, and a set to the same value raises nothing.
            if (this._summary != (value ?? string.Empty))
            {
                this._summary = value ?? string.Empty;
                this.Raise();
            }
        }
    }

    public string Details
    {
        get => this._details;
        set
        {
            if (this._details != (value ?? string.Empty))
            {
                this._details = value ?? string.Empty;
                this.Raise();
            }
        }
    }

    /// <summary>
    /// The screenshot the form carries, or <see langword="null"/> while nothing is there to show.
    /// </summary>
    public FeedbackCapture Capture { get; private set; }

    /// <summary>
    /// Whether the carried capture is the one a submission would send — the checkbox beside it.
    /// Only meaningful while <see cref="Capture"/> is held.
    /// </summary>
    public bool IncludeCapture
    {
        // With no capture held, the checkbox reads false whatever was last set.
        get => this._includeCapture && this.Capture is not null;
        set
        {
            if (this._includeCapture != value)
            {
                this._includeCapture = value;
                this.Raise();
            }
        }
    }

    /// <summary>
    /// Whether the carried capture was taken for an agent-drafted report.
    /// </summary>
    public bool CaptureFromAgentDraft => this._captureFromAgentDraft && this.Capture is not null;

    /// <summary>
    /// Why there is no picture carried, named once at the take, so every door says the same thing.
    /// </summary>
    public ReportCaptureProblem CaptureProblem { get; private set; }

    /// <summary>The screen capture is being taken — a second press is dropped, not queued.</summary>
    public bool IsCapturing { get; private set; }

    /// <summary>The submission is on its way. Switches the form's buttons off until it returns.</summary>
    public bool IsSending { get; private set; }

    /// <summary>
    /// Whether the form itself is showing, on any door.
    /// </summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Whether the kind, wording, and carried capture came from an agent's draft. Cleared once the form
    /// is filled another way or the drafted report has been sent.
    /// </summary>
    public bool DraftedByAgent { get; private set; }

    /// <summary>
    /// Whether the form holds text a person wrote. A draft that still matches the agent's wording is
    /// not a person's text until the person changes it.
    /// </summary>
    public bool HoldsPersonsText =>
        (this.HasSummary || !string.IsNullOrWhiteSpace(this._details)) &&
        (!this.DraftedByAgent || this._summary != this._agentSummary || this._details != this._agentDetails);

    /// <summary>
    /// Whether an agent may not fill this form: open, mid-screenshot, mid-send, or holding a person's text.
    /// </summary>
    public bool IsInUse => this.IsOpen || this.IsCapturing || this.IsSending || this.HoldsPersonsText;

    public bool HasSummary => !string.IsNullOrWhiteSpace(this._summary);

    /// <summary>
    /// Whether Send may be pressed right now: nothing is being sent and a summary is written.
    /// </summary>
    public bool CanSendNow => !this.IsSending && this.HasSummary;

    /// <summary>
    /// Takes a screenshot of the application and opens the form carrying it. A second press while one
    /// is being taken is dropped.
    /// </summary>
    public async Task CaptureAndOpenAsync(IUiAutomationService ui)
    {
        // Guards against a second press only; the flag is not atomic, so this relies on being
        // called from a single thread.
        if (this.IsCapturing)
        {
            return;
        }

        this.IsCapturing = true;
        this.Raise();

        FeedbackCapture capture;
        ReportCaptureProblem problem;
        try
        {
            (capture, problem) = await TakeCaptureAsync(ui).ConfigureAwait(true);
        }
        finally
        {
            // Cleared even when the capture throws, so the form cannot stay stuck capturing; the
            // exception still propagates, and the form stays closed.
            this.IsCapturing = false;
        }

        this.Capture = capture;
        this._includeCapture = capture is not null;
        this._captureFromAgentDraft = false;
        this.CaptureProblem = problem;
        this.IsOpen = true;
        this.Raise();
    }

    /// <summary>
    /// Lays an agent's report down in the form: refuses while the form is in use, takes a screenshot,
    /// and opens the form with the given kind and wording.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> when the form was in use — before the capture, or by the time it was
    /// taken — and was left alone; <see langword="true"/> when the draft was laid down.
    /// </returns>
    public async Task<bool> OpenAgentDraftAsync(
        IUiAutomationService ui,
        FeedbackKind kind,
        string summary,
        string details = null)
    {
        if (this.IsInUse)
        {
            return false;
        }

        this.IsCapturing = true;
        this.Raise();

        FeedbackCapture capture;
        ReportCaptureProblem problem;
        try
        {
            (capture, problem) = await TakeCaptureAsync(ui).ConfigureAwait(true);
        }
        finally
        {
            this.IsCapturing = false;
        }

        // The form may have been opened, sent from or written into while the capture ran; then it is
        // left alone.
        if (this.IsOpen || this.IsSending || this.HoldsPersonsText)
        {
            this.Raise();
            return false;
        }

        // Fields are set directly, and a single Raise follows once the whole draft is in place.
        this._kind = kind;
        this._summary = summary ?? string.Empty;
        this._details = details ?? string.Empty;
        // Kept as the baseline HoldsPersonsText compares against, to tell the agent's text from a
        // person's edits.
        this._agentSummary = this._summary;
        this._agentDetails = this._details;
        this.DraftedByAgent = true;
        this.Capture = capture;
        this._includeCapture = capture is not null;
        this._captureFromAgentDraft = true;
        this.CaptureProblem = problem;
        this.IsOpen = true;
        this.Raise();
        return true;
    }

    /// <summary>
    /// Lays a ready-made report down — wording and, optionally, a picture — so a person may read it,
    /// trim it and send it.
    /// </summary>
    public void OpenFilled(
        FeedbackKind kind,
        string summary,
        string details = null,
        FeedbackCapture capture = null)
    {
        this._kind = kind;
        this._summary = summary ?? string.Empty;
        this._details = details ?? string.Empty;
        // A ready-made report is not the agent's draft, so its text counts as the person's at
        // once.
        this.ForgetAgentDraft();
        this.Capture = capture;
        this._includeCapture = capture is not null;
        this._captureFromAgentDraft = false;
        this.CaptureProblem = ReportCaptureProblem.None;
        this.IsOpen = true;
        this.Raise();
    }

    /// <summary>Closes this door onto the form. What is typed stays for the next door to open.</summary>
    public void Close()
    {
        if (this.IsOpen)
        {
            this.IsOpen = false;
            this.Raise();
        }
    }

    /// <summary>
    /// Hands the form to Fentatia and returns the outcome, or <see langword="null"/> when nothing could be
    /// sent: empty wording, or a send already running.
    /// </summary>
    /// <remarks>
    /// A capture is attached only while <see cref="IncludeCapture"/> is up.
    /// </remarks>
    public async Task<ReportSendResult> SendAsync(IFeedbackService feedback, CancellationToken cancellationToken = default)
    {
        // Also stops a second send while one is running, since CanSendNow is false while sending.
        if (!this.CanSendNow)
        {
            return null;
        }

        // A snapshot taken before the await, so edits made during the send do not change what was
        // sent and can be compared against afterwards.
        FeedbackKind sentKind = this._kind;
        string sentSummary = this._summary;
        string sentDetails = this._details;
        FeedbackCapture shownCapture = this.Capture;
        // A capture held but unticked is still the shown capture, and is cleared on success, but
        // it is not sent.
        FeedbackCapture sentCapture = this.IncludeCapture ? this.Capture : null;
        bool draftedByAgent = this.DraftedByAgent;

        var report = new FeedbackReport
        {
            Kind = sentKind,
            Summary = sentSummary.Trim(),
            // An empty box goes out as no detail rather than a whitespace one.
            Detail = string.IsNullOrWhiteSpace(sentDetails) ? null : sentDetails.Trim(),
            AppVersion = AppInfo.AppVersionLabel,
            Source = AppInfo.PlatformLabel,
            OccurredAt = DateTimeOffset.UtcNow,
            Capture = sentCapture?.Png,
        };

        this.IsSending = true;
        this.Raise();

        try
        {
            FeedbackSendOutcome outcome = await feedback.SubmitAsync(report, cancellationToken).ConfigureAwait(true);

            // An accepted report leaves — but only while the person has not started the next one, and
            // only the picture shown with it. An agent-drafted report's wording is forgotten with it.
            if (outcome.Accepted)
            {
                // Ordinal equality with the sent text: if anything was typed during the send, the
                // form keeps it and stays open.
                if (this._summary == sentSummary && this._details == sentDetails)
                {
                    this._summary = string.Empty;
                    this._details = string.Empty;
                    this.IsOpen = false;
                }

                // A reference comparison, so a capture taken during the send survives.
                if (ReferenceEquals(this.Capture, shownCapture))
                {
                    this.Capture = null;
                    this._includeCapture = false;
                    this.CaptureProblem = ReportCaptureProblem.None;
                }

                if (draftedByAgent)
                {
                    this.ForgetAgentDraft();
                    AppLog.For(Domain.Components.Communication.Primitives.LogSource.App, "Report form")
                        .Information("A {Kind:l} drafted by the agent was sent to Fentatia: {Summary}", KindWords(sentKind), report.Summary);
                }
            }

            // The result is returned for refused outcomes as well; only an accepted outcome clears
            // the form.
            return new ReportSendResult(sentKind, outcome, sentCapture is not null);
        }
        finally
        {
            // Runs even when the submit throws or is cancelled, so the Send button comes back.
            this.IsSending = false;
            this.Raise();
        }
    }

    /// <summary>The kind, spoken the way a person says it (<c>"bug report"</c>, <c>"suggestion"</c>).</summary>
    internal static string KindWords(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Suggestion => "suggestion",
        FeedbackKind.DriverRequest => "driver request",
        FeedbackKind.Crash => "crash report",
        _ => "bug report",
    };

    /// <summary>Forgets the agent's wording.</summary>
    private void ForgetAgentDraft()
    {
        this.DraftedByAgent = false;
        this._agentSummary = null;
        this._agentDetails = null;
    }

    private static async Task<(FeedbackCapture Capture, ReportCaptureProblem Problem)> TakeCaptureAsync(
        IUiAutomationService ui)
    {
        // A missing automation service is reported as not taken, not as an error.
        if (ui is null)
        {
            return (null, ReportCaptureProblem.NotTaken);
        }

        UiScreenshotResult shot;
        try
        {
            shot = await ui.CaptureScreenshotAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.For(Domain.Components.Communication.Primitives.LogSource.App, "Report form")
                .Warning(ex, "The screen capture for a report failed.");
            return (null, ReportCaptureProblem.NotTaken);
        }

        string path = shot.Path;
        // A null path means the service reported a failure rather than throwing; its message is
        // logged with a fallback.
        if (path is null)
        {
            AppLog.For(Domain.Components.Communication.Primitives.LogSource.App, "Report form")
                .Warning("The screen capture for a report failed: {Reason}", shot.Error ?? "no picture");
            return (null, ReportCaptureProblem.NotTaken);
        }

        byte[] png;
        try
        {
            png = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.For(Domain.Components.Communication.Primitives.LogSource.App, "Report form")
                .Warning(ex, "The screen capture for a report could not be read.");
            return (null, ReportCaptureProblem.NotTaken);
        }
        finally
        {
            // The file is only a carrier; a failed delete is not a reason to withhold the picture.
            try
            {
                // Deleted in the finally, so the file goes whether or not the read worked.
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // left behind; nothing else to do
            }
        }

        // Fitting is pixel work — a decode, a resize and a re-encode — so it leaves the calling thread.
        FeedbackCapture fitted = await Task.Run(() => FeedbackCaptureFit.Fit(png)).ConfigureAwait(true);

        // A picture that cannot be fitted within the limits is reported as too large.
        return fitted is null
            ? (null, ReportCaptureProblem.TooLarge)
            : (fitted, ReportCaptureProblem.None);
    }
}

/// <summary>
/// What a send achieved, for the page or agent that sent it to talk about: the kind sent, the
/// service's outcome, and whether a screenshot went with it.
/// </summary>
public sealed record ReportSendResult(FeedbackKind Kind, FeedbackSendOutcome Outcome, bool CarriedCapture);
