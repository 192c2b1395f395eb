/*
 * Turns saved-run data for the histories panel into display text (session states, actors,
 * verdicts, episode timings, occurrence history rows), mostly by picking localized resource keys.
 * The static helpers take an IStringLocalizer as a parameter, so they can be called without a
 * component instance. The instance helpers use the component's own L, LayerText and Localization.
 * BuildOccurrenceRows merges event rows with separator rows for later observation sessions into
 * one sorted timeline. Comment edits and additions go through Acquisition, then rebuild _comments
 * and pass them with _series, _annotations and _runStart to _chartSource, so the chart shows the
 * current notes.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class HistoriesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Builds the evidence summary with LayerText, the same text source the other per-layer labels
    /// in this panel use.
    /// </summary>
    private string EvidenceText(RunCriterionResult result) =>
        CriterionEvidenceFormatter.Summary(result, LayerText);

    private string PhaseText(RunCommentRow row) => row.Phase(LayerText);

    internal static string StateText(DaqSessionState state, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Any state not listed here, Failed included, falls through to the failed key.
        return text[state switch
        {
            DaqSessionState.Running => "Histories_StateRunning",
            DaqSessionState.Held => "Histories_StateHeld",
            DaqSessionState.Saving => "Histories_StateSaving",
            DaqSessionState.Completed => "Histories_StateCompleted",
            DaqSessionState.Aborted => "Histories_StateAborted",
            _ => "Histories_StateFailed",
        }];
    }

    internal static string ActorText(RunActor actor, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A user actor with a blank name gets the generic user label, and any kind not listed
        // shows as the station. The ternary needs .Value so that both of its branches are strings.
        return actor.Kind switch
        {
            RunActorKind.User => string.IsNullOrWhiteSpace(actor.UserName)
                ? text["Histories_ActorUser"].Value
                : actor.UserName,
            RunActorKind.Automation => text["Histories_ActorAutomation"],
            RunActorKind.Agent => text["Histories_ActorAgent"],
            _ => text["Histories_ActorStation"],
        };
    }

    private static string StartedByText(DaqSession run, IStringLocalizer text) =>
        ActorText(run.StartedBy, text);

    internal static string StoppedByText(DaqSession run, DaqHistory? history, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(text);

        // The order of checks matters: an active run has no stopper yet, a recorded stopper
        // outranks the termination reason, and only when neither applies do the interlock and
        // failed/ended texts decide.
        if (run.IsActive)
        {
            return text["Histories_StillRecording"];
        }

        if (history?.StoppedBy is { } stoppedBy)
        {
            return ActorText(stoppedBy, text);
        }

        if (run.TerminationReason == RunTerminationReason.StopInterlock)
        {
            return text["Histories_Interlock"];
        }

        return text[run.State == DaqSessionState.Failed ? "Histories_NobodyRunFailed" : "Histories_NobodyEndedItself"];
    }

    private string ImportedInfo(DaqSession run)
    {
        // Both placeholders are filled even when the import data is missing, so the format string
        // always receives two arguments.
        var at = run.ImportedAt is { } importedAt
            ? Localization.FormatDateTime(importedAt)
            : L["Histories_UnknownDate"].Value;
        var file = string.IsNullOrWhiteSpace(run.ImportedFileName)
            ? L["Histories_UnknownFile"].Value
            : run.ImportedFileName;
        return L["Histories_ImportedFrom", at, file];
    }

    internal static string VerdictLabel(RunVerdict verdict, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return text[verdict switch
        {
            RunVerdict.Ok => "Histories_VerdictOk",
            RunVerdict.Nok => "Histories_VerdictNok",
            RunVerdict.Indeterminate => "Histories_VerdictIndeterminate",
            _ => "Histories_VerdictNothing",
        }];
    }

    private string DateTimeText(DateTimeOffset at) => Localization.FormatDateTime(at);

    internal static string WorstText(RunCriterionResult result, ILocalizationService localization) =>
        CriterionEvidenceFormatter.Worst(result, localization);

    /// <summary>
    /// An episode without a start instant shows a placeholder instead of a formatted date.
    /// </summary>
    private string EpisodeStartText(OccurrenceEpisode episode) =>
        episode.StartedAt is { } startedAt
            ? DateTimeText(startedAt)
            : L["Histories_UnknownInstant"];

    /// <summary>
    /// Any outcome other than Ok or Nok is shown as indeterminate.
    /// </summary>
    private string OutcomeName(RunCriterionResult result) => result.Outcome switch
    {
        CriterionOutcome.Ok => L["Histories_VerdictOk"],
        CriterionOutcome.Nok => L["Histories_VerdictNok"],
        _ => L["Histories_VerdictIndeterminate"],
    };

    private string TransitionName(OccurrenceHistoryRow row)
    {
        // Separator rows are labelled as a session start whatever their event data holds.
        if (row.IsBoundary)
        {
            return L["Histories_SessionStart"];
        }

        // A non-boundary row without an event yields empty text, and any event kind not listed
        // reads as activated.
        return row.Event?.Kind switch
        {
            null => string.Empty,
            OccurrenceEventKind.Cleared => L["Histories_TransitionCleared"],
            OccurrenceEventKind.Unavailable => L["Histories_TransitionUnavailable"],
            OccurrenceEventKind.Restored => L["Histories_TransitionRestored"],
            _ => L["Histories_TransitionActivated"],
        };
    }

    /// <summary>
    /// Separator rows carry no event, so their severity cell stays empty.
    /// </summary>
    private string EventSeverityName(OccurrenceHistoryRow row) =>
        row.Event is { } entry
            ? ProcessOptionNames.For(entry.Severity, LayerText)
            : string.Empty;

    // An ended episode carries the instant it ended; a still-active one shows no ending suffix.
    private string EpisodeEndStatusText(OccurrenceEpisode episode)
    {
        var status = OccurrenceEpisodePresentation.StatusText(episode.Status, LayerText);
        // An ended episode that has no EndedAt also falls back to the bare status text.
        if (episode.Status == OccurrenceEpisodeStatus.Active || episode.EndedAt is not { } endedAt)
        {
            return status;
        }

        return L["Histories_EpisodeEnded", DateTimeText(endedAt), status];
    }

    private string EpisodeActiveTimeText(OccurrenceEpisode episode) =>
        OccurrenceEpisodePresentation.ActiveDurationText(episode, LayerText, DateTimeOffset.UtcNow);

    private string EpisodeUnavailableTimeText(OccurrenceEpisode episode) =>
        OccurrenceEpisodePresentation.UnavailableDurationText(episode, LayerText);

    /// <summary>
    /// Active episodes and the three uncertain statuses get a row class name, and every other
    /// status gets none.
    /// </summary>
    private static string EpisodeStatusClass(OccurrenceEpisode episode) => episode.Status switch
    {
        OccurrenceEpisodeStatus.Active => "active",
        OccurrenceEpisodeStatus.Interrupted or OccurrenceEpisodeStatus.Incomplete
            or OccurrenceEpisodeStatus.Inconsistent => "uncertain",
        _ => string.Empty,
    };

    internal static IReadOnlyList<OccurrenceHistoryRow> BuildOccurrenceRows(
        IReadOnlyList<RunOccurrenceEvent> events,
        IReadOnlyList<RunOccurrenceObservationMarker> observationSessions,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(observationSessions);
        ArgumentNullException.ThrowIfNull(text);

        // Keeps one marker per (occurrence, observation). Positive sequences sort first and zero
        // or negative ones last, with Id breaking ties. For example, sequences 0, 3 and 2 select
        // the marker with 2.
        var markersByObservation = observationSessions
            .GroupBy(marker => (marker.OccurrenceId, marker.ObservationId))
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(marker => marker.Sequence > 0 ? marker.Sequence : long.MaxValue)
                    .ThenBy(marker => marker.Id)
                    .First());
        var laterSessions = OccurrenceObservationSessionOrdering.LaterSessions(events, observationSessions);
        var timelinePositions = OccurrenceObservationSessionOrdering.TimelinePositions(events, observationSessions);
        // Each occurrence is named after its latest event, so separators show its most recent
        // name.
        var occurrenceNames = events.GroupBy(entry => entry.OccurrenceId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(entry => entry.At).Last().OccurrenceName);
        var rows = events.Select(OccurrenceHistoryRow.ForEvent).ToList();

        // A stored marker is preferred for a separator. Otherwise the session's earliest event (by
        // At, then ObservationSequence) supplies the data. If neither exists, that session gets no
        // separator.
        foreach (var key in laterSessions)
        {
            if (markersByObservation.TryGetValue(key, out var marker))
            {
                rows.Add(OccurrenceHistoryRow.Separator(
                    marker.OccurrenceId,
                    marker.ObservationId,
                    marker.ObservationStartedAt,
                    occurrenceNames.GetValueOrDefault(marker.OccurrenceId),
                    ObservationBoundaryText(marker.ObservationReason, text)));
                continue;
            }

            var firstEvent = events.Where(entry => entry.OccurrenceId == key.OccurrenceId && entry.ObservationId == key.ObservationId)
                .OrderBy(entry => entry.At)
                .ThenBy(entry => entry.ObservationSequence)
                .FirstOrDefault();
            if (firstEvent is not null)
            {
                rows.Add(OccurrenceHistoryRow.Separator(
                    firstEvent.OccurrenceId,
                    firstEvent.ObservationId,
                    firstEvent.ObservationStartedAt,
                    firstEvent.OccurrenceName,
                    ObservationBoundaryText(firstEvent.ObservationReason, text)));
            }
        }

        var ordered = new List<OccurrenceHistoryRow>();
        // Every row's (OccurrenceId, ObservationId) must be present in timelinePositions, because
        // the indexer throws for a missing key. Within equal keys, a boundary row sorts ahead of
        // that session's events.
        ordered.AddRange(rows
            .OrderBy(row => TimelineAt(row, timelinePositions))
            .ThenBy(row => row.OccurrenceId)
            .ThenBy(row => timelinePositions[(row.OccurrenceId, row.ObservationId)].Position)
            .ThenBy(row => row.IsBoundary ? 0 : 1)
            .ThenBy(row => row.ObservationId)
            .ThenBy(row => row.Event?.ObservationSequence ?? 0)
            .ThenBy(row => row.Event?.Id ?? Guid.Empty));
        return ordered;
    }

    private static DateTimeOffset TimelineAt(OccurrenceHistoryRow row,
        IReadOnlyDictionary<(Guid OccurrenceId, Guid ObservationId), (int Position, DateTimeOffset At)> positions)
    {
        var observation = positions[(row.OccurrenceId, row.ObservationId)];
        // A row is never placed before its observation's timeline instant. For example, an event
        // at 10:00 in an observation placed at 10:05 sorts at 10:05.
        return row.At > observation.At ? row.At : observation.At;
    }

    /// <summary>
    /// Any reason not listed reads as the run's own session.
    /// </summary>
    private static string ObservationBoundaryText(
        OccurrenceObservationReason reason,
        IStringLocalizer text) => reason switch
        {
            OccurrenceObservationReason.RunResumed => text["Histories_SessionAfterResume"],
            OccurrenceObservationReason.OutsideRunResumed => text["Histories_SessionOutsideRun"],
            OccurrenceObservationReason.DefinitionChanged => text["Histories_SessionAfterDefinition"],
            OccurrenceObservationReason.WatcherStarted => text["Histories_SessionAfterWatcher"],
            _ => text["Histories_SessionOfRun"],
        };

    /// <summary>
    /// Each row gets an edit callback bound to this session and a predicate that decides whether
    /// editing is offered.
    /// </summary>
    private RunCommentRow CreateCommentRow(DaqSession session, RunComment comment) =>
        new(comment,
            async (row, text) =>
            {
                try
                {
                    // On failure the error is reported first, and the reload below only tries to
                    // resync the view with the store.
                    await Acquisition.UpdateCommentAsync(session, row.Comment.Id, text);
                }
                catch (Exception exception)
                {
                    ReportMutationFailure(L["Histories_CommentUpdateFailed"], exception);

                    // Replace the visible comment set with the stored one when the store can be
                    // read. If that reload is refused too, the reported persistence error remains
                    // the primary fact and the view keeps its current snapshot.
                    try
                    {
                        await ReloadCommentsAfterRejectedUpdateAsync(session);
                    }
                    catch (Exception reloadException)
                    {
                        ReportMutationFailure(L["Histories_CommentReloadFailed"], reloadException);
                    }
                }
            },
            // A note edit writes the run record, so it is held back where the station refuses writes.
            () => CanManageHistories && !StationReadOnly);

    private async Task ReloadCommentsAfterRejectedUpdateAsync(DaqSession session)
    {
        // The store is read outside the render context, and the resulting list is applied inside
        // InvokeAsync.
        var durable = await Acquisition.GetCommentsAsync(session);
        await InvokeAsync(() =>
        {
            // The refresh returned to the caller does not cancel an already queued
            // continuation. Require the same saved run to be selected at resume time,
            // not merely at capture time.
            if (_selectedHistory?.Id != session.Id)
            {
                return;
            }

            // Rows are rebuilt through CreateCommentRow so that each row's callback again targets
            // this session.
            _comments.Clear();
            foreach (var comment in durable)
            {
                _comments.Add(CreateCommentRow(session, comment));
            }

            // The chart source is given the new comment list, because it does not pick up changes
            // made to _comments.
            _chartSource.Set(_series, _annotations, _comments, _runStart);
            StateHasChanged();
        });
    }

    /// <summary>
    /// A blank note gives null rather than an empty string, so callers can skip the tooltip.
    /// </summary>
    internal static string? CommentTooltip(string note) =>
        string.IsNullOrWhiteSpace(note) ? null : note;

    private bool HasCommentText => !string.IsNullOrWhiteSpace(_newCommentText);

    /// <summary>
    /// The title explains the empty-note case, where pressing the button adds nothing.
    /// </summary>
    private string AddCommentTitle => L[HasCommentText ? "Histories_AddNotePurpose" : "Histories_AddNoteEmpty"];

    private async Task AddCommentAsync()
    {
        // Needs the management right, a selected run and non-blank text, otherwise the press does
        // nothing.
        if (!CanManageHistories || _selectedHistory is not { } session || string.IsNullOrWhiteSpace(_newCommentText))
        {
            return;
        }

        // The gate is checked again at press time, not only when this branch last rendered; a
        // refused write leaves the typed text in place so nothing typed is lost.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed))
        {
            return;
        }

        try
        {
            // With no operator, the actor gets a null id and name, and ActorText then shows the
            // generic user label.
            var comment = await Acquisition.AddCommentAsync(
                session, _newCommentText, RunActor.ForUser(Gate.Operator?.Id, Gate.Operator?.DisplayName));
            _comments.Add(CreateCommentRow(session, comment));
            // The typed text is cleared only after the store accepts the comment, so a failed add
            // keeps it for another try.
            _newCommentText = string.Empty;
            _chartSource.Set(_series, _annotations, _comments, _runStart);
        }
        catch (Exception exception)
        {
            ReportMutationFailure(L["Histories_CommentFailed"], exception);
        }
    }

    internal static string AnnotationTimeRefusal(IStringLocalizer text, DecimalSeparatorStyle separator)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Both annotation texts embed an example time written with the decimal separator style
        // passed in.
        return text["Histories_AnnotationTimeRefusal", AnnotationTimeExample(separator)];
    }

    internal static string AnnotationTimePurpose(IStringLocalizer text, DecimalSeparatorStyle separator)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Histories_AnnotationTimePurpose", AnnotationTimeExample(separator)];
    }
}
