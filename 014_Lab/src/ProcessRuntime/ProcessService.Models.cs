using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    public async Task<ProcessModel> GetModelAsync(Guid id, CancellationToken token)
    {
        // Each load gets its own scope, so the repository lives only for this call and is disposed
        // with the scope.
        await using var scope = scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider
            .GetRequiredService<IProcessModelRepository>();
        return await ProcessModel.LoadAsync(id, store, token);
    }

    public async Task<IReadOnlyList<ProcessModel>> GetModelsAsync(CancellationToken token)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider
            .GetRequiredService<IProcessModelRepository>();
        return await ProcessModel.LoadAllAsync(store, token);
    }

    /// <summary>
    /// Deletes the model through the configuration gate, then reloads and publishes the model list
    /// so the cache and the unit states no longer hold it.
    /// </summary>
    public Task DeleteModelAsync(Guid id, CancellationToken cancellationToken = default) =>
        configurationGate.RunOptimisticAsync(async () =>
        {
            await using (var scope = scopeFactory.CreateAsyncScope())
            {
                await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>()
                    .DeleteAsync(id, cancellationToken);
            }
            await ProcessSessionsAsync(await GetModelsAsync(cancellationToken), cancellationToken);
        }, cancellationToken);

    public async Task<DaqHistory> GetHistoryAsync(
        DaqSession session, CancellationToken token)
    {
        // A run with a retained store is read through that store instead of reopening its database
        // file.
        if (acquisitionStores.TryGetValue(session.Id, out var retained))
        {
            var history = await retained.GetHistoryAsync(token);
            if (history is not null)
                return history;
            // When the retained store has no history yet, one is built from the active run; with
            // no active run the result is null.
            return activeRuns.TryGetValue(session.Id, out var run)
                ? BuildHistory(session, run, default, null)
                : null;
        }

        // The store opened here belongs to this call and is disposed on return.
        await using var store = await daqStoreFactory.OpenAsync(
            session.DatabaseFileName, token);
        return await store.GetHistoryAsync(token);
    }

    public async Task<IReadOnlyList<RunDatabaseRow>> GetDatabaseRowsAsync(
        DaqSession session, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Always opens the database file, even when a retained store exists for the session.
        await using var store = await daqStoreFactory
            .OpenAsync(session.DatabaseFileName, token)
            .ConfigureAwait(false);
        return await store.GetDatabaseRowsAsync(token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<RunCriterionResult>> GetCriterionResultsAsync(
        DaqSession session, CancellationToken token)
    {
        // A retained store is used as is; unlike history, no fallback applies.
        if (acquisitionStores.TryGetValue(session.Id, out var retained))
            return await retained.GetCriterionResultsAsync(token);

        await using var store = await daqStoreFactory.OpenAsync(
            session.DatabaseFileName, token);
        return await store.GetCriterionResultsAsync(token);
    }

    /// <summary>
    /// Saves the model, then reloads and publishes the model list. Channel identifier replacements,
    /// when given, are applied to the published models so running occurrences follow the rename.
    /// A copy saved from another model is stored as a model of its own. Before it is saved, the
    /// model's sequential counters must still fit their fields, the units with a run or a latched
    /// interlock must keep their interlock, and every interlock source must read a boolean.
    /// </summary>
    private async Task SaveCopiedModel(
        ProcessModel model, IReadOnlyDictionary<string, string>? channelIdentifierReplacements,
        CancellationToken cancellationToken, ProcessModel? source)
    {
        await using (var scope = scopeFactory.CreateAsyncScope())
        {
            ProcessModel? persisted = (await GetModelsAsync(cancellationToken)).FirstOrDefault(saved => saved.Id == model.Id);
            ValidateSequentialCounters(model, persisted, metadataCounterStates.Values.ToList());
            HashSet<Guid> protectedUnitIds = [.. unitToSession.Keys];
            CollectLatchedUnits(protectedUnitIds);
            ValidateStopInterlocks(persisted, model, protectedUnitIds);
            await InitializeProcessAsync(model, scope.ServiceProvider, cancellationToken);
            await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>()
                .SaveAsync(model, cancellationToken);
            // The model's counters follow its saved fields and scopes at once, not at its next run.
            await SeedCounterAsync(scope.ServiceProvider.GetRequiredService<ISequentialMetadataCounterRepository>(),
                model.Id, cancellationToken);
        }

        if (channelIdentifierReplacements is not null)
            await ApplyReplacementsAsync(channelIdentifierReplacements, new List<Guid>(), cancellationToken);
        else
            await ProcessSessionsAsync(await GetModelsAsync(cancellationToken), cancellationToken);
        modelsChangedHandlers?.Invoke(this, model);
    }
}
