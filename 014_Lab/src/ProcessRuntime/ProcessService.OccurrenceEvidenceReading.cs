/*
 * Builds occurrence episodes for a session from three inputs: stored occurrence events, stored
 * observation markers and live observation snapshots. Before reading, GetOccurrenceEvidenceAsync
 * waits for any active session connection to complete. It then reads through the session's
 * recorder, together with a snapshot, or reads only stored history when there is no recorder. It
 * repeats the read, up to five times, while a connection reappears or the recorder changes under
 * it. If no acquisition store is open and the run's history has a finish time, it rereads stored
 * evidence and bounds observation at that time.
 */
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace ProcessRuntime;

internal sealed partial class ProcessService {
    public async Task<IReadOnlyList<OccurrenceEpisode>> GetOccurrenceEpisodesAsync(
        DaqSession session,
        DateTimeOffset now,
        CancellationToken ct) {
        // Only the built episodes are returned; the events and markers in the read result are
        // dropped.
        return (await GetOccurrenceEvidenceAsync(session, now, ct).ConfigureAwait(false))
            .Episodes;
    }

    public async Task<OccurrenceEpisodeReadResult> GetOccurrenceEvidenceAsync(
        DaqSession session,
        DateTimeOffset now,
        CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(session);
        // Waiting for the connection's completion first keeps the read from running alongside it.
        if (activeSessionHandles.TryGetValue(session.Id, out var connection))
            await connection.Completion.Value.WaitAsync(ct).ConfigureAwait(false);

        IReadOnlyList<OccurrenceObservationSnapshot> currentObservations =
            Array.Empty<OccurrenceObservationSnapshot>();
        IReadOnlyList<RunOccurrenceEvent> events =
            Array.Empty<RunOccurrenceEvent>();
        IReadOnlyList<RunOccurrenceObservationMarker> observations =
            Array.Empty<RunOccurrenceObservationMarker>();
        // If the fifth attempt still finds an active connection, the loop ends with all three
        // lists empty. If it ends on a recorder change instead, the last read's values stand.
        for (var attempt = 0; attempt < 5; attempt++) {
            recorders.TryGetValue(session.Id, out var recorder);
            if (recorder is null) {
                // With no recorder there are no live snapshots. Any pending lazy open for the
                // session is awaited first, then only stored history is read.
                if (lazyTasks.TryGetValue(session.Id, out var projectorOpen))
                    await projectorOpen.Value.WaitAsync(ct).ConfigureAwait(false);
                currentObservations = Array.Empty<OccurrenceObservationSnapshot>();
                (events, observations) = await GetHistoricalOccurrenceEvidenceAsync(
                        session,
                        ct)
                    .ConfigureAwait(false);
            } else {
                (currentObservations, (events, observations)) = await recorder
                    .ReadWithSnapshotAsync(
                        token => GetHistoricalOccurrenceEvidenceAsync(session, token),
                        ct)
                    .ConfigureAwait(false);
            }

            // The recorder and the connection are looked up again after the read, to detect a
            // change that happened while it ran.
            recorders.TryGetValue(session.Id, out var currentRecorder);
            // A connection found now makes the read suspect. The code waits for it, clears
            // everything and tries again.
            if (activeSessionHandles.TryGetValue(session.Id, out var restartedConnection)) {
                await restartedConnection.Completion.Value.WaitAsync(ct).ConfigureAwait(false);
                currentObservations = Array.Empty<OccurrenceObservationSnapshot>();
                events = Array.Empty<RunOccurrenceEvent>();
                observations = Array.Empty<RunOccurrenceObservationMarker>();
                continue;
            }

            // The same recorder before and after the read (both null counts) means the read is
            // consistent.
            if (ReferenceEquals(recorder, currentRecorder))
                break;

            // The recorder changed, so any pending open is awaited before the next attempt.
            if (lazyTasks.TryGetValue(session.Id, out var nextProjectorOpen))
                await nextProjectorOpen.Value.WaitAsync(ct).ConfigureAwait(false);
        }

        DateTimeOffset? completedEvidenceEnd = null;
        // With no open acquisition store, a FinishedAt value marks a completed run. Its stored
        // evidence replaces the recorder's read, and the finish time becomes ObservationEndedAt.
        if (!acquisitionStores.ContainsKey(session.Id)) {
            var completedHistory = await GetHistoryAsync(session, ct).ConfigureAwait(false);
            completedEvidenceEnd = completedHistory?.FinishedAt;
            if (completedEvidenceEnd.HasValue) {
                var historical = await GetHistoricalOccurrenceEvidenceAsync(
                        session,
                        ct)
                    .ConfigureAwait(false);
                events = historical.Item1;
                observations = historical.Item2;
                currentObservations = Array.Empty<OccurrenceObservationSnapshot>();
            }
        }

        // The builder's Now comes from LatestActivity, applied to now, the event timestamps and
        // the live snapshots.
        var currentTime = LatestActivity(
            now,
            events.Select(e => e.At),
            currentObservations);
        return new OccurrenceEpisodeReadResult(
            events,
            observations,
            OccurrenceEpisodeBuilder.BuildRun(
                events,
                observations,
                new OccurrenceEpisodeBuildOptions {
                    Now = currentTime,
                    ObservationEndedAt = completedEvidenceEnd,
                    CurrentObservations = currentObservations
                }));
    }

    public async Task<IReadOnlyList<RunOccurrenceEvent>> GetOccurrenceEventsAsync(
        DaqSession session,
        CancellationToken ct) {
        // An open acquisition store is used directly. Otherwise a store is opened on the session's
        // database file and disposed by await using after the read.
        if (acquisitionStores.TryGetValue(session.Id, out var activeStore))
            return await activeStore.GetOccurrenceEventsAsync(ct);

        await using var store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, ct);
        return await store.GetOccurrenceEventsAsync(ct);
    }

    /// <summary>
    /// The occurrence events and observation markers the run's file holds, read together.
    /// </summary>
    private async Task<(IReadOnlyList<RunOccurrenceEvent>, IReadOnlyList<RunOccurrenceObservationMarker>)>
        GetHistoricalOccurrenceEvidenceAsync(DaqSession session, CancellationToken ct) {
        // The two reads run one after the other, not as a single read.
        var events = await GetOccurrenceEventsAsync(session, ct).ConfigureAwait(false);
        var observations = await GetOccurrenceObservationMarkersAsync(session, ct).ConfigureAwait(false);
        return (events, observations);
    }
}
