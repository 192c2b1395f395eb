/*
 * Fills sequential run metadata from reserved counters, finalizes a run's recipe, applies a
 * procedure's alias set, applies instant recipes outside a run, and writes batches of setpoints
 * while recording each outcome. Shared state ties these together: metadataGate serializes counter
 * reservation, configurationGate serializes configuration changes, and sourceLockRegistry holds
 * channel locks keyed by a run id. Standalone recipe application nests run preparation, the
 * process-mutation gate and a source lock, and releases them in reverse order through finally
 * blocks. For a setpoint batch, every write is built before any is awaited, and outcomes are then
 * recorded in setpoint order.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime;

/// <summary>
/// Coordinates the process feature and applies <see cref="RecipeSetpoint"/> blocks to bound logic values
/// alongside the procedure run.
/// </summary>
internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
	/// <summary>
	/// Collects the procedure's Sequential metadata fields, keeping only requested ids when
	/// requested is non-null, and reserves one counter value per field. Each value is formatted and
	/// appended to values. A non-null but empty requested set selects nothing, so the method
	/// returns before opening a scope.
	/// </summary>
	private async Task SaveRunMetadataAsync(ProcedureContext procedure, List<RunMetadataValue> values, IReadOnlyCollection<Guid>? requested, DateTimeOffset startedAt, CancellationToken ct)
	{
		List<(ProcedureContext Context, MetadataField Field)> list = new List<(ProcedureContext, MetadataField)>();
		foreach (MetadataField orderedMetadataField in procedure.Procedure.OrderedMetadataFields)
		{
			if (orderedMetadataField.Kind == MetadataFieldKind.Sequential && (requested == null || requested.Contains<Guid>(orderedMetadataField.Id)))
			{
				list.Add((procedure, orderedMetadataField));
			}
		}
		if (list.Count == 0) { return; }
		List<SequentialMetadataCounterRequest> configurations = list.Select<(ProcedureContext, MetadataField), SequentialMetadataCounterRequest>(((ProcedureContext Context, MetadataField Field) slot) => new SequentialMetadataCounterRequest(
			slot.Field.Id,
			slot.Field.CounterScopeKey(slot.Context.Unit.Id, slot.Context.Procedure.Id),
			slot.Field.InitialCounterValue,
			slot.Field.MaximumCounterValue)).ToList();
		IReadOnlyList<long> readOnlyList;
		await using (AsyncServiceScope volunteer = this.scopeFactory.CreateAsyncScope())
		{
			ISequentialMetadataCounterRepository hpl = volunteer.ServiceProvider.GetRequiredService<ISequentialMetadataCounterRepository>();
			// The gate is held across both ReserveAsync and InitializeCountersAsync, so the two
			// run as one serialized step. The finally block frees the gate even when reservation
			// throws or ct cancels.
			await this.metadataGate.WaitAsync(ct);
			try
			{
				readOnlyList = await hpl.ReserveAsync(configurations, ct);
				await this.InitializeCountersAsync(hpl, ct);
			}
			finally
			{
				this.metadataGate.Release();
			}
		}
		// Reserved values are matched to fields by position. If three fields got back only two
		// values, numbers would land on the wrong fields, so the method throws instead of
		// formatting.
		if (readOnlyList.Count != list.Count)
		{
			throw new InvalidOperationException("Sequential metadata reservation returned an incomplete result.");
		}
		for (int i = 0; i < list.Count; i++)
		{
			(ProcedureContext, MetadataField) item = list[i];
			string num = SequentialMetadataFormatter.Format(item.Item2, readOnlyList[i], startedAt, item.Item1.Unit.Code, item.Item1.Procedure.Code);
			values.Add(new RunMetadataValue
			{
				SourceMetadataFieldId = item.Item2.Id,
				Name = item.Item2.Name,
				Value = num,
				Kind = item.Item2.Kind,
				Order = item.Item2.Order
			});
		}
		// New entries are appended at the end, so the whole list is re-sorted by Order, including
		// anything the caller had already put in values.
		values.Sort((RunMetadataValue a, RunMetadataValue b) => a.Order.CompareTo(b.Order));
		// Subscribers receive the cached model whose Id matches the procedure's model. If no
		// cached model matches, the argument is null.
		this.modelsChangedHandlers?.Invoke(this, this.processModels.FirstOrDefault((ProcessModel model) => model.Id == procedure.Model.Id));
	}

	/// <summary>
	/// Does nothing unless the procedure's RecipeId resolves to a recipe on its model. A
	/// finalization failure is logged and swallowed, so ending the run is never blocked by it.
	/// </summary>
	private async Task RunSetpointSetAsync(ProcedureContext procedure, IDaqAcquisitionStore store, Guid runId, string runName, CancellationToken ct)
	{
		Recipe? recipeDefinition = ((procedure.Procedure.RecipeId is Guid recipeId) ? procedure.Model.FindRecipe(recipeId) : null);
		if (recipeDefinition == null)
		{
			return;
		}
		try
		{
			await this.RunFinalizationAsync(procedure, recipeDefinition, store, runId, ct);
		}
		catch (Exception ex)
		{
			var x = AppLog.For(LogSource.Process);
			x.Warning(ex, "Finalization failed for run {Run}; ending the run anyway.", runName);
		}
	}

	/// <summary>
	/// Returns false at the first link that fails to resolve: a model containing the unit, the
	/// unit, the procedure, its AliasSetId, or the alias set. Only when all five resolve are the
	/// aliases applied under configurationGate and true returned.
	/// </summary>
	private async Task<bool> RunPinnedAliasSet(Guid unitId, Guid procedureId, CancellationToken ct)
	{
		var models = await this.GetModelsAsync(ct);
		var model = models.FirstOrDefault(m => m.Units.Any(u => u.Id == unitId));
		if (model == null)
		{
			return false;
		}
		Unit unit = model.FindUnit(unitId);
		if (unit == null)
		{
			return false;
		}
		Procedure procedure = model.FindProcedure(procedureId);
		if (procedure == null)
		{
			return false;
		}
		Guid? aliasSetId = procedure.AliasSetId;
		if (!aliasSetId.HasValue)
		{
			return false;
		}
		var id = aliasSetId.GetValueOrDefault();
		var aliases = model.FindAliasSet(id);
		if (aliases == null)
		{
			return false;
		}
		await this.configurationGate.RunAsync(new AliasApplier
		{
			UnitId = unitId, Aliases = aliases, Model = model, Unit = unit, Owner = this, Token = ct, Procedure = procedure
		}.ApplyAliasesAsync, ct);
		return true;
	}

	private async Task ApplyRecipeCoreAsync(Guid unitId, Guid recipeId, CancellationToken ct)
	{
		// The preparation token is ended in the outer finally, so it is released even if entering
		// the gate, loading the model or finding the recipe throws.
		RunPreparationToken preparation = this.BeginRunPreparation(false);
		try
		{
			using (await this.configurationGate.EnterProcessMutationAsync(ct).ConfigureAwait(continueOnCapturedContext: false))
			{
				this.ThrowIfUnitBlocked(unitId);
				(ProcessModel model, Unit unit) = await this.LoadModelAndUnitAsync(unitId, ct);
				Recipe recipe = model.FindRecipe(recipeId) ?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RecipeNotOnModel));
				if (recipe.Kind != RecipeKind.Instant)
				{
					throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.StandaloneNeedsInstantRecipe));
				}
				// Standalone application only accepts Instant recipes, which are wrapped in a
				// synthetic procedure built from the recipe itself.
				ProcedureContext procedure = new ProcedureContext(model, BuildRecipeProcedure(model, recipe), unit, null);
				// A fresh run id keys the source lock, so the Release in finally frees exactly the
				// channels acquired here.
				Guid runId = Guid.NewGuid();
				this.sourceLockRegistry.Acquire(runId, unit.Name + " (standalone recipe)", this.CollectRecipeChannelValues(procedure, recipe));
				try
				{
					string source = BuildRecipeLabel(recipe, procedure) + " (standalone)";
					foreach (RecipeSetpoint setpoint in recipe.OrderedSetpoints)
					{
						// The block check is repeated before each setpoint, so a unit blocked
						// partway through stops the remaining setpoints.
						this.ThrowIfUnitBlocked(unitId);
						await this.ApplySetpointCoreAsync(procedure, setpoint, source, runId, ct);
					}
				}
				finally
				{
					this.sourceLockRegistry.Release(runId);
				}
			}
		}
		finally
		{
			this.EndRunPreparation(preparation);
		}
	}

	private async Task WriteSetpointsAsync(ProcedureContext procedure, IEnumerable<RecipeSetpoint> setpoints, IDaqAcquisitionStore? store, string source, Guid runId, bool allowUnitOutputOverlap, CancellationToken ct)
	{
		List<(RunRecipeWrite, Task<LogicWriteOutcome>?)> list = new List<(RunRecipeWrite, Task<LogicWriteOutcome>?)>();
		foreach (RecipeSetpoint item in setpoints)
		{
			list.Add(this.BuildSetpointWrite(procedure, item, source, runId, allowUnitOutputOverlap, ct));
		}
		ExceptionDispatchInfo? pending = null;
		// Each outcome is sorted into one of three states. Failure text goes into Error, a Written
		// outcome counts as succeeded, and anything else is marked superseded. An exception from
		// awaiting a write is stored as Error rather than propagated.
		foreach (var (runRecipeWrite, task) in list)
		{
			if (task != null)
			{
				try
				{
					var logicWriteOutcome = await task;
					if (ProcessService.IsWriteFailure(logicWriteOutcome, out var text))
					{
						runRecipeWrite.Error = text;
					}
					else if (logicWriteOutcome.Written)
					{
						runRecipeWrite.Succeeded = true;
					}
					else
					{
						runRecipeWrite.Superseded = true;
					}
				}
				catch (Exception ex)
				{
					runRecipeWrite.Error = ex.Message;
				}
			}
			// After the first failed append, no later write is sent to the store. The captured
			// exception is rethrown with its original stack only once every write has been
			// processed.
			if (store != null && pending == null)
			{
				try
				{
					await store.AppendRecipeWriteAsync(runRecipeWrite, ct);
					continue;
				}
				catch (Exception ex)
				{
					pending = ExceptionDispatchInfo.Capture(ex);
				}
			}
			// This point is reached only when the record was not stored: there is no store, an
			// earlier append failed, or this append failed. An errored write is then known only
			// through this log entry.
			string? e6;
			if ((e6 = runRecipeWrite.Error) != null)
			{
				AppLog.For(LogSource.Process).Warning("Setpoint {Channel} from {Source} was not applied and the run file could not record it: {Reason}", runRecipeWrite.ChannelName, source, e6);
			}
		}
		pending?.Throw();
	}
}
