/*
 * Loads the evidence for one selected process run and turns it into label work. The evidence is
 * the run's recorded label artifacts, its frozen history snapshot, metadata and criterion results,
 * plus the station's templates, printer queues and process models. The operator maps each template
 * marker to a frozen source value and records a new artifact, or sends an artifact's stored bytes
 * to a printer queue. OnParametersSetAsync compares the incoming session with the values
 * remembered from the previous pass and picks a full load, an evidence refresh or an artifact-only
 * reload. After each await, async paths compare the run id with _loadedSessionId and drop results
 * for a run no longer shown, and a read counter stops an older artifact list from replacing a
 * newer one.
 */
using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>Historical label print/reprint panel for one selected process run.</summary>
public partial class RunLabelsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Picks which formatting choices apply to a mapped value: GenerateAsync passes the date format
    /// only for DateTime and the decimal places only for Number.
    /// </summary>
    private enum SourceValueShape
    {
        Text,
        Number,
        DateTime,
    }

    /// <summary>
    /// One entry in a marker's source picker. Key, built by Source from kind, source id and cycle
    /// index, is the value the picker hands back to SelectSource. Label already carries a one-line
    /// preview of the frozen value.
    /// </summary>
    private sealed record FrozenSourceOption(
        string Key,
        string Label,
        LabelFieldSourceKind Kind,
        Guid? SourceId,
        int? SourceCycleIndex,
        SourceValueShape Shape)
    {
        /// <summary>
        /// Placeholder entry with an empty key and kind None. SetConfirmed refuses to confirm a
        /// draft that points here, so it keeps generation blocked.
        /// </summary>
        public static FrozenSourceOption None(IStringLocalizer text)
        {
            ArgumentNullException.ThrowIfNull(text);
            return new FrozenSourceOption(
                string.Empty,
                text["RunLabels_ChooseFrozenValue"],
                LabelFieldSourceKind.None,
                null,
                null,
                SourceValueShape.Text);
        }
    }

    private sealed record TemplateOption(Guid? Id, string Name);
    private sealed record QueueOption(string Value, string Label);
    private sealed record FormatOption(LabelValueFormat Value, string Label);
    private sealed record DecimalOption(string Value, string Label);

    /// <summary>
    /// Mapping state for one marker extracted from the selected template. Changing the source,
    /// format or decimal places clears Confirmed, so the operator must confirm again before
    /// CanGenerate passes.
    /// </summary>
    private sealed class MarkerDraft(string marker)
    {
        public string Marker { get; } = marker;
        public string SourceKey { get; set; } = string.Empty;
        public LabelFieldSourceKind SourceKind { get; set; }
        public Guid? SourceId { get; set; }
        public int? SourceCycleIndex { get; set; }
        public SourceValueShape Shape { get; set; }
        public LabelValueFormat ValueFormat { get; set; }
        public int? DecimalPlaces { get; set; }
        public bool Confirmed { get; set; }
    }

    private readonly List<RunLabelArtifact> _artifacts = [];
    private readonly List<RunMetadataValue> _metadata = [];
    private readonly List<RunCriterionResult> _criteria = [];
    /// <summary>
    /// Queue chosen per artifact id; an empty string means no queue is picked, which blocks
    /// printing that artifact.
    /// </summary>
    private readonly Dictionary<Guid, string> _queueByArtifact = [];
    private readonly List<MarkerDraft> _markerDrafts = [];
    private DaqHistory? _history;
    private IReadOnlyList<LabelTemplate> _templates = [];
    private IReadOnlyList<string> _installedQueues = [];
    private IReadOnlyList<ProcessModel> _models = [];
    private IReadOnlyList<FrozenSourceOption> _sourceOptions = [];
    private Guid? _selectedTemplateId;
    /// <summary>
    /// These five fields hold the session values seen on the last parameter pass;
    /// OnParametersSetAsync compares against them to decide how much to reload.
    /// </summary>
    private Guid _loadedSessionId;
    private DaqSessionState _loadedSessionState;
    private DateTimeOffset _loadedSessionUpdatedAt;
    private DateTimeOffset? _loadedSessionFinishedAt;
    private long _loadedArtifactsRevision;
    /// <summary>
    /// Counters that order artifact reads: each request takes the next number, and ShowArtifacts
    /// ignores any response numbered below the last one shown.
    /// </summary>
    private long _artifactReadsAsked;
    private long _artifactReadShown;
    /// <summary>
    /// Set while one send is in flight; any non-null value blocks printing on every artifact, not
    /// just this one.
    /// </summary>
    private Guid? _busyArtifactId;
    /// <summary>
    /// Owned by the most recent LoadAsync; the next load or Dispose cancels it, which makes the
    /// older load's reads end quietly.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private bool _loading;
    private bool _generating;
    private string? _loadError;
    /// <summary>
    /// Marks _loadError as coming from a silent artifact refresh, so only a later successful silent
    /// refresh clears it; errors from a full load stay until the next load.
    /// </summary>
    private bool _loadErrorIsRefresh;
    private string? _generationDataError;
    private string? _templateError;
    private string? _queueError;

    [Inject] private IProcessLabelService Labels { get; set; } = null!;
    [Inject] private IProcessService Processes { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>
    /// Falls back to the raw exception message when ProcedureRefusalText has no localized refusal
    /// for this exception.
    /// </summary>
    private string Refused(Exception exception) =>
        ProcedureRefusalText.Of(exception, LayerText, Vocabulary) ?? exception.Message;

    [Parameter, EditorRequired] public DaqSession Session { get; set; } = null!;
    [Parameter] public long ArtifactsRevision { get; set; }
    /// <summary>
    /// Newest artifact first; Id breaks ties between equal GeneratedAt values so the order stays
    /// stable between renders. A new array is built on each access.
    /// </summary>
    private IReadOnlyList<RunLabelArtifact> Artifacts =>
        _artifacts.OrderByDescending(artifact => artifact.GeneratedAt)
            .ThenByDescending(artifact => artifact.Id)
            .ToArray();
    /// <summary>
    /// The first entry has a null id and acts as the "choose" prompt; picking it clears the marker
    /// drafts through SelectTemplate.
    /// </summary>
    private IReadOnlyList<TemplateOption> TemplateOptions =>
    [
        new(null, L["RunLabels_ChooseTemplate"]),
        .. _templates.OrderBy(template => template.Name, StringComparer.OrdinalIgnoreCase)
            .Select(template => new TemplateOption(template.Id, template.Name)),
    ];
    /// <summary>
    /// The first entry has an empty value, which QueueFor treats as no queue picked.
    /// </summary>
    private IReadOnlyList<QueueOption> QueueOptions =>
    [
        new(string.Empty, L["RunLabels_ChooseQueue"]),
        .. _installedQueues.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new QueueOption(name, name)),
    ];
    private LabelTemplate? SelectedTemplate => _selectedTemplateId is { } id
        ? _templates.FirstOrDefault(template => template.Id == id)
        : null;
    /// <summary>
    /// Generation needs a frozen history snapshot and no snapshot error; metadata and criteria
    /// alone are not enough.
    /// </summary>
    private bool HasGenerationData => _generationDataError is null && _history is not null;
    private bool MayCommand => Gate.Can(LocalPermission.HistoriesView)
                               && Gate.Can(LocalPermission.ProcessRun);
    /// <summary>
    /// Needs both permissions and a station that is not read-only.
    /// </summary>
    private bool CanMutate => MayCommand && !StationMutations.IsReadOnly;
    /// <summary>
    /// A read-only station with no stated reason still yields a refusal, the runtime-stopped text,
    /// so the block-reason helpers always see a non-null refusal while mutations are blocked.
    /// </summary>
    private string? StationRefusal => StationMutations.IsReadOnly
        ? StationMutations.MutationBlockReason ?? StationLockRefusalText.RuntimeStopped(Vocabulary)
        : null;
    /// <summary>
    /// Permission is reported separately because none of the static block-reason helpers takes it
    /// as input.
    /// </summary>
    private string? PermissionBlockReason
        => MayCommand ? null : L["RunLabels_RoleBlocks"].Value;
    /// <summary>
    /// Same conditions as GenerateBlockReason plus permission. All is true on an empty list, so a
    /// template with printer commands but no markers can be generated straight away.
    /// </summary>
    private bool CanGenerate =>
        CanMutate && !_loading && !_generating && !Session.IsActive && HasGenerationData
        && SelectedTemplate is { HasPrinterCommands: true }
        && _markerDrafts.All(draft => draft.Confirmed && draft.SourceKind != LabelFieldSourceKind.None);
    /// <summary>
    /// Counts only drafts that are confirmed and point at a real source. For example, with three
    /// markers of which two are confirmed, the text gets the arguments 2 and 3.
    /// </summary>
    private string MappingProgressText
    {
        get
        {
            if (SelectedTemplate is { HasPrinterCommands: false })
                return L["RunLabels_TemplateHasNothingToGenerate"];
            if (_markerDrafts.Count == 0) return L["RunLabels_TemplateHasNoMarkers"];
            var confirmed = _markerDrafts.Count(draft =>
                draft.Confirmed && draft.SourceKind != LabelFieldSourceKind.None);
            return L["RunLabels_MarkersConfirmed", confirmed, _markerDrafts.Count];
        }
    }
    private string MarkerCountText => _markerDrafts.Count switch
    {
        0 => L["RunLabels_NoMarkers"],
        1 => L["RunLabels_MarkerCountOne"],
        _ => L["RunLabels_MarkerCountMany", _markerDrafts.Count],
    };
    /// <summary>
    /// Feeds the current flags into the ordered rules of GenerateLabelBlockReason; this is the
    /// tooltip text shown when CanGenerate is false for a reason other than permission.
    /// </summary>
    private string? GenerateBlockReason => GenerateLabelBlockReason(
        StationRefusal,
        _loading,
        _generating,
        Session.IsActive,
        HasGenerationData,
        SelectedTemplate is not null,
        SelectedTemplate is { HasPrinterCommands: true },
        _markerDrafts.All(draft => draft.Confirmed && draft.SourceKind != LabelFieldSourceKind.None),
        L);

    /// <summary>
    /// Template picking is refused while the run is recording, without a snapshot or when no
    /// templates are loaded.
    /// </summary>
    private string? TemplatePickBlockReason => PickTemplateBlockReason(
        StationRefusal,
        Session.IsActive,
        HasGenerationData,
        _templates.Count > 0,
        L);
    private string GenerateTooltip => GenerateBlockReason ?? L["RunLabels_GeneratePurpose"].Value;
    private string PrintTooltip(RunLabelArtifact artifact) => PrintBlockReason(artifact)
                                                              ?? L["RunLabels_PrintPurpose"].Value;

    /// <summary>
    /// Why no queue can be picked right now: a station refusal, a send in flight, or no queue
    /// installed on the station; null while one can be picked.
    /// </summary>
    private string? QueuePickBlockReason =>
        SendBlockReason(StationRefusal, _busyArtifactId is not null, _installedQueues.Count > 0, L);

    /// <summary>
    /// Why the artifact's frozen bytes cannot be sent now, the queue pick included; null when
    /// they can.
    /// </summary>
    private string? PrintBlockReason(RunLabelArtifact artifact) => PrintFrozenBytesBlockReason(
        StationRefusal,
        _busyArtifactId is not null,
        _installedQueues.Count > 0,
        !string.IsNullOrWhiteSpace(QueueFor(artifact.Id)),
        L);

    /// <summary>
    /// Rules are checked in order and the first match wins. A station refusal beats an in-flight
    /// send, which beats a missing queue; with refusal null, sending false and a queue installed,
    /// the result is null.
    /// </summary>
    internal static string? SendBlockReason(
        string? stationRefusal,
        bool sending,
        bool queueInstalled,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return stationRefusal
               ?? (sending ? text["RunLabels_StillSending"].Value
                   : queueInstalled ? null : text["RunLabels_NoQueueOnStation"].Value);
    }

    /// <summary>
    /// The missing-pick message is reached only after every SendBlockReason condition passes, so it
    /// never hides a station or sending reason.
    /// </summary>
    internal static string? PrintFrozenBytesBlockReason(
        string? stationRefusal,
        bool sending,
        bool queueInstalled,
        bool queuePicked,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var send = SendBlockReason(stationRefusal, sending, queueInstalled, text);
        if (send != null) return send;
        return !queuePicked ? text["RunLabels_PickQueue"].Value : null;
    }

    /// <summary>
    /// Order: station refusal, a run still recording, no frozen snapshot, then no template
    /// available; null only when every check passes.
    /// </summary>
    internal static string? PickTemplateBlockReason(
        string? stationRefusal,
        bool runActive,
        bool hasGenerationData,
        bool anyTemplate,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return stationRefusal
               ?? (runActive ? text["RunLabels_RunStillRecording"].Value
                   : !hasGenerationData ? text["RunLabels_NoSnapshot"].Value
                   : anyTemplate ? null : text["RunLabels_NoTemplate"].Value);
    }

    /// <summary>
    /// First failing condition wins, in this order: station, loading, generating, active run,
    /// snapshot, template picked, template commands, markers. For example, loading with no template
    /// picked reports loading.
    /// </summary>
    internal static string? GenerateLabelBlockReason(
        string? stationRefusal,
        bool loading,
        bool generating,
        bool runActive,
        bool hasGenerationData,
        bool templatePicked,
        bool templateHasCommands,
        bool everyMarkerConfirmed,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return stationRefusal
               ?? (loading ? text["RunLabels_StillLoading"].Value
                   : generating ? text["RunLabels_StillRecording"].Value
                   : runActive ? text["RunLabels_RunStillRecording"].Value
                   : !hasGenerationData ? text["RunLabels_NoSnapshot"].Value
                   : !templatePicked ? text["RunLabels_PickTemplateFirst"].Value
                   : !templateHasCommands ? text["RunLabels_TemplateHasNoCommands"].Value
                   : everyMarkerConfirmed ? null
                   : text["RunLabels_ConfirmEveryMarker"].Value);
    }

    /// <summary>
    /// Runs at most one branch per pass, from the widest reload to the narrowest. On first render
    /// _loadedSessionId is Guid.Empty, so any real session id counts as changed and triggers a full
    /// load.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A new run, or a change in state or finish time, counts as a change; a run that finishes
        // therefore gets a full load and the end-of-run wait.
        var changed = Session.Id != _loadedSessionId
                      || Session.State != _loadedSessionState
                      || Session.FinishedAt != _loadedSessionFinishedAt;
        // Same run with a newer LastUpdatedAt: refresh artifacts and frozen evidence without
        // clearing template selection or queue choices.
        var runMutated = Session.Id == _loadedSessionId
                         && Session.LastUpdatedAt != _loadedSessionUpdatedAt;
        var artifactsChanged = Session.Id == _loadedSessionId
                               && ArtifactsRevision != _loadedArtifactsRevision;
        // Remembered before any await so the stale-run checks inside the loads compare against the
        // session this pass is showing.
        _loadedSessionId = Session.Id;
        _loadedSessionState = Session.State;
        _loadedSessionUpdatedAt = Session.LastUpdatedAt;
        _loadedSessionFinishedAt = Session.FinishedAt;
        _loadedArtifactsRevision = ArtifactsRevision;

        if (changed)
        {
            await LoadAsync(Session);
            // Runs after the load so the reload that follows the automatic report sees the queues
            // and models the load filled in.
            await AwaitEndOfRunEvidenceAsync(Session);
        }
        else if (runMutated)
            await ReloadRunEvidenceAsync(Session);
        else if (artifactsChanged)
            await TryReloadArtifactsAsync(Session);
        else if (Session.IsActive)
            await TryReloadArtifactsAsync(Session, reportFailure: false);
    }

    /// <summary>
    /// Cancels the previous load, clears all run state, then reads artifacts before the other
    /// groups. A failure there goes to _loadError and stops the load. Snapshot data, templates,
    /// queues and models each have their own try, so one failed group leaves the others shown.
    /// </summary>
    private async Task LoadAsync(DaqSession session)
    {
        // Cancel before dispose so the older load sees cancellation on its token; the finally
        // block below then sees a different CTS and leaves _loading alone.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        var loadCts = new CancellationTokenSource();
        _loadCts = loadCts;
        var cancellationToken = loadCts.Token;
        _loading = true;
        _loadError = null;
        _loadErrorIsRefresh = false;
        _generationDataError = null;
        _templateError = null;
        _queueError = null;
        // Starts from an empty state so nothing from the previous run appears while this one
        // loads.
        ClearRunState();
        try
        {
            var read = ++_artifactReadsAsked;
            var artifacts = await Labels.GetArtifactsAsync(session, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The panel moved to another run during the read; return without touching state that
            // now belongs to the other run.
            if (_loadedSessionId != session.Id) return;
            ShowArtifacts(read, artifacts);

            try
            {
                // Independent reads start together; their completions remain independently consequential.
                var historyTask = Processes.GetHistoryAsync(session, cancellationToken);
                var metadataTask = Processes.GetRunMetadataAsync(session, cancellationToken);
                var criteriaTask = Processes.GetCriterionResultsAsync(session, cancellationToken);
                // If any of the three reads fails, the whole group goes to the catch below and
                // none of history, metadata or criteria is assigned.
                await Task.WhenAll(historyTask, metadataTask, criteriaTask);
                cancellationToken.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id) return;
                _history = await historyTask;
                _metadata.AddRange(await metadataTask);
                _criteria.AddRange(await criteriaTask);
                // A finished run with no frozen snapshot cannot produce labels; an active run
                // without one gets no error, since its snapshot may still be missing because it is
                // recording.
                if (_history is null && !session.IsActive)
                    _generationDataError = L["RunLabels_TerminalSnapshotMissing"];
                _sourceOptions = BuildFrozenSourceOptions();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested && _loadedSessionId == session.Id)
                    _generationDataError = L["RunLabels_FrozenDataFailed", Refused(exception)];
            }

            try
            {
                var templates = await Labels.GetTemplatesAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id) return;
                _templates = templates;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested && _loadedSessionId == session.Id)
                    _templateError = L["RunLabels_TemplatesFailed", Refused(exception)];
            }

            try
            {
                var queues = await Labels.GetInstalledPrinterQueuesAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id) return;
                _installedQueues = queues;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested && _loadedSessionId == session.Id)
                    _queueError = L["RunLabels_QueueListFailed", Refused(exception)];
            }

            try
            {
                // Models are only used to suggest a queue per artifact, so their failure is
                // reported in the queue message slot, and only when no queue-list error is already
                // there.
                var models = await Processes.GetModelsAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (_loadedSessionId != session.Id) return;
                _models = models;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested
                    && _loadedSessionId == session.Id
                    && _queueError is null)
                    _queueError = L["RunLabels_QueueSuggestionFailed", Refused(exception)];
            }
            // Runs even if queues or models failed; with either missing, every suggestion is empty
            // and the operator must pick a queue by hand.
            SeedArtifactQueues();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            if (!cancellationToken.IsCancellationRequested && _loadedSessionId == session.Id)
            {
                _loadError = L["RunLabels_EvidenceFailed", Refused(exception)];
                _loadErrorIsRefresh = false;
            }
        }
        finally
        {
            // Only the load that still owns _loadCts clears the flag, so a superseded load cannot
            // end the loading state of the newer one.
            if (ReferenceEquals(_loadCts, loadCts))
                _loading = false;
        }
    }

    /// <summary>
    /// The source options go back to the None placeholder alone. The template selection is dropped
    /// because the template list it pointed into is emptied here too.
    /// </summary>
    private void ClearRunState()
    {
        _artifacts.Clear();
        _metadata.Clear();
        _criteria.Clear();
        _queueByArtifact.Clear();
        _history = null;
        _templates = [];
        _installedQueues = [];
        _models = [];
        _sourceOptions = [FrozenSourceOption.None(L)];
        ClearTemplateSelection();
    }

    /// <summary>
    /// Rebuilds the drafts from the template's markers and discards every existing mapping. A null
    /// or unknown id leaves the id set but no drafts.
    /// </summary>
    private void SelectTemplate(Guid? templateId)
    {
        _selectedTemplateId = templateId;
        _markerDrafts.Clear();
        var template = SelectedTemplate;
        if (template is null) return;
        foreach (var marker in LabelTemplateRenderer.ExtractMarkers(template.Commands))
            _markerDrafts.Add(new MarkerDraft(marker));
    }

    private void ClearTemplateSelection()
    {
        _selectedTemplateId = null;
        _markerDrafts.Clear();
    }

    /// <summary>
    /// An unknown key falls back to the None placeholder, which leaves the draft unconfirmable.
    /// Format and decimals are reset because values chosen for the old shape may not apply to the
    /// new one.
    /// </summary>
    private void SelectSource(MarkerDraft draft, string sourceKey)
    {
        var option = _sourceOptions.FirstOrDefault(option => option.Key == sourceKey)
                     ?? FrozenSourceOption.None(L);
        draft.SourceKey = option.Key;
        draft.SourceKind = option.Kind;
        draft.SourceId = option.SourceId;
        draft.SourceCycleIndex = option.SourceCycleIndex;
        draft.Shape = option.Shape;
        draft.ValueFormat = LabelValueFormat.Default;
        draft.DecimalPlaces = null;
        draft.Confirmed = false;
    }

    private static void SelectFormat(MarkerDraft draft, LabelValueFormat format)
    {
        draft.ValueFormat = format;
        draft.Confirmed = false;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: "2" gives 2, while "", "-1" or " 2" give null,
    /// meaning decimals as recorded.
    /// </summary>
    private static void SelectDecimalPlaces(MarkerDraft draft, string value)
    {
        draft.DecimalPlaces = int.TryParse(
            value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var places)
            ? places
            : null;
        draft.Confirmed = false;
    }

    private static void SetConfirmed(MarkerDraft draft, bool confirmed)
    {
        // A draft with no source stays unconfirmed even when the box is ticked.
        draft.Confirmed = confirmed && draft.SourceKind != LabelFieldSourceKind.None;
    }

    /// <summary>
    /// Re-checks CanGenerate because state may have changed since the button rendered. The session
    /// is captured so the stale-run check after the await compares against the run the label was
    /// recorded for.
    /// </summary>
    private async Task GenerateAsync()
    {
        if (!CanGenerate || _selectedTemplateId is not { } templateId) return;
        var session = Session;
        _generating = true;
        try
        {
            // Format and decimals are sent only for the shape they belong to; other shapes get
            // Default and null whatever the draft still holds.
            var mappings = _markerDrafts.Select(draft => new LabelFieldMapping
            {
                Marker = draft.Marker,
                SourceKind = draft.SourceKind,
                SourceId = draft.SourceId,
                SourceCycleIndex = draft.SourceCycleIndex,
                ValueFormat = draft.Shape == SourceValueShape.DateTime
                    ? draft.ValueFormat : LabelValueFormat.Default,
                DecimalPlaces = draft.Shape == SourceValueShape.Number ? draft.DecimalPlaces : null,
            }).ToArray();
            var artifact = await Labels.GenerateHistoricalArtifactAsync(
                session, templateId, mappings);
            // Reported before the stale-run check, so the feed confirms the recording even after
            // the panel has moved to another run.
            Feed.Report(L["RunLabels_Recorded", artifact.TemplateName], isError: false);
            if (_loadedSessionId != session.Id) return;
            // Only for the same run: clears the mapping and reloads so the new artifact appears.
            // The reload catches its own errors, so the catch below sees generation failures only.
            ClearTemplateSelection();
            await TryReloadArtifactsAsync(session);
        }
        catch (Exception exception)
        {
            Feed.Report(L["RunLabels_RecordFailed", Refused(exception)], isError: true);
        }
        finally
        {
            _generating = false;
        }
    }

    /// <summary>
    /// Takes the queue before the checks so the same value is both checked and sent. While
    /// _busyArtifactId is set, every print button is blocked.
    /// </summary>
    private async Task PrintAsync(RunLabelArtifact artifact)
    {
        var queue = QueueFor(artifact.Id);
        if (!CanPrint(artifact) || string.IsNullOrWhiteSpace(queue)) return;
        var session = Session;
        _busyArtifactId = artifact.Id;
        try
        {
            var attempt = await Labels.ReprintAsync(session, artifact.Id, queue);
            // Any status other than SentToQueue is reported as an error, with the attempt's error
            // text or an empty string.
            Feed.Report(attempt.Status == LabelPrintAttemptStatus.SentToQueue
                    ? L["RunLabels_SentToQueue", attempt.PrinterQueueName]
                    : L["RunLabels_SendRefused", attempt.Error ?? string.Empty],
                isError: attempt.Status != LabelPrintAttemptStatus.SentToQueue);
            // Reloads after success and failure alike so the attempts shown come from the service
            // rather than from local state.
            await TryReloadArtifactsAsync(session);
        }
        catch (Exception exception)
        {
            Feed.Report(L["RunLabels_SendFailed", Refused(exception)], isError: true);
            await TryReloadArtifactsAsync(session);
        }
        finally
        {
            _busyArtifactId = null;
        }
    }

    /// <summary>
    /// Carries no cancellation token; stale results are dropped by the run-id check and the read
    /// ordering instead. Each artifact keeps the operator's queue only if that name is still
    /// installed (case-insensitive), otherwise it gets the suggestion. Artifacts that disappeared
    /// lose their entry.
    /// </summary>
    private async Task ReloadArtifactsAsync(DaqSession session)
    {
        var read = ++_artifactReadsAsked;
        var artifacts = await Labels.GetArtifactsAsync(session);
        if (_loadedSessionId != session.Id || !ShowArtifacts(read, artifacts)) return;
        var desiredQueues = _queueByArtifact.ToDictionary(pair => pair.Key, pair => pair.Value);
        _queueByArtifact.Clear();
        foreach (var artifact in _artifacts)
        {
            if (desiredQueues.TryGetValue(artifact.Id, out var queue)
                && _installedQueues.Contains(queue, StringComparer.OrdinalIgnoreCase))
                _queueByArtifact[artifact.Id] = queue;
            else
                _queueByArtifact[artifact.Id] = SuggestedQueue(artifact);
        }
    }

    /// <summary>
    /// Read numbers grow with each request. If reads 4 and 5 are in flight and 5 is shown first,
    /// read 4 returns with 4 &lt; 5 and is discarded; the false result tells the caller to skip its
    /// queue rebuild.
    /// </summary>
    private bool ShowArtifacts(long read, IReadOnlyList<RunLabelArtifact> artifacts)
    {
        if (read < _artifactReadShown) return false;
        _artifactReadShown = read;
        _artifacts.Clear();
        _artifacts.AddRange(artifacts);
        return true;
    }

    /// <summary>
    /// Artifacts are reloaded first; if that throws, the evidence is not refreshed and the error
    /// lands in _generationDataError. The lists are cleared here because, unlike LoadAsync, nothing
    /// cleared them beforehand. Existing drafts keep their own copy of the source values.
    /// </summary>
    private async Task ReloadRunEvidenceAsync(DaqSession session)
    {
        try
        {
            await ReloadArtifactsAsync(session);
            var historyTask = Processes.GetHistoryAsync(session);
            var metadataTask = Processes.GetRunMetadataAsync(session);
            var criteriaTask = Processes.GetCriterionResultsAsync(session);
            await Task.WhenAll(historyTask, metadataTask, criteriaTask);
            if (_loadedSessionId != session.Id) return;
            _history = await historyTask;
            _metadata.Clear();
            _metadata.AddRange(await metadataTask);
            _criteria.Clear();
            _criteria.AddRange(await criteriaTask);
            _generationDataError = _history is null && !session.IsActive
                ? L["RunLabels_TerminalSnapshotMissing"].Value
                : null;
            _sourceOptions = BuildFrozenSourceOptions();
        }
        catch (Exception exception)
        {
            if (_loadedSessionId == session.Id)
                _generationDataError = L["RunLabels_FrozenDataRefreshFailed", Refused(exception)];
        }
    }

    /// <summary>
    /// Only for runs that are no longer active. Waits for the run's automatic report, then reloads
    /// artifacts silently and asks for a render.
    /// </summary>
    private async Task AwaitEndOfRunEvidenceAsync(DaqSession session)
    {
        if (session.IsActive) return;
        await Processes.WaitForAutoReportAsync(session.Id);
        if (_loadedSessionId != session.Id) return;
        await TryReloadArtifactsAsync(session, reportFailure: false);
        StateHasChanged();
    }

    /// <summary>
    /// A failure goes to the feed when reportFailure is true; otherwise it shows inline and is
    /// marked as refresh-owned. A successful silent refresh clears only a refresh-owned error; a
    /// successful reported refresh leaves it alone.
    /// </summary>
    private async Task TryReloadArtifactsAsync(DaqSession session, bool reportFailure = true)
    {
        try
        {
            await ReloadArtifactsAsync(session);
            if (!reportFailure && _loadErrorIsRefresh)
            {
                _loadError = null;
                _loadErrorIsRefresh = false;
            }
        }
        catch (Exception exception)
        {
            if (reportFailure)
                Feed.Report(L["RunLabels_RefreshFailed", Refused(exception)], isError: true);
            else if (_loadedSessionId == session.Id)
            {
                _loadError = L["RunLabels_RefreshFailed", Refused(exception)];
                _loadErrorIsRefresh = true;
            }
        }
    }

    /// <summary>
    /// Also requires stored command bytes, so an artifact with none can never be sent, whatever the
    /// queue choice.
    /// </summary>
    private bool CanPrint(RunLabelArtifact artifact) =>
        CanMutate && _busyArtifactId is null
        && artifact.Commands is { Length: > 0 }
        && !string.IsNullOrWhiteSpace(QueueFor(artifact.Id));

    /// <summary>
    /// The button reads "print" until the artifact has at least one attempt, then "reprint".
    /// </summary>
    private static string PrintText(
        RunLabelArtifact artifact,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[artifact.Attempts.Count == 0
            ? "RunLabels_Print"
            : "RunLabels_Reprint"];
    }
    private string QueueFor(Guid artifactId) => _queueByArtifact.GetValueOrDefault(artifactId, string.Empty);

    private void SetQueue(Guid artifactId, string value) => _queueByArtifact[artifactId] = value;

    /// <summary>
    /// Replaces every queue choice with the suggestion; runs only after a full load, where no
    /// operator choices exist yet.
    /// </summary>
    private void SeedArtifactQueues()
    {
        _queueByArtifact.Clear();
        foreach (var artifact in _artifacts)
            _queueByArtifact[artifact.Id] = SuggestedQueue(artifact);
    }

    /// <summary>
    /// Finds the model that contains the run's unit and asks it for the queue configured for a
    /// label action with this artifact's trigger. The name is returned with the station's casing
    /// only if installed: a configured "labels-1" with "LABELS-1" installed gives "LABELS-1". A run
    /// with no unit, an unknown unit or an uninstalled queue gives an empty string.
    /// </summary>
    private string SuggestedQueue(RunLabelArtifact artifact)
    {
        if (Session.UnitId is not { } unitId) return string.Empty;
        var model = _models.FirstOrDefault(model => model.Units.Any(unit => unit.Id == unitId));
        var unit = model?.FindUnit(unitId);
        var configured = model is not null && unit is not null
            ? model.PrinterQueueFor(unit, ProcessActionKind.Label, artifact.Trigger)
            : null;
        return _installedQueues.FirstOrDefault(queue =>
            string.Equals(queue, configured, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    /// <summary>
    /// History values come first and Session fills in dates, state, verdict and termination when
    /// the snapshot lacks them. Blank text values are skipped, and finish time and duration are
    /// added only when a finish time is known from either.
    /// </summary>
    private IReadOnlyList<FrozenSourceOption> BuildFrozenSourceOptions()
    {
        var options = new List<FrozenSourceOption> { FrozenSourceOption.None(L) };
        var history = _history;
        AddText(options, LabelFieldSourceKind.ModelName, L["RunLabels_SourceModelName"], history?.ModelName);
        AddText(options, LabelFieldSourceKind.ModelRevision, L["RunLabels_SourceModelRevision"], history?.ModelRevision);
        AddText(options, LabelFieldSourceKind.UnitName, L["RunLabels_SourceUnitName"], history?.UnitName);
        AddText(options, LabelFieldSourceKind.UnitCode, L["RunLabels_SourceUnitCode"], history?.UnitCode);
        AddText(options, LabelFieldSourceKind.ProcedureName, L["RunLabels_SourceProcedureName"], history?.ProcedureName);
        AddText(options, LabelFieldSourceKind.ProcedureCode, L["RunLabels_SourceProcedureCode"], history?.ProcedureCode);
        AddText(options, LabelFieldSourceKind.RunId, L["RunLabels_SourceRunId"], Session.Id.ToString("D"));
        AddDate(options, LabelFieldSourceKind.RunStartedAt,
            L["RunLabels_SourceRunStarted"], history?.StartedAt ?? Session.StartedAt);
        if ((history?.FinishedAt ?? Session.FinishedAt) is { } finished)
        {
            AddDate(options, LabelFieldSourceKind.RunFinishedAt,
                L["RunLabels_SourceRunFinished"], finished);
            // Duration is in seconds and clamped at zero: a start of 10:00:00 and a finish of
            // 09:59:58 gives -2, printed as 0.
            AddNumber(options, LabelFieldSourceKind.RunDuration,
                L["RunLabels_SourceRunDuration"],
                Math.Max(0, (finished - (history?.StartedAt ?? Session.StartedAt)).TotalSeconds));
        }
        AddText(options, LabelFieldSourceKind.RunState,
            L["RunLabels_SourceRunState"], (history?.TerminalState ?? Session.State).ToString());
        AddText(options, LabelFieldSourceKind.RunVerdict,
            L["RunLabels_SourceRunVerdict"], VerdictText(history?.Verdict ?? Session.Verdict));
        AddText(options, LabelFieldSourceKind.RunTerminationReason,
            L["RunLabels_SourceRunTermination"],
            TerminationText(history?.TerminationReason ?? Session.TerminationReason));
        // Only non-blank metadata values are offered, ordered by Order then Id. The source id is
        // the template field id when present, otherwise the value's own id.
        foreach (var value in _metadata.Where(value => !string.IsNullOrWhiteSpace(value.Value))
                     .OrderBy(value => value.Order).ThenBy(value => value.Id))
        {
            var shape = value.Kind == MetadataFieldKind.Numeric
                ? SourceValueShape.Number
                : SourceValueShape.Text;
            options.Add(Source(
                LabelFieldSourceKind.Metadata,
                L["RunLabels_SourceMetadata", value.Name],
                value.Value,
                shape,
                value.SourceMetadataFieldId ?? value.Id));
        }
        // Each criterion result yields up to 14 options. Their keys include the criterion id and
        // cycle index, so the same criterion in two cycles gives distinct options.
        foreach (var criterion in _criteria.OrderBy(result => result.CycleIndex)
                     .ThenBy(result => result.CriterionName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(result => result.SourceCriterionId))
        {
            // The label shows the cycle number while the key uses the cycle index.
            string Facet(string key) =>
                L["RunLabels_SourceCriterionFacet", criterion.CriterionName,
                    criterion.CycleNumber, L[key].Value].Value;
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionName,
                Facet("RunLabels_FacetName"), criterion.CriterionName);
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionChannel,
                Facet("RunLabels_FacetChannel"), criterion.ChannelName);
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionLimits,
                Facet("RunLabels_FacetLimits"), criterion.Limits);
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionSeverity,
                Facet("RunLabels_FacetSeverity"), criterion.Severity.ToString());
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionOutcome,
                Facet("RunLabels_FacetResult"), OutcomeText(criterion.Outcome));
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionError,
                Facet("RunLabels_FacetError"), criterion.Error);
            if (criterion.WindowStartedAt is { } windowStarted)
                AddCriterionDate(options, criterion, LabelFieldSourceKind.CriterionWindowStartedAt,
                    Facet("RunLabels_FacetWindowStart"), windowStarted);
            AddCriterionDate(options, criterion, LabelFieldSourceKind.CriterionClosedAt,
                Facet("RunLabels_FacetWindowEnd"), criterion.ClosedAt);
            AddCriterionNumber(options, criterion,
                LabelFieldSourceKind.CriterionSamplesEvaluated,
                Facet("RunLabels_FacetSamplesEvaluated"), criterion.SamplesEvaluated);
            AddCriterionNumber(options, criterion, LabelFieldSourceKind.CriterionSamplesOut,
                Facet("RunLabels_FacetSamplesOut"), criterion.SamplesOut);
            AddCriterionNumber(options, criterion,
                LabelFieldSourceKind.CriterionSamplesUnavailable,
                Facet("RunLabels_FacetSamplesUnavailable"), criterion.SamplesUnavailable);
            AddCriterionNumber(options, criterion, LabelFieldSourceKind.CriterionSamplesInvalid,
                Facet("RunLabels_FacetSamplesInvalid"), criterion.SamplesInvalid);
            // An empty channel list becomes null so AddCriterionText skips the option instead of
            // offering an empty value.
            AddCriterionText(options, criterion, LabelFieldSourceKind.CriterionAffectedChannels,
                Facet("RunLabels_FacetAffectedChannels"),
                criterion.AffectedChannelNames.Count == 0
                    ? null : string.Join(", ", criterion.AffectedChannelNames));
            if (criterion.WorstExcursion is { } worst)
                AddCriterionNumber(options, criterion, LabelFieldSourceKind.CriterionWorstExcursion,
                    Facet("RunLabels_FacetWorstDeviation"), worst);
        }
        return options;
    }

    private void AddText(ICollection<FrozenSourceOption> options, LabelFieldSourceKind kind, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            options.Add(Source(kind, label, value, SourceValueShape.Text));
    }

    /// <summary>
    /// Dates are always added, with a preview formatted by the localization service.
    /// </summary>
    private void AddDate(ICollection<FrozenSourceOption> options, LabelFieldSourceKind kind, string label, DateTimeOffset value)
        => options.Add(Source(kind, label, Localization.FormatDateTime(value), SourceValueShape.DateTime));

    /// <summary>
    /// The preview uses the printed form with no decimal override, the same as "as recorded" in
    /// DecimalOptions.
    /// </summary>
    private void AddNumber(ICollection<FrozenSourceOption> options, LabelFieldSourceKind kind, string label, double value)
        => options.Add(Source(kind, label, LabelNumber.Printed(kind, value, null), SourceValueShape.Number));

    private void AddCriterionText(ICollection<FrozenSourceOption> options, RunCriterionResult criterion,
        LabelFieldSourceKind kind, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            options.Add(CriterionSource(criterion, kind, label, value, SourceValueShape.Text));
    }

    private void AddCriterionDate(ICollection<FrozenSourceOption> options, RunCriterionResult criterion,
        LabelFieldSourceKind kind, string label, DateTimeOffset value)
        => options.Add(CriterionSource(
            criterion, kind, label, Localization.FormatDateTime(value), SourceValueShape.DateTime));

    private void AddCriterionNumber(ICollection<FrozenSourceOption> options, RunCriterionResult criterion,
        LabelFieldSourceKind kind, string label, double value)
        => options.Add(CriterionSource(criterion, kind, label,
            LabelNumber.Printed(kind, value, null), SourceValueShape.Number));

    private FrozenSourceOption CriterionSource(
        RunCriterionResult criterion,
        LabelFieldSourceKind kind,
        string label,
        string preview,
        SourceValueShape shape)
        => Source(kind, label, preview, shape, criterion.SourceCriterionId, criterion.CycleIndex);

    /// <summary>
    /// Key is "kind|id|cycle": the kind as its integer value, the id as 32 hex digits without
    /// hyphens, the cycle as an invariant integer, and "-" for a missing part; run-level options
    /// end in "|-|-".
    /// </summary>
    private FrozenSourceOption Source(
        LabelFieldSourceKind kind,
        string label,
        string preview,
        SourceValueShape shape,
        Guid? sourceId = null,
        int? sourceCycleIndex = null)
        => new($"{(int)kind}|{sourceId?.ToString("N") ?? "-"}|{sourceCycleIndex?.ToString(CultureInfo.InvariantCulture) ?? "-"}",
            L["RunLabels_SourceOption", label, OneLine(preview)], kind, sourceId, sourceCycleIndex, shape);

    /// <summary>
    /// Line breaks become spaces and the result is trimmed. Anything over 72 characters is cut to
    /// 71 plus an ellipsis, so an 80-character value shows as 72 characters.
    /// </summary>
    private static string OneLine(string value)
    {
        var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalized.Length > 72 ? normalized[..71] + "…" : normalized;
    }

    internal static string ByteCount(int count, ILocalizationService localization) => 
        ScalarReadout.Number(count, 0, localization);

    private string GeneratedText(RunLabelArtifact artifact) => Localization.FormatDateTime(artifact.GeneratedAt);

    /// <summary>
    /// Shows a marker the way it is written in the template, for example "lot" becomes "{{lot}}".
    /// </summary>
    private static string MarkerText(string marker) => "{{" + marker + "}}";

    private string AttemptWindowText(RunLabelPrintAttempt attempt)
        => attempt.CompletedAt is { } completed
            ? L["RunLabels_AttemptWindow",
                Localization.FormatDateTime(attempt.StartedAt),
                Localization.FormatDateTime(completed)]
            : L["RunLabels_AttemptWindowOpen", Localization.FormatDateTime(attempt.StartedAt)];

    /// <summary>
    /// A generation error wins over any attempt; otherwise the latest attempt by StartedAt, then
    /// Id, decides. No attempts means not sent.
    /// </summary>
    private string ArtifactStatusText(RunLabelArtifact artifact)
    {
        if (!string.IsNullOrWhiteSpace(artifact.GenerationError))
            return L["RunLabels_StatusGenerationFailed"];
        var latest = artifact.Attempts.OrderByDescending(attempt => attempt.StartedAt)
            .ThenByDescending(attempt => attempt.Id)
            .FirstOrDefault();
        return latest is null ? L["RunLabels_StatusNotSent"] : AttemptStatusText(latest.Status);
    }

    /// <summary>
    /// Uses the same latest-attempt choice as ArtifactStatusText so the text and its style agree;
    /// no attempt maps to neutral.
    /// </summary>
    private static string ArtifactStatusClass(RunLabelArtifact artifact)
    {
        if (!string.IsNullOrWhiteSpace(artifact.GenerationError)) return "failed";
        var latest = artifact.Attempts.OrderByDescending(attempt => attempt.StartedAt)
            .ThenByDescending(attempt => attempt.Id)
            .FirstOrDefault();
        return latest?.Status switch
        {
            LabelPrintAttemptStatus.SentToQueue => "sent",
            LabelPrintAttemptStatus.Sending => "uncertain",
            LabelPrintAttemptStatus.Failed => "failed",
            _ => "neutral",
        };
    }

    private string AttemptStatusText(LabelPrintAttemptStatus status) => L[status switch
    {
        LabelPrintAttemptStatus.Sending => "RunLabels_AttemptUncertain",
        LabelPrintAttemptStatus.SentToQueue => "RunLabels_AttemptSent",
        LabelPrintAttemptStatus.Failed => "RunLabels_AttemptFailed",
        _ => "RunLabels_AttemptUnknown",
    }];

    private static string AttemptStatusClass(LabelPrintAttemptStatus status) => status switch
    {
        LabelPrintAttemptStatus.Sending => "uncertain",
        LabelPrintAttemptStatus.SentToQueue => "sent",
        LabelPrintAttemptStatus.Failed => "failed",
        _ => "neutral",
    };

    /// <summary>
    /// Any trigger other than Start shows the completion text.
    /// </summary>
    private string TriggerText(ProcessActionTrigger trigger) => L[trigger switch
    {
        ProcessActionTrigger.Start => "RunLabels_TriggerStart",
        _ => "RunLabels_TriggerCompletion",
    }];

    /// <summary>
    /// These fixed strings become frozen preview values for verdict, outcome and termination, and
    /// are not localized.
    /// </summary>
    private static string VerdictText(RunVerdict verdict) => verdict switch
    {
        RunVerdict.Ok => "OK",
        RunVerdict.Nok => "NOK",
        RunVerdict.Indeterminate => "Indeterminate",
        _ => "None",
    };

    private static string OutcomeText(CriterionOutcome outcome) => outcome switch
    {
        CriterionOutcome.Ok => "OK",
        CriterionOutcome.Nok => "NOK",
        _ => "Indeterminate",
    };

    private static string TerminationText(RunTerminationReason reason) => reason switch
    {
        RunTerminationReason.StopInterlock => "Interlock",
        _ => "None",
    };

    /// <summary>
    /// Every LabelValueFormat value is offered; only DateTime-shaped drafts use the choice.
    /// </summary>
    private IReadOnlyList<FormatOption> DateFormatOptions =>
    [
        .. Enum.GetValues<LabelValueFormat>()
            .Select(format => new FormatOption(format, ProcessOptionNames.For(format, LayerText))),
    ];

    /// <summary>
    /// The empty entry maps to null decimals through SelectDecimalPlaces; the others offer 0 to 9
    /// places, with a singular label for 1.
    /// </summary>
    private IReadOnlyList<DecimalOption> DecimalOptions =>
    [
        new(string.Empty, L["RunLabels_DecimalsAsRecorded"]),
        .. Enumerable.Range(0, 10).Select(places => new DecimalOption(
            places.ToString(CultureInfo.InvariantCulture),
            places == 1 ? L["RunLabels_DecimalPlaceOne"].Value
                : L["RunLabels_DecimalPlaceMany", places].Value)),
    ];

    /// <summary>
    /// InvokeAsync runs the render on the component's dispatcher, whichever thread raised the
    /// event.
    /// </summary>
    private void OnGateChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Re-applying the selection rebuilds the drafts from the refreshed template, so every existing
    /// marker mapping is lost. If the template is gone, the id stays set and no drafts remain.
    /// </summary>
    private void OnTemplatesChanged(object? sender, EventArgs e) => InvokeAsync(() =>
    {
        var selected = _selectedTemplateId;
        _templates = Labels.GetCachedTemplates();
        if (selected is not null) SelectTemplate(selected);
        StateHasChanged();
    });

    /// <summary>
    /// Every handler added here is removed in Dispose; without that, the injected services would
    /// keep this component alive and keep invoking it.
    /// </summary>
    protected override void OnInitialized()
    {
        Gate.Changed += OnGateChanged;
        StationMutations.Changed += OnGateChanged;
        Labels.TemplatesChanged += OnTemplatesChanged;
    }

    public void Dispose()
    {
        Gate.Changed -= OnGateChanged;
        StationMutations.Changed -= OnGateChanged;
        Labels.TemplatesChanged -= OnTemplatesChanged;
        // Cancels any load still running so its reads end quietly instead of writing into a
        // disposed component.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }
}
