using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Serilog;

namespace RuntimeGate;

/// <summary>
/// The runtime boundary that stops and restarts every runtime component.
/// </summary>
/// <remarks>
/// <para>
/// Stop suspends station mutations and then stops MQTT publication, the Modbus server,
/// the MQTT broker, the process runtime and its two monitors, logic and communication,
/// in that order. Start restarts communication and logic and continues both monitors.
/// Only when all of those succeeded does it resume the process runtime, station
/// mutations and the optional Modbus server, MQTT broker and MQTT publication.
/// </para>
/// <para>
/// A step that throws is logged and collected, and the sequence continues. The
/// collected failures are reported together once the sequence has run. A stop step
/// that does not finish within its deadline is asked to cancel; when it still does not
/// finish it is left running in the background, and neither Stop nor Start proceeds
/// until it has finished.
/// </para>
/// </remarks>
internal sealed class RuntimeLifecycleGate : ILicenseRenewal
{
    private readonly IRuntimeCommunicationLifecycle communication;
    private readonly IRuntimeLogicLifecycle logic;
    private readonly IRuntimeProcessLifecycle procedures;
    private readonly IStationMutationBoundary stationMutations;
    private readonly RuntimeStopDeadlines deadlines;
    private readonly IRuntimeModbusServerLifecycle? modbusServer;
    private readonly IRuntimeStationBrokerLifecycle? stationBroker;
    private readonly IRuntimeMqttPublicationLifecycle? mqttPublication;

    // Stops that timed out and were left running in the background. Each one retires
    // itself when it finally completes.
    private readonly object lateStopGate = new();
    /// <summary>
    /// Guarded by lateStopGate. The list is read by Stop and Start, and written by continuations on
    /// pool threads.
    /// </summary>
    private readonly List<LateStop> lateStops = [];

    /// <summary>
    /// Wires a gate over the given runtime components.
    /// </summary>
    /// <param name="communication">The communication runtime.</param>
    /// <param name="logic">The logic runtime.</param>
    /// <param name="procedures">The published-procedure runtime, which owns the process stop-interlock monitor and the process automation monitor.</param>
    /// <param name="stationMutations">The station mutation boundary.</param>
    /// <param name="deadlines">
    /// The deadline that each stop step waits within and the grace within which it
    /// is expected to finish once cancellation is delivered. Defaults to the values
    /// this project uses.
    /// </param>
    /// <param name="modbusServer">
    /// The shared Modbus server owner, or <c>null</c> when none was wired. When
    /// present it is part of Stop and Start like any other runtime component.
    /// </param>
    /// <param name="stationBroker">
    /// The MQTT broker owner, or <c>null</c> when none was wired. It is started
    /// after communication and logic.
    /// </param>
    /// <param name="mqttPublication">The MQTT publication owner, or <c>null</c> when none was wired.</param>
    public RuntimeLifecycleGate(
        IRuntimeCommunicationLifecycle communication,
        IRuntimeLogicLifecycle logic,
        IRuntimeProcessLifecycle procedures,
        IStationMutationBoundary stationMutations,
        RuntimeStopDeadlines? deadlines = null,
        IRuntimeModbusServerLifecycle? modbusServer = null,
        IRuntimeStationBrokerLifecycle? stationBroker = null,
        IRuntimeMqttPublicationLifecycle? mqttPublication = null)
    {
        this.communication = communication;
        this.logic = logic;
        this.procedures = procedures;
        this.stationMutations = stationMutations;
        // A null argument selects the shared default deadlines.
        this.deadlines = deadlines ?? RuntimeStopDeadlines.Default;
        this.modbusServer = modbusServer;
        this.stationBroker = stationBroker;
        this.mqttPublication = mqttPublication;
    }

