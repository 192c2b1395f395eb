/*
 * Reads run sessions, runs teardown steps so their failures are logged, cancels a superseded
 * pending run, and builds occurrence episodes for an observation. Episode lookup uses an active
 * session when there is one. Otherwise it flushes the event journal and queries stored events,
 * adding pages for live observations that are confirmed active. It returns that journal only if
 * cycleLimit is unchanged across the flush and query, and it retries up to five times before
 * falling back.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader,
    IOccurrenceWatcher, IAsyncDisposable
{
    public async Task<IReadOnlyList<DaqSession>> GetSessionsAsync(CancellationToken ct)
    {
        // The async scope is disposed only after the awaited query completes, so the repository
        // lives exactly as long as this call.
        await using var scope = scopeFactory.CreateAsyncScope();
        var repository   = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
        return await repository.GetAllAsync(ct);
    }

    /// <summary>
    /// Any exception from EndRunAsync is logged and swallowed, so this task never faults;
    /// CancellationToken.None keeps the end from being cancelled partway.
    /// </summary>
    private async Task ApplyUnitStateAsync(Guid sessionId, bool force)
    {
        try
        {
            await EndRunAsync(sessionId, force, null, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Error(ex, "Ending run {Run} did not complete", sessionId);
        }
    }

    /// <summary>
    /// Same pattern as ApplyUnitStateAsync, but for a faulted run: errors from FailRunAsync are
    /// logged, not rethrown.
    /// </summary>
    private async Task HandleRunFailureAsync(Guid sessionId, RunFailureCause cause)
    {
        try
        {
            await FailRunAsync(sessionId, cause);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Error(ex, "Failed teardown for faulted recipe run {Run} did not complete",
                sessionId);
        }
    }

    /// <summary>
    /// Cleanup failures after an interlock stop are logged only as a warning.
    /// </summary>
    private async Task InterlockStopInternalAsync(Guid sessionId)
    {
        try
        {
            await StopUnitAsync(sessionId);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex, "Interlocked run {Run} could not finish cleanup cleanly",
                sessionId);
        }
    }

    private async Task CancelSupersededExecutionAsync(Guid sessionId,
        CancellationToken cancellationToken)
    {
        // Without a pending run there is nothing to cancel, so the call is refused with a
        // configuration exception.
        if (!pendingRuns.TryGetValue(sessionId, out var activeRun))
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.RunHasNoTemporalProfileToHold, Array.Empty<object>()));

        // The run is acquired before the session is held and stopped; the state-change
        // notification fires even when no session exists.
        activeRun.Acquire();
        if (sessions.TryGetValue(sessionId, out var activeSession))
            activeSession.Hold();

        if (activeSession is not null)
            await StopSessionAsync(activeSession, cancellationToken);

        OnRunStateChanged(sessionId);
    }

    public async Task<IReadOnlyList<OccurrenceEpisode>> GetUnitOccurrenceEpisodesAsync(
        Guid observationId, DateTimeOffset verifiedSince, int pageSize, CancellationToken cancellationToken)
    {
        var session = FindActiveSession(observationId);
        if (session is not null)
            return await GetOccurrenceEpisodesAsync(session, verifiedSince, cancellationToken).ConfigureAwait(false);

        var events = new List<OccurrenceEvent>();
        IReadOnlyList<OccurrenceObservationSnapshot> liveAtQuery = Array.Empty<OccurrenceObservationSnapshot>();
        // Each attempt checks again for a session that may have started while the previous attempt
        // was awaiting.
        for (var settleAttempt = 0; settleAttempt < 5; settleAttempt++)
        {
            long beforeFlush;
            lock (actionGates)
            {
                session = FindActiveSession(observationId);
                if (session is not null)
                    break;

                // cycleLimit and the live observations are captured under the same lock, so the
                // later comparison can tell whether anything changed during the flush and query.
                beforeFlush = cycleLimit;
                var liveItems = new List<OccurrenceObservationSnapshot>();
                liveItems.AddRange(actionGates.Where(pair => pair.Key.Item2 == observationId)
                    .Select(pair => pair.Value.CurrentObservation));
                liveAtQuery = new ListReadOnlyWrapper<OccurrenceObservationSnapshot>(liveItems);
            }

            await eventJournal.FlushAsync(cancellationToken).ConfigureAwait(false);
            // pageSize is clamped to 1..5000; for example, 0 becomes 1 and 20000 becomes 5000.
            events = await QueryOccurrenceEventsAsync(observationId, null, 0, Math.Clamp(pageSize, 1, 5000),
                    cancellationToken)
                .ConfigureAwait(false);

            var liveSnapshots = liveAtQuery.Where(DelegateCache.Instance.IsConfirmedActive).ToList();
            foreach (var snapshot in liveSnapshots)
            {
                // A live observation that already has events in the first page needs no extra
                // query.
                if (events.Any(item => item.ObservationId == snapshot.ObservationId))
                    continue;

                // Pages of 5000 are read until a page holds a process event or comes back short,
                // with at most 100000 events skipped.
                for (var skip = 0; skip < 100000;)
                {
                    var page = await QueryOccurrenceEventsAsync(observationId, snapshot.ObservationId, skip, 5000,
                            cancellationToken)
                        .ConfigureAwait(false);

                    events.AddRange(page);
                    if (page.Any(DelegateCache.Instance.IsProcessEvent) || page.Count < 5000)
                        break;

                    skip += page.Count;
                }
            }

            lock (actionGates)
            {
                session = FindActiveSession(observationId);
                if (session is not null)
                    break;

                // An unchanged cycleLimit means the events and snapshots are consistent; otherwise
                // the loop tries again.
                if (beforeFlush == cycleLimit)
                {
                    var now = LatestActivity(verifiedSince, events.Select(item => item.At), liveAtQuery);
                    return OccurrenceEpisodeBuilder.BuildJournal(events, new OccurrenceEpisodeBuildOptions
                    {
                        Now = now,
                        IsOutsideRun = true,
                        CurrentObservations = liveAtQuery
                    });
                }
            }
        }

        // Reached when a session appears mid-loop or when all five attempts saw cycleLimit change.
        if (session is not null)
            return await GetOccurrenceEpisodesAsync(session, verifiedSince, cancellationToken)
                .ConfigureAwait(false);

        // The fallback uses the last attempt's events and no live observations, because the
        // snapshots could not be matched to a settled state.
        var fallbackNow = LatestActivity(verifiedSince, events.Select(item => item.At),
            Array.Empty<OccurrenceObservationSnapshot>());
        return OccurrenceEpisodeBuilder.BuildJournal(events, new OccurrenceEpisodeBuildOptions
        {
            Now = fallbackNow,
            IsOutsideRun = true,
            CurrentObservations = Array.Empty<OccurrenceObservationSnapshot>()
        });
    }
}
