/*
 * Runs a recipe of timed segments against one unit for a set number of cycles on a background
 * task, writing channel setpoints through the supplied write delegate and reporting progress
 * through the supplied callbacks. Each segment either writes its values at once, ramps numeric
 * values toward their targets in steps of at least a second, or only waits, and its duration is
 * measured on a clock that is started when a hold begins and stopped on release. Each write comes
 * back as a task, which is either awaited before the segment's time runs or recorded to the
 * acquisition store in the background. A failed write is handled by the recipe's policy: continue,
 * abort or hold. Acquire and Release pause and resume the run; ReleaseAsync cancels it, waits for
 * the run and for outstanding records, then disposes the token source, so the instance should not
 * be used after it.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Reporting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProcessRuntime;

/// <summary>
/// Acquire maps to entering hold and Release to leaving it; StartCycle begins the single run task
/// and ReleaseAsync ends it.
/// </summary>
internal sealed class RecipeExecutor : ISeatHolder
{
    /// <summary>
    /// Upper bound on each Task.Delay while waiting out a duration, so a hold or cancellation is
    /// noticed within about this long; with 250 ms left the waits are 100, 100 and 50 ms.
    /// </summary>
    private const int PollIntervalMilliseconds = 100;

    /// <summary>
    /// Minimum spacing between ramp steps, counted from the moment the previous step's writes were
    /// handled, not from when they were issued.
    /// </summary>
    private const int RampStepMilliseconds = 1000;

    /// <summary>
    /// Started by EnterHold and stopped by Release; every segment and ramp timing is read from it
    /// through a snapshot and ElapsedSince.
    /// </summary>
    private readonly AccumulatingStopwatch holdClock;

    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

    /// <summary>
    /// Guards IsHeld and resumeSignal together, so a waiter never takes a signal that belongs to a
    /// different hold from the flag it checked.
    /// </summary>
    private readonly object holdLock = new object();

    private Task? runTask;

    /// <summary>
    /// Completed on release and replaced by a new source on every hold, because a completed source
    /// cannot be reset.
    /// </summary>
    private TaskCompletionSource resumeSignal = CreateResumeSignal();

    private readonly ProcessModel model;

    private readonly Unit unit;

    private readonly Recipe recipe;

    private readonly int cycleCount;

    private readonly TimeSpan cycleWindow;

    private readonly IDaqAcquisitionStore store;

    private readonly Func<ProcessChannel, ChannelBinding, object?, LogicWriteKind, CancellationToken, Task<LogicWriteOutcome>> writeAsync;

    private readonly Func<ChannelBinding, ApplicationDataType, object?> readBoundValue;

    private readonly Func<int, Task> onCycleStartedAsync;

    private readonly Func<int, Task> onSegmentChangedAsync;

    private readonly Func<string, Task> onHeldByPolicyAsync;

    private readonly Func<string, Task> onAbortRequestedAsync;

    private readonly Func<Exception, Task> onFaultedAsync;

    private readonly Func<Task> onCompletedAsync;

    private readonly Func<int, Task> onCycleCompletedAsync;

    private readonly Func<IReadOnlyList<string>, Task> onAwaitingSetpointsAsync;

    /// <summary>
    /// Guards pendingRecords, lastWritten and each RampState.Recorded, which background record
    /// tasks change at the same time as the run loop.
    /// </summary>
    private readonly object recordLock = new object();

    /// <summary>
    /// Background record tasks that had not finished when they were tracked; ReleaseAsync drains
    /// and awaits them.
    /// </summary>
    private readonly List<Task> pendingRecords = new List<Task>();

    /// <summary>
    /// The list last sent to onAwaitingSetpointsAsync, kept so an unchanged list is not sent again.
    /// </summary>
    private IReadOnlyList<string> awaitingChannels = Array.Empty<string>();

    /// <summary>
    /// Last numeric value confirmed written to each channel id; a later ramp on that channel starts
    /// from it instead of from a read.
    /// </summary>
    private readonly Dictionary<Guid, double> lastWritten = new Dictionary<Guid, double>();

    public RecipeExecutor(ProcessModel model, Unit unit, Recipe recipe, int cycleCount, TimeSpan cycleWindow, IDaqAcquisitionStore store, Func<ProcessChannel, ChannelBinding, object?, LogicWriteKind, CancellationToken, Task<LogicWriteOutcome>> writeAsync, Func<ChannelBinding, ApplicationDataType, object?> readBoundValue, Func<int, Task> onCycleStartedAsync, Func<int, Task> onSegmentChangedAsync, Func<string, Task> onHeldByPolicyAsync, Func<string, Task> onAbortRequestedAsync, Func<Exception, Task> onFaultedAsync, Func<Task> onCompletedAsync, Func<int, Task>? onCycleCompletedAsync = null, Func<IReadOnlyList<string>, Task>? onAwaitingSetpointsAsync = null, TimeProvider? timeProvider = null)
    {
        this.holdClock = new AccumulatingStopwatch(timeProvider ?? TimeProvider.System);
        this.model = model;
        this.unit = unit;
        this.recipe = recipe;
        // A count of zero or less still runs one cycle.
        this.cycleCount = Math.Max(1, cycleCount);
        this.cycleWindow = cycleWindow;
        this.store = store;
        this.writeAsync = writeAsync;
        this.readBoundValue = readBoundValue;
        this.onCycleStartedAsync = onCycleStartedAsync;
        this.onSegmentChangedAsync = onSegmentChangedAsync;
        this.onHeldByPolicyAsync = onHeldByPolicyAsync;
        this.onAbortRequestedAsync = onAbortRequestedAsync;
        this.onFaultedAsync = onFaultedAsync;
        this.onCompletedAsync = onCompletedAsync;
        // The two optional callbacks default to no-ops, so the run loop invokes them without null
        // checks.
        this.onCycleCompletedAsync = onCycleCompletedAsync ?? ((int _) => Task.CompletedTask);
        this.onAwaitingSetpointsAsync = onAwaitingSetpointsAsync ?? ((IReadOnlyList<string> _) => Task.CompletedTask);
    }

    public bool IsHeld { get; private set; }

    /// <summary>
    /// The run resumes at the given cycle and segment. With startHeld the hold is entered before
    /// the task starts, so the run blocks at its first wait until Release.
    /// </summary>
    public void StartCycle(int startCycle = 0, int startSegment = 0, bool startHeld = false)
    {
        if (startHeld)
        {
            this.EnterHold();
        }
        this.runTask = Task.Run(() => this.RunAsync(startCycle, startSegment));
    }

    public void Acquire()
    {
        this.EnterHold();
    }

    /// <summary>
    /// Does nothing when not held; otherwise it stops the hold clock, clears the flag and completes
    /// the current signal, which wakes every WaitWhileHeldAsync waiting on it.
    /// </summary>
    public void Release()
    {
        lock (this.holdLock)
        {
            if (!this.IsHeld)
            {
                return;
            }
            this.holdClock.Stop();
            this.IsHeld = false;
            this.resumeSignal.TrySetResult();
        }
    }

    /// <summary>
    /// Order matters: cancel first so every loop and delay ends, then clear any hold, then wait for
    /// the run, then drain the records, and only then dispose the token source they may still
    /// observe.
    /// </summary>
    public async Task ReleaseAsync()
    {
        // Clearing the hold after cancelling completes the resume signal as well, so no waiter is
        // left parked on it.
        await this.cancellation.CancelAsync();
        lock (this.holdLock)
        {
            this.holdClock.Stop();
            this.IsHeld = false;
            this.resumeSignal.TrySetResult();
        }
        if (this.runTask != null)
        {
            try
            {
                await this.runTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
        // The run task has ended by this point, so no new records can be added while the list is
        // copied; a record that fails is only logged.
        Task[] pending;
        lock (this.recordLock)
        {
            pending = this.pendingRecords.ToArray();
            this.pendingRecords.Clear();
        }
        foreach (Task task in pending)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(ex, "A recipe setpoint of run profile '{Recipe}' could not be recorded as executed", this.recipe.Name);
            }
        }
        // After this the token is unusable, so the executor cannot be started again.
        this.cancellation.Dispose();
    }

    /// <summary>
    /// Idempotent: a second hold keeps the running clock and the signal that existing waiters hold.
    /// </summary>
    private void EnterHold()
    {
        lock (this.holdLock)
        {
            if (this.IsHeld)
            {
                return;
            }
            this.IsHeld = true;
            this.holdClock.Start();
            this.resumeSignal = CreateResumeSignal();
        }
    }

    private static TaskCompletionSource CreateResumeSignal()
    {
        // Release completes the signal while it holds holdLock; running continuations
        // asynchronously keeps the resumed run loop from continuing inline under that lock.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The awaited callbacks run in order per cycle: cycle started, then for each segment a segment
    /// change and its execution, then cycle completed; onCompletedAsync runs only after the last
    /// cycle.
    /// </summary>
    private async Task RunAsync(int startCycle, int startSegment)
    {
        CancellationToken token = this.cancellation.Token;
        IReadOnlyList<RecipeSegment> segments = this.recipe.OrderedSegments;
        try
        {
            for (int cycle = startCycle; cycle < this.cycleCount; cycle++)
            {
                await this.WaitWhileHeldAsync(token);
                // Checked after the hold wait and after the callback because either can return
                // after ReleaseAsync has cancelled.
                token.ThrowIfCancellationRequested();
                await this.onCycleStartedAsync(cycle);
                token.ThrowIfCancellationRequested();
                // Segments skipped on a resumed cycle still count toward the cycle window. With
                // startSegment 2 and durations of 10, 20 and 30 s, elapsed starts at 30 s and
                // reaches 60 s after the last segment.
                int firstSegment = ((cycle == startCycle) ? startSegment : 0);
                TimeSpan elapsed = TimeSpan.Zero;
                for (int j = 0; j < firstSegment && j < segments.Count; j++)
                {
                    elapsed += segments[j].Duration;
                }
                for (int j = firstSegment; j < segments.Count; j++)
                {
                    await this.WaitWhileHeldAsync(token);
                    await this.onSegmentChangedAsync(j);
                    if (await this.RunSegmentAsync(segments[j], token) == SegmentOutcome.Abort)
                    {
                        // An abort ends the run here, so neither onCycleCompletedAsync nor
                        // onCompletedAsync is called.
                        await this.onAbortRequestedAsync("Recipe '" + this.recipe.Name + "' aborted by failure policy.");
                        return;
                    }
                    elapsed += segments[j].Duration;
                }
                // The cycle is padded to cycleWindow: with a 90 s window and 60 s of segments the
                // run waits a further 30 s; a window shorter than the segments adds no wait.
                TimeSpan remaining = this.cycleWindow - elapsed;
                if (remaining > TimeSpan.Zero)
                {
                    await this.WaitElapsedAsync(remaining, token);
                }
                await this.onCycleCompletedAsync(cycle);
                token.ThrowIfCancellationRequested();
            }
            await this.onCompletedAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other exception, including a cancellation not caused by this executor's token,
            // is reported as a fault rather than rethrown.
            await this.onFaultedAsync(ex);
        }
    }

    /// <summary>
    /// Builds a write plan from the segment's targets, records and applies policy to the invalid
    /// entries, then runs the valid ones according to the segment kind.
    /// </summary>
    private async Task<SegmentOutcome> RunSegmentAsync(RecipeSegment segment, CancellationToken token)
    {
        // A segment-level failure action overrides the recipe's for this segment only.
        RecipeFailureAction failureAction = segment.FailureActionOverride ?? this.recipe.FailureAction;
        // Target ids that already failed in this segment; they get one audit entry each and are
        // skipped by later ramp steps.
        HashSet<Guid> failedTargets = new HashSet<Guid>();
        List<PlannedWrite> plannedWrites = new List<PlannedWrite>();
        // Soak segments plan no writes and only wait out their duration.
        if (segment.Kind != SegmentKind.Soak)
        {
            foreach (RecipeSegmentTarget item in segment.Targets)
            {
                ProcessChannel? processChannel = this.model.FindChannel(item.ChannelId);
                if (processChannel == null)
                {
                    // A target whose channel is not in the model is skipped without any record.
                    continue;
                }
                ChannelBinding? binding = this.model.ResolveBinding(processChannel, this.unit);
                PlannedWrite planned = new PlannedWrite(item.Id, processChannel, binding, item.Value);
                if (binding == null || !binding.IsBound)
                {
                    planned.Error = "Channel is not bound on this unit.";
                }
                else if (!processChannel.Role.IsWritable())
                {
                    planned.Error = "Channel is not writable.";
                }
                else if (!RecipeValues.TryParse(item.Value, processChannel.DataType, out var value))
                {
                    planned.Error = $"Value '{item.Value}' does not fit type {processChannel.DataType}.";
                }
                else
                {
                    planned.Value = value;
                }
                plannedWrites.Add(planned);
            }
        }
        // Invalid targets are recorded as failed and the failure policy is applied to each in
        // turn, all before any valid write is issued; under Hold each one pauses the run until
        // release.
        foreach (PlannedWrite invalid in plannedWrites.Where((PlannedWrite w) => w.Error != null))
        {
            await this.AppendWriteAsync(invalid.Channel.Name, invalid.Binding?.TagKey ?? invalid.Binding?.VariableKey, invalid.Literal, succeeded: false, superseded: false, invalid.Error, token);
            if (await this.FailSegmentAsync(failureAction, invalid.Error!, token) == SegmentOutcome.Abort)
            {
                return SegmentOutcome.Abort;
            }
        }
        List<PlannedWrite> ready = plannedWrites.Where((PlannedWrite w) => w.Error == null).ToList();
        switch (segment.Kind)
        {
            case SegmentKind.Step:
                {
                    // All step writes are issued at once, so their receipts may arrive in any
                    // order.
                    List<WriteTicket> tickets = this.IssueWrites(ready.Select((PlannedWrite w) => (w, w.Value, (RampState?)null, LogicWriteKind.Ordinary)), token);
                    if (await this.AwaitReceiptsAsync(segment, tickets, failureAction, failedTargets, token) == SegmentOutcome.Abort)
                    {
                        return SegmentOutcome.Abort;
                    }
                    // The segment's duration is counted only after the receipts have been handled,
                    // so under WaitUntilDelivered the delivery time comes on top of it.
                    return await this.WaitElapsedAsync(segment.Duration, token);
                }
            case SegmentKind.Ramp:
                return await this.RampSegmentAsync(segment, ready, failureAction, failedTargets, token);
            default:
                // Soak and any other kind only wait out the duration.
                return await this.WaitElapsedAsync(segment.Duration, token);
        }
    }

    /// <summary>
    /// Each write is started without being awaited, so a batch runs concurrently. A write delegate
    /// that throws synchronously becomes a faulted task, so it goes through the same receipt
    /// handling as any other failure.
    /// </summary>
    private List<WriteTicket> IssueWrites(IEnumerable<(PlannedWrite, object?, RampState?, LogicWriteKind)> writes, CancellationToken ct)
    {
        List<WriteTicket> list = new List<WriteTicket>();
        foreach (var write in writes)
        {
            (PlannedWrite planned, object? value, RampState? ramp, LogicWriteKind kind) = write;
            Task<LogicWriteOutcome> task;
            try
            {
                task = this.writeAsync(planned.Channel, planned.Binding!, value, kind, ct);
            }
            catch (Exception exception)
            {
                task = Task.FromException<LogicWriteOutcome>(exception);
            }
            list.Add(new WriteTicket(planned, value, ramp, task));
        }
        return list;
    }

    /// <summary>
    /// Receipts that are already complete and refused before sending are handled right away. The
    /// rest are either awaited here when the segment waits for delivery or handed to background
    /// recording.
    /// </summary>
    private async Task<SegmentOutcome> AwaitReceiptsAsync(RecipeSegment segment, IReadOnlyList<WriteTicket> tickets, RecipeFailureAction failureAction, HashSet<Guid> failedTargets, CancellationToken token)
    {
        foreach (WriteTicket ticket in tickets)
        {
            // Only a completed, failed receipt marked as decided before sending is taken now;
            // anything still pending or delivered is left for the next stage.
            if (!TryTakeEarlyRefusal(ticket, token, out WriteReceipt receipt))
            {
                continue;
            }
            ticket.Settled = true;
            if (await this.HandleReceiptAsync(ticket, receipt, failureAction, failedTargets, token) == SegmentOutcome.Abort)
            {
                return SegmentOutcome.Abort;
            }
        }
        if (segment.TimeCounting == SegmentTimeCounting.WaitUntilDelivered)
        {
            return await this.SettleReceiptsAsync(tickets, failureAction, failedTargets, token);
        }
        // Without waiting for delivery the segment completes at once, and every unsettled receipt
        // is recorded when it arrives.
        this.RecordInBackground(tickets);
        return SegmentOutcome.Completed;
    }

    /// <summary>
    /// Awaits unsettled receipts in ticket order and applies policy to each; the first abort stops
    /// handling the remaining tickets.
    /// </summary>
    private async Task<SegmentOutcome> SettleReceiptsAsync(IReadOnlyList<WriteTicket> tickets, RecipeFailureAction failureAction, HashSet<Guid> failedTargets, CancellationToken token)
    {
        try
        {
            foreach (WriteTicket ticket in tickets)
            {
                if (ticket.Settled)
                {
                    continue;
                }
                // Republished before each await because the set of outstanding channels shrinks as
                // receipts complete.
                await this.PublishAwaitingAsync(tickets);
                WriteReceipt receipt = await AwaitReceiptAsync(ticket, token);
                ticket.Settled = true;
                if (await this.HandleReceiptAsync(ticket, receipt, failureAction, failedTargets, token) == SegmentOutcome.Abort)
                {
                    return SegmentOutcome.Abort;
                }
            }
            return SegmentOutcome.Completed;
        }
        finally
        {
            // In the finally block, so the awaiting list is cleared even on abort, cancellation or
            // an exception.
            await this.PublishAwaitingAsync(Array.Empty<WriteTicket>());
        }
    }

    /// <summary>
    /// Marks each ticket settled before tracking it, so a later pass over the same tickets does not
    /// record it twice.
    /// </summary>
    private void RecordInBackground(IReadOnlyList<WriteTicket> tickets)
    {
        foreach (WriteTicket item in tickets)
        {
            if (!item.Settled)
            {
                item.Settled = true;
                this.Track(this.RecordWriteAsync(item));
            }
        }
    }

    /// <summary>
    /// Records with CancellationToken.None, so a write that completes after ReleaseAsync cancels is
    /// still recorded; ReleaseAsync awaits these tasks.
    /// </summary>
    private async Task RecordWriteAsync(WriteTicket ticket)
    {
        WriteReceipt receipt = await ObserveReceiptAsync(ticket);
        this.NoteWritten(ticket, receipt);
        // A ramp is recorded only once, so only the first of its step receipts that claims the
        // record is appended.
        if (!this.TryClaimRecord(ticket))
        {
            return;
        }
        PlannedWrite planned = ticket.Planned;
        try
        {
            // A receipt that neither failed nor wrote is recorded as superseded.
            await this.AppendWriteAsync(planned.Channel.Name, planned.TargetKey, planned.Literal, receipt.Written, !receipt.Failed && !receipt.Written, receipt.Reason, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Warning(ex, "Recipe '{Recipe}' could not record setpoint '{Channel}' as executed", this.recipe.Name, planned.Channel.Name);
        }
    }

    /// <summary>
    /// Inspects the task without awaiting it; a still-running write returns false, so this never
    /// blocks.
    /// </summary>
    private static bool TryTakeEarlyRefusal(WriteTicket ticket, CancellationToken ct, out WriteReceipt receipt)
    {
        receipt = default;
        if (!ticket.Receipt.IsCompleted)
        {
            return false;
        }
        WriteReceipt observed = ToReceipt(ticket.Receipt, ct);
        if (!observed.Failed || !observed.DecidedBeforeSending)
        {
            return false;
        }
        receipt = observed;
        return true;
    }

    /// <summary>
    /// Unlike ObserveReceiptAsync, a cancellation seen while this executor's token is cancelled is
    /// rethrown, so the run ends; any other exception becomes a failed receipt.
    /// </summary>
    private static async Task<WriteReceipt> AwaitReceiptAsync(WriteTicket write, CancellationToken ct)
    {
        try
        {
            return ToReceipt(await write.Receipt.ConfigureAwait(continueOnCapturedContext: false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return WriteReceipt.FailWith(ex.Message);
        }
    }

    /// <summary>
    /// Never throws: every exception, cancellation included, becomes a failed receipt, because
    /// background recording must finish even after the run has stopped.
    /// </summary>
    private static async Task<WriteReceipt> ObserveReceiptAsync(WriteTicket write)
    {
        try
        {
            return ToReceipt(await write.Receipt.ConfigureAwait(continueOnCapturedContext: false));
        }
        catch (Exception ex)
        {
            return WriteReceipt.FailWith(ex.Message);
        }
    }

    /// <summary>
    /// Reads a completed task. A cancelled or cancellation-faulted task rethrows only when this
    /// executor's token is cancelled; otherwise it becomes a failed receipt marked as decided
    /// before sending.
    /// </summary>
    private static WriteReceipt ToReceipt(Task<LogicWriteOutcome> receipt, CancellationToken ct)
    {
        if (receipt.IsCanceled)
        {
            ct.ThrowIfCancellationRequested();
            return WriteReceipt.FailWith("The write was withdrawn before it reached the equipment.");
        }
        if (receipt.IsFaulted)
        {
            Exception baseException = receipt.Exception!.GetBaseException();
            if (baseException is OperationCanceledException && ct.IsCancellationRequested)
            {
                throw baseException;
            }
            return WriteReceipt.FailWith(baseException.Message);
        }
        return ToReceipt(receipt.Result);
    }

    /// <summary>
    /// Maps an outcome: written is success, Superseded is neither failure nor write, and anything
    /// else fails with its reason, or the status name when no reason is given.
    /// </summary>
    private static WriteReceipt ToReceipt(LogicWriteOutcome outcome)
    {
        if (outcome.Written)
        {
            return new WriteReceipt(Failed: false, Written: true, null, DecidedBeforeSending: false);
        }
        if (outcome.Status == LogicWriteStatus.Superseded)
        {
            return new WriteReceipt(Failed: false, Written: false, null, DecidedBeforeSending: false);
        }
        string reason = outcome.Reason ?? outcome.Status.ToString();
        return new WriteReceipt(Failed: true, Written: false, reason, outcome.RefusedBeforeSending);
    }

    /// <summary>
    /// A failed receipt is audited once per target and passed to the failure policy. A successful
    /// or superseded one updates lastWritten and is recorded unless a ramp already claimed its
    /// record.
    /// </summary>
    private async Task<SegmentOutcome> HandleReceiptAsync(WriteTicket write, WriteReceipt receipt, RecipeFailureAction action, HashSet<Guid> failedTargets, CancellationToken ct)
    {
        PlannedWrite planned = write.Planned;
        if (receipt.Failed)
        {
            string reason = receipt.Reason ?? string.Empty;
            if (failedTargets.Add(planned.TargetId))
            {
                reason = await this.AuditFailureAsync(planned, reason);
            }
            SegmentOutcome outcome = await this.FailSegmentAsync(action, reason, ct);
            // Under Hold, a completed outcome means the run was released, so the target is cleared
            // from the failed set and later ramp steps try it again.
            if (action == RecipeFailureAction.Hold && outcome == SegmentOutcome.Completed)
            {
                failedTargets.Remove(planned.TargetId);
            }
            return outcome;
        }
        this.NoteWritten(write, receipt);
        if (!this.TryClaimRecord(write))
        {
            return SegmentOutcome.Completed;
        }
        try
        {
            // Receipts reaching this point did not fail, so a receipt that did not write is
            // recorded as superseded.
            await this.AppendWriteAsync(planned.Channel.Name, planned.TargetKey, planned.Literal, receipt.Written, !receipt.Written, null, CancellationToken.None);
            return SegmentOutcome.Completed;
        }
        catch (Exception ex)
        {
            // A store that refuses the record is itself treated as a segment failure with the
            // exception's message.
            return await this.FailSegmentAsync(action, ex.Message, ct);
        }
    }

    /// <summary>
    /// Only confirmed writes count: the ramp is marked started, and the value is stored when it
    /// converts to a real number.
    /// </summary>
    private void NoteWritten(WriteTicket write, WriteReceipt receipt)
    {
        if (!receipt.Written)
        {
            return;
        }
        RampState? ramp = write.Ramp;
        if (ramp != null)
        {
            ramp.Started = true;
        }
        double? value = ValueConversion.ToReal(write.Value);
        if (!value.HasValue)
        {
            return;
        }
        // Locked because background record tasks call this concurrently with the run loop.
        lock (this.recordLock)
        {
            this.lastWritten[write.Planned.Channel.Id] = value.Value;
        }
    }

    /// <summary>
    /// Non-ramp writes are always recorded; for a ramp only the first caller wins, and the flag is
    /// tested and set under the lock.
    /// </summary>
    private bool TryClaimRecord(WriteTicket write)
    {
        RampState? ramp = write.Ramp;
        if (ramp == null)
        {
            return true;
        }
        lock (this.recordLock)
        {
            if (ramp.Recorded)
            {
                return false;
            }
            ramp.Recorded = true;
            return true;
        }
    }

    /// <summary>
    /// Completed tasks are pruned on each call, so the list holds only tasks that were still
    /// running when last checked.
    /// </summary>
    private void Track(Task task)
    {
        lock (this.recordLock)
        {
            this.pendingRecords.RemoveAll((Task t) => t.IsCompleted);
            if (!task.IsCompleted)
            {
                this.pendingRecords.Add(task);
            }
        }
    }

    /// <summary>
    /// Lists the distinct names, in ordinal comparison, of channels whose writes are neither
    /// settled nor complete, and calls the callback only when that list differs from the one last
    /// sent.
    /// </summary>
    private async Task PublishAwaitingAsync(IReadOnlyList<WriteTicket> tickets)
    {
        List<string> names = tickets.Where((WriteTicket t) => !t.Settled && !t.Receipt.IsCompleted)
                                    .Select((WriteTicket t) => t.Planned.Channel.Name)
                                    .Distinct(StringComparer.Ordinal)
                                    .ToList();
        if (names.SequenceEqual(this.awaitingChannels, StringComparer.Ordinal))
        {
            return;
        }
        this.awaitingChannels = names;
        await this.onAwaitingSetpointsAsync(names);
    }

    /// <summary>
    /// Non-numeric targets are written once as plain writes. Numeric ones become ramps anchored at
    /// a start value and are stepped toward their target until the segment's duration has run on
    /// the hold clock, then written at their exact target.
    /// </summary>
    private async Task<SegmentOutcome> RampSegmentAsync(RecipeSegment segment, List<PlannedWrite> ready, RecipeFailureAction failureAction, HashSet<Guid> failedTargets, CancellationToken token)
    {
        List<RampState> ramps = new List<RampState>();
        foreach (PlannedWrite planned in ready)
        {
            double? target = ValueConversion.ToReal(planned.Value);
            if (!target.HasValue)
            {
                // A target that does not convert to a real number cannot be interpolated, so it is
                // written once as an ordinary write.
                List<WriteTicket> tickets = this.IssueWrites(new SingleItemList<(PlannedWrite, object?, RampState?, LogicWriteKind)>((planned, planned.Value, null, LogicWriteKind.Ordinary)), token);
                if (await this.AwaitReceiptsAsync(segment, tickets, failureAction, failedTargets, token) == SegmentOutcome.Abort)
                {
                    return SegmentOutcome.Abort;
                }
                continue;
            }
            RampState ramp = new RampState(planned, target.Value);
            double? start = null;
            while (!start.HasValue)
            {
                // A value this executor already wrote to the channel wins over a read, so a ramp
                // that follows another on the same channel starts from the commanded value.
                start = this.LastWrittenValue(planned.Channel.Id) ?? this.ReadCurrentValue(planned);
                if (start.HasValue)
                {
                    break;
                }
                if (await this.FailStartAsync(planned, failureAction, failedTargets, token) == SegmentOutcome.Abort)
                {
                    return SegmentOutcome.Abort;
                }
                // Under Hold the read is retried after each release; under Continue the target
                // leaves the ramp without ever being written, and Abort has already returned.
                if (failureAction != RecipeFailureAction.Hold)
                {
                    break;
                }
            }
            if (start.HasValue)
            {
                ramp.SetAnchor(start.Value, TimeSpan.Zero);
                ramps.Add(ramp);
            }
        }
        TimeSpan duration = segment.Duration;
        // The ramp's elapsed time is read against this snapshot, the same measure WaitElapsedAsync
        // uses.
        AccumulatingStopwatch.HoldReading reading = this.holdClock.Snapshot();
        TimeSpan nextStep = TimeSpan.Zero;
        while (true)
        {
            await this.WaitWhileHeldAsync(token);
            TimeSpan elapsed = this.holdClock.ElapsedSince(reading);
            if (elapsed >= duration)
            {
                break;
            }
            // The first step runs at elapsed zero, so each ramp is written at its start value
            // first.
            if (elapsed >= nextStep)
            {
                if (await this.StepRampAsync(segment, ramps, elapsed, duration, failureAction, failedTargets, isFinal: false, token) == SegmentOutcome.Abort)
                {
                    return SegmentOutcome.Abort;
                }
                // The next step is scheduled from after this step's receipts were handled, so slow
                // delivery spreads the steps apart instead of bunching them.
                nextStep = this.holdClock.ElapsedSince(reading) + TimeSpan.FromMilliseconds(RampStepMilliseconds);
            }
            TimeSpan remaining = duration - this.holdClock.ElapsedSince(reading);
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay((remaining < TimeSpan.FromMilliseconds(PollIntervalMilliseconds)) ? remaining : TimeSpan.FromMilliseconds(PollIntervalMilliseconds), token);
            }
        }
        // The final step passes elapsed equal to duration, so every remaining ramp is written at
        // its exact target.
        return await this.StepRampAsync(segment, ramps, duration, duration, failureAction, failedTargets, isFinal: true, token);
    }

    /// <summary>
    /// Builds one interpolated write per live ramp and issues them together; a ramp without an
    /// anchor is anchored at the current reading and the current elapsed time.
    /// </summary>
    private async Task<SegmentOutcome> StepRampAsync(RecipeSegment segment, IReadOnlyList<RampState> ramps, TimeSpan elapsed, TimeSpan duration, RecipeFailureAction failureAction, HashSet<Guid> failedTargets, bool isFinal, CancellationToken token)
    {
        List<(PlannedWrite, object?, RampState?, LogicWriteKind)> pending = new List<(PlannedWrite, object?, RampState?, LogicWriteKind)>();
        foreach (RampState ramp in ramps)
        {
            // Under Continue a target that failed once gets no further steps in this segment;
            // under Hold it was cleared from the set on release.
            if (failedTargets.Contains(ramp.Planned.TargetId))
            {
                continue;
            }
            if (!ramp.HasAnchor)
            {
                double? start = this.ReadCurrentValue(ramp.Planned);
                if (!start.HasValue)
                {
                    if (await this.FailStartAsync(ramp.Planned, failureAction, failedTargets, token) == SegmentOutcome.Abort)
                    {
                        return SegmentOutcome.Abort;
                    }
                    continue;
                }
                ramp.SetAnchor(start.Value, elapsed);
            }
            TimeSpan span = duration - ramp.AnchorElapsed;
            // The fraction runs from the anchor to the end. With a 60 s duration anchored at 0,
            // elapsed 15 s gives 0.25; anchored at 20 s, elapsed 40 s gives 20/40 = 0.5; when no
            // time is left after the anchor it is 1.
            double fraction = ((span > TimeSpan.Zero) ? ((elapsed - ramp.AnchorElapsed) / span) : 1.0);
            pending.Add((ramp.Planned, Interpolate(ramp.Planned, ramp.From, ramp.To, fraction), ramp, (isFinal || !ramp.Started) ? LogicWriteKind.Ordinary : LogicWriteKind.Ordinary));
        }
        if (pending.Count == 0)
        {
            return SegmentOutcome.Completed;
        }
        return await this.AwaitReceiptsAsync(segment, this.IssueWrites(pending, token), failureAction, failedTargets, token);
    }

    /// <summary>
    /// Null when nothing numeric has been confirmed written to the channel.
    /// </summary>
    private double? LastWrittenValue(Guid channelId)
    {
        lock (this.recordLock)
        {
            return this.lastWritten.TryGetValue(channelId, out var value) ? new double?(value) : null;
        }
    }

    /// <summary>
    /// Null when the bound value cannot be read as a real number; the binding is assumed non-null
    /// because only bound targets reach ramps.
    /// </summary>
    private double? ReadCurrentValue(PlannedWrite planned)
    {
        return ValueConversion.ToReal(this.readBoundValue(planned.Binding!, planned.Channel.DataType));
    }

    /// <summary>
    /// Same audit-once and hold-release handling as a failed receipt, using a fixed reason.
    /// </summary>
    private async Task<SegmentOutcome> FailStartAsync(PlannedWrite planned, RecipeFailureAction failureAction, HashSet<Guid> failedTargets, CancellationToken token)
    {
        string reason = "Ramp starting value is unreadable.";
        if (failedTargets.Add(planned.TargetId))
        {
            reason = await this.AuditFailureAsync(planned, "Ramp starting value is unreadable.");
        }
        SegmentOutcome outcome = await this.FailSegmentAsync(failureAction, reason, token);
        if (failureAction == RecipeFailureAction.Hold && outcome == SegmentOutcome.Completed)
        {
            failedTargets.Remove(planned.TargetId);
        }
        return outcome;
    }

    /// <summary>
    /// Never throws: if the store refuses the entry, its message is appended to the reason passed
    /// on to the failure policy.
    /// </summary>
    private async Task<string> AuditFailureAsync(PlannedWrite planned, string reason)
    {
        string result;
        try
        {
            await this.AppendWriteAsync(planned.Channel.Name, planned.TargetKey, planned.Literal, succeeded: false, superseded: false, reason, CancellationToken.None);
            result = reason;
        }
        catch (Exception ex)
        {
            result = reason + " Recipe audit failed: " + ex.Message;
        }
        return result;
    }

    private static object Interpolate(PlannedWrite planned, double from, double to, double fraction)
    {
        // The fraction is clamped to 0–1. From 10 to 20 at 0.25 gives 12.5, which an Integer
        // channel receives as 13 because midpoints round away from zero.
        double num = from + (to - from) * Math.Clamp(fraction, 0.0, 1.0);
        if (planned.Channel.DataType != ApplicationDataType.Integer)
        {
            return num;
        }
        return (long)Math.Round(num, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Continue lets the segment go on, Abort ends the run, and any other action holds, notifies,
    /// and waits until released before the segment goes on.
    /// </summary>
    private async Task<SegmentOutcome> FailSegmentAsync(RecipeFailureAction failureAction, string reason, CancellationToken token)
    {
        switch (failureAction)
        {
            case RecipeFailureAction.Continue:
                return SegmentOutcome.Completed;
            case RecipeFailureAction.Abort:
                return SegmentOutcome.Abort;
            default:
                this.EnterHold();
                await this.onHeldByPolicyAsync(reason);
                await this.WaitWhileHeldAsync(token);
                return SegmentOutcome.Completed;
        }
    }

    /// <summary>
    /// Waits in slices of at most PollIntervalMilliseconds, re-checking the hold clock each time
    /// and blocking through any hold, until the duration has run against the snapshot.
    /// </summary>
    private async Task<SegmentOutcome> WaitElapsedAsync(TimeSpan duration, CancellationToken token)
    {
        AccumulatingStopwatch.HoldReading reading = this.holdClock.Snapshot();
        while (true)
        {
            await this.WaitWhileHeldAsync(token);
            TimeSpan timeSpan = duration - this.holdClock.ElapsedSince(reading);
            if (timeSpan <= TimeSpan.Zero)
            {
                return SegmentOutcome.Completed;
            }
            await Task.Delay((timeSpan < TimeSpan.FromMilliseconds(PollIntervalMilliseconds)) ? timeSpan : TimeSpan.FromMilliseconds(PollIntervalMilliseconds), token);
        }
    }

    /// <summary>
    /// Loops because a new hold can begin between the signal completing and this loop resuming; the
    /// signal is taken under the lock with the flag it belongs to.
    /// </summary>
    private async Task WaitWhileHeldAsync(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Task task;
            lock (this.holdLock)
            {
                if (!this.IsHeld)
                {
                    break;
                }
                task = this.resumeSignal.Task;
            }
            // WaitAsync lets cancellation end the wait even if the signal is never completed.
            await task.WaitAsync(token);
        }
    }

    /// <summary>
    /// The timestamp is taken when the record is appended, not when the write was issued.
    /// </summary>
    private async Task AppendWriteAsync(string channelName, string? targetKey, string value, bool succeeded, bool superseded, string? error, CancellationToken token)
    {
        await this.store.AppendRecipeWriteAsync(new RunRecipeWrite
        {
            ChannelName = channelName,
            TargetKey = targetKey,
            Value = value,
            WrittenAt = DateTimeOffset.UtcNow,
            Succeeded = succeeded,
            Superseded = superseded,
            Error = error
        }, token);
    }

    /// <summary>
    /// One target of a segment: Value is set only when validation passes and Error only when it
    /// fails.
    /// </summary>
    private sealed class PlannedWrite
    {
        public PlannedWrite(Guid targetId, ProcessChannel channel, ChannelBinding? binding, string literal)
        {
            this.TargetId = targetId;
            this.Channel = channel;
            this.Binding = binding;
            this.Literal = literal;
        }

        public Guid TargetId { get; }

        public ProcessChannel Channel { get; }

        public ChannelBinding? Binding { get; }

        public string Literal { get; }

        public object? Value { get; set; }

        public string? Error { get; set; }

        /// <summary>
        /// The tag key wins; the variable key is used only when there is no tag key.
        /// </summary>
        public string? TargetKey => this.Binding?.TagKey ?? this.Binding?.VariableKey;
    }

    /// <summary>
    /// Ramp progress for one target: From and AnchorElapsed are fixed by SetAnchor, To never
    /// changes, and Recorded is changed only under recordLock.
    /// </summary>
    private sealed class RampState
    {
        public RampState(PlannedWrite planned, double to)
        {
            this.Planned = planned;
            this.To = to;
        }

        public PlannedWrite Planned { get; }

        public double To { get; }

        public double From { get; private set; }

        public TimeSpan AnchorElapsed { get; private set; }

        public bool HasAnchor { get; private set; }

        public bool Recorded { get; set; }

        /// <summary>
        /// Set once any step of this ramp is confirmed written.
        /// </summary>
        public bool Started { get; set; }

        public void SetAnchor(double from, TimeSpan anchorElapsed)
        {
            this.From = from;
            this.AnchorElapsed = anchorElapsed;
            this.HasAnchor = true;
        }
    }

    /// <summary>
    /// One issued write with the value it sent and, for ramp steps, the ramp it belongs to.
    /// </summary>
    private sealed class WriteTicket
    {
        public WriteTicket(PlannedWrite planned, object? value, RampState? ramp, Task<LogicWriteOutcome> receipt)
        {
            this.Planned = planned;
            this.Value = value;
            this.Ramp = ramp;
            this.Receipt = receipt;
        }

        public PlannedWrite Planned { get; }

        public object? Value { get; }

        public RampState? Ramp { get; }

        public Task<LogicWriteOutcome> Receipt { get; }

        /// <summary>
        /// Set once the receipt was handled or handed to background recording, so later passes skip
        /// the ticket.
        /// </summary>
        public bool Settled { get; set; }
    }

    private readonly record struct WriteReceipt(bool Failed, bool Written, string? Reason, bool DecidedBeforeSending)
    {
        public static WriteReceipt FailWith(string reason)
        {
            // Used for exceptions and cancelled writes, which are all marked as decided before
            // sending.
            return new WriteReceipt(true, false, reason, true);
        }
    }

    private enum SegmentOutcome
    {
        Completed = 0,
        Abort = 1
    }
}
