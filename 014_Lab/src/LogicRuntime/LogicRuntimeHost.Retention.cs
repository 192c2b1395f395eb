/*
 * Saves retained memory-variable values and logs the outcomes of device commands and tag writes. A
 * delayed flush waits, then persists a snapshot of pending variables through a repository resolved
 * from a new DI scope. Failed flushes go through the debounced failure log, and successful ones
 * through the recovery log. Commands run inside the station mutation wrapper, and awaited writes
 * are turned into reported outcomes.
 */
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace LogicRuntime;

internal sealed partial class LogicRuntimeHost :
	ILogicRuntime,
	ILogicLifecycle,
	ILogicDefinitionChanges,
	ILogicFolderRegistry,
	ILogicVariableRegistry,
	ILogicWriteFunnel,
	ILogicActionRegistry,
	ILogicTriggerRegistry,
	ILogicAlarmRegistry,
	IRuntimeLogicLifecycle,
	IProcessLogicWriteSink,
	Reporting.ILogicWriter,
	IPublicEquipmentHandler,
	IPublicEquipmentPort
{

	/// <summary>
	/// The flush itself gets CancellationToken.None, so a reschedule that cancels the delay cannot
	/// abort a save that has already started.
	/// </summary>
	private async Task FlushAfterDelayAsync(TimeSpan delay, CancellationToken ct)
	{
		// Cancelling the delay skips the flush entirely and logs neither failure nor recovery.
		try { await Task.Delay(delay, ct); }
		catch (OperationCanceledException) { return; }

		// Recovery is logged only when the flush completes without throwing.
		try { await PersistRetainedVariablesAsync(CancellationToken.None); }
		catch (Exception ex) { LogRetentionFailure(ex); return; }

		LogRetentionRecovery();
	}

	private async Task RunLockedLoopAsync(CancellationToken ct)
	{
		// reloadGate is held for the whole loop and released even when the loop faults or is
		// cancelled.
		await reloadGate.WaitAsync(ct);
		try { await RunLoopAsync(ct); }
		finally { reloadGate.Release(); }
	}

	private async Task PersistRetainedVariablesAsync(CancellationToken ct)
	{
		List<VariableDefinition> retained;
		List<RetainedVariableValue> values;
		// The snapshot is taken and the pending set cleared under the lock, so the repository call
		// runs without holding it.
		lock (syncRoot)
		{
			// Cleared even when nothing is pending, so the next write sets a fresh due time.
			flushDueTime = null;
			if (retentiveVariables.Count == 0) return;
			retained = [.. retentiveVariables.Values];
			// One timestamp is shared by every value in the same flush.
			var now = DateTimeOffset.UtcNow;
			values = retained.Select(v => new RetainedVariableValue
			{
				VariableId = v.Id,
				ValueText = RetainedValueCodec.Serialize(v.Value, v.OutputType),
				UpdatedAt = now,
			}).ToList();
			retentiveVariables.Clear();
		}

		// On failure the snapshot is re-queued with TryAdd, so a variable written again during the
		// upsert keeps its newer entry, and the exception still propagates.
		try
		{
			await using var scope = scopeFactory.CreateAsyncScope();
			var repository = scope.ServiceProvider.GetRequiredService<IVariableRepository>();
			await repository.UpsertRetainedAsync(values, ct);
		}
		catch { lock (syncRoot) foreach (var variable in retained) retentiveVariables.TryAdd(variable.Id, variable); throw; }
	}

	public async Task<LogicCommandOutcome> ExecuteCommandAsync(string equipment, string command, IReadOnlyList<object> inputs, string? logicName, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		LogicCommandOutcome outcome;
		// A read-only station becomes a Refused outcome instead of an exception; any other
		// exception propagates and is not logged.
		try { outcome = await stationMutation.RunStationMutationAsync(() => ExecuteDeviceCommandAsync(equipment, command, inputs, ct), ct).ConfigureAwait(false); }
		catch (StationReadOnlyException ex) { outcome = new LogicCommandOutcome(LogicCommandStatus.Refused, null, ex.Message); }
		LogCommandOutcome(equipment, command, logicName, outcome);
		return outcome;
	}

	private async Task ObserveWriteAsync(Task<LogicWriteOutcome> write, string logicName, Tag tag)
	{
		LogicWriteOutcome outcome;
		// Any exception from the write becomes a Failed outcome carrying its message, so this
		// observer never faults.
		try { outcome = await write.ConfigureAwait(false); }
		catch (Exception ex) { outcome = new LogicWriteOutcome(LogicWriteStatus.Failed, ex.Message, null); }
		ReportWriteOutcome(logicName, tag.Device?.AssetName ?? tag.Device?.Name, tag.Alias ?? tag.Name, outcome);
	}
}
