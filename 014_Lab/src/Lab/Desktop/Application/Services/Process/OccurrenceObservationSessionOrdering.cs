/*
 * Merges run events and observation markers into one session per occurrence/observation pair, then
 * orders each occurrence's sessions into a timeline. Each public method rebuilds that timeline
 * from scratch and reads a different view of it: the sessions after the first, the sessions before
 * the last, the number of distinct pairs, or each session's index and adjusted start. Sessions
 * without a marker sort ahead of marked ones. Marked sessions are ordered by marker sequence, then
 * start time, then observation id.
 */
namespace Lab.Desktop.Application.Services.Process;

public static class OccurrenceObservationSessionOrdering
{
    public static IReadOnlySet<(Guid OccurrenceId, Guid ObservationId)> LaterSessions(
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceEvent> events,
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        ArgumentNullException.ThrowIfNull(events);
        // A null events argument is rejected here, and a null markers argument is rejected inside
        // BuildLaterSessionSet.
        return BuildLaterSessionSet(events.Select(OccurrenceEpisodeEvent.FromRun), markers);
    }

    internal static IReadOnlySet<(Guid OccurrenceId, Guid ObservationId)> BuildLaterSessionSet(
        IEnumerable<OccurrenceEpisodeEvent> events,
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(markers);

        var sessions = BuildSessions(events, markers);
        var result = new HashSet<(Guid OccurrenceId, Guid ObservationId)>();

        foreach (var occurrence in GroupEventTimeline(sessions))
        {
            // Starting at index 1 skips each occurrence's first session, so an occurrence with
            // only one session adds nothing to the set.
            for (var index = 1; index < occurrence.Count; index++)
            {
                result.Add((occurrence[index].OccurrenceId, occurrence[index].ObservationId));
            }
        }

        return result;
    }

    public static IReadOnlySet<(Guid OccurrenceId, Guid ObservationId)> SessionsWithLaterSession(
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceEvent> events,
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        ArgumentNullException.ThrowIfNull(events);
        return BuildSessionsWithLaterSet(events.Select(OccurrenceEpisodeEvent.FromRun), markers);
    }

    internal static IReadOnlySet<(Guid OccurrenceId, Guid ObservationId)> BuildSessionsWithLaterSet(
        IEnumerable<OccurrenceEpisodeEvent> events,
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(markers);

        var sessions = BuildSessions(events, markers);
        var result = new HashSet<(Guid OccurrenceId, Guid ObservationId)>();

        foreach (var occurrence in GroupEventTimeline(sessions))
        {
            // Stopping one short of the end leaves out each occurrence's last session, which makes
            // this the mirror of BuildLaterSessionSet.
            for (var index = 0; index < occurrence.Count - 1; index++)
                result.Add((occurrence[index].OccurrenceId, occurrence[index].ObservationId));
        }

        return result;
    }

    public static int Count(
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceEvent> events,
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(markers);
        // Counts distinct occurrence/observation pairs from events and markers together, not
        // individual events; two events for the same pair count once.
        return BuildSessions(events.Select(OccurrenceEpisodeEvent.FromRun), markers).Count;
    }

    public static IReadOnlyDictionary<(Guid OccurrenceId, Guid ObservationId), (int Position, DateTimeOffset StartedAt)>
        TimelinePositions(
            IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceEvent> events,
            IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(markers);

        var sessions = BuildSessions(events.Select(OccurrenceEpisodeEvent.FromRun), markers);
        var result = new Dictionary<(Guid OccurrenceId, Guid ObservationId), (int Position, DateTimeOffset StartedAt)>();

        foreach (var occurrence in GroupEventTimeline(sessions))
        {
            // The cursor resets for every occurrence, so clamping never carries over from one
            // occurrence's timeline to another.
            var cursor = DateTimeOffset.MinValue;
            for (var index = 0; index < occurrence.Count; index++)
            {
                var session = occurrence[index];
                // A session's start is clamped so it never falls before the previous session's
                // latest time. For example, if A starts at 10:00 with latest 10:05 and B starts at
                // 10:02, B gets position 1 with start 10:05.
                var sessionStart = session.StartedAt > cursor ? session.StartedAt : cursor;
                result[(session.OccurrenceId, session.ObservationId)] = (index, sessionStart);
                // The cursor takes the later of the session's latest time and its clamped start,
                // so it never moves backward.
                cursor = session.LatestAt > sessionStart ? session.LatestAt : sessionStart;
            }
        }

        return result;
    }

