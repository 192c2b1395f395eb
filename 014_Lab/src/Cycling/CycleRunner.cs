/*
 * Runs a fixed number of cycles on a background task: each cycle calls the start callback, waits
 * out the window and calls the cycle-completed callback, then the run ends with the completed
 * callback or, on a non-cancellation exception, the faulted callback. A hold, set by Acquire and
 * cleared by Release under one lock, pauses the loop before each cycle and before each poll inside
 * the window. A TaskCompletionSource is completed on release to wake waiters. ReleaseAsync cancels
 * the loop, clears the hold, awaits the run started by Start and disposes the cancellation source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Reporting;

namespace Cycling
{
    /*
     * 循環執行器
     *
     * 於背景依序執行指定次數的循環：每個循環開始前等待 hold 解除，呼叫循環開始回呼，
     * 經過循環窗口後呼叫循環完成回呼；窗口內每次輪詢前同樣等待 hold 解除。
     * 全部循環結束後呼叫完成回呼；取消時靜默結束，其他例外交給故障回呼。
     */
    internal sealed class CycleRunner : ISeatHolder
    {
        // 循環窗口剩餘時間的最長輪詢間隔（毫秒）。
        private const int PollIntervalMilliseconds = 100;

        private readonly int cycleCount;
        private readonly TimeSpan cycleWindow;
        private readonly Func<int, Task> onCycleStartedAsync;
        private readonly Func<Task> onCompletedAsync;
        private readonly Func<int, Task> onCycleCompletedAsync;
        private readonly Func<Exception, Task> onFaultedAsync;
        private readonly AccumulatingStopwatch holdStopwatch;
        private readonly CancellationTokenSource cancellationSource = new();
        private readonly object gate = new();
        private Task? runTask;
        /// <summary>
        /// Starts incomplete. Releasing completes it, and AcquireHold swaps in a fresh incomplete
        /// one so later waiters block again.
        /// </summary>
        private TaskCompletionSource holdSignal = MakeHoldSignal();
        private bool isHeld;

        public CycleRunner(
            int cycleCount,
            TimeSpan cycleWindow,
            Func<int, Task> onCycleStartedAsync,
            Func<Task> onCompletedAsync,
            Func<int, Task>? onCycleCompletedAsync = null,
            Func<Exception, Task>? onFaultedAsync = null,
            TimeProvider? timeProvider = null)
        {
            holdStopwatch = new AccumulatingStopwatch(timeProvider ?? TimeProvider.System);
            // Counts below one are raised to one, so 0 or -3 still gives a single cycle when
            // starting at index 0.
            this.cycleCount = Math.Max(1, cycleCount);
            this.cycleWindow = cycleWindow;
            this.onCycleStartedAsync = onCycleStartedAsync;
            this.onCompletedAsync = onCompletedAsync;
            this.onCycleCompletedAsync = onCycleCompletedAsync ?? (static _ => Task.CompletedTask);
            this.onFaultedAsync = onFaultedAsync ?? (static _ => Task.CompletedTask);
        }

        public bool IsHeld
        {
            get => isHeld;
            private set => isHeld = value;
        }

        /*
         * 啟動循環序列
         *
         * 從指定的循環索引於背景執行；可選擇在啟動前先進入 hold。
         */
        public void Start(int startIndex = 0, bool acquireFirst = false)
        {
            if (acquireFirst)
            {
                AcquireHold();
            }

            runTask = Task.Run(() => RunCyclesAsync(startIndex));
        }

        public void Acquire() => AcquireHold();

        public void Release()
        {
            lock (gate)
            {
                if (!IsHeld)
                {
                    return;
                }

                holdStopwatch.Stop();
                IsHeld = false;
                holdSignal.TrySetResult();
            }
        }

        public async Task ReleaseAsync()
        {
            // Cancelling before clearing the hold means waiters woken by the completed signal see
            // the cancelled token and exit instead of starting another cycle.
            await cancellationSource.CancelAsync();

            lock (gate)
            {
                holdStopwatch.Stop();
                IsHeld = false;
                holdSignal.TrySetResult();
            }

            var running = runTask;
            if (running != null)
            {
                try
                {
                    await running;
                }
                catch (OperationCanceledException)
                {
                }
            }

            cancellationSource.Dispose();
        }

        private void AcquireHold()
        {
            lock (gate)
            {
                if (IsHeld)
                {
                    return;
                }

                IsHeld = true;
                holdStopwatch.Start();
                holdSignal = MakeHoldSignal();
            }
        }

        private static TaskCompletionSource MakeHoldSignal()
        {
            // Continuations run asynchronously, so TrySetResult called while holding gate does not
            // resume the cycle loop on the releasing thread inside the lock.
            return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private async Task RunCyclesAsync(int startIndex)
        {
            var token = cancellationSource.Token;

            // Cancellation with the token set ends silently. An OperationCanceledException thrown
            // by a callback while the token is not cancelled goes to onFaultedAsync like any other
            // exception.
            try
            {
                // If startIndex is already at or past cycleCount, no cycle runs and
                // onCompletedAsync is called straight away. A zero or negative window skips the
                // wait.
                for (var cycle = startIndex; cycle < cycleCount; cycle++)
                {
                    await WaitReleasedAsync(token);
                    token.ThrowIfCancellationRequested();
                    await onCycleStartedAsync(cycle);
                    token.ThrowIfCancellationRequested();

                    if (cycleWindow > TimeSpan.Zero)
                    {
                        await WaitWindowAsync(cycleWindow, token);
                    }

                    await onCycleCompletedAsync(cycle);
                    token.ThrowIfCancellationRequested();
                }

                await onCompletedAsync();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                await onFaultedAsync(exception);
            }
        }

        private async Task WaitWindowAsync(TimeSpan window, CancellationToken cancellationToken)
        {
            // The remaining time is the window minus what holdStopwatch reports as elapsed since
            // this snapshot, taken once at the start of the window.
            var reading = holdStopwatch.Snapshot();

            while (true)
            {
                await WaitReleasedAsync(cancellationToken);

                var remaining = window - holdStopwatch.ElapsedSince(reading);
                if (remaining <= TimeSpan.Zero)
                {
                    return;
                }

                var pollInterval = TimeSpan.FromMilliseconds(PollIntervalMilliseconds);
                // The sleep is capped at 100 ms so a hold or cancellation is noticed quickly: with
                // 250 ms remaining it waits 100 ms, and with 40 ms remaining it waits exactly 40
                // ms.
                await Task.Delay(
                    remaining < pollInterval ? remaining : pollInterval,
                    cancellationToken);
            }
        }

        private async Task WaitReleasedAsync(CancellationToken cancellationToken)
        {
            // It rechecks after waking because another Acquire may set the hold again before this
            // continuation runs. The signal task is read under the lock so it matches the state
            // just checked.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Task waiter;
                lock (gate)
                {
                    if (!IsHeld)
                    {
                        return;
                    }

                    waiter = holdSignal.Task;
                }

                await waiter.WaitAsync(cancellationToken);
            }
        }
    }
}
