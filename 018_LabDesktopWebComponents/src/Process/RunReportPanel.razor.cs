using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Web.Components.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.IO;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The PDF reports a session produced and their resend history.
/// </summary>
public partial class RunReportPanel : ComponentBase, IDisposable
{
    /// <summary>The user-visible reason a procedure command was refused —
    /// a typed domain refusal names itself, anything unforeseen says what
    /// happened rather than only "see the log".</summary>
    private string Refused(Exception exception) =>
        ProcedureRefusalText.Of(exception, LayerText, Vocabulary) ?? exception.Message;

    /// <summary>The session whose artifacts are shown.</summary>
    [Parameter, EditorRequired] public DaqSession Session { get; set; } = null!;

    [Inject] private IProcessService Processes { get; set; } = null!;
    [Inject] private IReportTemplateService ReportTemplates { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    /// <summary>
    /// Generating and resending stay permission-gated.  Reading an
    /// already-owned PDF is separate: an operator who cannot regenerate still
    /// gets the instrument's evidence file.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;
    /// <summary>The typed ProcessException vocabulary — the layer's own
    /// verdict, translated for the floor.</summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    /// <summary>Where a command's refusal goes so the operator sees it as a
    /// notification — these actions run in a click handler, and a policy
    /// denial must never escape it as an unhandled exception.</summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IAppPaths Paths { get; set; } = null!;
    /// <summary>Streams the published PDF to the browser for a remote
    /// client.</summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>Opens a file the way its type is opened.</summary>
    [Inject] private IGeneratedFileOpener FileOpener { get; set; } = null!;
    /// <summary>Where this page is viewed from — see CircuitOrigin.</summary>
    [Inject] private CircuitOrigin Origin { get; set; } = null!;

    private readonly List<RunReportArtifact> _artifacts = new();
    private readonly Dictionary<Guid, string> _queueByArtifact = [];
    private IReadOnlyList<string> _installedQueues = Array.Empty<string>();
    private string? _queueError;
    private IReadOnlyList<ProcessModel> _models = Array.Empty<ProcessModel>();
    private IReadOnlyList<ReportTemplate> _templates = Array.Empty<ReportTemplate>();
    /// <summary>Null is the procedure's own layout; a selected id is one of
    /// the managed templates.</summary>
    private Guid? _selectedTemplateId;
    private string? _templateError;
    /// <summary>Which session the panel last loaded for — parameters are set
    /// again on every poll, so without this guard the archive, the templates
    /// and the installed queues would be re-read each time.</summary>
    private Guid _loadedSessionId;
    /// <summary>The shown session's state and finish time as last loaded.
    /// The archive is re-read only when either of them CHANGES, so a run that
    /// ends while the panel is shown picks up its report without reloading
    /// on every poll.</summary>
    private DaqSessionState _loadedSessionState;
    private DateTimeOffset? _loadedSessionFinishedAt;
    private long _artifactReadsAsked;
    private long _artifactReadShown;
    private bool _loading;
    private bool _generating;
    private Guid? _busyArtifactId;
    private Guid? _openingArtifactId;
    private string? _loadError;
    /// <summary>True when the current loadError came from a failed REFRESH
    /// rather than the first load — so a refresh that succeeds can lift it,
    /// and one that fails while the panel shows data (invisible in the default
    /// History view) can say so instead of staying silent.</summary>
    private bool _loadErrorIsRefresh;
    private CancellationTokenSource? _loadCts;

    protected override void OnInitialized()
    {
        Gate.Changed += OnGateChanged;
        StationMutations.Changed += OnGateChanged;
        ReportTemplates.TemplatesChanged += OnTemplatesChanged;
    }

    /// <summary>The authoritative RunReport artifact set and status come from
    /// the process layer.</summary>
    protected override async Task OnParametersSetAsync()
    {
        // A new session reloads everything; the same session reloads when its state or finish time
        // differs from the last load, which is how a run ending under the panel gets its report.
        var sessionChanged = Session.Id != _loadedSessionId;
        var terminalChanged = !sessionChanged
            && (Session.State != _loadedSessionState
                || Session.FinishedAt != _loadedSessionFinishedAt);
        // Recorded before any await so that a load still running for the old session sees the id
        // change and stops writing.
        _loadedSessionId = Session.Id;
        _loadedSessionState = Session.State;
        _loadedSessionFinishedAt = Session.FinishedAt;
        if (sessionChanged || terminalChanged)
        {
            await LoadAsync(Session);
            // A finished session's automatic PDF may be published after
            // this first read; wait for it and read once more.
            await AwaitAutomaticReportAsync(Session);
        }
        else if (Session.IsActive)
        {
            await TryReloadArtifactsAsync(Session, reportFailure: false);
        }
    }

    /// <summary>
    /// Superseded load tasks must not repopulate rows, queues or templates
    /// for a session the panel has moved away from.  The installed queue
    /// enumeration is cancellable too.
    /// </summary>
    private async Task LoadAsync(DaqSession session)
    {
        // Cancels the previous load before starting this one, so its awaits stop and its catch
        // blocks see a cancelled token and write nothing.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        var cancellation = new CancellationTokenSource();
        _loadCts = cancellation;
        var token = cancellation.Token;

        // Everything from the previous session is wiped before any await, so the panel never shows
        // one session's rows, queues or template pick against another session.
        _loading = true;
        _loadError = null;
        _loadErrorIsRefresh = false;
        _templateError = null;
        _queueError = null;
        _artifacts.Clear();
        _queueByArtifact.Clear();
        _installedQueues = Array.Empty<string>();
        _models = Array.Empty<ProcessModel>();
        _templates = Array.Empty<ReportTemplate>();
        _selectedTemplateId = null;
        try
        {
            // Numbers each archive read before awaiting it; ShowArtifacts drops any answer whose
            // number is below the last one shown, so a slow read can never overwrite a newer list.
            var artifactRead = ++_artifactReadsAsked;
            var artifacts = await Processes.GetReportArtifactsAsync(session, token);
            // Cancellation is checked again after the await, because the service may have
            // completed before it observed the token.
            token.ThrowIfCancellationRequested();
            // A newer parameter set may have switched sessions while this read was in flight; its
            // result then belongs to nobody and is dropped.
            if (_loadedSessionId != session.Id)
                return;
            ShowArtifacts(artifactRead, artifacts);
            // Queues, templates and models each fail on their own: a failure in one leaves the
            // artifact rows and the other two lists shown, with the failure named in its own slot.
            try
            {
                var queues = await Processes.GetInstalledReportPrinterQueuesAsync(token);
                token.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id)
                    return;
                _installedQueues = queues;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (!token.IsCancellationRequested && _loadedSessionId == session.Id)
                    _queueError = L["RunReport_QueueListFailed", Refused(exception)];
            }
            try
            {
                var templates = await ReportTemplates.GetTemplatesAsync(token);
                token.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id)
                    return;
                _templates = templates;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (!token.IsCancellationRequested && _loadedSessionId == session.Id)
                    _templateError = L["RunReport_TemplatesFailed", Refused(exception)];
            }
            try
            {
                var models = await Processes.GetModelsAsync(token);
                token.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id)
                    return;
                _models = models;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The default queue is only a suggestion; an unusable
                // model catalogue cannot pretend the evidence archive failed.
                if (!token.IsCancellationRequested && _loadedSessionId == session.Id && _queueError is null)
                    _queueError = L["RunReport_QueueSuggestionFailed", Refused(exception)];
            }
            // Suggested queues need the rows, the installed queues and the models, so seeding
            // waits until all three reads have run; a failed read leaves its list empty and the
            // suggestion uses what is there.
            SeedArtifactQueues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The next session owns the panel now; this stale read has no
            // valid result to display.
        }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested && _loadedSessionId == session.Id)
            {
                _loadError = L["RunReport_EvidenceFailed", Refused(exception)];
                _loadErrorIsRefresh = false;
            }
        }
        finally
        {
            // Only the load that still owns the token source may clear the loading flag; a
            // superseded load finishing late must not mark the newer, still-running load as done.
            if (ReferenceEquals(_loadCts, cancellation))
                _loading = false;
        }
    }

    /// <summary>
    /// Renders the session's report on demand with the selected template;
    /// <see cref="CanGenerate"/> is checked again on every click.
    /// </summary>
    private async Task GenerateAsync()
    {
        // Rechecked because the render that enabled the button can be out of date by the time the
        // click runs.
        if (!CanGenerate) return;
        // The session is captured before the await; if the parameter changes meanwhile, the reload
        // below is skipped rather than applied to the new session.
        var session = Session;
        _generating = true;
        try
        {
            var path = await Processes.GenerateReportAsync(session, _selectedTemplateId);
            Feed.Report(L["RunReport_Generated", Path.GetFileName(path)]);
            if (_loadedSessionId == session.Id)
                await TryReloadArtifactsAsync(session);
        }
        catch (Exception e)
        {
            // SHOWN, not only logged: this screen renders evidence, and a
            // swallowed failure reads as an empty panel.
            Feed.Report(L["RunReport_GenerationFailed", Refused(e)], isError: true);
        }
        finally
        {
            _generating = false;
        }
    }

    /// <summary>
    /// Submits the already-rendered PDF to the queue the operator named.
    /// The outcome's OWN note is what reports success — a failed attempt is
    /// recorded and shown, never hidden behind a generic confirmation.
    /// </summary>
    private async Task ResendAsync(RunReportArtifact artifact)
    {
        var queue = QueueFor(artifact.Id);
        // An empty or whitespace queue is the "choose a queue" placeholder and is never submitted.
        if (!CanResend(artifact) || string.IsNullOrWhiteSpace(queue)) return;

        var session = Session;
        // While set, every other file action and the generate button are disabled, so only one
        // transfer runs at a time across all artifacts.
        _busyArtifactId = artifact.Id;
        try
        {
            // A returned attempt with a non-Queued status is a recorded failure, not an exception;
            // both paths re-read the archive so the new attempt row appears.
            var attempt = await Processes.ResendReportAsync(session, artifact.Id, queue);
            Feed.Report(
                attempt.Status == LabelPrintAttemptStatus.SentToQueue
                    ? L["RunReport_SentToQueue", attempt.PrinterQueueName]
                    : L["RunReport_SendFailed", attempt.Error ?? string.Empty],
                isError: attempt.Status != LabelPrintAttemptStatus.SentToQueue);
            await TryReloadArtifactsAsync(session);
        }
        catch (Exception e)
        {
            Feed.Report(L["RunReport_ResendFailed", Refused(e)], isError: true);
            // A thrown resend may still have recorded an attempt, so the archive is re-read here
            // too.
            await TryReloadArtifactsAsync(session);
        }
        finally
        {
            _busyArtifactId = null;
        }
    }

    /// <summary>
    /// Opens the published PDF.  A file name the process layer does not
    /// accept is refused here rather than opened.
    /// </summary>
    private async Task OpenAsync(RunReportArtifact artifact)
    {
        if (!CanOpen) return;
        var directory = Paths.ReportsDirectory;
        // Returns null when the stored file name does not pass the process layer's check; nothing
        // outside that check is opened or streamed.
        var path = PublishedReportFile.PathOrNull(directory, artifact.ReportFileName);
        if (path is null)
        {
            Feed.Report(L["RunReport_FileNameRefused"], isError: true);
            return;
        }
        _openingArtifactId = artifact.Id;
        try
        {
            // The artifact row can outlive its file; a missing file gets its own message instead
            // of an open or stream failure.
            if (!File.Exists(path))
            {
                Feed.Report(L["RunReport_FileGone"], isError: true);
                return;
            }
            // A page viewed on the HOST opens the file in place.  A remote
            // browser cannot see the host's display, so the same bytes go to
            // THIS BROWSER instead — as does a host open that failed.
            if (Origin.IsHost)
            {
                // A successful host open ends here; a false return falls through to the browser
                // download below.
                if (await FileOpener.OpenAsync(path)) return;
                Feed.Report(L["RunReport_OpenFailedDownloading"], isError: true);
            }
            // The browser-side method name is fixed here; the script shim must define it.
            await StreamToBrowserAsync("openInNewTab", artifact.ReportFileName, "application/pdf", path);
        }
        catch (Exception e)
        {
            Feed.Report(L["RunReport_OpenFailed", Refused(e)], isError: true);
        }
        finally
        {
            _openingArtifactId = null;
        }
    }

    /// <summary>
    /// Hands the shim a stream reference that stays open while it reads; the
    /// stream is disposed only once the call has returned.
    /// </summary>
    private async Task StreamToBrowserAsync(
        string jsMethod, string fileName, string contentType, string path)
    {
        // Disposal order matters: the reference is disposed first, then the file stream, and both
        // only after the interop call returns, so the browser reads an open stream.
        await using var stream = File.OpenRead(path);
        // leaveOpen false hands the stream to the reference as well; the outer using still
        // guarantees closure if the reference never does.
        using var streamRef = new DotNetStreamReference(stream, leaveOpen: false);
        await JS.InvokeVoidAsync($"fentatiaDownload.{jsMethod}", fileName, contentType, streamRef);
    }

    private async Task ReloadArtifactsAsync(DaqSession session)
    {
        var artifactRead = ++_artifactReadsAsked;
        var artifacts = await Processes.GetReportArtifactsAsync(session);
        // Queue picks are rebuilt only when this read was actually shown; a stale read that lost
        // the race leaves both the rows and the picks alone.
        if (_loadedSessionId != session.Id || !ShowArtifacts(artifactRead, artifacts))
            return;
        // Copies the picks before clearing, because the artifact set may have changed. A pick
        // survives only for an artifact still listed and a queue still installed (compared without
        // case); everything else falls back to the suggestion.
        var previous = new Dictionary<Guid, string>(_queueByArtifact);
        _queueByArtifact.Clear();
        foreach (var artifact in _artifacts)
        {
            if (previous.TryGetValue(artifact.Id, out var selected) &&
                _installedQueues.Contains(selected, StringComparer.OrdinalIgnoreCase))
            {
                _queueByArtifact[artifact.Id] = selected;
            }
            else
            {
                _queueByArtifact[artifact.Id] = SuggestedQueue(artifact);
            }
        }
    }

    private bool ShowArtifacts(
        long read,
        IReadOnlyList<RunReportArtifact> artifacts)
    {
        // Reads are numbered in the order asked, so a smaller number is an older read. An equal or
        // larger one replaces the rows. Example: reads 5 and 6 in flight, 6 answers first and sets
        // the shown mark to 6, then 5 arrives and is discarded.
        if (read < _artifactReadShown)
            return false;
        _artifactReadShown = read;
        _artifacts.Clear();
        _artifacts.AddRange(artifacts);
        return true;
    }

    /// <summary>
    /// A just-ended run may publish its evidence PDF after the terminal poll.
    /// An immediate archive read can then receive a CORRECT but empty list
    /// that was true a moment too early, so wait for the session's automatic
    /// report, then do one ordinary read.
    /// </summary>
    private async Task AwaitAutomaticReportAsync(DaqSession session)
    {
        if (session.IsActive)
            return;
        // No timeout is applied here; the panel stays on the first read's result until this wait
        // returns.
        await Processes.WaitForAutoReportAsync(session.Id);
        // The operator may have moved to another session during the wait; its result then must not
        // touch this panel.
        if (_loadedSessionId != session.Id)
            return;
        await TryReloadArtifactsAsync(session, reportFailure: false);
        // Called explicitly because this runs after the initial parameters-set render cycle may
        // already have completed.
        StateHasChanged();
    }

    private async Task TryReloadArtifactsAsync(
        DaqSession session, bool reportFailure = true)
    {
        try
        {
            await ReloadArtifactsAsync(session);
            // Only a quiet, poll-driven refresh clears a refresh error; a reported failure goes to
            // the feed and never set that flag. A first-load error is never cleared here.
            if (!reportFailure && _loadErrorIsRefresh)
            {
                _loadError = null;
                _loadErrorIsRefresh = false;
            }
        }
        catch (Exception e)
        {
            if (reportFailure)
            {
                Feed.Report(L["RunReport_RefreshFailed", Refused(e)], isError: true);
            }
            else if (_loadedSessionId == session.Id)
            {
                // A poll-driven refresh has no caller to report to — and the
                // default History view does NOT show a feed banner, so a
                // silent catch here would hide a real failure.  The stale
                // rows stay (the resend actions re-read the archive
                // themselves); what the operator is missing is named.
                _loadError = L["RunReport_RefreshFailed", Refused(e)];
                _loadErrorIsRefresh = true;
            }
        }
    }

    /// <summary>Generating needs the report permission, an idle panel and a
    /// finished session.</summary>
    private bool CanGenerate =>
        CanExport
        && !_loading
        && !_generating
        && _busyArtifactId is null
        && _openingArtifactId is null
        && !Session.IsActive;

    /// <summary>Read/open the already-owned PDF whenever the operator may and
    /// no other file action is busy.  It deliberately does not demand
    /// ExecuteProcess: a Viewer is allowed to read the instrument report,
    /// while the resend and generate commands remain permission gated.
    /// </summary>
    private bool CanOpen =>
        MayOpenPublished
        && _openingArtifactId is null
        && _busyArtifactId is null
        && !_generating;

    private string OpenButtonText => Origin.IsHost
        ? L["RunReport_OpenPdf"]
        : L["RunReport_DownloadPdf"];

    private string OpenTooltip => OpenBlockReason ?? L["RunReport_OpenPurpose"].Value;
    private string GenerateTooltip => GenerateBlockReason ?? L["RunReport_GeneratePurpose"].Value;

    private string ResendTooltip(RunReportArtifact artifact) =>
        ResendBlockReason(artifact) ?? ResendDescription(artifact, L);

    /// <summary>The artifacts in display order.</summary>
    private IReadOnlyList<RunReportArtifact> Artifacts =>
        RunReportArtifactPresentation.OrderArtifacts(_artifacts);

    private sealed record QueueOption(string Value, string Label);
    private sealed record TemplateOption(Guid? Id, string Name);

    private IReadOnlyList<QueueOption> QueueOptions
    {
        get
        {
            var options = new List<QueueOption>
            {
                new(string.Empty, L["RunReport_ChooseQueue"])
            };
            options.AddRange(_installedQueues
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new QueueOption(name, name)));
            return options;
        }
    }

    private IReadOnlyList<TemplateOption> TemplateOptions
    {
        get
        {
            var options = new List<TemplateOption>
            {
                // The first option is the procedure's own layout.
                new(null, L["RunReport_ProcedureReport"])
            };
            options.AddRange(_templates
                .OrderBy(template => template.Name, StringComparer.OrdinalIgnoreCase)
                .Select(template => new TemplateOption(template.Id, template.Name)));
            return options;
        }
    }

    /// <summary>
    /// Resending needs both ExportReport and ExecuteProcess, while opening needs only ExportReport
    /// and generating only GenerateReport.
    /// </summary>
    private bool MayResend => Gate.Can(LocalPermission.HistoriesExport) && Gate.Can(LocalPermission.ProcessRun);

    /// <summary>
    /// A read-only station still allows reading and opening; it blocks only resend.
    /// </summary>
    private bool CanMutate =>
        MayResend && !StationMutations.IsReadOnly;

    /// <summary>Why the station refuses changes right now, or null when it
    /// does not.</summary>
    private string? StationRefusal =>
        StationMutations.IsReadOnly
            ? StationMutations.MutationBlockReason
              ?? StationLockRefusalText.RuntimeStopped(Vocabulary)
            : null;

    private string? PermissionBlockReason
    {
        get
        {
            var generate = !CanExport;
            var resend = !MayResend;
            // Both blocked gives one combined message; null means no banner is rendered.
            var change = generate && resend ? L["RunReport_RoleBlocksBoth"].Value
                       : generate ? L["RunReport_RoleBlocksGenerate"].Value
                       : resend ? L["RunReport_RoleBlocksResend"].Value
                       : null;
            return change;
        }
    }

    private bool CanExport => Gate.Can(LocalPermission.HistoriesExport);

    /// <summary>The existing file is evidence that belongs to this session.
    /// Viewing it therefore does not require ExecuteProcess, while regeneration,
    /// resend, and OTHER files remain permission-gated.</summary>
    private bool MayOpenPublished => Gate.Can(LocalPermission.HistoriesExport);

    /// <summary>Why opening the published file has to wait, or null.</summary>
    internal static string? OpenPublishedFileBlockReason(
        bool opening, bool sending, bool generating, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (opening) return text["RunReport_StillOpening"].Value;
        if (sending) return text["RunReport_StillSending"].Value;
        if (generating) return text["RunReport_StillRendering"].Value;
        return null;
    }

    /// <summary>The reason the queue cannot be picked: station refusal first,
    /// then a transfer in progress, then no installed queue.</summary>
    internal static string? ResendQueueBlockReason(
        string? stationRefusal, bool sending, bool opening, bool generating,
        bool queueInstalled, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The order sets which single reason is shown: station refusal beats a running transfer,
        // which beats a missing queue.
        if (stationRefusal is not null) return stationRefusal;
        if (sending) return text["RunReport_StillSending"].Value;
        if (opening) return text["RunReport_StillOpening"].Value;
        if (generating) return text["RunReport_StillRendering"].Value;
        return queueInstalled ? null : text["RunReport_NoQueueOnStation"].Value;
    }

    /// <summary>The reason BESIDE a disabled Resend button.  An unpicked
    /// queue is the operator's missing entry, so it comes last.</summary>
    internal static string? SubmitRegisteredBlockReason(
        string? stationRefusal, bool sending, bool opening, bool generating,
        bool queueInstalled, bool queuePicked, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A missing queue pick is reported only when nothing else blocks the action.
        return ResendQueueBlockReason(stationRefusal, sending, opening, generating, queueInstalled, text)
            ?? (queuePicked ? null : text["RunReport_PickQueue"].Value);
    }

    /// <summary>Why opening the published file has to wait right now, or null.</summary>
    private string? OpenBlockReason =>
        OpenPublishedFileBlockReason(_openingArtifactId is not null, _busyArtifactId is not null, _generating, L);

    /// <summary>Why a new report cannot be generated right now, or null.</summary>
    private string? GenerateBlockReason =>
        RenderReportBlockReason(_loading, _generating, _busyArtifactId is not null, _openingArtifactId is not null, Session.IsActive, L);

    /// <summary>Why the queue picker is disabled right now, or null.</summary>
    private string? ResendQueuePickBlockReason =>
        ResendQueueBlockReason(StationRefusal, _busyArtifactId is not null, _openingArtifactId is not null, _generating, _installedQueues.Count > 0, L);

    /// <summary>Why this artifact's Resend button is disabled right now, or null.</summary>
    private string? ResendBlockReason(RunReportArtifact artifact) =>
        SubmitRegisteredBlockReason(StationRefusal, _busyArtifactId is not null, _openingArtifactId is not null, _generating,
            _installedQueues.Count > 0, !string.IsNullOrWhiteSpace(QueueFor(artifact.Id)), L);

    /// <summary>Why a new report cannot be rendered right now, or null.</summary>
    internal static string? RenderReportBlockReason(
        bool loading, bool generating, bool sending, bool opening, bool runActive,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (loading) return text["RunReport_StillLoading"].Value;
        if (generating) return text["RunReport_StillRendering"].Value;
        if (sending) return text["RunReport_StillSending"].Value;
        if (opening) return text["RunReport_StillOpening"].Value;
        if (runActive) return text["RunReport_RunStillRecording"].Value;
        return null;
    }

    /// <summary>
    /// The queue check comes last and mirrors ResendAsync's own guard, so the button and the
    /// handler agree.
    /// </summary>
    private bool CanResend(RunReportArtifact artifact) => CanMutate
        && _busyArtifactId is null
        && _openingArtifactId is null
        && !_generating
        && !string.IsNullOrWhiteSpace(QueueFor(artifact.Id));

    /// <summary>
    /// An artifact with no entry reads as the empty placeholder value, so CanResend is false for
    /// it.
    /// </summary>
    private string QueueFor(Guid artifactId) =>
        _queueByArtifact.GetValueOrDefault(artifactId, string.Empty);

    private void SetQueue(Guid artifactId, string value) =>
        _queueByArtifact[artifactId] = value;

    private void SeedArtifactQueues()
    {
        // Clears first, so picks from the previous session never carry over to artifacts of this
        // one.
        _queueByArtifact.Clear();
        foreach (var artifact in _artifacts)
            _queueByArtifact[artifact.Id] = SuggestedQueue(artifact);
    }

    /// <summary>The queue suggested for an artifact, from the session's unit
    /// model and the installed queues.</summary>
    private string SuggestedQueue(RunReportArtifact artifact) =>
        RunReportArtifactPresentation.SuggestedResendQueue(
            _models, Session.UnitId, artifact, _installedQueues);

    /// <summary>Whether the snapshot evidence copy is the whole file or can
    /// only identify a published file that can later change.</summary>
    private string StorageText(RunReportArtifact artifact, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Frozen artifacts report the kept copy's size; the others only reference a published file
        // that can change.
        return artifact.IsFrozen
            ? text["RunReport_StorageCopyKept", FileSizeReadout.Of(artifact.FrozenByteCount, Localization)]
            : text["RunReport_StorageReferenceOnly"];
    }

    private static string StorageHint(RunReportArtifact artifact, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[artifact.IsFrozen
            ? "RunReport_StorageCopyKeptHint"
            : "RunReport_StorageReferenceOnlyHint"];
    }

    private static string PublishedFileEffect(RunReportArtifact artifact, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[artifact.IsFrozen
            ? "RunReport_FileEffectFrozen"
            : "RunReport_FileEffectPublished"];
    }

    private static string ResendEffect(RunReportArtifact artifact, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[artifact.IsFrozen
            ? "RunReport_ResendEffectFrozen"
            : "RunReport_ResendEffectPublished"];
    }

    private static string ResendDescription(RunReportArtifact artifact, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[artifact.IsFrozen
            ? "RunReport_ResendFrozenPurpose"
            : "RunReport_ResendPublishedPurpose"];
    }

    /// <summary>The artifact's print attempts in display order.</summary>
    private static IReadOnlyList<RunReportPrintAttempt> AttemptsOf(RunReportArtifact artifact) =>
        RunReportArtifactPresentation.OrderAttempts(artifact);

    private string ArtifactStatusText(RunReportArtifact artifact) =>
        RunReportArtifactPresentation.ArtifactStatusText(artifact, LayerText);

    private static string ArtifactStatusClass(RunReportArtifact artifact) =>
        RunReportArtifactPresentation.ArtifactStatusClass(artifact);

    private string AttemptStatusText(LabelPrintAttemptStatus status) =>
        RunReportArtifactPresentation.AttemptStatusText(status, LayerText);

    private static string AttemptStatusClass(LabelPrintAttemptStatus status) =>
        RunReportArtifactPresentation.AttemptStatusClass(status);

    /// <summary>When the report was generated, in the operator's date and
    /// time format.</summary>
    private string GeneratedText(RunReportArtifact artifact) =>
        Localization.FormatDateTime(artifact.GeneratedAt);

    /// <summary>When one transfer attempt ran, stated as a WINDOW; an attempt
    /// that has not completed shows only its start as an open window.</summary>
    private string AttemptWindowText(RunReportPrintAttempt attempt)
    {
        var start = Localization.FormatDateTime(attempt.StartedAt);
        return attempt.CompletedAt is { } end
            ? L["RunReport_AttemptWindow", start, Localization.FormatDateTime(end)]
            : L["RunReport_AttemptWindowOpen", start];
    }

    /// <summary>Re-renders when the permissions or the station lock
    /// change.</summary>
    private void OnGateChanged(object? sender, EventArgs e) => InvokeAsync(() => StateHasChanged());

    private void OnTemplatesChanged(object? sender, EventArgs e) =>
        InvokeAsync(() =>
        {
            // The cached list replaces the loaded one and can replace a shown template load error
            // with data without clearing that error.
            _templates = ReportTemplates.GetCachedTemplates();
            // A selected template that no longer exists would dispatch a
            // generation bound to nothing; the choice follows the library.
            if (_selectedTemplateId is { } selected
                && _templates.All(template => template.Id != selected))
            {
                _selectedTemplateId = null;
            }
            StateHasChanged();
        });

    public void Dispose()
    {
        Gate.Changed -= OnGateChanged;
        StationMutations.Changed -= OnGateChanged;
        ReportTemplates.TemplatesChanged -= OnTemplatesChanged;
        // Cancels an in-flight load so its late results and renders do not arrive after the
        // component is gone.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "hist-section hist-labels-panel hist-report-panel");
        builder.AddAttribute(2, "aria-labelledby", "hist-report-title");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "hist-labels-head");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "id", "hist-report-title");
        builder.AddAttribute(8, "class", "hist-section-title");
        builder.AddContent(9, L["RunReport_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, " ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "field-description");
        builder.AddContent(13, L["RunReport_Sub"].Value);
        builder.CloseElement();
        builder.CloseElement();
        // The count is hidden while loading or after an archive failure, where it would read zero.
        if (!_loading && _loadError is null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "hist-label-count");
            builder.AddContent(16, _artifacts.Count == 1
                ? L["RunReport_CountOne"].Value
                : L["RunReport_CountMany", _artifacts.Count].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        var permissionBlockReason = PermissionBlockReason;
        if (permissionBlockReason is not null)
        {
            builder.OpenComponent<Banner>(17);
            builder.AddComponentParameter(18, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(19, "Title", L["RunReport_ActionsUnavailable"].Value);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
                content.AddContent(21, L["RunReport_ActionsUnavailableNote", permissionBlockReason].Value)));
            builder.CloseComponent();
        }

        if (_loading)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "hist-label-empty");
            builder.AddContent(24, L["RunReport_Loading"].Value);
            builder.CloseElement();
        }
        else if (_loadError is not null)
        {
            builder.OpenComponent<Banner>(25);
            builder.AddComponentParameter(26, "Severity", Banner.BannerSeverity.Critical);
            builder.AddComponentParameter(27, "Title", L["RunReport_Unavailable"].Value);
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
                content.AddContent(29, _loadError)));
            builder.CloseComponent();
        }
        else
        {
            if (_artifacts.Count == 0)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "hist-label-empty");
                // The empty-state text tells only users who can generate that they can render one.
                builder.AddContent(32, CanExport
                    ? L["RunReport_NoneRegisteredCanRender"].Value
                    : L["RunReport_NoneRegistered"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "hist-label-artifacts");
                foreach (var artifact in Artifacts)
                    BuildArtifact(builder, artifact);
                builder.CloseElement();
            }

            // Queue warnings are shown only to users who could resend.
            if (MayResend)
            {
                if (_queueError is not null)
                {
                    builder.OpenComponent<Banner>(148);
                    builder.AddComponentParameter(149, "Severity", Banner.BannerSeverity.Caution);
                    builder.AddComponentParameter(150, "Title", L["RunReport_QueuesUnavailable"].Value);
                    builder.AddAttribute(151, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(152, L["RunReport_QueuesUnavailableNote", _queueError].Value)));
                    builder.CloseComponent();
                }
                else if (_installedQueues.Count == 0)
                {
                    builder.OpenElement(153, "div");
                    builder.AddAttribute(154, "class", "field-description");
                    builder.AddContent(155, L["RunReport_NoQueueForResend"].Value);
                    builder.CloseElement();
                }
            }

            if (CanExport)
                BuildComposer(builder);
        }
        builder.CloseElement();
    }

    private void BuildArtifact(RenderTreeBuilder builder, RunReportArtifact artifact)
    {
        builder.OpenElement(35, "details");
        builder.AddAttribute(36, "class", "ui-disclosure hist-label-artifact");
        // Keyed by artifact id so reordering after a reload keeps each disclosure's open state
        // with its own artifact.
        builder.SetKey(artifact.Id);

        builder.OpenElement(37, "summary");
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "hist-label-summary-main");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "hist-label-action");
        builder.AddContent(42, artifact.ActionName);
        builder.CloseElement();
        builder.AddMarkupContent(43, " ");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "hist-label-template");
        builder.AddContent(46, artifact.TemplateName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, " ");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "hist-label-summary-meta");
        builder.OpenElement(50, "span");
        builder.AddContent(51, GeneratedText(artifact));
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "hist-label-status " + ArtifactStatusClass(artifact));
        builder.AddContent(55, ArtifactStatusText(artifact));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, " ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "hist-label-artifact-body");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "hist-label-raw-strip");
        builder.AddMarkupContent(61, "<span class=\"hist-label-raw-kind\">PDF</span> ");
        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "title", L["RunReport_PublishedUnder"].Value);
        builder.AddContent(64, artifact.ReportFileName);
        builder.CloseElement();
        builder.AddMarkupContent(65, " ");
        builder.OpenElement(66, "span");
        builder.AddAttribute(67, "title", StorageHint(artifact, L));
        builder.AddContent(68, StorageText(artifact, L));
        builder.CloseElement();
        builder.AddMarkupContent(69, " ");
        builder.OpenElement(70, "code");
        builder.AddAttribute(71, "title", L["RunReport_ArtifactIdentity"].Value);
        builder.AddContent(72, L["RunReport_ArtifactCode", artifact.Id].Value);
        builder.CloseElement();
        builder.CloseElement();

        if (MayOpenPublished)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "hist-report-file-row");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "hist-label-send-copy");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "field-label");
            builder.AddContent(79, L["RunReport_FileLabel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(80, " ");
            builder.OpenComponent<FieldLegend>(81);
            builder.AddComponentParameter(82, "Text", L["RunReport_FileLegend"].Value);
            builder.AddComponentParameter(83, "Effect", PublishedFileEffect(artifact, L));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(84, " ");
            builder.OpenComponent<Button>(85);
            builder.AddComponentParameter(86, "OnClick",
                EventCallback.Factory.Create(this, () => OpenAsync(artifact)));
            builder.AddComponentParameter(87, "Disabled", !CanOpen);
            builder.AddComponentParameter(88, "Tooltip", OpenTooltip);
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(content =>
                content.AddContent(90, _openingArtifactId == artifact.Id
                    ? L["RunReport_Opening"].Value
                    : OpenButtonText)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "hist-label-evidence-block");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "hist-label-block-title");
        builder.AddContent(95, L["RunReport_QueueAttempts"].Value);
        builder.CloseElement();
        if (artifact.Attempts.Count == 0)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "hist-label-block-empty");
            builder.AddContent(98, L["RunReport_NeverSent"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "hist-label-attempt-list");
            foreach (var attempt in AttemptsOf(artifact))
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "hist-label-attempt");
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "hist-label-status " + AttemptStatusClass(attempt.Status));
                // A pending attempt gets a hint that its outcome is not yet known; other statuses
                // get no title.
                builder.AddAttribute(105, "title", attempt.Status == LabelPrintAttemptStatus.Sending
                    ? L["RunReport_SendingUnknown"].Value
                    : null);
                builder.AddContent(106, AttemptStatusText(attempt.Status));
                builder.CloseElement();
                builder.AddMarkupContent(107, " ");
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "hist-label-attempt-queue");
                builder.AddAttribute(110, "title", attempt.PrinterQueueName);
                builder.AddContent(111, attempt.PrinterQueueName);
                builder.CloseElement();
                builder.AddMarkupContent(112, " ");
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "hist-label-attempt-time");
                builder.AddContent(115, AttemptWindowText(attempt));
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(attempt.Error))
                {
                    builder.OpenElement(116, "span");
                    builder.AddAttribute(117, "class", "hist-label-attempt-error");
                    builder.AddContent(118, attempt.Error);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (MayResend)
        {
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "hist-label-send-row");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "hist-label-send-copy");
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "field-label");
            builder.AddContent(125, L["RunReport_Resend"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(126, " ");
            builder.OpenComponent<FieldLegend>(127);
            builder.AddComponentParameter(128, "Text", L["RunReport_ResendLegend"].Value);
            builder.AddComponentParameter(129, "Effect", ResendEffect(artifact, L));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(130, " ");
            builder.OpenComponent<ComboBox<QueueOption, string>>(131);
            builder.AddComponentParameter(132, "Items", QueueOptions);
            builder.AddComponentParameter(133, "DisplaySelector", (Func<QueueOption, string>)(option => option.Label));
            builder.AddComponentParameter(134, "ValueSelector", (Func<QueueOption, string>)(option => option.Value));
            builder.AddComponentParameter(135, "Value", QueueFor(artifact.Id));
            builder.AddComponentParameter(136, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => { SetQueue(artifact.Id, value); }));
            // The picker is disabled whenever any block reason exists, and that reason is shown as
            // its title.
            builder.AddComponentParameter(137, "Disabled", ResendQueuePickBlockReason is not null);
            builder.AddComponentParameter(138, "Title", ResendQueuePickBlockReason);
            builder.AddComponentParameter(139, "AriaLabel", L["RunReport_QueueForResend"].Value);
            builder.AddComponentParameter(140, "Class", "hist-label-queue");
            builder.CloseComponent();
            builder.AddMarkupContent(141, " ");
            builder.OpenComponent<Button>(142);
            builder.AddComponentParameter(143, "OnClick",
                EventCallback.Factory.Create(this, () => ResendAsync(artifact)));
            builder.AddComponentParameter(144, "Disabled", !CanResend(artifact));
            builder.AddComponentParameter(145, "Tooltip", ResendTooltip(artifact));
            builder.AddAttribute(146, "ChildContent", (RenderFragment)(content =>
                content.AddContent(147, _busyArtifactId == artifact.Id
                    ? L["RunReport_Sending"].Value
                    : L["RunReport_Resend"].Value)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildComposer(RenderTreeBuilder builder)
    {
        builder.OpenElement(156, "details");
        builder.AddAttribute(157, "class", "ui-disclosure hist-label-compose");
        builder.OpenElement(158, "summary");
        builder.AddContent(159, L["RunReport_ComposeSummary"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(160, " ");

        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "hist-label-compose-body");
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "field-description");
        builder.AddContent(165, L["RunReport_ComposeDescription"].Value);
        builder.CloseElement();

        // Generation is already disabled while the run is active; this banner explains why.
        if (Session.IsActive)
        {
            builder.OpenComponent<Banner>(166);
            builder.AddComponentParameter(167, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(168, "Title", L["RunReport_NoSnapshotTitle"].Value);
            builder.AddAttribute(169, "ChildContent", (RenderFragment)(content =>
                content.AddContent(170, L["RunReport_NoSnapshotBody"].Value)));
            builder.CloseComponent();
        }

        if (_templateError is not null)
        {
            builder.OpenComponent<Banner>(171);
            builder.AddComponentParameter(172, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(173, "Title", L["RunReport_LibraryUnavailable"].Value);
            builder.AddAttribute(174, "ChildContent", (RenderFragment)(content =>
                content.AddContent(175, L["RunReport_LibraryUnavailableNote", _templateError].Value)));
            builder.CloseComponent();
        }

        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "hist-label-template-picker");
        builder.OpenElement(178, "span");
        builder.AddAttribute(179, "class", "field-label");
        builder.AddContent(180, L["RunReport_TemplateLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(181, " ");
        builder.OpenComponent<ComboBox<TemplateOption, Guid?>>(182);
        builder.AddComponentParameter(183, "Items", TemplateOptions);
        builder.AddComponentParameter(184, "DisplaySelector", (Func<TemplateOption, string>)(option => option.Name));
        builder.AddComponentParameter(185, "ValueSelector", (Func<TemplateOption, Guid?>)(option => option.Id));
        builder.AddComponentParameter(186, "Value", _selectedTemplateId);
        builder.AddComponentParameter(187, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, value => { _selectedTemplateId = value; }));
        // Shares CanGenerate with the button so the template cannot change while a report renders.
        builder.AddComponentParameter(188, "Disabled", !CanGenerate);
        builder.AddComponentParameter(189, "Title", GenerateBlockReason);
        builder.AddComponentParameter(190, "AriaLabel", L["RunReport_TemplateForNewPdf"].Value);
        builder.AddComponentParameter(191, "Class", "hist-label-template-select");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(192, " ");

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "hist-label-generate-row");
        builder.OpenComponent<Button>(195);
        builder.AddComponentParameter(196, "Accent", true);
        builder.AddComponentParameter(197, "OnClick", EventCallback.Factory.Create(this, GenerateAsync));
        builder.AddComponentParameter(198, "Disabled", !CanGenerate);
        builder.AddComponentParameter(199, "Tooltip", GenerateTooltip);
        builder.AddAttribute(200, "ChildContent", (RenderFragment)(content =>
            content.AddContent(201, _generating
                ? L["RunReport_Generating"].Value
                : L["RunReport_Generate"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
