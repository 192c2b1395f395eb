/*
 * Lists past acquisition sessions one page at a time with unit and responsible filters, lets the
 * operator check finished runs for deletion, and opens one selected run's full detail. The run
 * detail covers history, metadata, criterion results, occurrence evidence, comments, annotations,
 * chart series and evaluation bands. List reloads are guarded by a generation counter, so only the
 * newest request writes rows. Detail loads are guarded by a selection ticket, so a superseded load
 * commits nothing. Selecting a run clears the previous detail before loading the new one. A live
 * occurrence tick starts only for an active run that is still selected once its load finishes.
 * Static helpers derive command availability and localized tooltip text from plain arguments.
 */
using DomainDaqHistory = Lab.Desktop.Domain.Features.Process.History.DaqHistory;
using DomainDaqSession = Lab.Desktop.Domain.Features.Process.Sessions.DaqSession;
using Serilog;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Navigates past system report previews that persisted both an equipment
/// history session and a process run. The two are deliberately separate
/// aggregates: a session owns timeline data, while a run owns operator-visible
/// process identity. Keeping rendering, selection, and destructive-command
/// state here prevents Programs from carrying unrelated lifecycle machinery
/// and keeps this command-heavy control responsive to localization and live
/// updates.
/// </summary>
public partial class HistoriesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Parses an exact yyyy-MM-dd value and returns local midnight of that day. The parsed DateTime
    /// has Unspecified kind, so DateTimeOffset applies the machine's local offset. Empty or
    /// malformed text yields null, which leaves that side of the range open.
    /// </summary>
    internal static DateTimeOffset? RangeStart(string isoDate)
    {
        return !TryParseIsoDate(isoDate, out var date)
            ? null
            : new DateTimeOffset(date);
    }

    /// <summary>
    /// Returns midnight of the following day, so the end is exclusive and the whole named day is
    /// covered. A date D yields D+1 at 00:00. Invalid text yields null.
    /// </summary>
    internal static DateTimeOffset? RangeEnd(string isoDate)
    {
        return !TryParseIsoDate(isoDate, out var date)
            ? null
            : new DateTimeOffset(date.AddDays(1));
    }

    /// <summary>
    /// Uses invariant culture and an exact pattern, so a month or day without its leading zero
    /// fails. Null input also returns false rather than throwing.
    /// </summary>
    private static bool TryParseIsoDate(string? isoDate, out DateTime date) =>
        DateTime.TryParseExact(isoDate, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);

    /// <summary>
    /// Rebuilds the unit filter choices from every model's units. If fetching the models throws,
    /// the clear is never reached, so the previous choices remain. The failure is reported to the
    /// feed instead of being rethrown, so a list refresh continues.
    /// </summary>
    private async Task LoadUnitFiltersAsync()
    {
        try
        {
            var models = await Acquisition.GetModelsAsync();
            _unitOptions.Clear();
            foreach (var model in models)
            {
                // Units are ordered by their Order value within each model, while the models
                // themselves keep the order the service returned.
                foreach (var unit in model.Units.OrderBy(candidate => candidate.Order))
                {
                    _unitOptions.Add(new Lab.Desktop.Application.Presentation.Process.IdOption(
                        unit.Id,
                        L["Histories_UnitOfModel", model.Name, unit.Name]));
                }
            }
        }
        catch (Exception exception)
        {
            Feed.Report(L["Histories_UnitFilterUnavailable", Refused(exception)],
                isError: true);
        }
    }

    /// <summary>
    /// Builds the responsible choices from the three fixed actors first, then every local user
    /// sorted by display name, ignoring case, in the current culture.
    /// </summary>
    private void LoadResponsibleFilters()
    {
        _responsibleOptions.Clear();
        _responsibleOptions.Add(ResponsibleOption.For(RunActor.Station,
            ActorText(RunActor.Station, L)));
        _responsibleOptions.Add(ResponsibleOption.For(RunActor.Automation,
            ActorText(RunActor.Automation, L)));
        _responsibleOptions.Add(ResponsibleOption.For(RunActor.Agent,
            ActorText(RunActor.Agent, L)));
        foreach (var user in Users.Users.OrderBy(user => user.DisplayName,
                     StringComparer.CurrentCultureIgnoreCase))
        {
            _responsibleOptions.Add(ResponsibleOption.For(
                RunActor.ForUser(user.Id, user.DisplayName),
                user.DisplayName));
        }

        // If the remembered responsible key no longer matches any option, it is reset to empty.
        // This happens, for example, when a user has been removed. Without the reset the query
        // would filter on a key the picker cannot show.
        if (_filterResponsible.Length > 0 && _responsibleOptions.All(option =>
                option.Key != _filterResponsible))
        {
            _filterResponsible = "";
        }
    }

    /// <summary>
    /// Filters are reloaded before the page, so the query built inside RefreshAsync already uses a
    /// pruned responsible filter.
    /// </summary>
    private async Task RefreshListAsync()
    {
        await LoadUnitFiltersAsync();
        LoadResponsibleFilters();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Each call takes a new generation number. A later call raises the counter, so any earlier
        // call that resumes afterwards sees a mismatch and drops its result.
        var generation = ++_loadGeneration;
        DaqSessionPage page;

        try
        {
            page = await Acquisition.GetSessionPageAsync(BuildQuery());
        }
        catch (Exception exception)
        {
            var failure = L["Histories_RunListFailed", Refused(exception)];
            Feed.Report(failure, isError: true);
            // The failure is always reported to the feed, but it replaces the list status only
            // when no newer load has started.
            if (generation == _loadGeneration)
            {
                _listStatus = failure;
            }
            return;
        }

        if (generation != _loadGeneration)
        {
            return;
        }

        // This is a zero-based last page. If PageSize were 25, then 50 matches give (50-1)/25 = 1,
        // that is pages 0 and 1, and 0 matches give page 0.
        var lastPage = page.TotalCount == 0 ? 0 : (page.TotalCount - 1) / PageSize;
        // When deletions or narrower filters leave the current page beyond the end, the page is
        // clamped and the list reloads under a fresh generation. The rows of the out-of-range page
        // are never shown.
        if (_page > lastPage)
        {
            _page = lastPage;
            await RefreshAsync();
            return;
        }

        _runs.Clear();
        _runs.AddRange(page.Runs);
        _matchCount = page.TotalCount;
        _metadataPending = page.MetadataPending;

        // Checked entries for runs on this page are replaced with the fresh objects, so deletion
        // sees current state. Checks held for runs on other pages keep their earlier snapshot.
        foreach (var current in _runs)
        {
            if (_checked.ContainsKey(current.Id))
            {
                _checked[current.Id] = current;
            }
        }

        // The selection is copied to a local so the lambda and comparisons use one consistent
        // value.
        var selected = _selectedHistory;
        if (selected is not null)
        {
            var updated = _runs.FirstOrDefault(candidate => candidate.Id == selected.Id);
            if (updated is not null)
            {
                // A changed state or finish time goes through the property setter, which starts a
                // full reload. Otherwise only the backing field is swapped, so the chart is not
                // torn down.
                if (ReopensOnRefresh(selected, updated))
                {
                    // A run may stop or complete while its page is loading;
                    // its data should appear without a second operator action.
                    SelectedHistory = updated;
                }
                else
                {
                    _selectedHistory = updated;
                }
            }
        }

        // The list status is set only for an empty page. When rows exist, the previous status text
        // is left as it was.
        if (_runs.Count == 0)
        {
            _listStatus = HasActiveFilters
                ? L["Histories_NoRunsMatch"]
                : L["Histories_NoRunsRecorded"];
        }
    }

    /// <summary>
    /// This is the same zero-based last-page formula, applied to the stored match count.
    /// </summary>
    private int LastPage => _matchCount == 0 ? 0 : (_matchCount - 1) / PageSize;
    private bool CanGoPrevious => _page > 0;
    private bool CanGoNext => _page < LastPage;

    private string PagerText
    {
        get
        {
            // Produces one-based bounds. For example, page 2 with PageSize 25, 10 rows and 60
            // matches reads 51 to 60 of 60.
            var first = (_page * PageSize) + 1;
            return L["Histories_PagerRange", first, first + _runs.Count - 1, _matchCount];
        }
    }

    private Task PreviousPageAsync() => GoToPageAsync(_page - 1);
    private Task NextPageAsync() => GoToPageAsync(_page + 1);

    private async Task GoToPageAsync(int page)
    {
        // The requested page is clamped to the valid range. Asking for the page already shown does
        // no reload.
        var target = Math.Clamp(page, 0, LastPage);
        if (target == _page)
        {
            return;
        }
        _page = target;
        await RefreshAsync();
    }

    private int CheckedCount => _checked.Count;
    private bool DeleteBusy => _deleteBusy;

    private bool IsChecked(DomainDaqSession run) => _checked.ContainsKey(run.Id);

    /// <summary>
    /// Any state other than Created, Running or Held counts as finished enough to delete.
    /// </summary>
    internal static bool IsDeletable(DomainDaqSession run) =>
        run.State is not (DaqSessionState.Created
            or DaqSessionState.Running or DaqSessionState.Held);

    /// <summary>
    /// A run can be checked only when the user may manage histories, the station is writable, and
    /// the run is deletable.
    /// </summary>
    private bool CanCheck(DomainDaqSession run) =>
        CanManageHistories && !StationReadOnly && IsDeletable(run);

    private string CheckTooltip(DomainDaqSession run)
    {
        // A station refusal message takes precedence over the state-based explanation.
        return StationRefusal ?? L[IsDeletable(run)
            ? "Histories_SelectForDeletionPurpose"
            : "Histories_UnfinishedRunKept"];
    }

    private string CheckedCountText => CheckedCount == 1
        ? L["Histories_SelectedOne"]
        : L["Histories_SelectedMany", CheckedCount];

    /// <summary>
    /// Unchecking, or asking to check a run that cannot be checked, removes the key. As a result,
    /// no entry can survive for a run that has become ineligible.
    /// </summary>
    private void SetChecked(DomainDaqSession run, bool value)
    {
        if (value && CanCheck(run))
        {
            _checked[run.Id] = run;
        }
        else
        {
            _checked.Remove(run.Id);
        }
    }

    /// <summary>
    /// Adds only the checkable runs on the current page and keeps checks already held from other
    /// pages.
    /// </summary>
    private void CheckPage()
    {
        foreach (var run in _runs.Where(CanCheck))
        {
            _checked[run.Id] = run;
        }
    }

    private void ClearChecked() => _checked.Clear();

    private IReadOnlyList<RunCriterionResult> CriterionResults => _criterionResults;
    private IReadOnlyList<OccurrenceEpisode> EpisodeRows => _occurrenceEpisodes;
    private IReadOnlyList<OccurrenceHistoryRow> OccurrenceRows => _occurrenceRows;

    private void RebuildOccurrenceRows()
    {
        _occurrenceRows = BuildOccurrenceRows(
            _occurrenceEvents,
            _occurrenceObservationSessions,
            L);
    }

    /// <summary>
    /// Reports a change when the counts differ or any Id differs at the same position. The same Ids
    /// in a different order therefore count as moved, while field changes under unchanged Ids do
    /// not.
    /// </summary>
    internal static bool OccurrenceEvidenceMoved(
        IReadOnlyList<RunOccurrenceEvent> shownEvents,
        IReadOnlyList<RunOccurrenceObservationMarker> shownSessions,
        IReadOnlyList<RunOccurrenceEvent> readEvents,
        IReadOnlyList<RunOccurrenceObservationMarker> readSessions)
    {
        if (readEvents.Count != shownEvents.Count
            || readSessions.Count != shownSessions.Count)
        {
            return true;
        }
        for (var index = 0; index < readEvents.Count; index++)
        {
            if (readEvents[index].Id != shownEvents[index].Id)
            {
                return true;
            }
        }
        for (var index = 0; index < readSessions.Count; index++)
        {
            if (readSessions[index].Id != shownSessions[index].Id)
            {
                return true;
            }
        }
        return false;
    }

    private int ObservationSessionCount =>
        OccurrenceObservationSessionOrdering.Count(_occurrenceEvents,
            _occurrenceObservationSessions);

    private string TechnicalTimelineSummary
    {
        get
        {
            var events = _occurrenceEvents.Count;
            var sessions = ObservationSessionCount;
            // Singular and plural forms use separate resource keys, so a count of 1 never reads as
            // a plural.
            var eventsText = events == 1 ? L["Histories_TimelineEventsOne"]
                : L["Histories_TimelineEventsMany", events];
            var sessionsText = sessions == 1 ? L["Histories_TimelineSessionsOne"]
                : L["Histories_TimelineSessionsMany", sessions];
            return L["Histories_TechnicalTimeline", eventsText, sessionsText];
        }
    }
    private IReadOnlyList<RunCommentRow> Comments => _comments;
    private IReadOnlyList<RunAnnotation> Annotations => _annotations;
    private IReadOnlyList<RunMetadataValue> Metadata => _metadata;
    private bool HasMetadata => _metadata.Count > 0;
    private bool HasCriterionResults => _criterionResults.Count > 0;
    /// <summary>
    /// Occurrences count as present when either episodes or built rows exist; raw events alone are
    /// not checked.
    /// </summary>
    private bool HasOccurrences => _occurrenceEpisodes.Count > 0 || OccurrenceRows.Count > 0;
    private bool HasComments => _comments.Count > 0;
    private bool HasAnnotations => _annotations.Count > 0;
    private bool CanExport => _selectedHistory is not null && !_runVerbBusy;
    private bool CanExportXlsx => CanExport;
    /// <summary>
    /// A report needs an inactive selection. GLAB export needs a Completed, Aborted or Failed
    /// state. Plain and XLSX export only need some selection. All of them are blocked while a run
    /// command is busy.
    /// </summary>
    private bool CanGenerateReport => _selectedHistory is { IsActive: false } && !_runVerbBusy;
    private bool CanExportGlab => _selectedHistory is { State: DaqSessionState.Completed
        or DaqSessionState.Aborted or DaqSessionState.Failed } && !_runVerbBusy;

    private bool CanImport => CanImportRun(CanExportData, StationReadOnly, _runVerbBusy);

    /// <summary>
    /// Import depends on export permission, a writable station, and no run command in progress.
    /// </summary>
    internal static bool CanImportRun(bool canExportData,
        bool stationReadOnly, bool runVerbBusy) =>
        canExportData && !stationReadOnly && !runVerbBusy;

    private string ExportTooltip(string purposeKey, bool available)
    {
        return available ? L[purposeKey] : ExportRefusal(_runVerbBusy, _selectedHistory, L);
    }

    /// <summary>
    /// Picks the refusal in a fixed order: a busy command first, then no selection, and otherwise
    /// the run is taken to be still recording.
    /// </summary>
    internal static string ExportRefusal(bool runVerbBusy, DomainDaqSession? selected,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[runVerbBusy
            ? "Histories_AnotherCommandRunning"
            : selected is null ? "Histories_PickRunFirst" : "Histories_RunStillRecording"];
    }

    private string ImportTooltip => ImportHint(StationRefusal, _runVerbBusy, L);

    /// <summary>
    /// A station refusal overrides both the busy hint and the purpose text.
    /// </summary>
    internal static string ImportHint(string? stationRefusal, bool runVerbBusy,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return stationRefusal ?? text[runVerbBusy
            ? "Histories_PreviousCommandRunning"
            : "Histories_ImportPurpose"];
    }
    private bool CanDelete => CanDeleteRun(CanManageHistories, StationReadOnly,
        _deleteBusy, _selectedHistory);

    /// <summary>
    /// All five conditions must hold. A null selection refuses deletion before IsDeletable is
    /// evaluated.
    /// </summary>
    internal static bool CanDeleteRun(bool canManageHistories, bool stationReadOnly,
        bool deleteBusy, DomainDaqSession? selected)
    {
        return canManageHistories && !stationReadOnly && !deleteBusy
            && selected is not null && IsDeletable(selected);
    }

    /// <summary>
    /// Polling can observe that an unfinished run reached a terminal state with
    /// the same durable key. Reopening it preserves chart and command state that
    /// was discarded by a superseded selection replay.
    /// </summary>
    internal static bool ReopensOnRefresh(DomainDaqSession open, DomainDaqSession listed) =>
        open.Id != listed.Id || open.State != listed.State
        || open.FinishedAt is null != listed.FinishedAt is null
        || (open.FinishedAt is not null
            && open.FinishedAt.GetValueOrDefault() != listed.FinishedAt.GetValueOrDefault());

    /// <summary>
    /// Returns null for no run; otherwise it returns the run's Id.
    /// </summary>
    internal static Guid? RecordKey(DomainDaqSession? run) => run?.Id;

    /// <summary>
    /// Assigning the same reference is ignored. Any other value takes a new selection ticket and
    /// starts the load without awaiting it.
    /// </summary>
    private DomainDaqSession? SelectedHistory
    {
        get => _selectedHistory;
        set
        {
            if (ReferenceEquals(value, _selectedHistory))
            {
                return;
            }

            _selectedHistory = value;
            var ticket = _selection.Ask();
            // OnlyOnFaulted guarantees a non-null Exception here. The continuation runs on the
            // default scheduler, and the load's failure reaches the feed instead of going
            // unobserved.
            _ = OnSelectedHistoryChangedAsync(value, ticket)
                .ContinueWith(load => ReportSelectionFailure(
                        load.Exception!.GetBaseException()),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Keeps selection, loading, opening, empty, and open terminal transitions
    /// in one committed order. A failed parent notification or late child must
    /// never leave the command surface and chart orchestrator disagreeing about
    /// which run owns them.
    /// </summary>
    private async Task OnSelectedHistoryChangedAsync(DomainDaqSession? value, long ticket)
    {
        // Clearing the selection stops the live tick, drops the run-alone request, empties the
        // detail, and re-renders with a status that says no run is selected.
        if (value is null)
        {
            StopLiveOccurrenceTick();
            _runAloneRequested = false;
            ClearRunDetail();
            _status = L["Histories_NoRunSelectedStatus"];
            await InvokeAsync(StateHasChanged);
            return;
        }

        await OpenAsync(value, ticket);
    }

    private async Task OpenAsync(DomainDaqSession session, long ticket)
    {
        // Tear down BEFORE opening so the replay lands on an empty feed.
        StopLiveOccurrenceTick();
        ClearRunDetail();
        _status = L["Histories_OpeningRun", session.Name];

        try
        {
            await LoadAsync(session, ticket);
        }
        catch (Exception exception)
        {
            // A failure from a superseded load is ignored, so it cannot clear a newer selection.
            if (!_selection.IsNewest(ticket))
            {
                return;
            }

            // The backing field is cleared directly, which avoids the setter and therefore avoids
            // starting another load.
            _selectedHistory = null;
            ClearRunDetail();
            _status = L["Histories_CouldNotOpen", session.Name, Refused(exception)];
            Feed.Report(_status, isError: true);
        }
        // Re-renders after a successful or newest-failed load. A stale load that returned early
        // inside LoadAsync still re-renders, but by then it has written nothing.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Resets every piece of per-run state and the chart. The occurrence rows are rebuilt from the
    /// now-empty lists, so they end up empty as well.
    /// </summary>
    private void ClearRunDetail()
    {
        _runHistory = null;
        _metadata.Clear();
        _runStart = null;
        _series.Clear();
        _criterionResults.Clear();
        _occurrenceEpisodes.Clear();
        _occurrenceEvents.Clear();
        _occurrenceObservationSessions.Clear();
        RebuildOccurrenceRows();
        _comments.Clear();
        _newCommentText = string.Empty;
        _annotations.Clear();
        _newAnnotationText = string.Empty;
        _newAnnotationTimeText = string.Empty;
        _labelChoices.Clear();
        _labelCommandId = null;
        // Start each selection without channels.
        _chartSource.Set([], [], [], null);
        _chartSource.SetBands([]);
    }

    private void ReportSelectionFailure(Exception exception)
    {
        Feed.Report(L["Histories_OpeningFailed", Refused(exception)], isError: true);
    }

    /// <summary>
    /// All reads are awaited one after another into locals, and nothing is written until the ticket
    /// check passes. A load overtaken by a newer selection therefore leaves the state untouched.
    /// </summary>
    private async Task LoadAsync(DomainDaqSession session, long ticket)
    {
        var history = await Acquisition.GetHistoryAsync(session);
        var metadata = await Acquisition.GetRunMetadataAsync(session);
        var criteria = await Acquisition.GetCriterionResultsAsync(session);
        var occurrenceEvidence = await OccurrenceEpisodes.GetOccurrenceEvidenceAsync(
            session,
            DateTimeOffset.UtcNow,
            CancellationToken.None);
        var comments = (await Acquisition.GetCommentsAsync(session))
            .Select(comment => CreateCommentRow(session, comment))
            .ToList();
        var annotations = await Acquisition.GetAnnotationsAsync(session);
        var models = await Acquisition.GetModelsAsync();
        // Channel scope and material changes remain private domain language.
        // The chart adapter consumes a named presentation projection instead,
        // which keeps the component independent of that storage mapping.
        var projection = await RunSeriesLoader.LoadAsync(Acquisition, session);

        // Only the newest ticket may commit. Because OpenAsync cleared the lists first, the
        // AddRange calls below fill empty collections.
        if (!_selection.IsNewest(ticket))
        {
            return;
        }

        _runHistory = history;
        _metadata.AddRange(metadata);
        _criterionResults.AddRange(criteria);
        _occurrenceEvents.AddRange(occurrenceEvidence.Events);
        _occurrenceObservationSessions.AddRange(
            occurrenceEvidence.ObservationSessions);
        // The rows need both the events and the observation sessions, so they are rebuilt only
        // after both have been added.
        RebuildOccurrenceRows();
        _occurrenceEpisodes.AddRange(occurrenceEvidence.Episodes);
        _comments.AddRange(comments);
        _annotations.AddRange(annotations);
        LoadLabelChoices(session, models);
        _series.AddRange(projection.Series);
        _runStart = projection.RunStart;
        _chartSource.Presentation = projection.Presentation;
        // Loaded series mean viewing. With no series, a running session reads as recording and
        // anything else reads as having no data.
        _status = _series.Count > 0
            ? L["Histories_StatusViewing", session.Name]
            : session.IsRunning
                ? L["Histories_StatusRecording", session.Name]
                : L["Histories_StatusNoData", session.Name];

        // The chart receives the lists after they are filled, together with the projection's run
        // start.
        _chartSource.Set(_series, _annotations, _comments, _runStart);
        // The chart's built-in range band means "the right-hand series' faults
        // are here", which is wrong across different measurement ranges
        // (every temperature sensor lies outside one shared pair of lines
        // while command method criteria gate the run). The selection's full
        // condition group overlays instead: one band per criterion, its
        // sensor drawn and its range filled in that sensor's color. Any
        // read failure shows no band at all (see
        // EvaluationBandBuilder for why no partial result is drawn).
        _chartSource.SetBands(
            EvaluationBandBuilder.ForProcedure(
                Acquisition,
                session.ProcedureId));

        // The tick starts only if the selection still refers to this session by Id once the load
        // has finished.
        if (_selectedHistory?.Id == session.Id)
        {
            StartLiveOccurrenceTick(session);
        }
    }

    /// <summary>
    /// An inactive session gets no tick. The token source is kept so that StopLiveOccurrenceTick
    /// can cancel the loop later.
    /// </summary>
    private void StartLiveOccurrenceTick(DomainDaqSession session)
    {
        if (!session.IsActive)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _liveOccurrenceTickCts = cts;
        _ = LiveOccurrenceTickAsync(session, cts.Token);
    }

    /// <summary>
    /// Cancels, disposes and forgets the token source. With no tick running, each call does
    /// nothing.
    /// </summary>
    private void StopLiveOccurrenceTick()
    {
        _liveOccurrenceTickCts?.Cancel();
        _liveOccurrenceTickCts?.Dispose();
        _liveOccurrenceTickCts = null;
    }

    private string FormatStarted(DomainDaqSession run) => Localization.FormatDateTime(run.StartedAt);

    private string RunListSubline(DomainDaqSession run)
    {
        return L["Histories_RunListSubline", RunListLead(run, L), FormatStarted(run)];
    }

    /// <summary>
    /// Lists the state and who started the run, and inserts the termination label only when one
    /// exists.
    /// </summary>
    internal static string RunListLead(DomainDaqSession run, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(text);

        // The interlock cause is the one fact the run's own timestamps cannot
        // imply; every other termination reads "ended" alone.
        var termination = TerminationLabel(run, text);
        return termination is null
            ? text["Histories_RunListLead", StateText(run.State, text), StartedByText(run, text)]
            : text["Histories_RunListLeadEnded", StateText(run.State, text), termination,
                StartedByText(run, text)];
    }

    /// <summary>
    /// Only an interlock stop yields a label; every other termination reason returns null.
    /// </summary>
    internal static string? TerminationLabel(DomainDaqSession run, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(text);
        return run.TerminationReason == RunTerminationReason.StopInterlock
            ? text["Histories_Interlock"].Value
            : null;
    }

    /// <summary>
    /// Names the one machine-classified reason a failed run stopped. Failure is
    /// distinct from cancellation and interlock, so its cause says what broke
    /// rather than that someone stopped it.
    /// </summary>
    internal static string? FailureReason(DomainDaqSession run,
        IStringLocalizer layerText)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(layerText);
        // Returns null unless the run failed and recorded a cause.
        return run is { State: DaqSessionState.Failed, FailureCause: { } cause }
            ? RunFailureCauseText.For(cause, layerText)
            : null;
    }
}
