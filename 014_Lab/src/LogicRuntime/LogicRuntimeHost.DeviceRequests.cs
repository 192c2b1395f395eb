/*
 * Routes device commands and tag writes onto the runtime's work queue, waits for the equipment's
 * answer, and can hold both loop passes while configuration changes. Each request first checks
 * pendingCount, then builds a CompletionGate holding a prepared Cancelled result and a
 * RuntimeUnavailable result, and queues an action that works only after winning slot.TryClaim().
 * Once the gate settles, the caller's thread awaits any equipment delivery, so the queue is not
 * held while the device answers. Results whose prepared status carries no cause get one filled in
 * by status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace LogicRuntime;

internal sealed partial class LogicRuntimeHost
{
    /// <summary>
    /// Hands the two loop passes to the queues and waits until both have run. The returned handle completes the
    /// stop signal when it is disposed. If the wait fails, the stop signal is completed at once.
    /// </summary>
    public async Task<IAsyncDisposable> AcquireConfigurationMutationLeaseAsync(CancellationToken stoppingToken = default)
    {
        var signals = new LoopSignals();
        // Throwing before anything is enqueued means a cancelled caller never holds either pass.
        stoppingToken.ThrowIfCancellationRequested();
        // Asynchronous continuations keep whoever completes a signal from running the waiting code
        // inline on its own thread.
        signals.stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signals.started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signals.ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = new List<Task>(capacity: 2);

        // Only passes that were actually queued are awaited; a refused queue adds nothing to
        // pending.
        if (TryEnqueueToChannel(signals.HoldCommandChannelAsync))
        {
            pending.Add(signals.started.Task);
        }

        if (TryEnqueueToActionQueue(signals.HoldActionThreadAsync))
        {
            pending.Add(signals.ready.Task);
        }

        // With neither pass queued there is nothing to release, so the shared empty handle is
        // returned.
        if (pending.Count == 0)
        {
            return EmptyDisposable.Instance;
        }

        try
        {
            // WaitAsync ends only the wait on cancellation; passes already queued are not
            // withdrawn.
            await Task.WhenAll(pending).WaitAsync(stoppingToken);
        }
        catch
        {
            // No handle is returned on failure, so this is the only place the stop signal of this
            // attempt gets completed.
            signals.stopped.TrySetResult();
            throw;
        }

        return new LoopsDisposable(signals.stopped);
    }

    /// <summary>Waits for the equipment's answer to a tag write, maps it and logs the write.</summary>
    private async Task<LogicWriteOutcome> AwaitDeliveryAsync(
        Task<EquipmentWriteResult> delivery,
        Tag tag,
        object? value,
        object? subject,
        string address,
        Guid? id,
        LogicWriteKind kind)
    {
        var result = await delivery.ConfigureAwait(false);
        // Mapping comes before logging so the log entry carries the final outcome.
        var outcome = MapDeliveryResult(result, tag);
        LogTagWrite(tag, value, subject, address, id, kind, outcome);
        return outcome;
    }

    /// <summary>
    /// Issues a device command on the work queue and waits for its answer; the caller's cancellation ends the
    /// wait only while the command has not been issued yet.
    /// </summary>
    private async Task<LogicCommandOutcome> ExecuteDeviceCommandAsync(
        string commandName,
        string subject,
        IReadOnlyList<object?> arguments,
        CancellationToken token)
    {
        // An early zero check avoids building a gate and queuing work when the runtime accepts
        // nothing.
        if (Volatile.Read(ref pendingCount) == 0)
        {
            return FailedOutcome("the Logic runtime is not accepting commands");
        }

        var slot = new CompletionGate<CommandTicket>(
            new CommandTicket(new LogicCommandOutcome(LogicCommandStatus.Cancelled, null, null), null),
            new CommandTicket(new LogicCommandOutcome(LogicCommandStatus.RuntimeUnavailable, null, null), null));
        // Disposing the registration when the method returns keeps a later cancellation from
        // touching a settled gate.
        using var registration = token.Register(Callbacks.Instance.CancelFirstGate, slot);

        if (!TryEnqueueAction(() =>
        {
            // The action issues nothing unless it wins the claim on the gate.
            if (!slot.TryClaim())
            {
                return;
            }

            // The runtime may have begun stopping between enqueueing and running, so the count is
            // checked again on the queue.
            if (Volatile.Read(ref pendingCount) == 0)
            {
                slot.Complete(new CommandTicket(FailedOutcome("the Logic runtime is stopping"), null));
                return;
            }

            try
            {
                slot.Complete(IssueCommand(commandName, subject, arguments));
            }
            catch (Exception exception)
            {
                // Only the exception's type name reaches the cause; the exception itself is not
                // kept.
                slot.Complete(new CommandTicket(
                    new LogicCommandOutcome(LogicCommandStatus.Failed, null, "the command failed unexpectedly (" + exception.GetType().Name + ")"),
                    null));
            }
        }))
        {
            // The queue refused the action, so the gate is settled as unavailable here since no
            // action will ever run.
            slot.SetUnavailable();
        }

        var ticket = await slot.Completion.ConfigureAwait(false);
        // A ticket with a delivery means IssueCommand ran; its answer is awaited here, outside the
        // queue.
        if (ticket.Delivery is not null)
        {
            var result = await ticket.Delivery.ConfigureAwait(false);
            return result.Issued
                ? new LogicCommandOutcome(LogicCommandStatus.Issued, result.Answer, null)
                : new LogicCommandOutcome(LogicCommandStatus.Failed, null, result.Cause);
        }

        var outcome = ticket.Outcome;
        // Outcomes that already carry a cause, such as the stopping or exception failures, are
        // returned unchanged.
        if (outcome.Cause != null)
        {
            return outcome;
        }

        if (outcome.Status == LogicCommandStatus.Cancelled)
        {
            return outcome with { Cause = "the request ended before the command was issued" };
        }

        // RuntimeUnavailable without execution comes from the refused queue and becomes a Failed
        // outcome; if the action ran, the outcome is returned as it is.
        if (outcome.Status == LogicCommandStatus.RuntimeUnavailable && !slot.WasExecuted)
        {
            return FailedOutcome("the Logic queue is unavailable");
        }

        return outcome;
    }

    /// <summary>
    /// Writes a device value (the value as the equipment holds it, before any scaling) to the tag with
    /// the given key, through the work queue, and logs the write with its source.
    /// </summary>
    public async Task<LogicWriteOutcome> WriteTagDeviceValueAsync(
        string tagKey,
        object? deviceValue,
        string source = "Operator",
        CancellationToken cancellationToken = default)
    {
        // Device-value writes never pass force, so normal write checks apply.
        var result = await WriteTagCoreAsync(tagKey, deviceValue, force: false, cancellationToken).ConfigureAwait(false);
        LogTagWrite(tagKey, deviceValue, source, result);
        // A Reason takes precedence over a Refusal when both are set.
        return new LogicWriteOutcome(result.Status, result.Reason ?? result.Refusal, result.CodedRefusal);
    }

    /// <summary>
    /// Writes a tag on the work queue and waits for the equipment's answer; the caller's cancellation ends the
    /// wait only while the write has not begun yet.
    /// </summary>
    private async Task<LogicWriteResult> WriteTagCoreAsync(string address, object? value, bool force, CancellationToken token)
    {
        // Same early check as for commands, returning a RuntimeUnavailable result instead of a
        // failed outcome.
        if (Volatile.Read(ref pendingCount) == 0)
        {
            return new LogicWriteResult(LogicWriteStatus.RuntimeUnavailable, "the Logic runtime is not accepting writes", null, null, null, null, null);
        }

        var slot = new CompletionGate<LogicWriteResult>(
            new LogicWriteResult(LogicWriteStatus.Cancelled, null, null, null, null, null, null),
            new LogicWriteResult(LogicWriteStatus.RuntimeUnavailable, null, null, null, null, null, null));
        using var registration = token.Register(Callbacks.Instance.CancelSecondGate, slot);

        if (!TryEnqueueAction(() =>
        {
            if (!slot.TryClaim())
            {
                return;
            }

            if (Volatile.Read(ref pendingCount) == 0)
            {
                slot.Complete(new LogicWriteResult(LogicWriteStatus.RuntimeUnavailable, "the Logic runtime is stopping", null, null, null, null, null));
                return;
            }

            try
            {
                slot.Complete(WriteValueToTag(address, value, force));
            }
            catch (Exception exception)
            {
                // The exception is kept on the result, unlike the command path, which keeps only
                // its type name.
                slot.Complete(new LogicWriteResult(LogicWriteStatus.Failed, "the write failed unexpectedly", null, exception, null, null, null));
            }
        }))
        {
            slot.SetUnavailable();
        }

        var ticket = await slot.Completion.ConfigureAwait(false);
        // Cancelled here means the action had not begun the write, so the equipment was not
        // touched.
        if (ticket.Status == LogicWriteStatus.Cancelled)
        {
            return ticket with { Reason = "the request ended before the write began" };
        }

        if (ticket.Status == LogicWriteStatus.RuntimeUnavailable && !slot.WasExecuted)
        {
            return new LogicWriteResult(LogicWriteStatus.RuntimeUnavailable, "the Logic queue is unavailable", null, null, null, null, null);
        }

        // Without a delivery the write ended on the queue, for example refused or failed, and that
        // result is final.
        if (ticket.Delivery is null)
        {
            return ticket;
        }

        var result = await ticket.Delivery.ConfigureAwait(false);
        // The tag captured on the ticket lets the equipment's answer be mapped for the tag that
        // was written.
        return MapEquipmentWriteResult(result, ticket.Tag);
    }
}
