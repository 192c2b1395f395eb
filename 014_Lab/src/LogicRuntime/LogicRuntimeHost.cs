/*
 * Keeps the runtime's logic definitions (variables, actions, triggers, alarms and folders) as
 * snapshot lists, each paired with a lookup dictionary, all guarded by one lock. Readers get
 * either an array copy or the list's snapshot. Alarm saves, reference saves and deletions run
 * through the station mutation boundary. They update the lists under the lock, then raise any
 * reset transition and the change notification once the lock is released. Acknowledgements are
 * handed to the action queue when it accepts them and otherwise run on the caller. Device command
 * outcomes and tag write results are logged with sanitized context values.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Microsoft.Extensions.Localization;
using Serilog;
using Admission;
using Reporting;
using App.Validation;

namespace LogicRuntime;

internal sealed partial class LogicRuntimeHost : ILogicRuntime, ILogicLifecycle, ILogicDefinitionChanges, ILogicFolderRegistry, ILogicVariableRegistry, ILogicWriteFunnel, ILogicActionRegistry, ILogicTriggerRegistry, ILogicAlarmRegistry, IRuntimeLogicLifecycle, IProcessLogicWriteSink, ILogicWriter, IPublicEquipmentHandler, IPublicEquipmentPort
{
    public const int DefaultCapacity = 100;

    private readonly IServiceScopeFactory scopeFactory;
    private readonly ICommunicationService communicationService;
    private readonly IRuntimeCommunicationWrite runtimeCommunicationWrite;
    private readonly ISourceLockRegistry sourceLocks;
    private readonly PublicEquipmentDispatcher publicEquipment;
    private readonly IStationMutationBoundary stationMutation;
    /// <summary>
    /// Each semaphore admits one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim definitionGate = new(1, 1);
    private readonly SemaphoreSlim reloadGate = new(1, 1);
    /// <summary>
    /// Every read and write of the lists and dictionaries below in this file happens inside a lock
    /// on this object, so each list and its dictionary change together.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly SnapshotList<VariableDefinition> variables = new();
    /// <summary>
    /// Ordinal comparison makes variable keys case-sensitive, so "Pump" and "pump" are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, VariableDefinition> variablesByKey = new(StringComparer.Ordinal);
    private readonly SnapshotList<ActionDefinition> actions = new();
    private readonly Dictionary<Guid, ActionDefinition> actionsById = [];
    private readonly SnapshotList<TriggerDefinition> triggers = new();
    private readonly Dictionary<Guid, TriggerDefinition> triggersById = [];
    private readonly HashSet<Guid> alarmIds = [];
    private readonly HashSet<Task> pendingTasks = [];
    private readonly SnapshotList<AlarmDefinition> alarms = new();
    private readonly Dictionary<Guid, AlarmDefinition> alarmsById = [];
    private readonly SnapshotList<LogicFolder> folders = new();
    private readonly Dictionary<Guid, LogicFolder> foldersById = [];
    private readonly Dictionary<Guid, VariableDefinition> retentiveVariables = [];
    /// <summary>
    /// The four trackers are built with a null first argument and no time span.
    /// </summary>
    private readonly RepeatedFailureTracker failureTracker = new(null, default(TimeSpan?));
    private readonly RepeatedFailureTracker actionDebounce = new(null, default(TimeSpan?));
    private readonly RepeatedFailureTracker failureJournal = new(null, default(TimeSpan?));
    private readonly RepeatedFailureTracker folderDebounce = new(null, default(TimeSpan?));

    private readonly HashSet<Guid> failingPoints = [];
    private readonly IStringLocalizer<LogicStrings> localizer;
    private CancellationTokenSource? flushCancellation;
    private DateTimeOffset? flushDueTime;
    private CancellationTokenSource? loopCancellation;
    private Task? pollLoop;
    private Task? commandLoop;
    private Channel<Func<ValueTask>>? commandChannel;
    private Task? writeLoop;
    private BlockingCollection<Func<ValueTask>>? actionQueue;
    private Task? actionQueueTask;
    private int drainScheduled;
    private IExpressionEvaluator? expressionEvaluator;
    private ActionScriptRunner? alarmSink;
    private int pendingCount;
    private string? lastSource;
    private bool isRunning;
    private EventHandler<AlarmTransitionEvent>? alarmTransitionedHandlers;
    private EventHandler? changedHandlers;

    /// <summary>
    /// Only stores the dependencies; nothing is checked for null here.
    /// </summary>
    public LogicRuntimeHost(IServiceScopeFactory scopeFactory, ICommunicationService communication, IRuntimeCommunicationWrite runtimeCommunicationWrite, ISourceLockRegistry sourceLocks, PublicEquipmentDispatcher publicEquipment, IStationMutationBoundary stationMutations, IStringLocalizer<LogicStrings> text)
    {
        this.scopeFactory = scopeFactory;
        communicationService = communication;
        this.runtimeCommunicationWrite = runtimeCommunicationWrite;
        this.sourceLocks = sourceLocks;
        this.publicEquipment = publicEquipment;
        stationMutation = stationMutations;
        localizer = text;
    }

    /// <summary>
    /// Copies the list to a new array under the lock, so callers can enumerate the result while
    /// definitions are added or removed on other threads.
    /// </summary>
    public IReadOnlyList<VariableDefinition> Variables
    {
        get
        {
            lock (syncRoot)
            {
                return new ArrayReadOnlyList<VariableDefinition>(variables.ToArray());
            }
        }
    }

    public IReadOnlyList<ActionDefinition> Actions
    {
        get
        {
            lock (syncRoot)
            {
                return new ArrayReadOnlyList<ActionDefinition>(actions.ToArray());
            }
        }
    }

    public IReadOnlyList<TriggerDefinition> Triggers
    {
        get
        {
            lock (syncRoot)
            {
                return new ArrayReadOnlyList<TriggerDefinition>(triggers.ToArray());
            }
        }
    }

    public IReadOnlyList<AlarmDefinition> Alarms
    {
        get
        {
            lock (syncRoot)
            {
                return new ArrayReadOnlyList<AlarmDefinition>(alarms.ToArray());
            }
        }
    }

    public IReadOnlyList<LogicFolder> Folders
    {
        get
        {
            lock (syncRoot)
            {
                return new ArrayReadOnlyList<LogicFolder>(folders.ToArray());
            }
        }
    }

    /// <summary>
    /// Returns the list's own snapshot under the lock with no copy here, which is cheaper than the
    /// public copying getters.
    /// </summary>
    private IReadOnlyList<VariableDefinition> LiveVariables
    {
        get
        {
            lock (syncRoot)
            {
                return variables.Snapshot;
            }
        }
    }

    private IReadOnlyList<TriggerDefinition> LiveTriggers
    {
        get
        {
            lock (syncRoot)
            {
                return triggers.Snapshot;
            }
        }
    }

    private IReadOnlyList<AlarmDefinition> LiveAlarms
    {
        get
        {
            lock (syncRoot)
            {
                return alarms.Snapshot;
            }
        }
    }

    /// <summary>
    /// Builds the address from the copied folder list. Folders takes the lock itself, and the lock
    /// is re-entrant, so this also works from code already holding it.
    /// </summary>
    private string GetVariableAddress(VariableDefinition variable)
        => LogicFolderPath.Address(Folders, LogicRoot.Variables, variable.FolderId, variable.Name);

    private string GetAlarmAddress(AlarmDefinition alarm)
        => LogicFolderPath.Address(Folders, LogicRoot.Alarms, alarm.FolderId, alarm.Name);

    /// <summary>
    /// Returns null when no alarm has this id.
    /// </summary>
    public AlarmDefinition? ResolveAlarmById(Guid id)
    {
        lock (syncRoot)
        {
            return alarmsById.GetValueOrDefault(id);
        }
    }

    public AlarmDefinition? ResolveAlarmByPath(string path)
    {
        // A path with no segments resolves to null before the lock is taken.
        var segments = SplitPath(path);
        if (segments.Count == 0) return null;
        lock (syncRoot)
        {
            // The lookup matches segments against alarm names and folder ids within the alarms
            // section.
            return FindByPath(alarms, LogicSection.Alarms, segments, alarm => alarm.Name, alarm => alarm.FolderId);
        }
    }

    /// <summary>
    /// Runs the acknowledgement inside the station mutation boundary.
    /// </summary>
    public Task AcknowledgeAlarmAsync(AlarmDefinition alarm, string source, CancellationToken cancellationToken = default)
        => stationMutation.RunStationMutationAsync(() => AcknowledgeAlarm(alarm, source), cancellationToken);

    private Task AcknowledgeAlarm(AlarmDefinition alarm, string source)
    {
        // RunContinuationsAsynchronously keeps code awaiting this task from running on the thread
        // that executes the queued action.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the queue accepts the delegate, the returned task completes, cancels or faults to
        // match how the queued acknowledgement ends.
        if (TryEnqueueAction(() =>
        {
            try
            {
                ApplyAcknowledgement(alarm, source);
                completion.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }))
            return completion.Task;

        // If the queue refuses, the acknowledgement runs on the caller, and any exception
        // propagates directly instead of through the task.
        ApplyAcknowledgement(alarm, source);
        return Task.CompletedTask;
    }

    public Task AcknowledgeAllAlarmsAsync(string source, CancellationToken cancellationToken = default)
        => stationMutation.RunStationMutationAsync(() => AcknowledgeAllAlarms(source), cancellationToken);

    private Task AcknowledgeAllAlarms(string source)
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (TryEnqueueAction(() =>
        {
            try
            {
                // Iterates a copied array, so alarms added or removed meanwhile cannot break the
                // loop. An exception on one alarm skips the remaining alarms and faults the task.
                foreach (AlarmDefinition alarm in Alarms)
                    ApplyAcknowledgement(alarm, source);
                completion.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }))
            return completion.Task;

        // The same inline fallback as AcknowledgeAlarm, used when the queue refuses the delegate.
        foreach (AlarmDefinition alarm in Alarms)
            ApplyAcknowledgement(alarm, source);
        return Task.CompletedTask;
    }

    private void ApplyAcknowledgement(AlarmDefinition alarm, string source)
    {
        // One timestamp is shared by the acknowledgement and its transition event.
        var now = DateTimeOffset.UtcNow;
        // A null result means the alarm made no transition, so no event is raised.
        AlarmTransition? transition = alarm.Acknowledge(now);
        if (transition is not null) RaiseAlarmTransition(alarm, transition, now, source, true);
    }

    public void NotifyAlarmSaved(AlarmDefinition draft)
    {
        stationMutation.RunStationMutation(() => ApplyAlarmSave(draft));
    }

    /// <summary>
    /// Edge, alarm and time are captured inside the lock, and the transition is raised after the
    /// lock is released.
    /// </summary>
    private void ApplyAlarmSave(AlarmDefinition draft)
    {
        AlarmTransition? resetEdge = null;
        AlarmDefinition? resetAlarm = null;
        var resetTime = default(DateTimeOffset);
        lock (syncRoot)
        {
            if (alarmsById.TryGetValue(draft.Id, out var running))
            {
                // The comparison must run before CopyStateFrom, because the copy would make the
                // running values equal to the draft. For example, a save that only renames the
                // alarm leaves changed false, so there is no reset, but the change notification is
                // still raised.
                var changed = running.Condition != draft.Condition
                    || running.OnDelayMs != draft.OnDelayMs
                    || running.OffDelayMs != draft.OffDelayMs
                    || running.RequiresAck != draft.RequiresAck
                    || running.Enabled != draft.Enabled;
                running.CopyStateFrom(draft);
                if (changed)
                {
                    resetTime = DateTimeOffset.UtcNow;
                    // Resetting on a setting change restarts condition evaluation from a known
                    // state; any edge it returns is reported with the source "Configuration".
                    resetEdge = running.Reset(resetTime);
                    resetAlarm = running;
                }
            }
            else
            {
                // An unknown id stores the draft object itself as the running alarm.
                alarms.Add(draft);
                alarmsById[draft.Id] = draft;
            }
        }

        if (resetEdge is { } edge && resetAlarm is not null)
            RaiseAlarmTransition(resetAlarm, edge, resetTime, "Configuration", false);
        RaiseChanged();
    }

    public void NotifyAlarmReferenceSaved(AlarmDefinition draft)
    {
        stationMutation.RunStationMutation(() => ApplyAlarmReference(draft));
    }

    /// <summary>
    /// Adds or updates like ApplyAlarmSave but never resets the alarm or raises a transition, even
    /// when settings differ.
    /// </summary>
    private void ApplyAlarmReference(AlarmDefinition draft)
    {
        lock (syncRoot)
        {
            if (alarmsById.TryGetValue(draft.Id, out var alarm))
            {
                alarm.CopyStateFrom(draft);
            }
            else
            {
                alarms.Add(draft);
                alarmsById[draft.Id] = draft;
            }
        }

        RaiseChanged();
    }

    public void NotifyAlarmDeleted(Guid id)
    {
        stationMutation.RunStationMutation(() => RemoveAlarm(id));
    }

    /// <summary>
    /// An unknown id changes nothing and raises no notification.
    /// </summary>
    private void RemoveAlarm(Guid id)
    {
        AlarmDefinition? removed = null;
        AlarmTransition? resetEdge = null;
        var resetTime = default(DateTimeOffset);
        lock (syncRoot)
        {
            if (alarmsById.Remove(id, out var alarm))
            {
                // Removal from both the dictionary and the list keeps the pair consistent.
                alarms.RemoveMatching(candidate => candidate.Id == id);
                removed = alarm;
                resetTime = DateTimeOffset.UtcNow;
                // The removed alarm is reset so that any active state is closed with a transition
                // before it disappears.
                resetEdge = alarm.Reset(resetTime);
            }
        }

        if (removed is not null && resetEdge is { } edge)
            RaiseAlarmTransition(removed, edge, resetTime, "Configuration", false);

        if (removed is not null)
            RaiseChanged();
    }

    /// <summary>
    /// The public start and stop run inside the station mutation boundary. The explicit
    /// IRuntimeLogicLifecycle versions call the core methods directly, without the boundary.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) =>
        stationMutation.RunStationMutationAsync(() => StartRuntimeCoreAsync(cancellationToken), cancellationToken);

    Task IRuntimeLogicLifecycle.StartRuntimeAsync(CancellationToken cancellationToken) => StartRuntimeCoreAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default) =>
        stationMutation.RunStationMutationAsync(() => StopRuntimeCoreAsync(cancellationToken), cancellationToken);

    Task IRuntimeLogicLifecycle.StopRuntimeAsync(CancellationToken cancellationToken) => StopRuntimeCoreAsync(cancellationToken);

    /// <summary>
    /// Awaits the command, logs its outcome under the given source, which defaults to "Operator",
    /// and returns the outcome unchanged.
    /// </summary>
    public async Task<LogicCommandOutcome> InvokeDeviceCommandAsync(string deviceName, string commandName, IReadOnlyList<object?> inputs, string source = "Operator", CancellationToken cancellationToken = default)
    {
        var outcome = await ExecuteDeviceCommandAsync(deviceName, commandName, inputs, cancellationToken);
        LogCommandOutcome(deviceName, commandName, source, outcome);
        return outcome;
    }

    private static void LogCommandOutcome(string deviceName, string commandName, string source, LogicCommandOutcome outcome)
    {
        // Device and command names are sanitized to at most 128 characters. When the sanitizer
        // returns null, the raw name is used.
        var log = AppLog.For(LogSourceClassifier.ClassifyWriteSource(source), "Logic command funnel")
            .ForContext("Device", SanitizeForLog(deviceName, 128) ?? deviceName, false)
            .ForContext("Command", SanitizeForLog(commandName, 128) ?? commandName, false)
            .ForContext("Operation", "Command", false);
        // Issued outcomes are logged at information level with the answer capped at 256
        // characters, or "none" if there is no answer. Failed outcomes are logged as errors, and
        // every other status as a warning that includes the status.
        if (outcome.Issued)
        {
            log.Information("Logic command ({Source:l}): {Command:l} on {Device:l}. Answer: {Answer:l}",
                source, commandName, deviceName, SanitizeForLog(outcome.Answer, 256) ?? "none");
            return;
        }

        if (outcome.Status == LogicCommandStatus.Failed)
        {
            log.Error("Logic command ({Source:l}) failed on {Device:l}: {Reason:l}",
                source, deviceName, ReasonOrDefault(outcome.Cause));
            return;
        }

        log.Warning("Logic command ({Source:l}) refused on {Device:l} ({Status}): {Reason:l}",
            source, deviceName, outcome.Status, ReasonOrDefault(outcome.Cause));
    }

    /// <summary>
    /// When the communication service is unavailable, returns a CommunicationUnavailable outcome
    /// with no task. Otherwise it starts the runtime command and returns an Issued outcome paired
    /// with that task, whose completion carries the actual result.
    /// </summary>
    private CommandTicket IssueCommand(string deviceName, string commandName, IReadOnlyList<object?> inputs)
    {
        if (!communicationService.IsAvailable)
            return new CommandTicket(new LogicCommandOutcome(LogicCommandStatus.CommunicationUnavailable, null, "the communication host is unavailable"), null);

        return new CommandTicket(new LogicCommandOutcome(LogicCommandStatus.Issued, null, null), runtimeCommunicationWrite.IssueRuntimeCommandAsync(deviceName, commandName, inputs));
    }

    /// <summary>
    /// Produces the Refused status, so LogCommandOutcome logs it at warning level, not as an error.
    /// </summary>
    private static LogicCommandOutcome FailedOutcome(string reason) => new(LogicCommandStatus.Refused, null, reason);

    private static void LogTagWrite(string tagKey, object? deviceValue, string source, LogicWriteResult outcome)
    {
        Tag? tag = outcome.Tag;
        // The device context falls back from the asset name to the device name, then to a gateway
        // name taken from the tag key. The tag label falls back from alias to name, then to the
        // key.
        var log = AppLog.For(LogSourceClassifier.ClassifyWriteSource(source), "Logic write funnel")
            .ForContext("Device", tag?.Device?.AssetName ?? tag?.Device?.Name ?? ExtractGatewayName(tagKey), false)
            .ForContext("Tag", tag is not null ? tag.Alias ?? tag.Name : tagKey, false)
            .ForContext("Operation", "Write", false);
        // A successful write logs the device value, or "—" when it is null.
        if (outcome.Status == LogicWriteStatus.Written)
        {
            log.Information("Logic write ({Source:l}): Connector.{Tag:l} ← {New} (device value)",
                source,
                tag?.Alias ?? tag?.Name ?? tagKey,
                deviceValue ?? "—");
            return;
        }

        // A failure logs only the exception type name, not its message.
        if (outcome.Failure is { } failure)
        {
            log.Error("Logic write ({Source:l}) failed on {Tag:l} with {ExceptionType}.", source, tag?.Alias ?? tag?.Name ?? tagKey, failure.GetType().Name);
            return;
        }

        // Any other status is logged as a warning with the status and the reason, or a default
        // reason when none is given.
        log.Warning("Logic write ({Source:l}) refused on {Tag:l} ({Status}): {Reason:l}",
            source,
            tag?.Alias ?? tag?.Name ?? tagKey,
            outcome.Status,
            ReasonOrDefault(outcome.Reason));
    }
}
