/*
 * Pauses monitoring for each unit, writes sessions and stop-interlock latches through short-lived
 * DI scopes, and records run output for some output modes. Each pause method takes its gate or
 * gates first and stops a monitor. It then changes unit state under a lock. Events and session
 * completion run only after the locks and gates are released. The interlock pause nests its gates
 * in a fixed order: stopGate, then gate, then the syncRoot lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    private async Task RecordProductiveRunOutputAsync(
        DaqSession session,
        ProcedureContext context,
        IDaqAcquisitionStore acquisitionStore,
        CancellationToken cancellationToken)
    {
        // Only per-run and fixed-quantity modes record productive output here; any other mode ends the run with
        // nothing recorded, and the record is dated from the session's start.
        if (context.Procedure.ProductiveOutputMode is ProductiveOutputMode.PerCompletedRun or ProductiveOutputMode.FixedQuantityPerCompletion)
        {
            await CreateRunProductivityAsync(session, context, acquisitionStore, "run", null, session.StartedAt, cancellationToken);
        }
    }

    private async Task PauseMonitoringCore(CancellationToken cancellationToken)
    {
        // The gate is released in finally, so a failure while stopping the monitor or updating a
        // status cannot leave later callers blocked.
        await sessionGate.WaitAsync(cancellationToken);
        try
        {
            await StopInterlockMonitorAsync();
            var stoppedUnits = new List<Guid>();
            lock (sessionsSync)
            {
                // Only units whose status still shows Monitoring are touched, so a repeat pause
                // changes nothing and raises no events.
                foreach (var (unitId, runtime) in pendingOperations)
                {
                    if (runtime.Status.Monitoring)
                    {
                        runtime.Status = WithAutomationOverrides(runtime.Status, false, false, localizer["Automation_RuntimeStopped"], null);
                        stoppedUnits.Add(unitId);
                    }
                }
            }
            // Handlers are invoked outside sessionsSync, so a handler that reads session state
            // cannot deadlock on that lock.
            foreach (var unitId in stoppedUnits)
            {
                automationChanged?.Invoke(this, unitId);
            }
        }
        finally
        {
            sessionGate.Release();
        }
    }

    private async Task PauseStopInterlockMonitoringCoreAsync(CancellationToken cancellationToken)
    {
        var changedUnits = new List<Guid>();
        await stopGate.WaitAsync(cancellationToken);
        try
        {
            await StopAutomationMonitorAsync();
            await gate.WaitAsync(cancellationToken);
            try
            {
                var changes = new List<StatusChange>();
                lock (syncRoot)
                {
                    foreach (var (model, unit) in EnumerateModelUnits())
                    {
                        if (cachedSettings.TryGetValue(unit.Id, out var state))
                        {
                            // The good-reading flag is cleared so the next reading starts fresh
                            // after the pause.
                            state.HasSeenGood = false;
                            // The new status depends only on the latch: a latched unit shows
                            // Tripped and any other unit shows Normal, each keeping its current
                            // source name.
                            var status = state.Latched
                                ? BuildInterlockStatus(model, unit, InterlockInputs.ForSource(state.Status.SourceName), StopInterlockState.Tripped)
                                : BuildInterlockStatus(model, unit, InterlockInputs.ForSource(state.Status.SourceName), StopInterlockState.Normal);
                            // Only statuses that differ are collected, so ApplyStatusChanges and
                            // CompleteSessions see just the units that really changed.
                            if (status != state.Status)
                            {
                                changes.Add(new StatusChange(state, status));
                                changedUnits.Add(unit.Id);
                            }
                        }
                    }
                }
                // Changes are applied after syncRoot is released but while gate is still held.
                ApplyStatusChanges(changes);
            }
            finally
            {
                gate.Release();
            }
        }
        finally
        {
            stopGate.Release();
        }
        // This runs only after both gates are released and only if no step above threw. It runs
        // even when the list is empty.
        CompleteSessions(changedUnits);
    }

    private async Task StopSessionAsync(DaqSession session, CancellationToken cancellationToken)
    {
        // Each save gets its own scope, and the repository is disposed when the method returns.
        await using var scope = scopeFactory.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>().SaveAsync(session, cancellationToken);
    }

    private async Task PersistStopInterlockLatchAsync(Guid unitId, CancellationToken cancellationToken)
    {
        StopInterlockLatch latch;
        lock (syncRoot)
        {
            // The indexer requires the unit to be cached already, and throws KeyNotFoundException
            // otherwise.
            var state = cachedSettings[unitId];
            var now = DateTimeOffset.UtcNow;
            latch = new StopInterlockLatch
            {
                UnitId = unitId,
                TrippedAt = state.TrippedAt.GetValueOrDefault(now),
                UpdatedAt = now
            };
        }
        // The scope is opened only after syncRoot is released, so the database write never runs
        // while the lock is held.
        await using var scope = scopeFactory.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IStopInterlockLatchRepository>().UpsertAsync(latch, cancellationToken);
    }
}
