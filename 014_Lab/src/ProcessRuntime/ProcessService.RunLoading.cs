/*
 * Reserves units for process runs and looks up what a run needs. A start batch reserves all its
 * units at once under the configuration gate and the shared state lock. It returns a scope of
 * per-unit rename targets, and their leases share one deferred release of that gate. Lookups
 * search every process model. A pending run is let go by releasing its seat and resuming its held
 * session, and both are undone if the unit is blocked.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Reserves every unit of a start batch together under the configuration gate. The gate is
    /// handed to the returned scope, which releases it once every reserved unit is done.
    /// </summary>
    private async Task<DisposableScope> AcquireSessionsAsync(IReadOnlyList<Guid> unitIds, bool resumed, CancellationToken cancellationToken)
    {
        // An empty batch returns an empty scope without entering the gate.
        if (unitIds.Count == 0)
            return new DisposableScope([]);
        IDisposable? gate = await configurationGate.EnterProcessMutationAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Duplicates are rejected before any state is inspected, and only the first repeated
            // id is reported.
            IEnumerable<IGrouping<Guid, Guid>> duplicates = unitIds.GroupBy(id => id).Where(g => g.Count() > 1);
            IGrouping<Guid, Guid>? duplicate = duplicates.FirstOrDefault();
            if (duplicate is not null)
                throw new InvalidOperationException($"Unit '{DescribeUnit(duplicate.Key)}' appears more than once in the same start.");
            // Sorting fixes the order in which units are checked and leased, so ids [B, A] report
            // a busy or blocked A first, while the returned scope still follows the caller's
            // order.
            List<Guid> order = unitIds.Order().ToList();
            lock (stateLock)
            {
                if (isStopping)
                    throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RuntimeStoppingRunStart));
                List<Guid> rejected = order.Where(IsUnitTracked).ToList();
                if (rejected.Count > 0)
                    throw BuildUnitBusyError(rejected[0]);
                // A resumed batch skips the per-unit blocked check, and a fresh start refuses any
                // blocked unit.
                if (!resumed)
                {
                    foreach (Guid unitId in order)
                        ThrowIfUnitBlocked(unitId);
                }
                // All leases share one release built from the gate and the batch size, so the gate
                // stays held until every reserved unit is done.
                DeferredAction release = new(gate, order.Count);
                Dictionary<Guid, RenameTarget> targets = new(order.Count);
                foreach (Guid unitId in order)
                {
                    // A fresh owner id ties each unit's lease entry to its rename target.
                    RenameTarget target = new(unitId, Guid.NewGuid());
                    renameLeases.Add(unitId, new EngineeringLeaseHolder(target.OwnerId, release));
                    targets.Add(unitId, target);
                }
                // Clearing the local hands the gate to the leases, so the finally block disposes
                // it only when a check above threw.
                gate = null;
                return new DisposableScope([.. unitIds.Select(unitId => targets[unitId])]);
            }
        }
        finally
        {
            gate?.Dispose();
        }
    }

    /// <summary>
    /// Resolves the report template of the first report-carrying command of a procedure, or
    /// <see langword="null"/> when the procedure has none or is not found.
    /// </summary>
    private async Task<Guid?> ResolveTemplateIdAsync(Guid procedureId, CancellationToken cancellationToken)
    {
        // The repository comes from a service scope of its own, which is disposed when the method
        // returns.
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IReadOnlyList<ProcessModel> models = await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().GetAllAsync(cancellationToken);
        foreach (ProcessModel model in models)
        {
            Procedure? procedure = model.FindProcedure(procedureId);
            if (procedure is not null)
            {
                // The first model holding the procedure decides the result: among its commands
                // that carry a template, the one with the lowest Order wins. If none carries a
                // template, the result is null and later models are not searched.
                return model.CommandsFor(procedure)
                    .Select(pair => pair.Item2)
                    .Where(command => command.ReportTemplateId != null)
                    .OrderBy(command => command.Order)
                    .FirstOrDefault()?.ReportTemplateId;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds the model that holds both the procedure and the unit, with the procedure's datalog.
    /// </summary>
    private async Task<ProcedureContext?> LoadRunAsync(Guid procedureId, Guid unitId, CancellationToken cancellationToken)
    {
        IReadOnlyList<ProcessModel> models = await GetModelsAsync(cancellationToken);
        foreach (ProcessModel model in models)
        {
            Procedure? procedure = model.FindProcedure(procedureId);
            if (procedure is not null)
            {
                // A model that holds the procedure but not the unit is skipped, so the search
                // continues until one model holds both.
                Unit? unit = model.FindUnit(unitId);
                if (unit is not null)
                    return new ProcedureContext(model, procedure, unit, model.FindDatalog(procedure.DatalogId));
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first model that holds the unit, and throws when no model does.
    /// </summary>
    private async Task<(ProcessModel Model, Unit Unit)> TryLoadUnitAsync(Guid unitId, CancellationToken cancellationToken)
    {
        IReadOnlyList<ProcessModel> models = await GetModelsAsync(cancellationToken);
        foreach (ProcessModel model in models)
        {
            Unit? unit = model.FindUnit(unitId);
            if (unit is not null)
                return (model, unit);
        }
        throw new InvalidOperationException($"Unit '{unitId}' was not found.");
    }

    /// <summary>
    /// Restores the metadata a run froze at start; a run file that cannot be read is logged and skipped.
    /// </summary>
    private async Task PersistAcquisitionAsync(Guid runId, IDaqAcquisitionStore store, CancellationToken cancellationToken)
    {
        // The filter lets a cancellation requested through this method's token propagate, while
        // any other failure, including a cancellation not tied to that token, is only logged.
        try
        {
            IReadOnlyList<RunMetadataValue> metadata = await store.GetMetadataAsync(cancellationToken).ConfigureAwait(false);
            StoreFrozenMetadata(runId, metadata);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            AppLog.For(LogSource.Process).Warning(exception, "Run {Run} resumed without the metadata it froze at start; its run file could not be read", runId);
        }
    }

    /// <summary>
    /// Releases a pending run's seat and resumes its held session; the seat and the hold are
    /// restored when the unit turns out to be blocked.
    /// </summary>
    private async Task ReleaseRunAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // The unit is checked before the seat is touched, so a blocked unit fails with nothing
        // changed.
        if (sessions.TryGetValue(sessionId, out DaqSession? current) && current.UnitId is Guid currentUnitId)
            ThrowIfUnitBlocked(currentUnitId);
        // Only a session registered as pending has a seat, and any other id is refused.
        if (!pendingRuns.TryGetValue(sessionId, out ISeatHolder? seat))
            throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RunHasNoTemporalProfileToResume));
        seat.Release();
        if (sessions.TryGetValue(sessionId, out DaqSession? session))
            session.ResumeFromHold();
        // The unit is checked again after the hold is lifted. If it is blocked, the seat is
        // reacquired and the session held again before the error propagates.
        try
        {
            if (session?.UnitId is Guid unitId)
                ThrowIfUnitBlocked(unitId);
        }
        catch
        {
            seat.Acquire();
            session?.Hold();
            throw;
        }
        // When no session is found, the seat is still released and only the state change is
        // signalled.
        if (session is not null)
            await StopSessionAsync(session, cancellationToken);
        OnRunStateChanged(sessionId);
    }
}
