using System.Collections.Concurrent;
using System.Threading.Channels;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using LabLogSource = Lab.Desktop.Domain.Components.Communication.Primitives.LogSource;

namespace LogicRuntime;

/// <summary>
/// Start and stop of the logic runtime: loading the definitions, the command channel and action
/// thread the writes and actions run on, and the sweep loop that evaluates variables, alarms and
/// interval triggers.
/// </summary>
internal sealed partial class LogicRuntimeHost
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMilliseconds(100);

    private async Task StartRuntimeCoreAsync(CancellationToken cancellationToken)
    {
        await definitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (isRunning) return;
            await LoadDefinitionsAsync(cancellationToken).ConfigureAwait(false);

            loopCancellation = new CancellationTokenSource();
            commandChannel = Channel.CreateBounded<Func<ValueTask>>(new BoundedChannelOptions(DefaultCapacity)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
            });
            commandLoop = Task.Run(DrainCommandsAsync);
            StartActionThread();
            Volatile.Write(ref pendingCount, 1);
            isRunning = true;
            // The public equipment port (the OPC UA server's writes and command calls) is answered while the runtime runs.
            publicEquipment.Bind(this);
            var token = loopCancellation.Token;
            pollLoop = Task.Run(() => RunLockedLoopAsync(token));
            AppLog.For(LabLogSource.Logic, "Logic runtime").Information(
                "Logic runtime started with {Variables} variable(s), {Alarms} alarm(s), {Actions} action(s) and {Triggers} trigger(s).",
                variables.Count, alarms.Count, actions.Count, triggers.Count);
        }
        finally
        {
            definitionGate.Release();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Stops accepting work, ends the sweep loop, lets queued writes and actions finish, waits for
    /// running trigger firings and persists any retained values still pending.
    /// </summary>
    private async Task StopRuntimeCoreAsync(CancellationToken cancellationToken)
    {
        await definitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!isRunning) return;
            isRunning = false;
            publicEquipment.Unbind(this);
            Volatile.Write(ref pendingCount, 0);
            loopCancellation?.Cancel();
            await IgnoreCancellation(pollLoop).ConfigureAwait(false);

            commandChannel?.Writer.TryComplete();
            await IgnoreCancellation(commandLoop).ConfigureAwait(false);
            actionQueue?.CompleteAdding();
            await IgnoreCancellation(actionQueueTask).ConfigureAwait(false);

            // Trigger firings already started finish before the retained values are written.
            while (true)
            {
                int running;
                lock (syncRoot) running = pendingTasks.Count;
                if (running == 0) break;
                await Task.Delay(ShutdownPollDelay, cancellationToken).ConfigureAwait(false);
            }

            lock (syncRoot) flushCancellation?.Cancel();
            try
            {
                await PersistRetainedVariablesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogRetentionFailure(exception);
                await Task.Delay(FlushRetryDelay, cancellationToken).ConfigureAwait(false);
                try { await PersistRetainedVariablesAsync(cancellationToken).ConfigureAwait(false); }
                catch (Exception retry) when (retry is not OperationCanceledException) { LogRetentionFailure(retry); }
            }

            loopCancellation?.Dispose();
            loopCancellation = null;
            pollLoop = commandLoop = actionQueueTask = null;
            commandChannel = null;
            actionQueue = null;
            AppLog.For(LabLogSource.Logic, "Logic runtime").Information("Logic runtime stopped.");
        }
        finally
        {
            definitionGate.Release();
        }
    }

    private static async Task IgnoreCancellation(Task? task)
    {
        if (task is null) return;
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Reads every definition from its repository into the registries, and seeds memory variables
    /// from their retained value (or their initial value).
    /// </summary>
    private async Task LoadDefinitionsAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var loadedFolders = await services.GetRequiredService<ILogicFolderRepository>().GetAllAsync(cancellationToken).ConfigureAwait(false);
        var variableRepository = services.GetRequiredService<IVariableRepository>();
        var loadedVariables = await variableRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var retained = await variableRepository.GetRetainedAsync(cancellationToken).ConfigureAwait(false);
        var loadedActions = await services.GetRequiredService<IActionRepository>().GetAllAsync(cancellationToken).ConfigureAwait(false);
        var loadedTriggers = await services.GetRequiredService<ITriggerRepository>().GetAllAsync(cancellationToken).ConfigureAwait(false);
        var loadedAlarms = await services.GetRequiredService<IAlarmRepository>().GetAllAsync(cancellationToken).ConfigureAwait(false);

        foreach (var variable in loadedVariables)
            RestoreRetainedValue(variable, retained);

        lock (syncRoot)
        {
            folders.Clear(); foldersById.Clear();
            foreach (var folder in loadedFolders) { folders.Add(folder); foldersById[folder.Id] = folder; }
            variables.Clear(); variablesByKey.Clear();
            foreach (var variable in loadedVariables) { variables.Add(variable); variablesByKey[variable.Key] = variable; }
            actions.Clear(); actionsById.Clear();
            foreach (var action in loadedActions) { actions.Add(action); actionsById[action.Id] = action; }
            triggers.Clear(); triggersById.Clear();
            foreach (var trigger in loadedTriggers) { trigger.ResetSchedule(); triggers.Add(trigger); triggersById[trigger.Id] = trigger; }
            alarms.Clear(); alarmsById.Clear();
            foreach (var alarm in loadedAlarms) { alarms.Add(alarm); alarmsById[alarm.Id] = alarm; }
        }
    }

    /// <summary>
    /// One pass every <see cref="SweepInterval"/>: interval triggers are checked here, and a sweep
    /// of variables and alarms is queued on the command channel unless one is still waiting there.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(SweepInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                EvaluateTriggers();
                if (Interlocked.CompareExchange(ref drainScheduled, 1, 0) == 0 && !TryEnqueueAction(ResetDrainFlag))
                    Interlocked.Exchange(ref drainScheduled, 0);
            }
            catch (Exception exception)
            {
                AppLog.For(LabLogSource.Logic, "Logic sweep").Warning("A logic sweep pass failed: {Cause:l}", exception.Message);
            }
        }
    }

    /// <summary>
    /// The guard an equipment write runs under: the source lock registry lets the write through
    /// unless another owner holds the tag, in which case the holder is named in the refusal.
    /// </summary>
    private string? TryWriteTag(Tag tag, Guid? runId, Func<bool> commit)
    {
        sourceLocks.TryExecuteWrite(tag, runId, commit, out var holder);
        return holder is null ? null : localizer["Write_ProtectedBy", tag.Alias ?? tag.Name, holder];
    }

    /// <summary>Holds the value on the memory variable; the variable coerces it to its output type.</summary>
    private static bool WriteVariableNow(VariableDefinition variable, object? value)
    {
        variable.Write(value, DateTimeOffset.Now);
        return true;
    }

    /// <summary>A tag write from a public OPC UA client, guarded like every other tag write.</summary>
    private sealed class TagWriteAttempt
    {
        public LogicRuntimeHost Owner = null!;
        public Tag? Tag;

        internal string? TryWrite(Func<bool> commit) => Owner.TryWriteTag(Tag!, null, commit);
    }

    private sealed class ActionClosure
    {
        public Action action = null!;

        internal ValueTask InvokeAction()
        {
            action();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>The dedicated thread actions run on, one at a time, in the order they were queued.</summary>
    private sealed class ActionThreadClosure
    {
        public BlockingCollection<Func<ValueTask>> queue = null!;
        public TaskCompletionSource finished = null!;

        internal void ProcessQueue()
        {
            try
            {
                foreach (var item in queue.GetConsumingEnumerable())
                {
                    try { item().AsTask().GetAwaiter().GetResult(); }
                    catch (Exception exception)
                    {
                        AppLog.For(LabLogSource.Logic, "Logic actions").Warning("A logic action failed: {Cause}", exception.Message);
                    }
                }
            }
            finally
            {
                finished.TrySetResult();
            }
        }
    }

    /// <summary>
    /// The passes a configuration mutation lease queues on the command channel and the action
    /// thread: each reports that its loop has reached it and then holds the loop until the lease
    /// is released.
    /// </summary>
    private sealed class LoopSignals
    {
        public TaskCompletionSource stopped = null!;
        public TaskCompletionSource started = null!;
        public TaskCompletionSource ready = null!;

        internal async ValueTask HoldCommandChannelAsync()
        {
            started.TrySetResult();
            await stopped.Task.ConfigureAwait(false);
        }

        internal ValueTask HoldActionThreadAsync()
        {
            ready.TrySetResult();
            return new ValueTask(stopped.Task);
        }
    }

    /// <summary>Cancellation callbacks that settle a request's gate while nothing has claimed it.</summary>
    private sealed class Callbacks
    {
        public static readonly Callbacks Instance = new();

        internal void CancelFirstGate(object? state) => ((CompletionGate<CommandTicket>)state!).Cancel();

        internal void CancelSecondGate(object? state) => ((CompletionGate<LogicWriteResult>)state!).Cancel();
    }
}
