using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Reporting;

namespace LogicRuntime;

internal sealed partial class LogicRuntimeHost : ILogicRuntime, ILogicLifecycle, ILogicDefinitionChanges,
    ILogicFolderRegistry, ILogicVariableRegistry, ILogicWriteFunnel, ILogicActionRegistry,
    ILogicTriggerRegistry, ILogicAlarmRegistry, IRuntimeLogicLifecycle, IProcessLogicWriteSink,
    ILogicWriter, IPublicEquipmentHandler, IPublicEquipmentPort
{
    /// <summary>
    ///     The result of one device write: its status, the tag it addressed, and
    ///     the delivery still in flight when the write was handed to equipment.
    /// </summary>
    private readonly record struct LogicWriteResult(
        LogicWriteStatus Status,
        string? Reason = null,
        Tag? Tag = null,
        Exception? Failure = null,
        string? Refusal = null,
        Task<EquipmentWriteResult>? Delivery = null,
        WriteRefusal? CodedRefusal = null);

    /// <summary>
    ///     Completes a request exactly once: either the work claims it and
    ///     reports its result, or cancellation or unavailability settles it
    ///     with the value given for that case.
    /// </summary>
    private sealed class CompletionGate<T>
    {
        private const int Idle = 0;
        private const int Claimed = 1;
        private const int Completed = 2;
        private const int Cancelled = 3;

        private T cancelledValue;
        private T unavailableValue;
        private readonly TaskCompletionSource<T> completionSource;
        private int executed;
        private int state;

        public CompletionGate(T whenCancelled, T whenUnavailable)
        {
            cancelledValue = whenCancelled;
            unavailableValue = whenUnavailable;
            // Continuations run asynchronously so that awaiting code never runs inline inside
            // Complete, Cancel or SetUnavailable on the caller's thread.
            completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task<T> Completion => completionSource.Task;

        /// <summary>
        /// Stays false for requests settled by cancellation or unavailability, which tells callers
        /// whether the work ever started.
        /// </summary>
        public bool WasExecuted => Volatile.Read(ref executed) != 0;

        /// <summary>
        /// Only the first caller to move the gate out of Idle wins; once cancelled or marked
        /// unavailable, the work is refused and must not run.
        /// </summary>
        public bool TryClaim()
        {
            if (Interlocked.CompareExchange(ref state, Claimed, Idle) != Idle)
                return false;
            Volatile.Write(ref executed, 1);
            return true;
        }

        /// <summary>
        /// Takes effect only after a successful TryClaim, so a result reported without a claim, or
        /// a second Complete, is dropped.
        /// </summary>
        public void Complete(T result)
        {
            if (Interlocked.CompareExchange(ref state, Completed, Claimed) == Claimed)
                completionSource.TrySetResult(result);
        }

        /// <summary>
        /// Cancellation only settles a request that no work has claimed yet; once claimed, the
        /// work's own result is what completes the task.
        /// </summary>
        public void Cancel()
        {
            if (Interlocked.CompareExchange(ref state, Cancelled, Idle) == Idle)
                completionSource.TrySetResult(cancelledValue);
        }

        public void SetUnavailable()
        {
            // Uses the Completed state, so after this neither a later claim nor a cancellation can
            // change the result.
            if (Interlocked.CompareExchange(ref state, Completed, Idle) == Idle)
                completionSource.TrySetResult(unavailableValue);
        }
    }

    private sealed class LoopsDisposable : IAsyncDisposable
    {
        private TaskCompletionSource? released;

        public LoopsDisposable(TaskCompletionSource released)
        {
            this.released = released;
        }

        public ValueTask DisposeAsync()
        {
            // The exchange makes disposal idempotent: only the first DisposeAsync releases the
            // waiter, and later calls do nothing.
            Interlocked.Exchange(ref released, null)?.TrySetResult();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class EmptyDisposable : IAsyncDisposable
    {
        public static readonly EmptyDisposable Instance = new();

        private EmptyDisposable()
        {
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