    /// <inheritdoc />
    public async Task RenewAsync()
    {
        // A stop that gave up after a deadline can still be running, so no new stop
        // begins over it.
        if (FirstLateStop() is { } late)
        {
            // Stop and Start refuse to proceed while a late stop runs. Stop reports the same
            // RuntimeStopException as the original timeout; Start reports an
            // InvalidOperationException carrying its message.
            throw new RuntimeStopException(late.Failure);
        }

        // This call is not guarded. If it throws, nothing has been stopped and no failures are
        // collected.
        await stationMutations.SuspendStationMutationsAsync().ConfigureAwait(false);

        var failures = new List<Exception>();

        if (mqttPublication is not null)
        {
            await RunGuardedAsync(StopMqttPublicationAsync, "MQTT publication", failures).ConfigureAwait(false);
        }

        if (modbusServer is not null)
        {
            await RunGuardedAsync(StopModbusServerAsync, "Modbus server", failures).ConfigureAwait(false);
        }

        if (stationBroker is not null)
        {
            await RunGuardedAsync(StopStationBrokerAsync, "MQTT broker", failures).ConfigureAwait(false);
        }

        // These steps go through StopAndRecordAsync and have deadlines. The three optional owners
        // above do not: they are awaited without a limit.
        await StopAndRecordAsync(
            RuntimeStopStep.ProcessFinalization, "process runtime",
            SuspendRuntimeAsync,
            deadlines.Finalization, failures).ConfigureAwait(false);
        await StopAndRecordAsync(
            RuntimeStopStep.ProcessFinalization, "process stop-interlock monitor",
            PauseProcessStopInterlockMonitorAsync,
            deadlines.ProcessMonitor, failures).ConfigureAwait(false);
        await StopAndRecordAsync(
            RuntimeStopStep.ProcessFinalization, "process automation monitor",
            PauseProcessAutomationMonitorAsync,
            deadlines.ProcessMonitor, failures).ConfigureAwait(false);
        await StopAndRecordAsync(
            RuntimeStopStep.Logic, "logic runtime",
            StopLogicAsync,
            deadlines.Logic, failures).ConfigureAwait(false);
        await StopAndRecordAsync(
            RuntimeStopStep.Communication, "communication",
            StopCommunicationAsync,
            deadlines.Communication, failures).ConfigureAwait(false);

        // This is reached only when no step overran its deadline. Steps that failed within their
        // deadlines are reported together here.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more runtime components could not be stopped cleanly.", failures);
        }
    }

    /// <inheritdoc />
    public async Task RenewSilentlyAsync()
    {
        // Nothing is started while a stop that timed out is still running.
        if (FirstLateStop() is { } late)
        {
            throw new InvalidOperationException(late.Failure.Message);
        }

        var failures = new List<Exception>();

        await RunGuardedAsync(StartCommunicationAsync, "communication", failures).ConfigureAwait(false);
        await RunGuardedAsync(StartLogicAsync, "logic runtime", failures).ConfigureAwait(false);
        await RunGuardedAsync(ContinueProcessStopInterlockMonitorAsync, "process stop-interlock monitor", failures).ConfigureAwait(false);
        await RunGuardedAsync(ContinueProcessAutomationMonitorAsync, "process automation monitor", failures).ConfigureAwait(false);

        // The process runtime is resumed only when communication, logic and both monitors all
        // started. Otherwise it stays suspended rather than running on a partial runtime.
        if (failures.Count is 0)
        {
            await RunGuardedAsync(ResumeProceduresAsync, "process runtime admission", failures).ConfigureAwait(false);
        }

        // Station mutations stay suspended unless every earlier start step and the resume of the
        // process runtime succeeded.
        if (failures.Count is 0)
        {
            stationMutations.ResumeStationMutations();
        }

        // Each optional owner starts only while no failure has been collected, so one failure
        // leaves all the owners after it stopped.
        if (failures.Count is 0 && modbusServer is not null)
        {
            await RunGuardedAsync(StartModbusServerAsync, "Modbus server", failures).ConfigureAwait(false);
        }

        if (failures.Count is 0 && stationBroker is not null)
        {
            await RunGuardedAsync(StartStationBrokerAsync, "MQTT broker", failures).ConfigureAwait(false);
        }

        if (failures.Count is 0 && mqttPublication is not null)
        {
            await RunGuardedAsync(StartMqttPublicationAsync, "MQTT publication", failures).ConfigureAwait(false);
        }

        // Failures are reported only after every step this run attempted. An empty list means the
        // whole start succeeded.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more runtime components could not be started cleanly.", failures);
        }
    }

    /// <summary>
    /// Runs a step, logging and collecting its failure instead of letting it end the sequence.
    /// </summary>
    private static async Task RunGuardedAsync(
        Func<Task> step,
        string label,
        ICollection<Exception>? failures = null)
    {
        try
        {
            await step().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Error(exception, "Runtime gate: stopping/starting {Label} failed.", label);
            // A null collection means the step's failure is logged only.
            failures?.Add(exception);
        }
    }

    /// <summary>
    /// Waits for a stop step within its deadline. When it does not finish, asks it to
    /// cancel, and when it still does not finish, leaves it running in the background.
    /// Either way the step then fails the gate with <see cref="RuntimeStopException"/>.
    /// </summary>
    private async Task StopAndRecordAsync(
        RuntimeStopStep step,
        string label,
        Func<CancellationToken, Task> stop,
        TimeSpan deadline,
        ICollection<Exception> failures)
    {
        var cancellation = new CancellationTokenSource();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Task work;
        try
        {
            // A stop that throws synchronously, before it returns a task, is treated like one that
            // faulted within its deadline. It is collected, and the sequence continues.
            work = stop(cancellation.Token);
        }
        catch (Exception exception)
        {
            cancellation.Dispose();
            AppLog.For(LogSource.App).Error(exception, "Runtime gate: stopping {Label} failed.", label);
            failures.Add(exception);
            return;
        }

        if (await WaitAsync(work, deadline).ConfigureAwait(false))
        {
            cancellation.Dispose();
            // This path runs only when the work finished before the deadline. A faulted or
            // cancelled task is still collected here.
            ObserveCompletedStep(work, label, failures);
            return;
        }

        // Give the stop one short chance to unwind cooperatively before the gate
        // gives up on it.
        AppLog.For(LogSource.App).Warning(
            "Runtime gate: stopping {Label} did not finish within {Deadline}; asking it to cancel.",
            label,
            deadline);
        // Only stops that pass the token on to their component can respond to this cancellation.
        cancellation.Cancel();

        // The grace period follows the deadline. For example, a 5 s deadline with a 1 s grace
        // waits up to about 6 s in total.
        var finished = await WaitAsync(work, deadlines.CancellationGrace).ConfigureAwait(false);
        if (finished)
        {
            cancellation.Dispose();
            // Reading Exception marks a faulted task as observed, so its failure does not surface
            // later as an unobserved task exception. The fault itself is already covered by the
            // deadline error logged below.
            GC.KeepAlive(work.Exception);
            AppLog.For(LogSource.App).Error(
                "Runtime gate: stopping {Label} was cancelled at its deadline of {Deadline}. " +
                "The runtime is neither running nor stopped, and nothing below it was stopped.",
                label,
                deadline);
        }
        else
        {
            DetachLateStop(step, label, work, cancellation, stopwatch, deadline);
        }

        // Throwing here, instead of adding to failures, ends RenewAsync at this step. Later steps
        // such as logic and communication are not stopped, and failures already collected are not
        // reported. RuntimeStopFailure's third argument records whether the step was left running.
        throw new RuntimeStopException(new RuntimeStopFailure(step, deadline, !finished));
    }

    /// <summary>
    /// Records a step that finished within its deadline, logging and collecting its failure.
    /// </summary>
    private static void ObserveCompletedStep(Task work, string label, ICollection<Exception> failures)
    {
        if (work.IsCompletedSuccessfully)
        {
            return;
        }

        try
        {
            // GetResult rethrows the step's own exception rather than an AggregateException, so
            // the collected failure is the original one.
            work.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Error(exception, "Runtime gate: stopping {Label} failed.", label);
            failures.Add(exception);
        }
    }

    /// <summary>
    /// Keeps a stop that is still running past its deadline on record until it
    /// completes, and logs what it became.
    /// </summary>
    private void DetachLateStop(
        RuntimeStopStep step,
        string label,
        Task work,
        CancellationTokenSource cancellation,
        System.Diagnostics.Stopwatch stopwatch,
        TimeSpan deadline)
    {
        // The entry is added before the continuation is attached. If the work is already complete,
        // the continuation can run at once, and its Remove must find the entry.
        var lateStop = new LateStop(step, deadline, work);
        lock (lateStopGate)
        {
            lateStops.Add(lateStop);
        }

        AppLog.For(LogSource.App).Error(
            "Runtime gate: stopping {Label} is still running past its deadline of {Deadline}. " +
            "The runtime is neither running nor stopped, nothing below it was stopped, and it will not be started again in this process.",
            label,
            deadline);

        // This continuation runs however the work ends: success, fault or cancellation.
        // TaskScheduler.Default keeps it off whatever scheduler is current. The discarded
        // continuation task is never awaited.
        _ = work.ContinueWith(
            task =>
            {
                lock (lateStopGate)
                {
                    lateStops.Remove(lateStop);
                }

                // The source is disposed only after the work has ended, because the stop may still
                // be reading its token until then.
                cancellation.Dispose();

                var elapsed = stopwatch.Elapsed;
                if (task.IsFaulted)
                {
                    AppLog.For(LogSource.App).Error(task.Exception, "Runtime gate: stopping {Label} failed {Elapsed} after it began, past its deadline.", label, elapsed);
                    return;
                }

                if (task.IsCanceled)
                {
                    AppLog.For(LogSource.App).Warning("Runtime gate: stopping {Label} ended by cancellation {Elapsed} after it began.", label, elapsed);
                    return;
                }

                AppLog.For(LogSource.App).Warning(
                    "Runtime gate: stopping {Label} finished {Elapsed} after it began, past its deadline. The runtime still has to be started by closing and reopening the application.",
                    label,
                    elapsed);
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Returns the first stop that timed out and has not completed yet, or
    /// <c>null</c> when none is outstanding.
    /// </summary>
    private LateStop? FirstLateStop()
    {
        lock (lateStopGate)
        {
            foreach (var candidate in lateStops)
            {
                // A completed entry may still be listed until its continuation removes it.
                // Skipping it here keeps an ended stop from blocking the gate.
                if (!candidate.Task.IsCompleted)
                {
                    return candidate;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Waits for a task to finish, stopping at a deadline rather than waiting forever.
    /// </summary>
    /// <returns><c>true</c> when the task finished within the deadline.</returns>
    private static async Task<bool> WaitAsync(Task task, TimeSpan deadline)
    {
        // An already completed task returns at once, without starting a timer.
        if (task.IsCompleted)
        {
            return true;
        }

        using var timeout = new CancellationTokenSource();
        var delay = Task.Delay(deadline, timeout.Token);
        var winner = await Task.WhenAny(task, delay).ConfigureAwait(false);
        if (ReferenceEquals(winner, task))
        {
            // Cancelling stops the pending delay's timer, so it does not outlive the wait.
            timeout.Cancel();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The null-forgiving operators on these owners rely on the callers running them only after a
    /// null check.
    /// </summary>
    private Task StopMqttPublicationAsync() =>
        mqttPublication!.StopRuntimeAsync();

    private Task StopModbusServerAsync() =>
        modbusServer!.StopRuntimeAsync();

    private Task StopStationBrokerAsync() =>
        stationBroker!.StopRuntimeAsync();

    /// <summary>
    /// The token is not passed on here, so cancelling at the deadline cannot reach this step. Only
    /// the grace wait applies.
    /// </summary>
    private Task SuspendRuntimeAsync(CancellationToken cancellation) =>
        procedures.SuspendRuntimeOperationsAsync();

    private Task PauseProcessStopInterlockMonitorAsync(CancellationToken cancellation) =>
        procedures.PauseStopInterlockMonitoringAsync(cancellation);

    private Task PauseProcessAutomationMonitorAsync(CancellationToken cancellation) =>
        procedures.PauseAutomationMonitoringAsync(cancellation);

    private Task StopLogicAsync(CancellationToken cancellation) => logic.StopRuntimeAsync(cancellation);

    private Task StopCommunicationAsync(CancellationToken cancellation) =>
        communication.StopRuntimeAsync(cancellation);

    private Task StartCommunicationAsync() =>
        communication.StartRuntimeAsync();

    private Task StartLogicAsync() =>
        logic.StartRuntimeAsync();

    private Task ContinueProcessStopInterlockMonitorAsync() =>
        procedures.ContinueStopInterlockMonitoringAsync();

    private Task ContinueProcessAutomationMonitorAsync() =>
        procedures.ContinueAutomationMonitoringAsync();

    private Task ResumeProceduresAsync() =>
        procedures.ResumeRuntimeOperationsAsync();

    private Task StartModbusServerAsync() =>
        modbusServer!.StartRuntimeAsync();

    private Task StartStationBrokerAsync() =>
        stationBroker!.StartRuntimeAsync();

    private Task StartMqttPublicationAsync() =>
        mqttPublication!.StartRuntimeAsync();

    /// <summary>
    /// A stop step that timed out and was left running in the background.
    /// </summary>
    private sealed record LateStop(RuntimeStopStep Step, TimeSpan Deadline, Task Task)
    {
        /// <summary>The failure to report while the stop is still outstanding.</summary>
        public RuntimeStopFailure Failure => new(Step, Deadline, true);
    }
}
