/*
 * Stops process work on suspension, updates record comments, checks stop-interlock sources and
 * waits on pending run preparations, all against state guarded by stateLock. Suspension sets
 * isPaused and takes snapshots of preparations and runs under the lock. It then awaits archiving
 * outside the lock in three waves: runs tied to preparing sessions, runs recorded as preparation
 * RuntimeEnds, and the runs found afterwards. Each wave calls CompleteSessions in a finally block
 * even when archiving fails. Errors from all waves are pooled and thrown together at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    public async Task SuspendOperationsAsync()
    {
        RunPreparation[] preparations;
        ActiveRun[] preparedRuns;
        lock (stateLock)
        {
            // The flag and the snapshots are taken in one locked step, so they describe the same
            // moment.
            isPaused = true;
            preparations = runPreparations.Values.ToArray();
            var sessionIds = preparations.SelectMany(preparation => preparation.SessionIds).ToHashSet();
            preparedRuns = FindUnitsByTagKeys(sessionIds);
            foreach (var preparation in preparations)
            {
                foreach (var sessionId in preparation.SessionIds)
                {
                    // Sessions that already have an active handle are queued as runtime ends, so
                    // the second wave archives them once the preparation has settled.
                    if (activeSessionHandles.TryGetValue(sessionId, out var run))
                    {
                        preparation.RuntimeEnds.Add(run);
                    }
                }
            }
        }

        var failures = new List<Exception>();
        var stopTasks = ArchiveUnitsAsync(preparedRuns);
        try
        {
            // Preparation completions and the first archive tasks are awaited together. Failures
            // go into the shared list instead of being thrown, so the later waves still run.
            await WhenAllCollectingErrorsAsync(
                    preparations.Select(preparation => preparation.Completion.Task).Concat(stopTasks),
                    failures)
                .ConfigureAwait(false);
        }
        finally
        {
            CompleteSessions(preparedRuns);
        }

        // This is read only after the completions have been awaited, so entries added while
        // preparations finished are included. Distinct stops a run listed by several preparations
        // from being archived twice.
        var runtimeEnds = preparations
            .SelectMany(preparation => preparation.RuntimeEnds)
            .Distinct()
            .ToArray();
        try
        {
            await WhenAllCollectingErrorsAsync(ArchiveUnitsAsync(runtimeEnds), failures).ConfigureAwait(false);
        }
        finally
        {
            CompleteSessions(runtimeEnds);
        }

        ActiveRun[] remainingRuns;
        lock (stateLock)
        {
            // Unlike the first wave, no set of session ids is passed here. The cast picks the
            // set-taking overload.
            remainingRuns = FindUnitsByTagKeys((IReadOnlySet<Guid>?)null);
        }

        try
        {
            await WhenAllCollectingErrorsAsync(ArchiveUnitsAsync(remainingRuns), failures).ConfigureAwait(false);
        }
        finally
        {
            CompleteSessions(remainingRuns);
        }

        // The exception is raised only after all three waves have run and completed their
        // sessions.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more Process operations could not be suspended cleanly.", failures);
        }
    }

    private async Task UpdateCommentCoreAsync(DaqSession session, Guid recordId, string comment, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(comment))
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.CommentNeedsText));
        }

        // A session with an open acquisition store is updated through that store. Otherwise a
        // store is opened on the session's database file and disposed when the method returns.
        // Either way the text is trimmed, so "  ok " is saved as "ok".
        if (acquisitionStores.TryGetValue(session.Id, out var activeStore))
        {
            await activeStore.UpdateCommentAsync(recordId, comment.Trim(), cancellationToken);
            return;
        }

        await using var store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
        await store.UpdateCommentAsync(recordId, comment.Trim(), cancellationToken);
    }

    private static async Task InitializeProcessAsync(ProcessModel model, IServiceProvider services, CancellationToken cancellationToken)
    {
        // Models without the stop interlock skip both repository loads.
        if (!model.StopInterlockEnabled)
        {
            return;
        }

        // Tag and variable maps are built once and shared by every check.
        var devices = await services.GetRequiredService<IConfigRepository>().GetDevicesAsync(cancellationToken);
        var tagsById = devices.SelectMany(device => device.Tags).ToDictionary(tag => tag.Id);
        var variables = await services.GetRequiredService<IVariableRepository>().GetAllAsync(cancellationToken);
        var variablesById = variables.ToDictionary(variable => variable.Id);

        ValidateStopInterlock(
            model.DefaultStopInterlockSource,
            model.Name,
            ProcedureRefusalReason.ModelDefaultInterlockSourceInvalid,
            ProcedureRefusalReason.ModelDefaultInterlockTagNotBoolean,
            ProcedureRefusalReason.ModelDefaultInterlockVariableNotBoolean,
            tagsById,
            variablesById);

        foreach (var unit in model.Units)
        {
            var source = model.StopInterlockSourceFor(unit);
            // Sources inherited from the model were covered by the default check above, so only
            // overridden sources are validated here, using the unit-specific refusal reasons.
            if (!source.FromModel)
            {
                ValidateStopInterlock(
                    source,
                    unit.Name,
                    ProcedureRefusalReason.UnitInterlockSourceInvalid,
                    ProcedureRefusalReason.UnitInterlockTagNotBoolean,
                    ProcedureRefusalReason.UnitInterlockVariableNotBoolean,
                    tagsById,
                    variablesById);
            }
        }
    }

    private async Task WaitForRunPreparationsAsync(Guid processId)
    {
        // The loop repeats because new preparations for this process can be registered while an
        // earlier batch is being awaited. It returns only when a snapshot finds none. Tasks are
        // gathered under the lock but awaited outside it. If an awaited preparation faults,
        // Task.WhenAll rethrows and the loop ends.
        while (true)
        {
            Task[] pending;
            lock (stateLock)
            {
                pending = runPreparations.Values
                    .Select(preparation => preparation.SessionIds.Contains(processId) ? preparation.Completion.Task : null)
                    .OfType<Task>()
                    .ToArray();
            }

            if (pending.Length == 0)
            {
                return;
            }

            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }
}
