/*
 * Runs every toolbox call on one background thread. RunAsync wraps a delegate in a Work item and
 * adds it to a blocking collection. The thread takes the items in order and opens the toolbox
 * through the factory on the first one. Each item's task then completes with a result, an
 * exception or a cancellation. When no item arrives within IdleTurn, the thread pumps messages and
 * runs Idle, but only once the toolbox exists. Dispose stops new items, and the thread finishes
 * the queued ones before it calls LibExit.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
///     A dedicated thread for the NetDAQ toolbox. The toolbox object and every toolbox
///     call belong to this thread. Asynchronous callers wait outside the thread.
/// </summary>
internal sealed class NetDaqToolboxQueue : IDisposable
{
    /// <summary>
    /// This is the longest wait for an item, so an empty queue gets at most about twenty Rest calls
    /// a second.
    /// </summary>
    internal static readonly TimeSpan IdleTurn = TimeSpan.FromMilliseconds(50);
    private readonly Func<INetDaqToolbox> _open;
    private readonly Thread _thread;
    private readonly BlockingCollection<Work> _work = new();
    /// <summary>
    /// Only Run's thread sets or reads this field, and it stays null until the first item runs.
    /// </summary>
    private INetDaqToolbox? _toolbox;
    private volatile bool _disposed;

    public NetDaqToolboxQueue(Func<INetDaqToolbox> open)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _thread = new Thread(Run) { IsBackground = true, Name = "Fluke NetDAQ toolbox" };
        _thread.Start();
    }

    /// <summary>Called on the toolbox thread when no call has waited for a turn.</summary>
    public Action<INetDaqToolbox>? Idle { get; set; }

    public Task<T> RunAsync<T>(Func<INetDaqToolbox, T> call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var work = new Work<T>(call, cancellationToken);
        try
        {
            // The caller's token is not passed here, so it never aborts the add; it is checked
            // only when the item's turn comes.
            _work.Add(work, CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
            // Add throws once Dispose has called CompleteAdding after the check above, so callers
            // get ObjectDisposedException in both cases.
            throw new ObjectDisposedException(nameof(NetDaqToolboxQueue));
        }

        return work.Task;
    }

    public Task RunAsync(Action<INetDaqToolbox> call, CancellationToken cancellationToken = default)
    {
        return RunAsync(toolbox =>
        {
            call(toolbox);
            return true;
        }, cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The Join is skipped when Dispose runs on the toolbox thread itself, such as from a call
        // or from Idle, because it would wait on itself; elsewhere the wait is capped at 30
        // seconds.
        _work.CompleteAdding();
        // The toolbox thread closes the library itself once the queue has drained.
        if (!ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(TimeSpan.FromSeconds(30));
    }

    private void Run()
    {
        while (!_work.IsCompleted)
        {
            Work work;
            try
            {
                // This returns false after IdleTurn, or at once when adding is complete and the
                // queue is empty, and the loop condition then ends the loop.
                if (!_work.TryTake(out work!, IdleTurn))
                {
                    Rest();
                    continue;
                }
            }
            catch (InvalidOperationException)
            {
                break;
            }

            // The toolbox opens only when an item that is not cancelled runs; if the factory
            // throws, that item fails and the next item tries again.
            work.Run(Toolbox);
        }

        try
        {
            _toolbox?.LibExit();
        }
        catch (Exception)
        {
            // library already shut down
        }
    }

    private INetDaqToolbox Toolbox()
    {
        return _toolbox ??= _open();
    }

    // While no call is waiting, the library's messages are pumped and the idle
    // handler runs.
    private void Rest()
    {
        var toolbox = _toolbox;
        if (toolbox == null) return;
        try
        {
            toolbox.PumpMessages();
            // Exceptions from here are swallowed, so a failing Idle handler never stops the
            // thread.
            Idle?.Invoke(toolbox);
        }
        catch (Exception)
        {
            // resting is best effort
        }
    }

    private abstract class Work
    {
        public abstract void Run(Func<INetDaqToolbox> toolbox);
    }

    private sealed class Work<T> : Work
    {
        private readonly Func<INetDaqToolbox, T> _call;
        private readonly CancellationToken _cancellationToken;
        private readonly TaskCompletionSource<T> _completion;

        public Work(Func<INetDaqToolbox, T> call, CancellationToken cancellationToken)
        {
            _call = call;
            _cancellationToken = cancellationToken;
            // Awaiting callers' continuations run off the toolbox thread, so they cannot hold it
            // up.
            _completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task<T> Task => _completion.Task;

        public override void Run(Func<INetDaqToolbox> toolbox)
        {
            // A token cancelled before the turn comes cancels the task without touching the
            // toolbox; once the call has started, the token has no effect.
            if (_cancellationToken.IsCancellationRequested)
            {
                _completion.TrySetCanceled(_cancellationToken);
                return;
            }

            try
            {
                _completion.TrySetResult(_call(toolbox()));
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
            }
        }
    }
}
