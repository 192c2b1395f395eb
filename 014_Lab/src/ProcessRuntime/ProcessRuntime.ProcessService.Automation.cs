/*
 * Implements the automation side of the process service. It keeps one AutomationRuntime per
 * automated unit in pendingOperations, which is always accessed under sessionsSync, and rebuilds
 * that map from the process models on each snapshot. For each unit it works out which procedure
 * should run, either from a fixed id or from an integer selector value mapped to a procedure. It
 * then checks, in a fixed order, whether a start may go ahead, and returns the first refusal
 * reason as localized text. Command outcomes are written onto the shared runtime and logged, and
 * the monitor task is started at most once while it is running.
 */
using System.Linq;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Reporting;

namespace ProcessRuntime;

internal sealed partial class ProcessService
  : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
  /// <summary>
  /// Created together with monitorTask in EnsureMonitorStarted; GetStartBlockReason treats a
  /// cancellation request on it as a stopped monitor.
  /// </summary>
  private CancellationTokenSource? monitorCancellation;
  private Task? monitorTask;
  private EventHandler<Guid>? automationChanged;
  private readonly IServiceScopeFactory scopeFactory;
  private readonly IDaqAcquisitionStoreFactory daqStoreFactory;
  private readonly ICommunicationService communicationService;
  private readonly ILogicRuntime logicRuntime;
  private readonly IProcessLogicWriteSink logicWriteSink;
  private readonly IEventJournalService eventJournal;
  private readonly DataAcquisitionWorker dataAcquisitionWorker;
  private CancellationTokenSource? pollCancellation;
  private Task? pollTask;
  private Task? secondaryTask;
  /// <summary>
  /// Volatile because EnsureMonitorStarted and GetStartBlockReason read it without taking a lock.
  /// </summary>
  private volatile bool isStopping;
  private long cycleCounter;
  private long cycleLimit;
  private readonly INotificationService notificationService;
  private readonly SystemNotificationBridge notificationBridge;
  private readonly IUiDispatcher uiDispatcher;
  private readonly ReportComposer reportService;
  private readonly ProcessLabelService labelService;
  private readonly RunExportFileNameService exportNames;
  private readonly ISourceLockRegistry sourceLockRegistry;
  private readonly ConfigurationMutationGate configurationGate;
  private readonly TimeProvider timeProvider;
  private readonly IStringLocalizer<ProcessStrings> localizer;
  private readonly IStringLocalizer<SharedStrings> sharedLocalizer;
  private readonly ILocalizationService localization;
  private readonly IDatabaseTableService databaseTableService;
  private EventHandler<AcquisitionRecordedEventArgs>? acquisitionRecorded;
  private EventHandler<Guid>? runStateHandlers;
  private EventHandler<ProcessModel>? modelsChangedHandlers;
  private EventHandler<LastRunSnapshot>? lastRunChangedHandler;
  private long lastRunTicks;
  private EventHandler? monitorStopped;
  private const int MaxConsecutiveFailures = 5;
  private const int MonitorIntervalMs = 5000;
  private const int StopTimeoutMs = 100000;
  private CancellationTokenSource? pumpCts;
  private Task? pumpTask;
  private EventHandler<Guid>? productivityObservers;
  private CancellationTokenSource? interlockMonitorCancellation;
  private Task? interlockMonitorTask;
  private bool isResumePending;
  private volatile InterlockBlockInputs? monitorState;
  private EventHandler<Guid>? statusChanged;
  private bool isPaused;
  private bool isDisposed;

  /// <summary>
  /// Looked up in the localizer on every read instead of being cached.
  /// </summary>
  private string AutomationMonitorName => localizer["Automation_MonitorName"];

  /// <summary>Publikuje zmianę runtime'ową diagnostyki automatyki dla UI.</summary>
  public event EventHandler<Guid>? AutomationChanged
  {
    add => automationChanged += value;
    remove => automationChanged -= value;
  }

  /// <summary>Zwraca bieżącą diagnostykę automatyki; UI nie mutuje jej stanu.</summary>
  public UnitAutomationStatus GetUnitAutomationStatus(Guid unitId)
  {
    // Takes the same lock that BuildUnitSnapshots uses to add and prune entries. A unit with no
    // entry, because it has no automation or was pruned, reports a Disabled status instead of
    // failing.
    lock (sessionsSync)
      return pendingOperations.TryGetValue(unitId, out var state)
        ? state.Status
        : UnitAutomationStatus.Disabled(unitId);
  }

  /// <summary>
  /// Both explicit interface members only forward to the shared pause and continue cores.
  /// </summary>
  Task IRuntimeProcessLifecycle.PauseAutomationMonitoringAsync(CancellationToken cancellationToken) =>
    PauseMonitoringCore(cancellationToken);

  Task IRuntimeProcessLifecycle.ContinueAutomationMonitoringAsync(CancellationToken cancellationToken) =>
    ContinueMonitoringCore(cancellationToken);

  private void EnsureMonitorStarted()
  {
    // Does not start during shutdown and never replaces a monitor that is still running. A
    // completed or faulted monitor is replaced by a new token source and task.
    if (isStopping || monitorTask is { IsCompleted: false })
      return;

    monitorCancellation = new CancellationTokenSource();
    monitorTask = Task.Run(RunAutomationMonitorAsync);
  }

  /// <summary>
  /// One monitor pass at Warning severity after AutomationWarningDelay, with RunPollLoopAsync as
  /// the monitored work.
  /// </summary>
  private Task NotifyMonitorWarningAsync(CancellationToken cancellationToken) =>
    RunMonitorPassAsync(
      AutomationMonitorName,
      localizer["Automation_MonitorConsequence"],
      NotificationSeverity.Warning,
      AutomationWarningDelay,
      RunPollLoopAsync,
      cancellationToken);

  /// <summary>
  /// Returns one context per unit whose Automation is set, and makes pendingOperations match those
  /// units.
  /// </summary>
  private IReadOnlyList<AutomationContext> BuildUnitSnapshots()
  {
    var entries = processModels
      .SelectMany(model => model.Units.Select(unit => (Model: model, Unit: unit)))
      .Where(pair => pair.Unit.Automation is not null)
      .Select(pair => (pair.Model, pair.Unit, Automation: pair.Unit.Automation!))
      .ToList();
    // Units that no longer have automation are missing from this set, so their runtime state is
    // dropped below.
    var activeUnitIds = entries.Select(entry => entry.Unit.Id).ToHashSet();

    lock (sessionsSync)
    {
      // The keys are copied with ToList first, because removing entries while enumerating the
      // dictionary's Keys would throw.
      foreach (var unitId in pendingOperations.Keys.Where(id => !activeUnitIds.Contains(id)).ToList())
        pendingOperations.Remove(unitId);

      var contexts = new List<AutomationContext>();
      foreach (var (processModel, unit, automation) in entries)
      {
        // A unit seen for the first time gets a new runtime built from its current automation.
        if (!pendingOperations.TryGetValue(unit.Id, out var runtime))
        {
          runtime = new AutomationRuntime(unit.Id, automation);
          pendingOperations[unit.Id] = runtime;
        }
        else if (!ReferenceEquals(runtime.Source, automation))
        {
          // Runs only when the automation object is a different instance. If its snapshot matches
          // the stored signature, the runtime keeps its state and adopts the new source; otherwise
          // the state is reset.
          var definition = AutomationDefinition.CreateSnapshot(automation);
          if (runtime.Signature.MatchesDefinition(definition))
            runtime.ApplySource(automation, definition);
          else
            runtime.ResetForSource(automation, definition);
        }

        // The context holds the same runtime instance as the dictionary, so changes made through
        // it show up in GetUnitAutomationStatus.
        contexts.Add(new AutomationContext(processModel, unit, automation, runtime));
      }

      return contexts;
    }
  }

  /// <summary>
  /// Start and Hold count as satisfied by any running session, Resume only by a Held session, and
  /// Stop by any active session. A null session or an unknown command is never satisfied.
  /// </summary>
  internal static bool IsCommandSatisfied(ProcessRunCommand command, DaqSession? session) =>
    command switch
    {
      ProcessRunCommand.Start => session is { IsRunning: true },
      ProcessRunCommand.Hold => session is { IsRunning: true },
      ProcessRunCommand.Resume => session is { State: DaqSessionState.Held },
      ProcessRunCommand.Stop => session is { IsActive: true },
      _ => false
    };

  /// <summary>
  /// Overwrites all four fields together, so a null diagnostic clears the previous one.
  /// </summary>
  private static void RecordCommandResult(
    AutomationRuntime runtime,
    ProcessRunCommand? command,
    UnitAutomationCommandResult result,
    DateTimeOffset at,
    string? diagnostic)
  {
    runtime.LastCommand = command;
    runtime.CommandResult = result;
    runtime.LastCommandAt = at;
    runtime.LastDiagnostic = diagnostic;
  }

  private static void LogCommandOutcome(
    Unit unit,
    IReadOnlyCollection<ProcessRunCommand> commands,
    ProcedureSelection selection,
    IReadOnlyCollection<string> sources,
    UnitAutomationCommandResult result,
    string? reason)
  {
    var log = AppLog.For(LogSource.Process);
    // Accepted outcomes are logged as Information without a reason; every other result is logged
    // as a Warning that includes the reason.
    if (result == UnitAutomationCommandResult.Accepted)
    {
      log.Information(
        "Procedure command (Automation): {Commands} on '{Unit}' from {Sources}; code={Code}; Procedure={Procedure}; result={Result}",
        string.Join(",", commands), unit.Name, string.Join(",", sources),
        selection.Code, selection.Procedure?.Name, result);
      return;
    }

    log.Warning(
      "Procedure command (Automation): {Commands} on '{Unit}' from {Sources} refused; code={Code}; Procedure={Procedure}; result={Result}; reason={Reason}",
      string.Join(",", commands), unit.Name, string.Join(",", sources),
      selection.Code, selection.Procedure?.Name, result, reason);
  }

  /// <summary>
  /// Returns null when a start is allowed, otherwise the reason from the first check that fails.
  /// Configuration and selection checks run before the runtime, unit and DAQ occupancy checks.
  /// </summary>
  private string? GetStartBlockReason(
    ProcessModel processModel,
    Unit unit,
    UnitAutomation automation,
    ProcedureSelection selection,
    AutomationMetadataSnapshot metadata,
    IReadOnlyList<(UnitAutomationCommandSource Source, CommandSourceItem Item)> commands)
  {
    if (!automation.Enabled)
      return localizer["Automation_Disabled"];

    // A monitor that was never started, so the token source is null, does not block a start here;
    // only a requested cancellation or a shutdown does.
    if ((monitorCancellation?.IsCancellationRequested ?? false) || isStopping)
      return localizer["Automation_MonitorStopped"];

    // At least one configured command source must issue Start, whatever the other sources issue.
    if (!commands.Any(command => command.Source.Command == ProcessRunCommand.Start))
      return localizer["Automation_NoStartSource"];

    // === VALIDATE: SELECTED PROCEDURE ===
    if (selection.Procedure == null || !selection.SelectorQualityGood)
      return selection.Reason ?? localizer["Automation_InvalidSelection"].Value;

    // The model can still refuse a procedure that was found, for example one that is not valid in
    // that model; the refusal is formatted for display.
    var refusal = processModel.ValidateProcedure(selection.Procedure);
    if (refusal is not null)
      return FormatRefusal(refusal);

    // === VALIDATE: PROCEDURE METADATA ===
    if (!metadata.Valid)
      return metadata.Reason ?? localizer["Automation_InvalidMetadata"].Value;

    // === VALIDATE: OPERATIONAL SAFETY ===
    var runtimeReason = GetRuntimeOperationBlockReason();
    // Operation-wide blocks are checked before anything specific to this unit.
    if (runtimeReason != null) return runtimeReason;

    // === VALIDATE: UNIT OCCUPANCY ===
    if (IsUnitBusy(unit.Id))
      return localizer["Automation_UnitBusy"];

    // === VALIDATE: DAQ ENGINE OCCUPANCY ===
    var daqReason = GetUnitExecutionBlockReason(unit.Id);
    // Even when the unit is not busy, its DAQ execution can still be blocked.
    if (daqReason != null)
      return daqReason;

    // All checks passed, so the start may go ahead.
    return null;
  }

  /// <summary>
  /// Builds a ProcedureSelection with the code read, the procedure, selector quality and a reason;
  /// a null procedure always comes with a reason.
  /// </summary>
  private ProcedureSelection ResolveProcedureSelection(ProcessModel processModel, UnitAutomation automation)
  {
    // === OBSERVE: FIXED PROCEDURE MODE ===
    if (automation.SelectionMode == UnitAutomationSelectionMode.Fixed)
    {
      // Fixed mode reads no selector, so quality is reported as good. A missing id and an id not
      // found in the model both give the same missing-procedure reason.
      var fixedProcedure = automation.FixedProcedureId is { } id
        ? processModel.FindProcedure(id)
        : null;
      return fixedProcedure != null
        ? new ProcedureSelection(null, fixedProcedure, true, null)
        : new ProcedureSelection(null, null, true, localizer["Automation_FixedProcedureMissing"]);
    }

    // === OBSERVE: SELECTOR READ ===
    var selector = ResolveSource(automation.SelectorTagId, automation.SelectorVariableId);
    // Only this path marks quality as bad, which GetStartBlockReason refuses together with a null
    // procedure.
    if (!selector.QualityGood)
      return new ProcedureSelection(null, null, false, localizer["Automation_SelectorQuality"]);

    // === OBSERVE: INTEGER CONTRACT ===
    if (!selector.IntegerDeclared || !TryGetInteger(selector.Value, out var selected))
      return new ProcedureSelection(null, null, true, localizer["Automation_SelectorNotInteger"]);

    // === OBSERVE: BROAD SELECTION TRANSLATION ===
    var selectedProcedure = automation.ProcedureSelections
      .FirstOrDefault(item => item.Code == selected);
    // If the selector reads 3, the first ProcedureSelections item with Code 3 supplies the
    // procedure id, and later duplicates are ignored. If no item matches, or the id is not in the
    // model, the reason includes the code 3.
    var mapped = selectedProcedure == null ? null : processModel.FindProcedure(selectedProcedure.ProcedureId);
    return mapped != null
      ? new ProcedureSelection(selected, mapped, true, null)
      : new ProcedureSelection(selected, null, true, localizer["Automation_SelectorUnmapped", selected]);
  }
}
