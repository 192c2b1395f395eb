/*
 * Manages label templates and prints labels for acquisition runs. Templates are kept in a volatile
 * cached list that is refreshed from a scoped repository whenever they are loaded, saved or
 * deleted, and TemplatesChanged is raised after most refreshes. The run-label flow has two steps:
 * FreezeConfigurationAsync copies the matching label commands, their templates and trimmed model,
 * procedure and unit into a plan, and PrintCompletionLabelsAsync later builds one artifact per
 * planned action from the run's store, appends it, and records a print attempt. Reprinting and
 * historical generation work on a finished run's store, and each public method that changes data
 * or sends to a printer runs through the configuration mutation gate.
 */
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using System.Security.Cryptography;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Resources;
using Reporting;

namespace Admission;

/// <summary>
/// Each public mutating method only wraps a private Core method in a gate call, and in this class
/// the Core methods are reached only through those wrappers.
/// </summary>
internal sealed class ProcessLabelService(
	IServiceScopeFactory scopeFactory,
	IDaqAcquisitionStoreFactory storeFactory,
	IRawPrinterService printer,
	ConfigurationMutationGate configurationMutations,
	ILocalizationService localization,
	IStringLocalizer<ProcessStrings> text,
	TimeProvider? timeProvider = null) : IProcessLabelService
{
	/// <summary>
	/// The value is 2048 × 1024 = 2,097,152 bytes, that is 2 MiB.
	/// </summary>
	internal const int BufferLimitBytes = 2048 * 1024;
	/// <summary>
	/// Becomes the whole action name for template-based historical artifacts, and is appended after
	/// " · " to the action name for command-based ones.
	/// </summary>
	private const string GeneratedFromHistories = "Generated from Histories";

	private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
	private readonly IDaqAcquisitionStoreFactory _storeFactory = storeFactory;
	private readonly IRawPrinterService _printer = printer;
	private readonly ConfigurationMutationGate _configurationMutations = configurationMutations;
	private readonly ILocalizationService _localization = localization;
	/// <summary>
	/// The localizer is the only dependency this class null-checks; the others are stored as given.
	/// </summary>
	private readonly IStringLocalizer<ProcessStrings> _text = text ?? throw new ArgumentNullException(nameof(text));
	/// <summary>
	/// Callers may supply another clock; every StartedAt, CompletedAt and GeneratedAt value in this
	/// class comes from it.
	/// </summary>
	private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
	/// <summary>
	/// Serializes the loads in GetTemplatesAsync; the save, delete and reload paths replace the
	/// cache without taking it.
	/// </summary>
	private readonly SemaphoreSlim _templateGate = new(1, 1);
	/// <summary>
	/// Set once any path has filled the cache, so that GetTemplateAsync loads from the repository
	/// at most until the first success.
	/// </summary>
	private volatile bool _templatesLoaded;
	/// <summary>
	/// The list is swapped as a whole and never modified in place, so volatile reads always see a
	/// complete list; it stays empty until the first load.
	/// </summary>
	private volatile IReadOnlyList<LabelTemplate> _templates = Array.Empty<LabelTemplate>();
	/// <summary>
	/// Raised after save, delete and reload, but by GetTemplatesAsync only on the first load.
	/// </summary>
	public event EventHandler? TemplatesChanged;

	public async Task<IReadOnlyList<LabelTemplate>> GetTemplatesAsync(
		CancellationToken cancellationToken = default)
	{
		// If cancellation fires while waiting, the exception leaves before the try, so the
		// semaphore is not released for a slot it never took.
		await _templateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		bool firstLoad;
		try
		{
			await using var scope = _scopeFactory.CreateAsyncScope();
			// Every call re-reads the repository and replaces the cache, not only the first call.
			_templates = await scope.ServiceProvider.GetRequiredService<ILabelTemplateRepository>()
				.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// This check runs inside the gate, so two concurrent calls of this method cannot both
			// treat their load as the first.
			firstLoad = !_templatesLoaded;
			_templatesLoaded = true;
		}
		finally { _templateGate.Release(); }
		// The event fires after Release because SemaphoreSlim is not reentrant, and a handler that
		// calls GetTemplatesAsync again would otherwise wait forever.
		if (firstLoad)
			TemplatesChanged?.Invoke(this, EventArgs.Empty);
		// Re-reads the field, so the result can be a newer list if another path replaced the cache
		// after the load.
		return _templates;
	}

	/// <summary>
	/// Never touches the repository; before any load this returns an empty list.
	/// </summary>
	public IReadOnlyList<LabelTemplate> GetCachedTemplates() => _templates;

	public Task SaveTemplateAsync(LabelTemplate template, CancellationToken cancellationToken = default)
	{
		return _configurationMutations.RunOptimisticAsync(() => SaveTemplateCoreAsync(template, cancellationToken), cancellationToken);
	}

	private async Task SaveTemplateCoreAsync(LabelTemplate template, CancellationToken cancellationToken)
	{
		await using (var scope = _scopeFactory.CreateAsyncScope())
		{
			var repository = scope.ServiceProvider.GetRequiredService<ILabelTemplateRepository>();
			// The saved (Id, Name) pairs are read first so the name check compares the incoming
			// template against what is stored.
			var saved = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
			ValidationRules.ValidateLabelTemplateName(template.Id, template.Name,
				saved.Select(existing => (existing.Id, existing.Name)));
			await repository.SaveAsync(template, cancellationToken).ConfigureAwait(false);
			// The cache is re-read after saving so that it matches the repository, including any
			// values the repository sets.
			_templates = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
		}
		// Marking the cache loaded here lets a save made before any explicit load also count as
		// the initial fill.
		_templatesLoaded = true;
		TemplatesChanged?.Invoke(this, EventArgs.Empty);
	}

	public Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default) =>
		_configurationMutations.RunOptimisticAsync(() =>
			DeleteTemplateCoreAsync(id, cancellationToken), cancellationToken);

	private async Task DeleteTemplateCoreAsync(Guid id, CancellationToken cancellationToken)
	{
		await using (var scope = _scopeFactory.CreateAsyncScope())
		{
			var repository = scope.ServiceProvider.GetRequiredService<ILabelTemplateRepository>();
			await repository.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
			// The list is reloaded after deleting, so a deleted id stops resolving in
			// GetTemplateAsync.
			_templates = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
		}
		_templatesLoaded = true;
		TemplatesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Unlike GetTemplatesAsync, this raises TemplatesChanged on every reload.
	/// </summary>
	private async Task ReloadTemplatesAsync(CancellationToken cancellationToken)
	{
		await using var scope = _scopeFactory.CreateAsyncScope();
		_templates = await scope.ServiceProvider.GetRequiredService<ILabelTemplateRepository>()
			.GetAllAsync(cancellationToken).ConfigureAwait(false);
		_templatesLoaded = true;
		TemplatesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Queue discovery goes straight to the printer service, with the localizer passed through, and
	/// does not pass through the mutation gate.
	/// </summary>
	public Task<IReadOnlyList<string>> GetInstalledPrinterQueuesAsync(
		CancellationToken cancellationToken = default) =>
		ProcessTextResources.Run(
			_printer.GetInstalledQueuesAsync,
			_text,
			cancellationToken);

	public Task PrintTestAsync(
		Guid templateId,
		IReadOnlyDictionary<string, string> values,
		string printerQueueName,
		CancellationToken cancellationToken = default) =>
		_configurationMutations.RunStationMutationAsync(async () =>
		{
			// Looks the template up in the cache, loading it first if nothing has been loaded yet;
			// an unknown id becomes a refusal.
			var template = await GetTemplateAsync(templateId, cancellationToken).ConfigureAwait(false)
				?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelTemplateMissing));
			if (!template.HasPrinterCommands)
				throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelTemplateHasNoCommands));
			// The queue is checked only after both template checks pass, so a missing template is
			// reported before a missing queue.
			AssertQueue(printerQueueName);
			// A test print renders the caller's values directly and stores neither an artifact nor
			// a print attempt.
			var commands = LabelTemplateRenderer.Render(template.Commands, values, template.Encoding);
			await _printer.SendAsync(printerQueueName.Trim(), commands,
				"Fentatia Lab test · " + template.Name, cancellationToken)
				.ConfigureAwait(false);
		}, cancellationToken);

	public async Task<IReadOnlyList<RunLabelArtifact>> GetArtifactsAsync(
		DaqSession session, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(session);
		// Each call opens the run's database file and disposes it again when the artifacts have
		// been read.
		await using var store = await _storeFactory.OpenAsync(
			session.DatabaseFileName, cancellationToken).ConfigureAwait(false);
		return await store.GetLabelArtifactsAsync(cancellationToken).ConfigureAwait(false);
	}

	public Task<RunLabelPrintAttempt> ReprintAsync(
		DaqSession session, Guid artifactId, string printerQueueName,
		CancellationToken cancellationToken = default) =>
		_configurationMutations.RunStationMutationAsync(() =>
			ReprintCoreAsync(session, artifactId, printerQueueName, cancellationToken),
			cancellationToken);

	private async Task<RunLabelPrintAttempt> ReprintCoreAsync(
		DaqSession session, Guid artifactId, string printerQueueName,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(session);
		// The queue is checked before the run store is opened, so a missing queue never touches
		// the file.
		AssertQueue(printerQueueName);

		await using var store = await _storeFactory.OpenAsync(
			session.DatabaseFileName, cancellationToken).ConfigureAwait(false);
		// Reads every artifact of the run and searches them by id.
		var artifact = (await store.GetLabelArtifactsAsync(cancellationToken).ConfigureAwait(false))
			.FirstOrDefault(stored => stored.Id == artifactId)
			?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelArtifactMissing));
		// Artifacts built by BuildUngeneratedArtifact carry no Commands, so they land here and
		// cannot be reprinted.
		if (artifact.Commands is not { Length: > 0 })
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelHasNoCommandsToSend));
		// A reprint resends the stored bytes without rendering again, so template edits made since
		// generation do not change the label.
		return await PrintLabelAttemptAsync(store, artifact, printerQueueName.Trim(), artifact.Commands, cancellationToken)
			.ConfigureAwait(false);
	}

	public Task<RunLabelArtifact> GenerateHistoricalArtifactAsync(
		DaqSession session,
		Guid templateId,
		IReadOnlyCollection<LabelFieldMapping> confirmedMappings,
		CancellationToken cancellationToken = default) =>
		_configurationMutations.RunStationMutationAsync(
			() => GenerateHistoricalArtifactCoreAsync(session, templateId, confirmedMappings, cancellationToken),
			cancellationToken);

	private async Task<RunLabelArtifact> GenerateHistoricalArtifactCoreAsync(
		DaqSession session,
		Guid templateId,
		IReadOnlyCollection<LabelFieldMapping> confirmedMappings,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(session);
		// The caller's confirmed mappings stand in for a command's mappings, and no command is
		// passed, so BuildArtifact skips its action-name check.
		ArgumentNullException.ThrowIfNull(confirmedMappings);
		var template = await GetTemplateAsync(templateId, cancellationToken).ConfigureAwait(false)
			?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelTemplateMissing));
		await using var store = await _storeFactory.OpenAsync(
			session.DatabaseFileName, cancellationToken).ConfigureAwait(false);
		// Model, procedure and unit are null here, so the run context holds only the session,
		// history, metadata and criterion results.
		var run = await BuildRunContextAsync(store, session, null, null, null, cancellationToken).ConfigureAwait(false);
		// The trigger is fixed to Completion, so BuildArtifact refuses a run file that has no
		// history.
		var artifact = BuildArtifact(null, template, confirmedMappings,
			ProcessActionTrigger.Completion, run,
			GeneratedFromHistories);
		// The artifact is stored but not printed; a later ReprintAsync can send it.
		await store.AppendLabelArtifactAsync(artifact, cancellationToken).ConfigureAwait(false);
		return artifact;
	}

	/// <summary>
	/// After the first successful load this reads only the cache and returns null for an id that is
	/// not in it.
	/// </summary>
	private async Task<LabelTemplate?> GetTemplateAsync(Guid id, CancellationToken cancellationToken)
	{
		if (!_templatesLoaded)
			await GetTemplatesAsync(cancellationToken).ConfigureAwait(false);
		return _templates.FirstOrDefault(template => template.Id == id);
	}

	/// <summary>
	/// Send failures come back as a Failed attempt rather than an exception; only a failure to
	/// record the outcome throws.
	/// </summary>
	internal async Task<RunLabelPrintAttempt> PrintLabelAttemptAsync(
		IDaqAcquisitionStore store, RunLabelArtifact artifact, string printerQueueName,
		ReadOnlyMemory<byte> commands, CancellationToken cancellationToken)
	{
		// The attempt is recorded as Sending before the send, so a process that stops mid-send
		// leaves a Sending row behind.
		var attempt = new RunLabelPrintAttempt
		{
			ArtifactId = artifact.Id,
			PrinterQueueName = printerQueueName,
			StartedAt = _time.GetUtcNow(),
			Status = LabelPrintAttemptStatus.Sending
		};
		// Opening the attempt honours the caller's token, but both completion writes use
		// CancellationToken.None, so cancellation cannot stop the outcome from being recorded once
		// the send has started.
		await store.BeginLabelPrintAttemptAsync(artifact.Id, attempt, cancellationToken)
			.ConfigureAwait(false);

		try
		{
			// The catch also takes OperationCanceledException, so a cancelled send is stored and
			// returned as a Failed attempt.
			await _printer.SendAsync(printerQueueName, commands,
				"Fentatia Lab · " + artifact.ActionName, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			attempt.Status = LabelPrintAttemptStatus.Failed;
			attempt.Error = exception.Message;
			attempt.CompletedAt = _time.GetUtcNow();
			try
			{
				await store.CompleteLabelPrintAttemptAsync(
					attempt.Id, attempt.Status, attempt.Error, attempt.CompletedAt.Value,
					CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception persistenceException)
			{
				// The send error survives only in attempt.Error; the exception thrown here carries
				// the persistence error as its inner exception.
				throw new ProcessConfigurationException(
					ProcedureRefusal.For(ProcedureRefusalReason.LabelQueueFailureNotRecorded),
					persistenceException);
			}
			return attempt;
		}

		attempt.Status = LabelPrintAttemptStatus.SentToQueue;
		attempt.CompletedAt = _time.GetUtcNow();
		try
		{
			await store.CompleteLabelPrintAttemptAsync(
				attempt.Id, attempt.Status, null, attempt.CompletedAt.Value,
				CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// The label has already reached the queue at this point, so this refusal reports a
			// record failure, not a print failure.
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelSendNotRecorded), exception);
		}
		return attempt;
	}

	/// <summary>
	/// Null, empty and whitespace-only names are all refused; callers trim the name only after this
	/// check.
	/// </summary>
	private static void AssertQueue(string? printerQueueName)
	{
		if (string.IsNullOrWhiteSpace(printerQueueName))
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.PrinterQueueNotChosen));
	}

	/// <summary>
	/// Freezes and prints in one call; callers that need the plan captured earlier can call the two
	/// steps separately.
	/// </summary>
	internal async Task RunProcessActionsAsync(
		ProcessModel model, Procedure procedure, Unit unit, DaqSession session,
		ProcessActionTrigger trigger, IDaqAcquisitionStore? liveStore = null,
		CancellationToken cancellationToken = default)
	{
		var actions = await FreezeConfigurationAsync(model, procedure, unit, trigger, cancellationToken).ConfigureAwait(false);

		await PrintCompletionLabelsAsync(actions, session, liveStore, cancellationToken).ConfigureAwait(false);
	}

	internal async Task<AcquisitionSink> FreezeConfigurationAsync(
		ProcessModel model, Procedure procedure, Unit unit,
		ProcessActionTrigger trigger,
		CancellationToken cancellationToken = default)
	{
		// Keeps only label commands whose trigger matches the requested one, in the order
		// CommandsFor returns them.
		var configured = model.CommandsFor(procedure)
			.Where(pair => pair.Command.Kind == ProcessActionKind.Label && pair.Command.Trigger == trigger)
			.ToList();
		var actions = new List<PlannedPrint>(configured.Count);
		foreach (var (action, configuredCommand) in configured)
		{
			// Commands and templates are copied so that later edits to the configuration cannot
			// change a plan already frozen.
			var command = Copy(configuredCommand);
			LabelTemplate? template = null;
			string? preparationError = null;
			if (command.LabelTemplateId is { } templateId)
			{
				try
				{
					// A load failure is kept as a preparation error for this action instead of
					// aborting the plan, but cancellation still propagates.
					var loaded = await GetTemplateAsync(templateId, cancellationToken)
						.ConfigureAwait(false);
					// An id that matches no template leaves the template null, which later
					// produces a "missing template" artifact.
					template = loaded is null ? null : Copy(loaded);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					preparationError = "The configured label template could not be loaded: " + exception.Message;
				}
			}

			// The printer queue is resolved from the unit now, so a queue change made after
			// freezing does not affect this plan.
			actions.Add(new PlannedPrint(command, action.Name, template,
				model.PrinterQueueFor(unit, command.Kind, command.Trigger),
				preparationError));
		}

		// The plan keeps only the ids, names, revision and codes of the model, procedure and unit,
		// not their full graphs.
		return new AcquisitionSink(new ProcessModel
		{
			Id = model.Id,
			Name = model.Name,
			Revision = model.Revision
		}, new Procedure
		{
			Id = procedure.Id,
			ModelId = procedure.ModelId,
			Name = procedure.Name,
			Code = procedure.Code
		}, new Unit
		{
			Id = unit.Id,
			ModelId = unit.ModelId,
			Name = unit.Name,
			Code = unit.Code
		}, trigger, actions);
	}

	internal async Task PrintCompletionLabelsAsync(
		AcquisitionSink plan, DaqSession session,
		IDaqAcquisitionStore? liveStore = null,
		CancellationToken cancellationToken = default)
	{
		// An empty plan returns before any store is opened.
		if (plan.Actions.Count == 0) return;

		// A live store is borrowed and left open for its owner; otherwise a store is opened for
		// the run and disposed here.
		if (liveStore is not null)
		{
			await ExecuteActionsAsync(liveStore, plan, session, cancellationToken).ConfigureAwait(false);
			return;
		}
		await using var store = await _storeFactory.OpenAsync(
			session.DatabaseFileName, cancellationToken).ConfigureAwait(false);
		await ExecuteActionsAsync(store, plan, session, cancellationToken).ConfigureAwait(false);
	}

	private async Task ExecuteActionsAsync(
		IDaqAcquisitionStore target, AcquisitionSink plan, DaqSession session,
		CancellationToken cancellationToken)
	{
		// The run context is read once and shared by every action of the plan.
		var run = await BuildRunContextAsync(target, session,
			plan.Model, plan.Procedure, plan.Unit, cancellationToken).ConfigureAwait(false);
		var trigger = plan.Trigger;
		foreach (var prepared in plan.Actions)
		{
			var command = prepared.Command;
			// Only Completion plans are filtered by verdict, using the history verdict when there
			// is a history and the session verdict otherwise.
			if (trigger == ProcessActionTrigger.Completion &&
				!VerdictMatchesFilter(command.VerdictFilter, run.History?.Verdict ?? session.Verdict))
				continue;
			try
			{
				var template = prepared.Template;
				RunLabelArtifact artifact;
				// Ordered checks: a preparation error wins, then a missing template, then
				// building; every branch yields an artifact, so failures are stored as well.
				if (prepared.PreparationError is { } preparationError)
					artifact = BuildUngeneratedArtifact(command, prepared.ActionName, template, trigger, preparationError);
				else if (template is null)
					artifact = BuildUngeneratedArtifact(command, prepared.ActionName, null, trigger,
						"The configured label template is missing.");
				else
				try
				{
					// Mapping problems, missing history or render errors thrown here become an
					// ungenerated artifact holding the exception message.
					artifact = BuildArtifact(command, template, command.Mappings.ToArray(),
						trigger, run, prepared.ActionName);
				}
				catch (Exception exception)
				{
					artifact = BuildUngeneratedArtifact(command, prepared.ActionName, template,
						trigger, exception.Message);
				}
				// The artifact is stored before any send, so labels that cannot print still leave
				// a record.
				await target.AppendLabelArtifactAsync(artifact, cancellationToken)
					.ConfigureAwait(false);
				var commands = artifact.Commands;
				// Ungenerated artifacts stop here with a warning and no print attempt.
				if (commands is not { Length: > 0 })
				{
					AppLog.For(LogSource.Process).Warning(
						"Action {Action} could not generate commands for run {Run}: {Reason}",
						prepared.ActionName, session.Name, artifact.GenerationError);
					continue;
				}
				var queue = prepared.PrinterQueueName;
				if (string.IsNullOrWhiteSpace(queue))
				{
					// A missing queue is still recorded as a failed attempt, under the placeholder
					// queue name "(not configured)".
					await AttachGenerationFailureAsync(target, artifact, "(not configured)",
						"No printer queue is configured for this label on the Unit.",
						cancellationToken).ConfigureAwait(false);
					continue;
				}
				// Send failures come back in the attempt status rather than as exceptions, so both
				// outcomes are logged below.
				var attempt = await PrintLabelAttemptAsync(target, artifact, queue.Trim(), commands,
					cancellationToken)
					.ConfigureAwait(false);
				if (attempt.Status == LabelPrintAttemptStatus.SentToQueue)
					AppLog.For(LogSource.Process).Information(
						"Action {Action} for run {Run} was sent to queue {Queue}",
						prepared.ActionName, session.Name, queue);
				else
					AppLog.For(LogSource.Process).Warning(
						"Action {Action} for run {Run} failed on queue {Queue}: {Reason}",
						prepared.ActionName, session.Name, queue, attempt.Error);
			}
			catch (Exception exception)
			{
				// Any exception, cancellation included, is logged and the loop moves on, so one
				// action cannot stop the rest.
				AppLog.For(LogSource.Process).Warning(exception,
					"Action {Action} failed for run {Run}; continuing with the remaining actions",
					prepared.ActionName, session.Name);
			}
		}
	}

	private static async Task<LabelRunContext> BuildRunContextAsync(
		IDaqAcquisitionStore target, DaqSession session,
		ProcessModel? model, Procedure? procedure, Unit? unit,
		CancellationToken cancellationToken)
	{
		// History may be null; BuildArtifact refuses that only for Completion triggers.
		var history = await target.GetHistoryAsync(cancellationToken).ConfigureAwait(false);
		var metadata = await target.GetMetadataAsync(cancellationToken).ConfigureAwait(false);
		var criteria = await target.GetCriterionResultsAsync(cancellationToken).ConfigureAwait(false);
		return new LabelRunContext(session, history, model, procedure, unit, metadata, criteria);
	}

	private RunLabelArtifact BuildArtifact(
		ProcessActionCommand? command, LabelTemplate template,
		IReadOnlyCollection<LabelFieldMapping> mappings, ProcessActionTrigger trigger,
		LabelRunContext run, string actionName)
	{
		// The action-name check applies only when a command is given, so the template-based
		// historical path is exempt.
		if (command is not null && string.IsNullOrWhiteSpace(actionName))
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ActionNameMissing));
		if (!template.HasPrinterCommands)
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelTemplateHasNoCommands));
		if (trigger == ProcessActionTrigger.Completion && run.History is null)
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RunFileHasNoHistory));
		var markers = LabelTemplateRenderer.ExtractMarkers(template.Commands);
		var groups = mappings.GroupBy(mapping => mapping.Marker, StringComparer.Ordinal)
			.ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
		// Example: markers {A, B} with mappings for A, A and C give unmapped B, orphaned C and
		// duplicate A, and the message becomes "unmapped markers: B; removed markers still mapped:
		// C; markers mapped more than once: A".
		var unmapped = markers.Where(marker => !groups.ContainsKey(marker)).ToList();
		var orphaned = groups.Keys.Where(marker => !markers.Contains(marker, StringComparer.Ordinal)).ToList();
		var duplicate = groups.Where(pair => pair.Value.Count > 1).Select(pair => pair.Key).ToList();
		if (unmapped.Count > 0 || orphaned.Count > 0 || duplicate.Count > 0)
		{
			var problems = new List<string>();
			if (unmapped.Count > 0) problems.Add("unmapped markers: " + string.Join(", ", unmapped));
			if (orphaned.Count > 0) problems.Add("removed markers still mapped: " + string.Join(", ", orphaned));
			if (duplicate.Count > 0) problems.Add("markers mapped more than once: " + string.Join(", ", duplicate));
			// This throws InvalidOperationException, not a refusal; ExecuteActionsAsync turns it
			// into an ungenerated artifact, while the historical paths pass it to the caller.
			throw new InvalidOperationException(string.Join("; ", problems));
		}
		// After the checks every marker has exactly one mapping, so groups[marker][0] cannot fail,
		// and the mappings are passed in marker order.
		var resolved = LabelDataCatalog.Resolve(
			markers.Select(marker => groups[marker][0]).ToList(),
			trigger, run, _localization);
		var resolvedByMarker = resolved.ToDictionary(
			value => value.Marker, value => value.Value, StringComparer.Ordinal);
		var rendered = LabelTemplateRenderer.Render(
			template.Commands, resolvedByMarker, template.Encoding);
		var artifact = new RunLabelArtifact
		{
			SourceCommandId = command?.Id,
			SourceTemplateId = template.Id,
			ActionName = actionName,
			TemplateName = template.Name,
			TemplateSourceFileName = template.SourceFileName,
			TemplateContentHash = Convert.ToHexString(SHA256.HashData(template.Commands)),
			Trigger = trigger,
			GeneratedAt = _time.GetUtcNow(),
			Commands = rendered,
			Values = resolved.ToList()
		};
		// Each resolved value is tied to the id the new artifact already carries before it is
		// stored.
		foreach (var value in artifact.Values) value.ArtifactId = artifact.Id;
		return artifact;
	}

	/// <summary>
	/// Builds a record of a label that could not be rendered; Commands is left unset, which the
	/// callers use to skip printing and reprinting.
	/// </summary>
	private RunLabelArtifact BuildUngeneratedArtifact(
		ProcessActionCommand command, string? actionName,
		LabelTemplate? template, ProcessActionTrigger trigger,
		string generationError) =>
		new()
		{
			SourceCommandId = command.Id,
			SourceTemplateId = template?.Id ?? command.LabelTemplateId,
			ActionName = string.IsNullOrWhiteSpace(actionName) ? "(unnamed action)" : actionName,
			TemplateName = template?.Name ?? "(missing template)",
			TemplateSourceFileName = template?.SourceFileName,
			TemplateContentHash = template is null ? null : Convert.ToHexString(SHA256.HashData(template.Commands)),
			Trigger = trigger,
			GeneratedAt = _time.GetUtcNow(),
			GenerationError = generationError
		};

	/// <summary>
	/// Records a failure through the same begin-then-complete steps as a real send, so it looks
	/// like any other failed attempt; the completion ignores cancellation.
	/// </summary>
	private async Task AttachGenerationFailureAsync(
		IDaqAcquisitionStore store, RunLabelArtifact artifact,
		string queueName, string reason, CancellationToken cancellationToken)
	{
		var attempt = new RunLabelPrintAttempt
		{
			ArtifactId = artifact.Id,
			PrinterQueueName = queueName,
			StartedAt = _time.GetUtcNow(),
			Status = LabelPrintAttemptStatus.Sending
		};
		await store.BeginLabelPrintAttemptAsync(artifact.Id, attempt, cancellationToken).ConfigureAwait(false);
		var completedAt = _time.GetUtcNow();
		await store.CompleteLabelPrintAttemptAsync(
			attempt.Id, LabelPrintAttemptStatus.Failed, reason, completedAt,
			CancellationToken.None).ConfigureAwait(false);
	}

	/// <summary>
	/// The copy constructor is followed by explicit id assignments, and the mappings are copied one
	/// by one into a new list, so the copy shares no mapping instances with the original.
	/// </summary>
	private static ProcessActionCommand Copy(ProcessActionCommand command)
	{
		var copy = new ProcessActionCommand(command)
		{
			Id = command.Id,
			ActionId = command.ActionId
		};
		copy.Mappings = command.Mappings.Select(mapping => new LabelFieldMapping(mapping)
		{
			Id = mapping.Id,
			CommandId = mapping.CommandId,
			SourceId = mapping.SourceId
		}).ToList();
		return copy;
	}

	/// <summary>
	/// The Id is set explicitly on top of the copy constructor.
	/// </summary>
	private static LabelTemplate Copy(LabelTemplate template) => new(template)
	{
		Id = template.Id
	};

	/// <summary>
	/// ExecuteActionsAsync calls this only for Completion plans.
	/// </summary>
	private static bool VerdictMatchesFilter(RunVerdictFilter filter, RunVerdict verdict)
	{
		var flag = verdict switch
		{
			RunVerdict.Ok => RunVerdictFilter.Ok,
			RunVerdict.Nok => RunVerdictFilter.Nok,
			RunVerdict.Indeterminate => RunVerdictFilter.Indeterminate,
			_ => RunVerdictFilter.NoVerdict
		};
		// The filter is a flag set, and a run matches when its verdict's flag is contained in it.
		// For example, a filter of Ok | Indeterminate accepts Ok and Indeterminate but rejects Nok.
		// A run without a verdict is tested against NoVerdict.
		return (filter & flag) == flag;
	}

	/// <summary>
	/// This overload takes a configured command, optionally chosen by id, instead of a template and
	/// caller-confirmed mappings.
	/// </summary>
	public Task<RunLabelArtifact> GenerateHistoricalArtifactAsync(
		DaqSession session, Guid? commandId,
		CancellationToken cancellationToken = default) =>
		_configurationMutations.RunStationMutationAsync(
			() => GenerateHistoricalArtifactCoreAsync(session, commandId, cancellationToken),
			cancellationToken);

	private async Task<RunLabelArtifact> GenerateHistoricalArtifactCoreAsync(
		DaqSession session, Guid? commandId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(session);
		// A run that is still active is refused before any configuration or store is read.
		if (session.IsActive)
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelWhileRunActive));
		var configured = await ResolveConfiguredHistoricalLabelAsync(session, commandId, cancellationToken)
			.ConfigureAwait(false);
		// A command with no template id and a template id missing from the cache lead to the same
		// refusal.
		var template = configured.Command.LabelTemplateId is { } templateId
			? await GetTemplateAsync(templateId, cancellationToken).ConfigureAwait(false)
			: null;
		if (template is null)
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelTemplateOfLabelMissing));
		await using var store = await _storeFactory.OpenAsync(
			session.DatabaseFileName, cancellationToken).ConfigureAwait(false);
		// Unlike the template-based path, the context carries the configured model and procedure,
		// and a unit that may be null.
		var run = await BuildRunContextAsync(store, session,
			configured.Model, configured.Procedure, configured.Unit, cancellationToken)
			.ConfigureAwait(false);
		// The command's own trigger is used, so a Completion label needs a run file with history.
		var artifact = BuildArtifact(configured.Command, template,
			configured.Command.Mappings.ToArray(), configured.Command.Trigger, run,
			configured.ActionName + " · " + GeneratedFromHistories);
		await store.AppendLabelArtifactAsync(artifact, cancellationToken).ConfigureAwait(false);
		return artifact;
	}

	private async Task<ConfiguredHistoricalLabel> ResolveConfiguredHistoricalLabelAsync(
		DaqSession session, Guid? commandId, CancellationToken cancellationToken)
	{
		// Searches every model and stops at the first one that contains the session's procedure.
		await using var scope = _scopeFactory.CreateAsyncScope();
		var models = await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>()
			.GetAllAsync(cancellationToken).ConfigureAwait(false);
		foreach (var model in models)
		{
			var procedure = model.FindProcedure(session.ProcedureId);
			if (procedure is null) continue;
			var commands = model.CommandsFor(procedure);
			(ProcessAction Action, ProcessActionCommand Command) selected;
			if (commandId is { } requestedId)
			{
				// The requested id must belong to a Label command on this procedure;
				// FirstOrDefault on a value tuple returns a default whose Command is null.
				selected = commands.FirstOrDefault(pair => pair.Command.Id == requestedId &&
					pair.Command.Kind == ProcessActionKind.Label);
				if (selected.Command is null)
					throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.LabelNotConfiguredOnProcedure));
			}
			else
			{
				// Without an id, the first label command is chosen, preferring Completion
				// triggers.
				var historical = SelectHistoricalLabel(commands);
				if (historical is null)
					throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.ProcedureConfiguresNoLabel));
				selected = historical.Value;
			}
			// The unit may be null when the model no longer has the session's unit.
			var unit = model.Units.FirstOrDefault(candidate => candidate.Id == session.UnitId);
			return new ConfiguredHistoricalLabel(model, procedure, unit, selected.Action.Name, selected.Command);
		}
		// Reached only when no model contains the session's procedure.
		throw new ProcessConfigurationException(
			ProcedureRefusal.For(ProcedureRefusalReason.ProcedureGoneConfiguresNoLabel));
	}

	private static (ProcessAction Action, ProcessActionCommand Command)? SelectHistoricalLabel(
		IReadOnlyList<(ProcessAction Action, ProcessActionCommand Command)> configured)
	{
		// OrderBy is stable, so labels with the same priority keep their configured order; for
		// example, [Start A, Completion B, Completion C] selects B.
		var labels = configured
			.Where(pair => pair.Command.Kind == ProcessActionKind.Label)
			.OrderBy(pair => pair.Command.Trigger == ProcessActionTrigger.Completion ? 0 : 1)
			.ToList();
		return labels.Count == 0 ? null : labels[0];
	}

	/// <summary>
	/// Carries the configuration resolved for a historical label from the lookup to the artifact
	/// build.
	/// </summary>
	private sealed record ConfiguredHistoricalLabel(
		ProcessModel Model, Procedure Procedure, Unit? Unit,
		string ActionName, ProcessActionCommand Command);

}