    private static Dictionary<(Guid OccurrenceId, Guid ObservationId), ObservationSession> BuildSessions(
        IEnumerable<OccurrenceEpisodeEvent> events,
        IEnumerable<Lab.Desktop.Domain.Features.Process.History.RunOccurrenceObservationMarker> markers)
    {
        var sessions = new Dictionary<(Guid OccurrenceId, Guid ObservationId), ObservationSession>();

        foreach (var evt in events)
        {
            var key = (evt.OccurrenceId, evt.ObservationId);
            // The first event for a pair creates the session; later events can only move StartedAt
            // earlier, and the check below moves LatestAt later.
            if (!sessions.TryGetValue(key, out var session))
            {
                session = new ObservationSession(evt.OccurrenceId, evt.ObservationId, evt.ObservationStartedAt, evt.At);
                sessions[key] = session;
            }
            else if (evt.ObservationStartedAt < session.StartedAt)
            {
                session.StartedAt = evt.ObservationStartedAt;
            }

            if (evt.At > session.LatestAt)
                session.LatestAt = evt.At;
        }

        foreach (var marker in markers)
        {
            var key = (marker.OccurrenceId, marker.ObservationId);
            if (!sessions.TryGetValue(key, out var session))
            {
                // A pair seen only in markers starts with StartedAt and LatestAt both set to the
                // marker's observation start.
                session = new ObservationSession(
                    marker.OccurrenceId,
                    marker.ObservationId,
                    marker.ObservationStartedAt,
                    marker.ObservationStartedAt);
                sessions[key] = session;
            }

            session.HasMarker = true;
            // Sequences of zero or less are ignored, and among positive sequences the smallest one
            // is kept; HasMarker is still set when no positive sequence exists.
            if (marker.Sequence > 0 && (session.MarkerSequence is null || marker.Sequence < session.MarkerSequence.Value))
                session.MarkerSequence = marker.Sequence;

            if (marker.ObservationStartedAt < session.StartedAt)
                session.StartedAt = marker.ObservationStartedAt;
            // A marker's start time can push LatestAt forward when it is later than every event
            // for that pair.
            if (marker.ObservationStartedAt > session.LatestAt)
                session.LatestAt = marker.ObservationStartedAt;
        }

        return sessions;
    }

    private static IEnumerable<IReadOnlyList<ObservationSession>> GroupEventTimeline(
        IReadOnlyDictionary<(Guid OccurrenceId, Guid ObservationId), ObservationSession> sessions)
    {
        // Unmarked sessions get key 0 and sort before marked ones. Marked sessions without a
        // positive sequence fall back to long.MaxValue, so they follow sequenced ones. StartedAt
        // and then ObservationId break ties, which makes the order repeatable.
        return sessions.Values
            .GroupBy(session => session.OccurrenceId)
            .Select(group => (IReadOnlyList<ObservationSession>)group
                .OrderBy(session => session.HasMarker ? 1 : 0)
                .ThenBy(session => session.MarkerSequence ?? long.MaxValue)
                .ThenBy(session => session.StartedAt)
                .ThenBy(session => session.ObservationId)
                .ToList());
    }

    /// <summary>
    /// Mutable accumulator for one pair: BuildSessions widens its time span and records the marker
    /// state while it reads the inputs.
    /// </summary>
    private sealed class ObservationSession
    {
        public ObservationSession(Guid occurrenceId, Guid observationId, DateTimeOffset startedAt, DateTimeOffset latestAt)
        {
            OccurrenceId = occurrenceId;
            ObservationId = observationId;
            StartedAt = startedAt;
            LatestAt = latestAt;
        }

        public Guid OccurrenceId { get; }

        public Guid ObservationId { get; }

        public DateTimeOffset StartedAt { get; set; }

        public DateTimeOffset LatestAt { get; set; }

        public bool HasMarker { get; set; }

        public long? MarkerSequence { get; set; }
    }
}
