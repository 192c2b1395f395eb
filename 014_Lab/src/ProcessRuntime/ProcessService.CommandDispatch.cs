/*
 * Finds or creates a productivity record for a run occurrence, rebuilds unit interlock state from
 * persisted stop latches, and dispatches automation commands to a unit. A command list is narrowed
 * to one command by priority, then checked against the procedure selection, the metadata, unit
 * readiness or the active session before a run lifecycle method is called. Each outcome is written
 * to the unit's automation runtime with one shared timestamp and then logged. Interlock polling
 * rewrites cachedSettings inside the ApplyStatuses callback and skips the latch store while a
 * resume is pending.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Works by occurrence key: if any stored record already has the key, that record is returned
    /// unchanged, so repeated calls for one occurrence add no duplicates. All records are loaded
    /// and scanned to make this check.
    /// </summary>
    private static async Task<RunProductivityRecord> CreateRunProductivityAsync(
        DaqSession session,
        ProcedureContext context,
        IDaqAcquisitionStore store,
        string occurrenceKey,
        int? cycleIndex,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<RunProductivityRecord> records = await store.GetProductivityRecordsAsync(cancellationToken);
        RunProductivityRecord? existing = records.FirstOrDefault(item => item.OccurrenceKey == occurrenceKey);
        if (existing is not null)
            return existing;

        // A new record starts not completed, with no completion time and an Unclassified outcome.
        // Its quantity, trimmed output unit and reference hourly rate come from the procedure.
        RunProductivityRecord created = new()
        {
            SessionId = session.Id,
            OccurrenceKey = occurrenceKey,
            ModelId = context.Model.Id,
            UnitId = context.Unit.Id,
            ProcedureId = context.Procedure.Id,
            ModelName = context.Model.Name,
            UnitName = context.Unit.Name,
            ProcedureName = context.Procedure.Name,
            CycleIndex = cycleIndex,
            StartedAt = startedAt,
            IsCompleted = false,
            CompletedAt = null,
            Quantity = GetProductiveQuantity(context.Procedure),
            OutputUnit = context.Procedure.ProductiveOutputUnit.Trim(),
            ReferenceOutputRatePerHour = context.Procedure.ReferenceOutputRatePerHour,
            Outcome = ProductivityOutcome.Unclassified
        };
        // The method returns what the upsert returns, not the local object it built.
        return await store.UpsertProductivityRecordAsync(created, cancellationToken);
    }

    /// <summary>
    /// While a resume is pending, this returns the result of RefreshInterlocks. Otherwise it
    /// rebuilds state from the stored latches and always returns an empty list.
    /// </summary>
    private async Task<List<Guid>> PollStopInterlockAsync(CancellationToken cancellationToken)
    {
        if (isResumePending)
            return RefreshInterlocks();

        IReadOnlyList<StopInterlockLatch> latches;
        // A new scope is created for each poll and disposed as soon as the latches are read.
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
            latches = await scope.ServiceProvider.GetRequiredService<IStopInterlockLatchRepository>().GetAllAsync(cancellationToken);

        // Latches are keyed by UnitId, so two latches with the same unit make ToDictionary throw.
        Dictionary<Guid, StopInterlockLatch> latchesByUnit = latches.ToDictionary(latch => latch.UnitId);
        List<(Guid UnitId, InterlockState State)> entries = new();
        foreach ((ProcessModel model, Unit unit) in EnumerateModelUnits())
        {
            // A unit with a latch is marked as latched and persisted, keeps the latch's trip time
            // and gets Tripped status. A unit without one gets Normal. Inputs come from
            // ForSource(null), so the status here shows only the latch state.
            bool latched = latchesByUnit.TryGetValue(unit.Id, out StopInterlockLatch? latch);
            entries.Add((unit.Id, new InterlockState
            {
                Signature = InterlockSignature.Create(model, unit),
                Latched = latched,
                LatchPersisted = latched,
                TrippedAt = latch?.TrippedAt,
                Status = BuildInterlockStatus(model, unit, InterlockInputs.ForSource(null), latched ? StopInterlockState.Tripped : StopInterlockState.Normal)
            }));
        }

        // Every rebuilt status goes to ApplyStatuses, and the callback stores each state in
        // cachedSettings under its unit ID. Units that are not enumerated keep their cached
        // entries.
        ApplyStatuses([.. entries.Select(entry => entry.State.Status)], () =>
        {
            foreach ((Guid unitId, InterlockState state) in entries)
                cachedSettings[unitId] = state;
        });
        return new List<Guid>();
    }

    private async Task DispatchCommandsAsync(
        AutomationContext context,
        IReadOnlyList<ProcessRunCommand> commands,
        ProcedureSelection selection,
        AutomationMetadataSnapshot metadata,
        bool isReady,
        IReadOnlyList<(UnitAutomationCommandSource Source, CommandSourceItem Winner)> sources,
        CancellationToken cancellationToken)
    {
        context.Deconstruct(out ProcessModel _, out Unit unit, out UnitAutomation _, out AutomationRuntime runtime);
        ProcessRunCommand? selected;
        UnitAutomationCommandResult? conflict = null;
        // Abort wins over everything and Stop wins over the rest. Two or more other commands
        // conflict, and a single command is taken as is. For example, {Stop, Hold} gives Stop and
        // {Hold, Resume} gives a conflict. An empty list fails at commands[0].
        if (commands.Contains(ProcessRunCommand.Abort))
            selected = ProcessRunCommand.Abort;
        else if (commands.Contains(ProcessRunCommand.Stop))
            selected = ProcessRunCommand.Stop;
        else if (commands.Count > 1)
        {
            selected = null;
            conflict = UnitAutomationCommandResult.ConflictingCommands;
        }
        else
            selected = commands[0];

        // Lists each source whose command is not in commands, in the form "Command:WinnerName".
        string[] blockedSources = sources.Where(source => !commands.Contains(source.Source.Command)).Select(source => $"{source.Source.Command}:{source.Winner.Name}").ToArray();
        DateTimeOffset timestamp = timeProvider.GetUtcNow();
        if (conflict is { } conflictResult)
        {
            // A conflict is recorded with no command, and the log shows every command that was
            // requested.
            RecordCommandResult(runtime, null, conflictResult, timestamp, localizer["Automation_ConflictingEdges", string.Join(", ", commands)]);
            LogCommandOutcome(unit, commands, selection, blockedSources, conflictResult, runtime.LastDiagnostic);
            return;
        }

        ProcessRunCommand command = selected!.Value;
        try
        {
            if (command == ProcessRunCommand.Start)
            {
                // Checks run in the order selection, metadata, readiness. The first one that fails
                // sets the result, and no run is started.
                if (selection.Procedure is null || !selection.SelectorQualityGood)
                    RecordCommandResult(runtime, command, UnitAutomationCommandResult.InvalidSelection, timestamp, selection.Reason);
                else if (!metadata.Valid)
                    RecordCommandResult(runtime, command, UnitAutomationCommandResult.InvalidMetadata, timestamp, metadata.Reason);
                else if (!isReady)
                    RecordCommandResult(runtime, command, UnitAutomationCommandResult.UnitNotReady, timestamp,
                        localizer["Automation_NotReadyForStart"]);
                else
                {
                    await StartAutomatedRunAsync(selection.Procedure.Id, unit.Id, metadata.Values, metadata.AutomaticFieldIds, cancellationToken);
                    RecordCommandResult(runtime, command, UnitAutomationCommandResult.Accepted, timestamp,
                        localizer["Automation_StartAccepted"]);
                }
            }
            else
            {
                // Commands other than Start act on the unit's active session and only run if
                // IsCommandSatisfied accepts that command for the session.
                DaqSession session = FindActiveSession(unit.Id);
                if (!IsCommandSatisfied(command, session))
                    RecordCommandResult(runtime, command, UnitAutomationCommandResult.IncompatibleCommand, timestamp,
                        localizer["Automation_IncompatibleCommand"]);
                else
                {
                    await (command switch
                    {
                        ProcessRunCommand.Hold => HoldRunAsync(session.Id, cancellationToken),
                        ProcessRunCommand.Resume => ResumeRunAsync(session.Id, cancellationToken),
                        ProcessRunCommand.Stop => StopRunAsync(session.Id, RunActor.Automation, cancellationToken),
                        ProcessRunCommand.Abort => AbortRunAsync(session.Id, RunActor.Automation, cancellationToken),
                        _ => throw new InvalidOperationException($"Unknown Process command '{command}'.")
                    });
                    RecordCommandResult(runtime, command, UnitAutomationCommandResult.Accepted, timestamp, $"{command} accepted.");
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            // The unknown-command arm also throws InvalidOperationException, so it ends here as
            // IncompatibleCommand. A failed Start is recorded as UnitNotReady, and the exception
            // message becomes the diagnostic.
            RecordCommandResult(runtime, command, command == ProcessRunCommand.Start ? UnitAutomationCommandResult.UnitNotReady : UnitAutomationCommandResult.IncompatibleCommand,
                timestamp, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Only an OperationCanceledException raised while this token is cancelled passes
            // through uncaught. Any other cancellation is recorded as InternalFailure.
            RecordCommandResult(runtime, command, UnitAutomationCommandResult.InternalFailure, timestamp, ex.Message);
            AppLog.For(LogSource.Process).Error(ex, "Procedure command (Automation): {Command} on '{Unit}' failed internally", command, unit.Name);
        }
        // Logs only the selected command, with the result and diagnostic now held by the runtime.
        LogCommandOutcome(unit, [command], selection, blockedSources, runtime.CommandResult, runtime.LastDiagnostic);
    }
}
