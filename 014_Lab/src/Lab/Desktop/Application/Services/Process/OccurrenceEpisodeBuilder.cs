/*
 * Turns occurrence events from run or journal sources into a time-ordered list of episodes, each
 * pairing an activation with its clearing and carrying a status, durations and signal-loss facts.
 * Build removes duplicate events by EventId, groups them per (OccurrenceId, ObservationId)
 * observation, and flags observations whose events or session markers disagree. BuildObservation
 * then replays each observation's events in sequence order through ActivationTracker instances,
 * and BuildEpisode turns each tracker into an OccurrenceEpisode using the live snapshots, Now and
 * the run-end time from the options. Last, confirmed active snapshots that no built episode covers
 * get a synthesized episode.
 */
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Process;

public static class OccurrenceEpisodeBuilder
{
    /// <summary>
    /// Run events are converted and the observation markers are kept, so a start time or reason
    /// that disagrees between a marker and the events also flags the observation.
    /// </summary>
    public static IReadOnlyList<OccurrenceEpisode> BuildRun(
        IEnumerable<RunOccurrenceEvent> events,
        IEnumerable<RunOccurrenceObservationMarker> markers,
        OccurrenceEpisodeBuildOptions options)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(markers);

        return Build(events.Select(OccurrenceEpisodeEvent.FromRun), markers, options);
    }

    /// <summary>
    /// Journal input has no markers, so only the events' own session start and reason are compared
    /// with each other.
    /// </summary>
    public static IReadOnlyList<OccurrenceEpisode> BuildJournal(
        IEnumerable<OccurrenceEvent> events,
        OccurrenceEpisodeBuildOptions options)
    {
        ArgumentNullException.ThrowIfNull(events);

        return Build(
            events.Select(OccurrenceEpisodeEvent.FromJournal),
            Array.Empty<RunOccurrenceObservationMarker>(),
            options);
    }

    public static IReadOnlyList<OccurrenceEpisode> Build(
        IEnumerable<OccurrenceEpisodeEvent> events,
        OccurrenceEpisodeBuildOptions options)
    {
        return Build(events, Array.Empty<RunOccurrenceObservationMarker>(), options);
    }

    public static IReadOnlyList<OccurrenceEpisode> Build(
        IEnumerable<OccurrenceEpisodeEvent> events,
        IEnumerable<RunOccurrenceObservationMarker> markers,
        OccurrenceEpisodeBuildOptions options)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(markers);
        // Options are checked only here, because the BuildRun and BuildJournal wrappers pass them
        // on unchecked.
        ArgumentNullException.ThrowIfNull(options);

        // Materialized once because the input is enumerated several times below.
        List<OccurrenceEpisodeEvent> orderedInput = events.ToList();
        List<RunOccurrenceObservationMarker> markerList = markers.ToList();
        // Events that share an EventId but are not equal flag every observation key they touch;
        // fully equal copies flag nothing. For example, two copies of event E, one under key A and
        // one under key B, flag both A and B.
        HashSet<(Guid OccurrenceId, Guid ObservationId)> inconsistentObservations = orderedInput
            .GroupBy(evidence => evidence.EventId)
            .Where(group => group.Distinct().Skip(1).Any())
            .SelectMany(group => group.Select(evidence => (evidence.OccurrenceId, evidence.ObservationId)))
            .ToHashSet();
        // DistinctBy keeps the first copy of each EventId in input order, so a conflicting later
        // copy is dropped after the step above has flagged it.
        List<OccurrenceEpisodeEvent> deduplicated = orderedInput.DistinctBy(evidence => evidence.EventId).ToList();
        // Groups come out in the order each observation key first appears in the input.
        List<IGrouping<(Guid OccurrenceId, Guid ObservationId), OccurrenceEpisodeEvent>> observations = deduplicated
            .GroupBy(evidence => (evidence.OccurrenceId, evidence.ObservationId))
            .ToList();
        // A key is flagged when its kept events and markers together show more than one (start
        // time, reason) pair. For example, an event started at 09:00 and a marker started at 09:05
        // for the same key flag that key.
        HashSet<(Guid OccurrenceId, Guid ObservationId)> inconsistentObservationSessions = deduplicated
            .Select(evidence => new ObservationSessionEvidence(
                evidence.OccurrenceId,
                evidence.ObservationId,
                evidence.ObservationStartedAt,
                evidence.ObservationReason))
            .Concat(markerList.Select(marker => new ObservationSessionEvidence(
                marker.OccurrenceId,
                marker.ObservationId,
                marker.ObservationStartedAt,
                marker.ObservationReason)))
            .GroupBy(session => (session.OccurrenceId, session.ObservationId))
            .ToList()
            .Where(group => group
                .Select(session => (session.ObservationStartedAt, session.ObservationReason))
                .Distinct()
                .Skip(1)
                .Any())
            .Select(group => group.Key)
            .ToHashSet();
        // Keys returned by the session ordering helper become the second flag passed to
        // BuildObservation.
        HashSet<(Guid OccurrenceId, Guid ObservationId)> orderedObservationIds = OccurrenceObservationSessionOrdering
            .BuildSessionsWithLaterSet(deduplicated, markerList)
            .ToHashSet();

        List<OccurrenceEpisode> episodes = new();

        foreach (IGrouping<(Guid OccurrenceId, Guid ObservationId), OccurrenceEpisodeEvent> observation in observations)
        {
            // Within a run, a key is also flagged when a live snapshot reports the same occurrence
            // under a different observation id; outside a run this check is skipped.
            if (!options.IsOutsideRun &&
                options.CurrentObservations.Any(current =>
                    current.OccurrenceId == observation.Key.OccurrenceId &&
                    current.ObservationId != observation.Key.ObservationId))
            {
                orderedObservationIds.Add(observation.Key);
            }

            // The third argument forces every episode of the observation to Interrupted. The
            // fourth only turns episodes that are still open into Interrupted.
            episodes.AddRange(BuildObservation(
                observation,
                options,
                inconsistentObservations.Contains(observation.Key) || inconsistentObservationSessions.Contains(observation.Key),
                orderedObservationIds.Contains(observation.Key)));
        }

        // Second pass: a confirmed, active live snapshot may need a synthesized episode when the
        // event history does not already account for it.
        foreach (OccurrenceObservationSnapshot current in options.CurrentObservations
            .Where(current => current.HasConfirmedCondition && current.IsActive))
        {
            // Snapshots without a start, a non-blank name or a severity cannot fill the episode's
            // required fields, so they are skipped.
            if (current.ActiveSince is null ||
                string.IsNullOrWhiteSpace(current.OccurrenceName) ||
                current.Severity is null)
            {
                continue;
            }

            DateTimeOffset startedAt = current.ActiveSince.Value;
            List<OccurrenceEpisode> observationEpisodes = episodes
                .Where(episode => episode.OccurrenceId == current.OccurrenceId &&
                                  episode.ObservationId == current.ObservationId)
                .ToList();
            // The snapshot counts as covered by any Active or Inconsistent episode, by any episode
            // without an end (Interrupted and Incomplete ones included), or by one ending after
            // ActiveSince. So an episode is synthesized only when the key has no episodes, or all
            // of them ended at or before ActiveSince.
            if (observationEpisodes.Any(episode => episode.Status == OccurrenceEpisodeStatus.Active ||
                                                  episode.Status == OccurrenceEpisodeStatus.Inconsistent) ||
                observationEpisodes.Any(episode => episode.EndedAt is null || episode.EndedAt > startedAt))
            {
                continue;
            }

            // With ActiveSince 10:00 and Now 10:30 the episode is Active, ends at 10:30 and lasts
            // 30 minutes. A start later than Now gives an Interrupted episode with no end or
            // duration, not a negative duration.
            bool isActive = options.Now >= startedAt;
            // Synthesized episodes have no Activation or Clearing and always report incomplete
            // signal coverage.
            episodes.Add(new OccurrenceEpisode
            {
                OccurrenceId = current.OccurrenceId,
                ObservationId = current.ObservationId,
                OccurrenceName = current.OccurrenceName,
                Message = current.Message,
                Severity = current.Severity.Value,
                StartedAt = startedAt,
                EndedAt = isActive ? options.Now : null,
                Status = isActive ? OccurrenceEpisodeStatus.Active : OccurrenceEpisodeStatus.Interrupted,
                ActiveDuration = isActive ? options.Now - startedAt : null,
                UnavailableDuration = null,
                HadSignalLoss = current.IsUnavailable,
                HasIncompleteSignalCoverage = true,
                IsCurrentlyUnavailable = current.IsUnavailable
            });
        }

        // Clearing-only episodes sort by their clearing time. Ties break by activation or clearing
        // sequence, so synthesized episodes, which have neither, come last among equal start
        // times.
        return [.. episodes
            .OrderBy(episode => episode.StartedAt ?? episode.Clearing?.At ?? DateTimeOffset.MinValue)
            .ThenBy(episode => episode.Activation?.ObservationSequence ?? episode.Clearing?.ObservationSequence ?? long.MaxValue)];
    }

    private static IReadOnlyList<OccurrenceEpisode> BuildObservation(
        IGrouping<(Guid OccurrenceId, Guid ObservationId), OccurrenceEpisodeEvent> observation,
        OccurrenceEpisodeBuildOptions options,
        bool hasInconsistentObservationSession,
        bool hasInconsistentObservation)
    {
        // Sequence is the main key; time and EventId only break ties, so the order is stable for
        // equal sequences.
        List<OccurrenceEpisodeEvent> events = observation
            .OrderBy(evidence => evidence.ObservationSequence)
            .ThenBy(evidence => evidence.At)
            .ThenBy(evidence => evidence.EventId)
            .ToList();
        // Any of these marks the whole observation as interrupted: a non-positive or repeated
        // sequence, an event before its session start, more than one session start or reason, or
        // time going backwards in sequence order. For example, sequence 1 at 10:05 followed by
        // sequence 2 at 10:00.
        bool wasInterrupted = hasInconsistentObservationSession ||
                            events.Any(evidence => evidence.ObservationSequence <= 0) ||
                            events.Any(evidence => evidence.At < evidence.ObservationStartedAt) ||
                            events.GroupBy(evidence => evidence.ObservationSequence).Any(group => group.Count() > 1) ||
                            events.Select(evidence => evidence.ObservationStartedAt).Distinct().Skip(1).Any() ||
                            events.Select(evidence => evidence.ObservationReason).Distinct().Skip(1).Any() ||
                            (events.Zip(events.Skip(1))
                                .Any(pair => pair.Second.At < pair.First.At));

        // Trackers are kept in creation order; current is the one still waiting for its clearing,
        // or null.
        List<ActivationTracker> episodes = new();
        ActivationTracker? current = null;

        foreach (OccurrenceEpisodeEvent evidence in events)
        {
            switch (evidence.Kind)
            {
                case OccurrenceEventKind.Activated:
                    // A second activation before any clearing leaves the earlier tracker in the
                    // list with no clearing and flags the observation.
                    if (current is not null)
                    {
                        wasInterrupted = true;
                        current = null;
                    }

                    current = new ActivationTracker(evidence);
                    episodes.Add(current);
                    break;

                case OccurrenceEventKind.Cleared:
                    // A clearing with no open activation becomes its own clearing-only tracker.
                    if (current is null)
                    {
                        wasInterrupted = true;
                        episodes.Add(ActivationTracker.FromClearing(evidence));
                        break;
                    }

                    // A clearing that is earlier than its activation closes nothing. The clearing
                    // is discarded and the tracker stays without one.
                    if (evidence.At < current.Activation!.At)
                    {
                        wasInterrupted = true;
                        current = null;
                        break;
                    }

                    current.SetClearing(evidence);
                    current = null;
                    break;

                case OccurrenceEventKind.Unavailable:
                    // Signal loss while no activation is open is ignored.
                    current?.MarkSignalLoss(evidence.At);
                    break;

                case OccurrenceEventKind.Restored:
                    // With no open activation the comparison is false, so the restore is ignored.
                    // A false result means the restore came before the outage started.
                    if (current?.TryEndOutage(evidence.At) == false)
                    {
                        wasInterrupted = true;
                    }

                    break;
            }
        }

        // An observation that is interrupted but has events still yields one episode. Its identity
        // comes from the first sorted event, whatever its kind.
        if (episodes.Count == 0 && wasInterrupted && events.Count > 0)
        {
            episodes.Add(ActivationTracker.FromClearing(events[0]));
        }

        // The snapshot for this exact key, or null; all trackers of the observation share it.
        OccurrenceObservationSnapshot? snapshot = options.CurrentObservations.FirstOrDefault(
            candidate => candidate.OccurrenceId == observation.Key.OccurrenceId &&
                         candidate.ObservationId == observation.Key.ObservationId);

        // The same wasInterrupted value applies to every tracker, so one fault anywhere marks all
        // of the observation's episodes Interrupted.
        return [.. episodes.Select(episode =>
            BuildEpisode(episode, options, snapshot, wasInterrupted, hasInconsistentObservation))];
    }

    private static OccurrenceEpisode BuildEpisode(
        ActivationTracker episode,
        OccurrenceEpisodeBuildOptions options,
        OccurrenceObservationSnapshot? current,
        bool wasInterrupted,
        bool hasInconsistentObservation)
    {
        OccurrenceEpisodeEvent identity = episode.Activation ?? episode.Clearing!;

        // Interrupted and clearing-only episodes carry no end or durations. Their coverage flag is
        // simply whether signal loss was seen.
        if (wasInterrupted || episode.Activation is null)
        {
            return CreateEpisode(
                episode,
                identity,
                OccurrenceEpisodeStatus.Interrupted,
                null,
                null,
                null,
                episode.HadSignalLoss,
                isCurrentlyUnavailable: false);
        }

        if (episode.Clearing is { } clearing)
        {
            // An outage still open at the clearing is closed at the clearing time and the coverage
            // is marked incomplete, because no Restored event ended it. For example, activated
            // 10:00, unavailable 10:05, cleared 10:20 gives Cleared with 20 minutes active and 15
            // minutes unavailable. A clearing that comes before the outage start gives Interrupted
            // instead.
            if (episode.OutageStartedAt is not null)
            {
                if (!episode.TryEndOutageAt(clearing.At))
                {
                    return CreateEpisode(
                        episode,
                        identity,
                        OccurrenceEpisodeStatus.Interrupted,
                        null,
                        null,
                        null,
                        hasIncompleteSignalCoverage: true,
                        isCurrentlyUnavailable: false);
                }

                episode.IncompleteSignalCoverage = true;
            }

            return CreateEpisode(
                episode,
                identity,
                OccurrenceEpisodeStatus.Cleared,
                clearing.At,
                clearing.At - episode.Activation.At,
                episode.UnavailableDuration,
                episode.IncompleteSignalCoverage);
        }

        DateTimeOffset? endedAt = null;
        OccurrenceEpisodeStatus status;
        // An open activation gets its status in this order: flagged observation, snapshot
        // confirmed and active, any snapshot, run end known, otherwise Incomplete.
        if (hasInconsistentObservation)
        {
            status = OccurrenceEpisodeStatus.Interrupted;
        }
        else if (current is { HasConfirmedCondition: true, IsActive: true })
        {
            status = OccurrenceEpisodeStatus.Active;
            endedAt = options.Now;
        }
        else if (current is not null)
        {
            status = options.IsOutsideRun
                ? OccurrenceEpisodeStatus.Incomplete
                : OccurrenceEpisodeStatus.Interrupted;
        }
        else if (options.ObservationEndedAt is { } observationEndedAt)
        {
            status = OccurrenceEpisodeStatus.ActiveAtRunEnd;
            endedAt = observationEndedAt;
        }
        else
        {
            status = OccurrenceEpisodeStatus.Incomplete;
        }

        // A computed end before the activation is Inconsistent. For example, a run end at 09:00
        // for an activation at 09:30.
        if (endedAt is { } calculatedEnd && calculatedEnd < episode.Activation.At)
        {
            status = OccurrenceEpisodeStatus.Inconsistent;
        }

        TimeSpan? unavailableDuration = episode.UnavailableDuration;
        bool incompleteSignalCoverage = episode.IncompleteSignalCoverage;

        // The snapshot says the signal is unavailable but the events show no open outage. The
        // outage length is unknown, so the unavailable duration is dropped and both signal-loss
        // flags are set.
        if (status == OccurrenceEpisodeStatus.Active &&
            current?.IsUnavailable == true &&
            episode.OutageStartedAt is null)
        {
            episode.MarkIncomplete();
            unavailableDuration = null;
            incompleteSignalCoverage = true;
        }

        // An open outage is counted up to endedAt only for an Active episode with an unavailable
        // snapshot, or for ActiveAtRunEnd. For example, activated 10:00, unavailable 10:30, run
        // end 11:00 gives 60 minutes active and 30 minutes unavailable, with incomplete coverage
        // since the outage never ended. In every other case the length is unknown.
        if (episode.OutageStartedAt is { } outageStartedAt)
        {
            if ((status == OccurrenceEpisodeStatus.Active && current?.IsUnavailable == true) ||
                status == OccurrenceEpisodeStatus.ActiveAtRunEnd)
            {
                if (endedAt is not { } unavailableEnd || unavailableEnd < outageStartedAt)
                {
                    status = OccurrenceEpisodeStatus.Inconsistent;
                    unavailableDuration = null;
                }
                else
                {
                    unavailableDuration = unavailableDuration + (unavailableEnd - outageStartedAt);
                    incompleteSignalCoverage = status == OccurrenceEpisodeStatus.ActiveAtRunEnd;
                }
            }
            else
            {
                unavailableDuration = null;
                incompleteSignalCoverage = true;
            }
        }

        // Only Active and ActiveAtRunEnd keep an end and an active duration. The three unresolved
        // statuses lose both.
        TimeSpan? activeDuration = status is OccurrenceEpisodeStatus.Active or OccurrenceEpisodeStatus.ActiveAtRunEnd ?
            endedAt - episode.Activation.At : null;
        if (status is OccurrenceEpisodeStatus.Interrupted or
            OccurrenceEpisodeStatus.Inconsistent or
            OccurrenceEpisodeStatus.Incomplete)
        {
            endedAt = null;
            activeDuration = null;
        }

        // An Inconsistent episode reports no unavailable duration.
        return CreateEpisode(
            episode,
            identity,
            status,
            endedAt,
            activeDuration,
            status == OccurrenceEpisodeStatus.Inconsistent ? null : unavailableDuration,
            incompleteSignalCoverage,
            isCurrentlyUnavailable: status == OccurrenceEpisodeStatus.Active &&
                                   current?.IsUnavailable == true);
    }

    /// <summary>
    /// The identity event supplies the ids, name, message and severity. StartedAt comes only from
    /// the activation, so a clearing-only episode has a null start.
    /// </summary>
    private static OccurrenceEpisode CreateEpisode(
        ActivationTracker episode,
        OccurrenceEpisodeEvent identity,
        OccurrenceEpisodeStatus status,
        DateTimeOffset? endedAt,
        TimeSpan? activeDuration,
        TimeSpan? unavailableDuration,
        bool hasIncompleteSignalCoverage,
        bool isCurrentlyUnavailable = false)
    {
        return new OccurrenceEpisode
        {
            OccurrenceId = identity.OccurrenceId,
            ObservationId = identity.ObservationId,
            Activation = episode.Activation,
            Clearing = episode.Clearing,
            OccurrenceName = identity.OccurrenceName,
            Message = identity.Message,
            Severity = identity.Severity,
            StartedAt = episode.Activation?.At,
            EndedAt = endedAt,
            Status = status,
            ActiveDuration = activeDuration,
            UnavailableDuration = unavailableDuration,
            HadSignalLoss = episode.HadSignalLoss,
            HasIncompleteSignalCoverage = hasIncompleteSignalCoverage,
            IsCurrentlyUnavailable = isCurrentlyUnavailable
        };
    }

    /// <summary>
    /// Holds one activation, or a lone clearing, plus its outage state while events are replayed.
    /// At most one outage is open at a time, and each closed outage adds to UnavailableDuration.
    /// </summary>
    private sealed class ActivationTracker
    {
        private ActivationTracker(OccurrenceEpisodeEvent? activation, OccurrenceEpisodeEvent? clearing)
        {
            Activation = activation;
            Clearing = clearing;
        }

        public ActivationTracker(OccurrenceEpisodeEvent activation) : this(activation, null)
        {
        }

        public OccurrenceEpisodeEvent? Activation { get; }
        public OccurrenceEpisodeEvent? Clearing { get; private set; }
        public DateTimeOffset? OutageStartedAt { get; private set; }
        public TimeSpan UnavailableDuration { get; private set; }
        public bool HadSignalLoss { get; private set; }
        /// <summary>
        /// Settable from outside because BuildEpisode marks coverage incomplete after closing an
        /// outage at the clearing.
        /// </summary>
        public bool IncompleteSignalCoverage { get; set; }

        public static ActivationTracker FromClearing(OccurrenceEpisodeEvent clearing)
        {
            return new ActivationTracker(null, clearing);
        }

        public void MarkSignalLoss(DateTimeOffset at)
        {
            HadSignalLoss = true;
            // The ??= keeps the first loss time across repeated Unavailable events until a restore
            // closes the outage.
            OutageStartedAt ??= at;
        }

        /// <summary>
        /// Returns true when no outage is open. Returns false when the time is before the outage
        /// start, and the outage stays open. Otherwise the outage is closed and its length added,
        /// so outages from 10:00 to 10:10 and 10:20 to 10:25 total 15 minutes.
        /// </summary>
        public bool TryEndOutage(DateTimeOffset at)
        {
            if (OutageStartedAt is not { } outageStartedAt)
            {
                return true;
            }

            if (at < outageStartedAt)
            {
                return false;
            }

            UnavailableDuration += at - outageStartedAt;
            OutageStartedAt = null;
            return true;
        }

        public bool TryEndOutageAt(DateTimeOffset at)
        {
            return TryEndOutage(at);
        }

        /// <summary>
        /// Used when the signal is lost without a recorded outage, so both signal-loss and coverage
        /// flags are raised together.
        /// </summary>
        public void MarkIncomplete()
        {
            HadSignalLoss = true;
            IncompleteSignalCoverage = true;
        }

        public void SetClearing(OccurrenceEpisodeEvent clearing)
        {
            Clearing = clearing;
        }
    }

    /// <summary>
    /// Session start and reason from one event or marker, so both sources can be grouped by key and
    /// compared.
    /// </summary>
    private sealed record ObservationSessionEvidence(
        Guid OccurrenceId,
        Guid ObservationId,
        DateTimeOffset ObservationStartedAt,
        OccurrenceObservationReason ObservationReason);
}
