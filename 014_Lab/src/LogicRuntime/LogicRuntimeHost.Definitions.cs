/*
 * Keeps the runtime's in-memory copies of logic folders, variables, actions and triggers, guarded
 * by syncRoot, and serves lookups by id, key or dotted path. Save and delete notifications go
 * through stationMutation and then edit the caches in place. Most such edits, and all folder and
 * action saves, raise the Changed event outside the lock. Memory and tag writes and action runs
 * are handed to work queues when those accept them; writes otherwise run on the caller, while a
 * refused action run fails at once. Interval triggers are checked against their due times and
 * claimed through alarmIds so a trigger never overlaps itself, and action outcomes feed a failure
 * tracker that condenses repeated failures in the log.
 */
namespace LogicRuntime;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

internal sealed partial class LogicRuntimeHost : ILogicRuntime, ILogicLifecycle, ILogicDefinitionChanges, ILogicFolderRegistry, ILogicVariableRegistry, ILogicWriteFunnel, ILogicActionRegistry, ILogicTriggerRegistry, ILogicAlarmRegistry, IRuntimeLogicLifecycle, IProcessLogicWriteSink, ILogicWriter, IPublicEquipmentHandler, IPublicEquipmentPort
{
    /// <summary>
    /// Each call creates its own DI scope and disposes it when the method returns, so every call
    /// resolves from a fresh scope.
    /// </summary>
    private T ResolveService<T>()
    {
        using var scope = scopeFactory.CreateScope();
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    // The event is a dirty signal only: subscribers reconcile from the current snapshot.
    public event EventHandler? Changed
    {
        add
        {
            EventHandler? current = changedHandlers;
            EventHandler? observed;
            do
            {
                observed = current;
                // Lock-free add: the combined delegate is published only if changedHandlers still holds
                // the list this pass read, otherwise the loop retries against the newer list, so
                // concurrent subscriptions are never lost.
                current = Interlocked.CompareExchange(ref changedHandlers, (EventHandler?)Delegate.Combine(observed, value), observed);
            }
            while (!ReferenceEquals(current, observed));
        }
        // Uses the same compare-and-swap retry loop as add. Removing a handler that was never
        // added leaves the list as it was.
        remove
        {
            EventHandler? current = changedHandlers;
            EventHandler? observed;
            do
            {
                observed = current;
                current = Interlocked.CompareExchange(ref changedHandlers, (EventHandler?)Delegate.Remove(observed, value), observed);
            }
            while (!ReferenceEquals(current, observed));
        }
    }

    /// <summary>
    /// The handler list is read once, so subscriptions made during the loop do not affect this
    /// raise. Each handler is called separately, so one that throws is logged as a warning and the
    /// remaining handlers are still notified.
    /// </summary>
    private void RaiseChanged()
    {
        var handlers = changedHandlers;
        if (handlers is null) return;
        foreach (EventHandler handler in handlers.GetInvocationList().Cast<EventHandler>())
        {
            try { handler(this, EventArgs.Empty); }
            catch (Exception ex) { AppLog.For(LogSource.App, "Logic registry").ForContext("Operation", "Configuration changed").Warning("A configuration-changed subscriber failed: {Cause:l}", ex.Message); }
        }
    }

    public VariableDefinition? ResolveVariableByKey(string key)
    {
        // Blank or whitespace keys return null without taking the lock.
        if (string.IsNullOrWhiteSpace(key)) return null;
        lock (syncRoot)
        {
            return variablesByKey.TryGetValue(key, out var definition) ? definition : null;
        }
    }

    public VariableDefinition? ResolveVariableByPath(string path)
    {
        // For example "Area.Line.Speed" gives three segments: "Area" and "Line" name the folder
        // chain and "Speed" the variable. A null or blank path gives no segments and resolves to
        // nothing.
        var segments = SplitPath(path);
        if (segments.Count == 0) return null;
        lock (syncRoot)
        {
            return FindByPath(variables, LogicSection.Variables, segments, delegate(VariableDefinition definition)
            {
                return definition.Name;
            }, delegate(VariableDefinition definition)
            {
                return definition.FolderId;
            });
        }
    }

    public LogicFolder? ResolveFolderById(Guid id)
    {
        lock (syncRoot)
        {
            return foldersById.TryGetValue(id, out var folder) ? folder : null;
        }
    }

    public void NotifyFolderSaved(LogicFolder draft) => stationMutation.RunStationMutation(() => StoreFolder(draft));

    /// <summary>
    /// A folder already cached keeps its instance and copies the draft's state into it, so
    /// references held elsewhere stay valid. A new folder stores the draft object itself in both
    /// the list and the id map.
    /// </summary>
    private void StoreFolder(LogicFolder draft)
    {
        lock (syncRoot)
        {
            if (foldersById.TryGetValue(draft.Id, out var cached))
                cached.CopyStateFrom(draft);
            else
            {
                folders.Add(draft);
                foldersById[draft.Id] = draft;
            }
        }
        // Changed is raised after the lock is released, so handlers run without holding syncRoot.
        RaiseChanged();
    }

    public void NotifyFolderDeleted(Guid id) => stationMutation.RunStationMutation(() => RemoveFolder(id));

    private void RemoveFolder(Guid id)
    {
        bool removed;
        lock (syncRoot)
        {
            removed = foldersById.Remove(id);
            if (removed) folders.RemoveMatching(folder => folder.Id == id);
        }
        // Deleting an id that is not cached is silent: no list edit and no Changed event.
        if (removed) RaiseChanged();
    }

    private static IReadOnlyList<string> SplitPath(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            var list = new List<string>();
            // Splitting drops empty and whitespace entries after trimming, so "A..B " yields two
            // segments, each normalised by TagAddressing.Segment.
            list.AddRange(from part in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) select TagAddressing.Segment(part));
            return new ListReadOnlyWrapper<string>(list);
        }
        return Array.Empty<string>();
    }

    // The path's last segment identifies the item and all preceding segments identify its folders.
    private T? FindByPath<T>(IReadOnlyList<T> items, LogicSection section, IReadOnlyList<string> segments, Func<T, string> nameOf, Func<T, Guid?> folderOf) where T : class
    {
        // Callers pass at least one segment. With exactly one segment the folder path is empty and
        // folderId stays null, so only items stored at the section's root can match.
        var folderPath = segments.Take(segments.Count - 1).ToArray();
        var leaf = segments[^1];
        Guid? folderId = null;
        if (folderPath.Length > 0)
        {
            var folder = LogicFolderPath.Find(folders, section, folderPath);
            // An unresolved folder chain ends the search with null; it does not fall back to the
            // root.
            if (folder is null) return null;
            folderId = folder.Id;
        }
        foreach (var item in items)
        {
            var itemFolderId = folderOf(item);
            var expectedFolderId = folderId;
            // Stored names are normalised with the same Segment function as the path before the
            // ordinal compare. The first item in list order that matches both folder and name
            // wins.
            if (itemFolderId == expectedFolderId && string.Equals(TagAddressing.Segment(nameOf(item)), leaf, StringComparison.Ordinal))
                return item;
        }
        return null;
    }

    public Task<LogicWriteOutcome> WriteMemoryAsync(VariableDefinition variable, object? value, string source = "Operator", Guid? owner = null, LogicWriteKind kind = LogicWriteKind.Ordinary, CancellationToken cancellationToken = default)
        => WriteMemoryCore(variable, value, source, owner, kind);

    Task<LogicWriteOutcome> IProcessLogicWriteSink.WriteMemoryAsync(VariableDefinition variable, object? value, string source, Guid processRunId, LogicWriteKind kind, CancellationToken cancellationToken)
        => WriteMemoryCore(variable, value, source, processRunId, kind);

    private Task<LogicWriteOutcome> WriteMemoryCore(VariableDefinition variable, object? value, string source, Guid? owner, LogicWriteKind kind = LogicWriteKind.Ordinary)
    {
        // Continuations run asynchronously, so callers awaiting the write never run inline on the
        // queue worker that calls SetResult.
        var completion = new TaskCompletionSource<LogicWriteOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the queue refuses the work, the write runs right away on the calling thread and an
        // already completed task is returned.
        if (!TryEnqueueAction(() => completion.SetResult(WriteVariable(variable, value, source, owner, kind))))
            return Task.FromResult(WriteVariable(variable, value, source, owner, kind));
        return completion.Task;
    }

    public Task<LogicWriteOutcome> WriteTagAsync(Tag tag, object? engineering, string source = "Operator", Guid? owner = null, LogicWriteKind kind = LogicWriteKind.Ordinary, CancellationToken cancellationToken = default)
        => WriteTagCore(tag, engineering, source, owner, kind);

    Task<LogicWriteOutcome> IProcessLogicWriteSink.WriteTagAsync(Tag tag, object? engineering, string source, Guid processRunId, LogicWriteKind kind, CancellationToken cancellationToken)
        => WriteTagCore(tag, engineering, source, processRunId, kind);

    private Task<LogicWriteOutcome> WriteTagCore(Tag tag, object? engineering, string source, Guid? owner, LogicWriteKind kind = LogicWriteKind.Ordinary)
    {
        // WriteTag itself returns a task, so the completion carries that inner task and Unwrap
        // gives one that finishes only when the tag write does.
        var completion = new TaskCompletionSource<Task<LogicWriteOutcome>>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryEnqueueAction(() => completion.SetResult(WriteTag(tag, engineering, source, owner, kind))))
            return WriteTag(tag, engineering, source, owner, kind);
        return completion.Task.Unwrap();
    }

    public void NotifySaved(VariableDefinition draft) => stationMutation.RunStationMutation(() => StoreVariable(draft));

    /// <summary>
    /// Variables are matched by Key here, while deletion matches by Id.
    /// </summary>
    private void StoreVariable(VariableDefinition draft)
    {
        var changed = false;
        lock (syncRoot)
        {
            if (variablesByKey.TryGetValue(draft.Key, out var cached))
            {
                // This must be compared before CopyStateFrom, because after the copy the cached
                // values equal the draft's.
                var kindChanged = cached.Kind != draft.Kind || cached.OutputType != draft.OutputType;
                cached.CopyStateFrom(draft);
                if (kindChanged)
                {
                    // A changed kind or output type resets the runtime value. Memory variables are
                    // re-seeded from their parsed initial value, and retentive ones are registered
                    // for the next flush. Any other kind has its runtime state cleared.
                    if (cached.Kind == VariableKind.Memory)
                    {
                        cached.Write(cached.ParseInitialValue(), DateTimeOffset.Now);
                        if (cached.Retentive) { retentiveVariables[cached.Id] = cached; changed = true; }
                    }
                    else cached.ClearRuntime();
                }
            }
            else
            {
                // A new memory variable is seeded with its initial value but is not added to
                // retentiveVariables here.
                if (draft.Kind == VariableKind.Memory) draft.Write(draft.ParseInitialValue(), DateTimeOffset.Now);
                variables.Add(draft);
                variablesByKey[draft.Key] = draft;
            }
        }
        // A flush is scheduled only when a retentive memory value was re-seeded; Changed is raised
        // for every save.
        if (changed) ScheduleFlush();
        RaiseChanged();
    }

    // A deleted definition must disappear from the cache too, otherwise the evaluation loop
    // keeps reading and writing a variable the operator believes is gone.
    public void NotifyDeleted(Guid id) => stationMutation.RunStationMutation(() => RemoveVariable(id));

    private void RemoveVariable(Guid id)
    {
        bool removed;
        lock (syncRoot)
        {
            // The retentive entry is dropped even when no cached variable has this id.
            retentiveVariables.Remove(id);
            // The lookup and the key removal are one cache edit, so the key removed is
            // always the key of the definition found here.
            var index = variables.FindIndex(definition => definition.Id == id);
            removed = index >= 0;
            if (removed)
            {
                variablesByKey.Remove(variables[index].Key);
                variables.RemoveAt(index);
            }
        }
        if (removed) RaiseChanged();
    }

    // ----- Actions ---------------------------------------------------------------------

    public ActionDefinition? ResolveActionById(Guid id)
    {
        lock (syncRoot)
        {
            return actionsById.TryGetValue(id, out var definition) ? definition : null;
        }
    }

    /// <summary>
    /// Validation is left wholly to the runtime services; the host adds no checks of its own.
    /// </summary>
    public string? ValidateAction(ActionDefinition action) => GetRuntimeServices().Validate(action);

    /// <summary>
    /// Manual runs go through the async station mutation runner with the caller's token. Trigger
    /// firings call RunActionCore directly.
    /// </summary>
    public Task<ActionRunResult> RunActionAsync(ActionDefinition action, string trigger, CancellationToken cancellationToken = default) => stationMutation.RunStationMutationAsync(() => RunActionCore(action, trigger), cancellationToken);

    private Task<ActionRunResult> RunActionCore(ActionDefinition action, string trigger)
    {
        var completion = new TaskCompletionSource<ActionRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryEnqueueToActionQueue(() =>
        {
            // ExecuteAction turns exceptions from the run into failed results, so the awaiting
            // caller receives a result.
            completion.SetResult(ExecuteAction(action, trigger));
            return ValueTask.CompletedTask;
        }))
            completion.SetResult(ActionRunResult.Fail(localizer["Run_RuntimeStopped"], TimeSpan.Zero, null));
        return completion.Task;
    }

    public void NotifyActionSaved(ActionDefinition draft) => stationMutation.RunStationMutation(() => StoreAction(draft));

    /// <summary>
    /// Follows the same in-place update pattern as folders, keyed by action id.
    /// </summary>
    private void StoreAction(ActionDefinition draft)
    {
        lock (syncRoot)
        {
            if (actionsById.TryGetValue(draft.Id, out var cached))
                cached.CopyStateFrom(draft);
            else
            {
                actions.Add(draft);
                actionsById[draft.Id] = draft;
            }
        }
        RaiseChanged();
    }

    public void NotifyActionDeleted(Guid id) => stationMutation.RunStationMutation(() => RemoveAction(id));

    private void RemoveAction(Guid id)
    {
        bool removed;
        lock (syncRoot)
        {
            removed = actionsById.Remove(id);
            if (removed)
            {
                actions.RemoveMatching(definition => definition.Id == id);
            }
        }
        if (removed) RaiseChanged();
    }

    // ----- Triggers ----------------------------------------------------------------------

    public TriggerDefinition? ResolveTriggerById(Guid id)
    {
        lock (syncRoot)
        {
            return triggersById.TryGetValue(id, out var definition) ? definition : null;
        }
    }

    public void NotifyTriggerSaved(TriggerDefinition draft) => stationMutation.RunStationMutation(() => StoreTrigger(draft));

    /// <summary>
    /// Only changes to enabled state, interval, kind or linked action reset the schedule. A rename,
    /// for example, keeps the current due time.
    /// </summary>
    private void StoreTrigger(TriggerDefinition draft)
    {
        lock (syncRoot)
        {
            if (triggersById.TryGetValue(draft.Id, out var cached))
            {
                var restart = cached.Enabled != draft.Enabled || cached.IntervalMs != draft.IntervalMs || cached.Kind != draft.Kind || cached.ActionId != draft.ActionId;
                cached.CopyStateFrom(draft);
                // After a reset, the next evaluation pass schedules the trigger one period ahead
                // instead of firing it straight away.
                if (restart) cached.ResetSchedule();
            }
            else
            {
                triggers.Add(draft);
                triggersById[draft.Id] = draft;
            }
        }
        RaiseChanged();
    }

    public void NotifyTriggerDeleted(Guid id) => stationMutation.RunStationMutation(() => RemoveTrigger(id));

    private void RemoveTrigger(Guid id)
    {
        bool removed;
        lock (syncRoot)
        {
            removed = triggersById.Remove(id);
            if (removed)
            {
                triggers.RemoveMatching(definition => definition.Id == id);
                alarmIds.Remove(id); // a deleted trigger must be free to fire again if recreated
            }
        }
        if (removed) RaiseChanged();
    }

    /// <summary>
    /// Only enabled interval triggers are considered.
    /// </summary>
    private void EvaluateTriggers()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        foreach (var trigger in LiveTriggers)
        {
            if (!trigger.Enabled || trigger.Kind != TriggerKind.Interval) continue;
            // The interval is floored at 100 ms, so an IntervalMs of 40, 0 or a negative value all
            // give a 100 ms period.
            var period = TimeSpan.FromMilliseconds(Math.Max(100, trigger.IntervalMs));
            DateTimeOffset due;
            if (trigger.NextDueAt is { } scheduled) due = scheduled;
            else { trigger.Schedule(now + period); continue; }
            if (due > now) continue;
            var action = trigger.ActionId is { } actionId ? ResolveActionById(actionId) : null;
            // A missing or disabled action does not fire; the trigger is simply pushed one period
            // ahead.
            if (action is null || !action.Enabled) { trigger.Schedule(now + period); continue; }
            bool claimed;
            lock (syncRoot)
            {
                // The claim fails while the previous firing of this trigger is still running. That
                // case is recorded as a skip instead of queuing a second run.
                claimed = alarmIds.Add(trigger.Id);
            }
            if (!claimed)
            {
                trigger.RecordSkip(now + period);
                continue;
            }
            // The next due time counts from now, not from the old due time. With a period of 1000
            // ms, due at 10:00:00.000 and evaluated at 10:00:00.250, the next due time is
            // 10:00:01.250, so late passes shift the schedule rather than catch up.
            trigger.RecordFired(now, now + period);
            TrackTask(FireTriggerAsync(trigger, action));
        }
    }

    /// <summary>
    /// The task is added to pendingTasks under the lock. When it completes, it is passed
    /// synchronously to ForgetPendingTask.
    /// </summary>
    private void TrackTask(Task execution)
    {
        lock (syncRoot)
        {
            pendingTasks.Add(execution);
        }
        _ = execution.ContinueWith(ForgetPendingTask, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// A failed action normally arrives as a result, so the catch covers only exceptions thrown out
    /// of the awaited call. The finally block releases the claim so the next due pass may fire
    /// again.
    /// </summary>
    private async Task FireTriggerAsync(TriggerDefinition trigger, ActionDefinition action)
    {
        try
        {
            await RunActionCore(action, "Trigger: " + trigger.Name).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception exception)
        {
            ReportActionFailure(action, trigger.Name, exception.Message);
        }
        finally
        {
            lock (syncRoot)
            {
                alarmIds.Remove(trigger.Id);
            }
        }
    }

    /// <summary>
    /// A disabled action fails without reaching the runtime services, but its run is still
    /// recorded.
    /// </summary>
    private ActionRunResult ExecuteAction(ActionDefinition action, string trigger)
    {
        DateTimeOffset start = DateTimeOffset.Now;
        ActionRunResult result;
        if (!action.Enabled) result = ActionRunResult.Fail(localizer["Run_ActionDisabled"], TimeSpan.Zero, null);
        else
        {
            try
            {
                // While the action runs, lastSource holds its name so ILogicWriter writes made by
                // it are attributed to it. The finally block clears it even when the run throws.
                lastSource = action.Name;
                result = GetRuntimeServices().Run(action, this, start);
            }
            catch (Exception exception) { result = ActionRunResult.Fail(exception.Message, TimeSpan.Zero, null); }
            finally { lastSource = null; }
        }
        // Every outcome, including disabled and thrown runs, is recorded on the action before
        // logging.
        action.RecordRun(start, result.Duration, result.Error, trigger, result.FailedWrites);
        var source = "Run action · " + action.Name;
        // The tracker key is built from the action name, not its id, and matches the key used in
        // ReportActionFailure, so a run's failures and its recovery share one entry.
        var key = new RepeatedFailureOperation("Logic action runner", null, null, source);
        var log = AppLog.For(LogSource.App, "Logic action runner").ForContext("Operation", source);
        if (result.Success)
        {
            // A success after tracked failures logs one recovery summary. Otherwise the run is
            // logged only as a diagnostic debug line.
            if (failureTracker.Recover(key) is { } recovered)
                log.Information("Logic action {Action:l} recovered after {FailureCount} failed run(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                    action.Name, recovered.TotalFailures, recovered.Duration.TotalSeconds, recovered.Cause);
            else
                log.ForContext("DiagnosticDetail", true).Debug("Logic action {Action:l} ({Trigger:l}) completed in {Ms} ms.", action.Name, trigger, (int)result.Duration.TotalMilliseconds);
        }
        else ReportActionFailure(action, trigger, LogRedactor.RedactText(result.Error ?? localizer["Run_FailedWithoutMessage"], 512));
        return result;
    }

    /// <summary>
    /// Observe can yield several lines. Started logs the first failure and Summary logs how many
    /// equal failures were suppressed; any other kind logs nothing.
    /// </summary>
    private void ReportActionFailure(ActionDefinition action, string trigger, string cause)
    {
        var source = "Run action · " + action.Name;
        var key = new RepeatedFailureOperation("Logic action runner", null, null, source);
        var log = AppLog.For(LogSource.App, "Logic action runner").ForContext("Operation", source);
        // Repeats are summarized.
        foreach (var line in failureTracker.Observe(key, cause))
        {
            if (line.Kind == RecoveryOutcome.Started)
                log.Warning("Logic action {Action:l} ({Trigger:l}) failed: {Cause:l} Repeated equal failures will be summarized.", action.Name, trigger, line.CauseSentence);
            else if (line.Kind == RecoveryOutcome.Summary)
                log.Warning("Logic action {Action:l} is still failing: {SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    action.Name, line.SuppressedCount, line.Duration.TotalSeconds, line.TotalFailures, line.Cause);
        }
    }

    /// <summary>
    /// The write runs directly through WriteVariable with source "Action", no owner and the
    /// ordinary kind, then its outcome is reported against the running action and the variable's
    /// address.
    /// </summary>
    LogicWriteOutcome ILogicWriter.Write(VariableDefinition variable, object? value)
    {
        var outcome = WriteVariable(variable, value, "Action", null, LogicWriteKind.Ordinary);
        ReportWriteOutcome(RunningAction, null, GetVariableAddress(variable), outcome);
        return outcome;
    }

    /// <summary>
    /// The write's task is returned unchanged while ObserveWriteAsync watches the same task to
    /// report it against the running action.
    /// </summary>
    Task<LogicWriteOutcome> ILogicWriter.WriteAsync(Tag tag, object? engineering)
    {
        var outcome = WriteTag(tag, engineering, "Action", null, LogicWriteKind.Ordinary);
        ObserveWriteAsync(outcome, RunningAction, tag);
        return outcome;
    }

    /// <summary>
    /// Outside an action run the name falls back to "Logic action".
    /// </summary>
    private string RunningAction => lastSource ?? "Logic action";
}
