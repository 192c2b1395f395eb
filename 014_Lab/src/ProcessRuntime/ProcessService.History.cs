/*
 * Serves history reads for DAQ sessions. Each per-session getter first looks up an acquisition
 * store already registered under the session's Id in acquisitionStores. If none is found, it opens
 * a store on the session's database file through daqStoreFactory for just that read.
 * GetOccurrenceHistoryAsync combines two such reads into one tuple, and session paging goes
 * through a repository resolved from a fresh service scope.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService
{
    public async Task<IReadOnlyList<RunOccurrenceObservationMarker>> GetOccurrenceObservationMarkersAsync(
        DaqSession session,
        CancellationToken cancellationToken = default)
    {
        // A store registered for this session is reused as is and is not disposed here. This lets
        // the read see an acquisition still in progress without opening the file a second time.
        if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? activeStore))
        {
            return await activeStore!.GetOccurrenceObservationMarkersAsync(cancellationToken);
        }

        // The temporary store is disposed by await using once the awaited read has finished.
        await using IDaqAcquisitionStore store =
            await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
        return await store.GetOccurrenceObservationMarkersAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<RunRecipeWrite>> GetRecipeWritesAsync(
        DaqSession session,
        CancellationToken cancellationToken = default)
    {
        // This uses the same lookup-then-open pattern as the marker query.
        if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? activeStore))
        {
            return await activeStore!.GetRecipeWritesAsync(cancellationToken);
        }

        await using IDaqAcquisitionStore store =
            await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
        return await store.GetRecipeWritesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<RunMetadataValue>> GetRunMetadataAsync(
        DaqSession session,
        CancellationToken cancellationToken = default)
    {
        if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore? activeStore))
        {
            return await activeStore!.GetMetadataAsync(cancellationToken);
        }

        await using IDaqAcquisitionStore store =
            await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
        return await store.GetMetadataAsync(cancellationToken);
    }

    public async Task<(
        IReadOnlyList<RunOccurrenceEvent> OccurrenceEvents,
        IReadOnlyList<RunOccurrenceObservationMarker> OccurrenceObservationMarkers)>
        GetOccurrenceHistoryAsync(
            DaqSession session,
            CancellationToken cancellationToken = default)
    {
        // Markers and events are awaited one after the other, not in parallel.
        // ConfigureAwait(false) keeps the continuations off the caller's synchronization context.
        IReadOnlyList<RunOccurrenceObservationMarker> observationMarkers =
            await GetOccurrenceObservationMarkersAsync(session, cancellationToken)
                .ConfigureAwait(false);
        IReadOnlyList<RunOccurrenceEvent> occurrenceEvents =
            await GetOccurrenceEventsAsync(session, cancellationToken).ConfigureAwait(false);

        return (occurrenceEvents, observationMarkers);
    }

    public async Task<DaqSessionPage> GetSessionPageAsync(
        DaqSessionQuery query,
        CancellationToken cancellationToken = default)
    {
        // A null query throws before any scope is created.
        ArgumentNullException.ThrowIfNull(query);

        // The scope is disposed after QueryAsync completes, so the repository and its scoped
        // dependencies live only for this call.
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IDaqSessionRepository repository = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();

        return await repository.QueryAsync(query, cancellationToken);
    }
}
