namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Runs a phase once, when the first readiness source arrives, and lets a late caller wait for
/// that arrival within a deadline.
/// </summary>
/// <remarks>
/// The <c>TaskCompletionSource</c> carries <c>RunContinuationsAsynchronously</c>: without it
/// <c>TrySetResult</c> would run the waiting continuation on the signalling thread.
/// </remarks>
public sealed class LateReadinessGate
{
    private readonly Action _phase;
    private int _ran;
    /// <summary>
    /// The source is completed only by Signal and never reset, so once released, WaitAsync returns
    /// true immediately.
    /// </summary>
    private readonly TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LateReadinessGate(Action phase)
    {
        ArgumentNullException.ThrowIfNull(phase);
        _phase = phase;
    }

    /// <summary>
    /// Whether the phase has been started.
    /// </summary>
    public bool HasRun => Volatile.Read(ref _ran) != 0;

    /// <summary>
    /// A readiness source has arrived: release anyone waiting for it, and run the phase when it
    /// is the first arrival.
    /// </summary>
    public bool Signal()
    {
        // Waiters are released before the phase runs, and released even when this is not the first
        // signal.
        _arrived.TrySetResult();
        return Run();
    }

    /// <summary>
    /// True when a readiness source announced itself within <paramref name="deadline"/>.
    /// </summary>
    public async Task<bool> WaitAsync(TimeSpan deadline) =>
        await Task.WhenAny(_arrived.Task, Task.Delay(deadline)).ConfigureAwait(false) == _arrived.Task;

    /// <summary>
    /// True when this call ran the phase: false on every later call.
    /// </summary>
    public bool Run() =>
        Interlocked.Exchange(ref _ran, 1) == 0 && Invoke();

    /// <summary>
    /// This always returns true; it exists so that Run can chain the call with &amp;&amp;, and the
    /// phase runs only when the exchange saw 0.
    /// </summary>
    private bool Invoke()
    {
        // An exception from the phase reaches the caller, and the gate stays marked as run, so the
        // phase is never retried.
        _phase();
        return true;
    }
}
