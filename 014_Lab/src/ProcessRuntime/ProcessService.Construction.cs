/*
 * Forms the construction and query part of the process service. The constructor stores its
 * dependencies, fills in defaults for the optional ones, and subscribes to the data-acquisition
 * worker's recorded-row and session-fault events. Most of the shared runtime state lives here:
 * concurrent dictionaries keyed by session or unit id, and plain collections that need a lock or
 * semaphore. Three public events use lock-free add/remove accessors, and two of them are raised
 * one handler at a time so that a failing observer is only logged. Unit-based queries resolve a
 * unit to its session through unitToSession, and model and counter saves go through the
 * configuration mutation gate.
 */
using System.Collections.Concurrent;
using Admission;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Presentation.Process;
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
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Reporting;

namespace ProcessRuntime;

internal sealed partial class ProcessService :
    IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
    /// <summary>
    /// Builds a new status that copies every listed property from status. Monitoring, Ready,
    /// ReadyReason and Returns are replaced only when their argument is non-null, so a null
    /// argument means keep the current value. For example, passing only ready: false keeps
    /// Monitoring, ReadyReason and Returns from status. Because null means keep, ReadyReason cannot
    /// be cleared to null here. Any property of UnitAutomationStatus that is not listed keeps the
    /// default from new().
    /// </summary>
    private static UnitAutomationStatus WithAutomationOverrides(
        UnitAutomationStatus status, bool? monitoring = null, bool? ready = null,
        string? readyReason = null, IReadOnlyList<UnitAutomationReturnStatus>? returns = null)
        => new()
        {
            UnitId = status.UnitId, Enabled = status.Enabled,
            Monitoring = monitoring ?? status.Monitoring, Ready = ready ?? status.Ready,
            ReadyReason = readyReason ?? status.ReadyReason, Active = status.Active,
            SelectedCode = status.SelectedCode, SelectorQualityGood = status.SelectorQualityGood,
            SelectedProcedureId = status.SelectedProcedureId,
            SelectedProcedureName = status.SelectedProcedureName, Signals = status.Signals,
            Metadata = status.Metadata, Returns = returns ?? status.Returns,
            LastCommand = status.LastCommand, CommandResult = status.CommandResult,
            LastCommandAt = status.LastCommandAt, LastDiagnostic = status.LastDiagnostic
        };


    /// <summary>
    /// A SemaphoreSlim with initial and maximum count 1 admits one holder at a time and, unlike
    /// lock, can be awaited across an await.
    /// </summary>
    private readonly SemaphoreSlim sessionGate = new(1, 1);
    private readonly SemaphoreSlim lifecycleGate = new(1, 1);
    private readonly object sessionsSync = new();
    /// <summary>
    /// Plain Dictionary, List and HashSet fields like this one are not safe for concurrent writers,
    /// unlike the ConcurrentDictionary fields. Any access from more than one thread has to be
    /// serialized by a lock or gate.
    /// </summary>
    private readonly Dictionary<Guid, AutomationRuntime> pendingOperations = [];
    private readonly object pendingSync = new();
    private readonly List<Task> pendingTasks = [];
    private readonly ConcurrentDictionary<Guid, IDaqAcquisitionStore> acquisitionStores =
        new();
    private readonly ConcurrentDictionary<Guid, ProcedureContext> activeRuns = new();
    private readonly ConcurrentDictionary<Guid, DaqSession> sessions = new();
    private readonly ConcurrentDictionary<Guid, ISeatHolder> pendingRuns = new();
    private readonly ConcurrentDictionary<Guid, CriterionEvaluator> evaluationEntries = new();
    private readonly ConcurrentDictionary<Guid, ActiveRecorder> recorders = new();
    /// <summary>
    /// Maps a unit id to the id of its current session. FindActiveSession, FindEvaluationEvidence
    /// and FindActiveMode all resolve a unit through this map before reading the session-keyed
    /// dictionaries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> unitToSession = new();
    private readonly ConcurrentDictionary<Guid, RunEvaluationEvidence>
        evaluationEvidence = new();
    private readonly ConcurrentDictionary<Guid, Lazy<Task>>
        lazyTasks = new();
    private readonly ConcurrentDictionary<Guid, ActiveRun> activeSessionHandles = new();
    private readonly ConcurrentDictionary<Guid, Task> autoReportTasks = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<bool>>
        completionSources = new();
    private readonly object cacheSync = new();
    /// <summary>
    /// Volatile so a write on one thread is seen by reads on other threads without taking a lock.
    /// It starts true.
    /// </summary>
    private volatile bool acceptingWork = true;
    private readonly Dictionary<(Guid, Guid), OccurrenceJudge> actionGates = [];
    private readonly ConcurrentDictionary<(Guid, Guid), EvaluationFailure> occurrenceErrors = new();
    private readonly HashSet<(Guid, Guid)> erroredOccurrenceKeys = [];
    private readonly HashSet<(Guid, Guid)> trackedOccurrenceKeys = [];
    private readonly Dictionary<(Guid, Guid), OccurrenceObservationReason> observationReasons = [];
    private readonly Dictionary<(Guid, Guid), AlwaysObserverConfiguration> lastSettings = [];
    private readonly Dictionary<Guid, long> nextCounterValues = [];
    /// <summary>
    /// Starts as an empty array rather than null. GetCachedModels hands out this reference as is,
    /// so callers share the list instance that is current when they call.
    /// </summary>
    private volatile IReadOnlyList<ProcessModel> processModels =
        Array.Empty<ProcessModel>();
    /// <summary>
    /// Keyed by field id and scope key. The default string equality in the tuple compares scope
    /// keys ordinally, so "A" and "a" are separate entries.
    /// </summary>
    private volatile IReadOnlyDictionary<(Guid MetadataFieldId, string ScopeKey), MetadataCounterState>
        metadataCounterStates = new Dictionary<(Guid, string), MetadataCounterState>();
    private readonly SemaphoreSlim metadataGate = new(1, 1);
    private readonly RepeatedFailureTracker failureTracker = new(null, default(TimeSpan?));
    private readonly object metadataSync = new();
    private readonly Dictionary<Guid, MaterializationState> materializations = [];
    private readonly ConcurrentDictionary<(Guid, ProcessActionTrigger), Task> pendingActionTasks = new();
    private readonly ConcurrentDictionary<Guid, LastRunSnapshot> lastRunSnapshots = new();
    private readonly ConcurrentDictionary<Guid, FrozenRunMetadata> frozenMetadata = new();
    private readonly Lock databaseRowsLock = new();
    /// <summary>
    /// Starts as an already-completed task, so anything that awaits or chains onto it before work
    /// has been assigned finishes at once.
    /// </summary>
    private Task databaseRowsTask = Task.CompletedTask;
    private readonly ConcurrentDictionary<(Guid, ProcessActionTrigger), Task> actionTasks = new();
    /// <summary>
    /// Uses ordinal comparison: keys match only when they are exactly the same, independent of
    /// culture and case.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> aliasIds = new(StringComparer.Ordinal);
    private readonly object snapshotLock = new();
    private readonly Dictionary<Guid, UnitCacheEntry> snapshotCache = [];
    private readonly Dictionary<Guid, ProductivityContext> runCounters = [];
    private readonly Dictionary<RunKey, RunProductivityRecord> productivityRecords = [];
    private readonly HashSet<Guid> removedSessions = [];
    private readonly object syncRoot = new();
    private readonly Dictionary<Guid, InterlockState> cachedSettings = [];
    /// <summary>
    /// Used as a concurrent set of unit ids; the byte value carries no information.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> flaggedUnits = new();
    private readonly SemaphoreSlim stopGate = new(1, 1);
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<Guid, StopInterlockStatus> interlockStatuses = [];
    private readonly Lock stateLock = new();
    private readonly Dictionary<Guid, EngineeringLeaseHolder> renameLeases = [];
    private readonly HashSet<Guid> addressLeasedUnits = [];
    private readonly Dictionary<Guid, RunPreparation> runPreparations = [];

    /// <summary>
    /// The optional dependencies get defaults: timeProvider falls back to the system clock and
    /// databaseTables to the unavailable-service instance. localization may stay null.
    /// </summary>
    public ProcessService(
        IServiceScopeFactory scopeFactory, IDaqAcquisitionStoreFactory storeFactory,
        ICommunicationService communication, ILogicRuntime logic, IProcessLogicWriteSink logicWrites,
        IEventJournalService eventJournal, DataAcquisitionWorker worker, INotificationService notifications,
        SystemNotificationBridge systemNotifications, IUiDispatcher uiDispatcher, ReportComposer reports,
        ProcessLabelService labels, RunExportFileNameService exportNames, ISourceLockRegistry sourceLocks,
        ConfigurationMutationGate configurationMutations, IStringLocalizer<ProcessStrings> text,
        IStringLocalizer<SharedStrings> vocabulary, TimeProvider? timeProvider = null,
        ILocalizationService? localization = null, IDatabaseTableService? databaseTables = null)
    {
        this.scopeFactory = scopeFactory;
        daqStoreFactory = storeFactory;
        communicationService = communication;
        logicRuntime = logic;
        logicWriteSink = logicWrites;
        this.eventJournal = eventJournal;
        dataAcquisitionWorker = worker;
        notificationService = notifications;
        notificationBridge = systemNotifications;
        this.uiDispatcher = uiDispatcher;
        reportService = reports;
        labelService = labels;
        this.exportNames = exportNames;
        sourceLockRegistry = sourceLocks;
        configurationGate = configurationMutations;
        localizer = text;
        sharedLocalizer = vocabulary;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.localization = localization;
        databaseTableService = databaseTables ?? UnavailableDatabaseTableService.Instance;
        // The worker subscriptions come last, so every field the handlers read is already assigned
        // when the worker can first call them.
        dataAcquisitionWorker.AcquisitionRecorded += OnAcquisitionRecorded;
        dataAcquisitionWorker.SessionFaulted += OnSessionFaulted;
    }

    private string FormatRefusal(ProcedureRefusal refusal) =>
        ProcedureRefusalText.For(refusal, localizer, sharedLocalizer);

    /// <summary>
    /// The accessors replace the backing delegate without a lock. Each pass reads the current
    /// delegate, builds the combined one, and CompareExchange stores it only if the field still
    /// holds what was read. The method returns what the field actually held, so a mismatch means
    /// another thread got there first and the loop retries on that newer value. For example, when
    /// two threads add at once, one wins and the other retries with a delegate that already
    /// contains the winner's handler.
    /// </summary>
    public event EventHandler<AcquisitionRecordedEventArgs>? AcquisitionRecorded
    {
        add
        {
            var current = acquisitionRecorded;
            EventHandler<AcquisitionRecordedEventArgs>? expected;
            do
            {
                expected = current;
                current = Interlocked.CompareExchange(ref acquisitionRecorded, expected + value, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
        // Removing a handler that is not subscribed leaves the delegate unchanged, so the first
        // CompareExchange succeeds and the loop ends. Removing the last handler leaves the field
        // null.
        remove
        {
            var current = acquisitionRecorded;
            EventHandler<AcquisitionRecordedEventArgs>? expected;
            do
            {
                expected = current;
                current = Interlocked.CompareExchange(ref acquisitionRecorded, expected - value, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
    }

    /// <summary>
    /// The acquisition of a run faulted: the run is failed with the fault's cause, in the
    /// background, since the worker raises this from its own loop.
    /// </summary>
    private void OnSessionFaulted(object? sender, SessionFaultedEventArgs e)
        => _ = HandleRunFailureAsync(e.SessionId, e.Cause);

    /// <summary>
    /// Re-raises the worker's notification with this service as sender, synchronously on the thread
    /// the worker calls from. Each subscriber is invoked on its own, so an exception from one
    /// subscriber is logged and the remaining subscribers still receive the row.
    /// </summary>
    private void OnAcquisitionRecorded(AcquisitionRecordedEventArgs args)
    {
        // Reads the field once, so a concurrent subscribe or unsubscribe does not change which
        // handlers this dispatch calls.
        var handler = acquisitionRecorded;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler<AcquisitionRecordedEventArgs> target
                 in handler.GetInvocationList())
        {
            try
            {
                target(this, args);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Process).Warning(exception,
                    "Recorded-row observer failed for session {Run}; notifying the remaining observers",
                    args.SessionId);
            }
        }
    }

    /// <summary>
    /// Uses the same compare-exchange accessors as AcquisitionRecorded, on the runStateHandlers
    /// field.
    /// </summary>
    public event EventHandler<Guid>? RunStateChanged
    {
        add
        {
            var current = runStateHandlers;
            EventHandler<Guid>? expected;
            do
            {
                expected = current;
                current = Interlocked.CompareExchange(ref runStateHandlers, expected + value, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
        remove
        {
            var current = runStateHandlers;
            EventHandler<Guid>? expected;
            do
            {
                expected = current;
                current = Interlocked.CompareExchange(ref runStateHandlers, expected - value, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
    }

    /// <summary>
    /// Fans out a run-state change the same way OnAcquisitionRecorded does: one snapshot of the
    /// delegate, one call per handler, and a log entry instead of a throw when a handler fails.
    /// </summary>
    private void OnRunStateChanged(Guid sessionId)
    {
        var handler = runStateHandlers;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler<Guid> target in handler.GetInvocationList())
        {
            try
            {
                target(this, sessionId);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Process).Warning(exception,
                    "Run-state observer failed for session {Run}; notifying the remaining observers",
                    sessionId);
            }
        }
    }

    /// <summary>
    /// Uses the same lock-free accessors, on modelsChangedHandlers.
    /// </summary>
    public event EventHandler<ProcessModel>? ModelsChanged
    {
        add
        {
            var current = modelsChangedHandlers;
            EventHandler<ProcessModel>? expected;
            do
            {
                expected = current;
                current = Interlocked.CompareExchange(ref modelsChangedHandlers, expected + value, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
        remove
        {
            var current = modelsChangedHandlers;
            EventHandler<ProcessModel>? expected;
            do
            {
                expected = current;
                current = Interlocked.CompareExchange(ref modelsChangedHandlers, expected - value, expected);
            }
            while (!ReferenceEquals(current, expected));
        }
    }

    /// <summary>
    /// Returns null when the unit has no session mapping or the mapped session is no longer in
    /// sessions. Unlike GetActiveSessionsSnapshot, it does not filter by session state.
    /// </summary>
    public DaqSession? FindActiveSession(Guid unitId)
    {
        if (!unitToSession.TryGetValue(unitId, out var sessionId)
            || !sessions.TryGetValue(sessionId, out var session))
        {
            return null;
        }

        return session;
    }

    public IReadOnlyList<DaqSession> GetActiveSessionsSnapshot()
    {
        var snapshot = new List<DaqSession>();
        // Ended sessions are left out even though they can still be in the dictionary. The
        // list is copied, so later changes to the live set do not affect it.
        snapshot.AddRange(sessions.Values.Where(session => session.State is not (DaqSessionState.Completed or DaqSessionState.Aborted or DaqSessionState.Failed)));
        return new ListReadOnlyWrapper<DaqSession>(snapshot);
    }

    /// <summary>
    /// Prefers the live evaluator's evidence for the unit's current session. Only when the unit has
    /// no session, or that session has no evaluator, does it fall back to evaluationEvidence, which
    /// is keyed by unit id rather than session id. It returns null when neither lookup finds
    /// anything.
    /// </summary>
    public RunEvaluationEvidence? FindEvaluationEvidence(Guid unitId)
    {
        if (unitToSession.TryGetValue(unitId, out var sessionId)
            && evaluationEntries.TryGetValue(sessionId, out var evaluator))
        {
            return evaluator.Evidence;
        }

        return evaluationEvidence.GetValueOrDefault(unitId);
    }

    /// <summary>
    /// Returns the mode of the procedure in the unit's active run, or null when either the
    /// unit-to-session lookup or the active-run lookup misses.
    /// </summary>
    public ProcessMode? FindActiveMode(Guid unitId) =>
        unitToSession.TryGetValue(unitId, out var sessionId)
            && activeRuns.TryGetValue(sessionId, out var activeRun)
                ? activeRun.Procedure.Mode
                : null;

    /// <summary>
    /// The closure object carries the owner, the model and the token, and its Execute method is the
    /// work handed to the gate. The token is also passed to the gate itself.
    /// </summary>
    public Task SaveModelAsync(
        ProcessModel model, CancellationToken cancellationToken = default) =>
        configurationGate.RunOptimisticAsync(
            new ModelRunContext { Owner = this, Model = model, Token = cancellationToken }.Execute,
            cancellationToken);

    /// <summary>
    /// copy goes into Model11 and source into TargetModel; ExecuteWithAlias is the work the gate
    /// runs.
    /// </summary>
    public Task SaveModelCopyAsync(
        ProcessModel copy, ProcessModel source, CancellationToken cancellationToken = default) =>
        configurationGate.RunOptimisticAsync(
            new AliasRunContext { Owner = this, Model11 = copy, Token = cancellationToken, TargetModel = source }
                .ExecuteWithAlias,
            cancellationToken);

    /// <summary>
    /// The replacement map goes to the closure as Overrides, together with the model to save.
    /// </summary>
    public Task SaveModelReferenceRewriteAsync(
        ProcessModel model, IReadOnlyDictionary<string, string> channelIdentifierReplacements,
        CancellationToken cancellationToken = default) =>
        configurationGate.RunOptimisticAsync(
            new OverrideRunContext
            {
                Owner = this, Model = model, Overrides = channelIdentifierReplacements, Token = cancellationToken
            }.ExecuteWithOverrides,
            cancellationToken);

    /// <summary>
    /// Unlike the save methods, this goes through RunSerializedAsync and returns the closure's bool
    /// result.
    /// </summary>
    public Task<bool> ApplyPinnedAliasSetAsync(
        Guid unitId, Guid procedureId, CancellationToken cancellationToken = default) =>
        configurationGate.RunSerializedAsync<bool>(
            new ApplyAliasClosure
            {
                Owner = this, LeftId = unitId, RightId = procedureId, Token = cancellationToken
            }.ExecuteAsync,
            cancellationToken);

    public IReadOnlyList<ProcessModel> GetCachedModels() => processModels;

    /// <summary>
    /// Reads the volatile dictionary reference once and returns null when there is no state for
    /// that field and scope pair.
    /// </summary>
    public MetadataCounterState? FindMetadataCounterState(
        Guid metadataFieldId, string scopeKey) =>
        metadataCounterStates.GetValueOrDefault((metadataFieldId, scopeKey));

    /// <summary>
    /// Filters the states by field, sorts them by scope key with ordinal ordering, and copies the
    /// result into a new list, so later changes to the states do not affect it. For example, scope
    /// keys "b", "a" and "A" come back as "A", "a", "b", because uppercase letters sort before
    /// lowercase ones ordinally. A field with no states gives an empty list.
    /// </summary>
    public IReadOnlyList<MetadataCounterState> GetMetadataCounterStates(Guid metadataFieldId)
    {
        var rows = new List<MetadataCounterState>();
        rows.AddRange(metadataCounterStates.Values
            .Where(entry => entry.MetadataFieldId == metadataFieldId)
            .OrderBy(entry => entry.ScopeKey, StringComparer.Ordinal));
        return new ListReadOnlyWrapper<MetadataCounterState>(rows);
    }

    /// <summary>
    /// The value is passed straight through as the next counter value,
    /// and the state is identified by the state id rather than a field and scope pair.
    /// </summary>
    public Task SetMetadataCounterNextValueAsync(
        Guid stateId, long nextValue, CancellationToken cancellationToken = default) =>
        configurationGate.RunOptimisticAsync(
            new CounterNextValueClosure
            {
                Owner = this, StateId = stateId, NextValue = nextValue, Token = cancellationToken
            }.SetNextValueAsync,
            cancellationToken);
}
