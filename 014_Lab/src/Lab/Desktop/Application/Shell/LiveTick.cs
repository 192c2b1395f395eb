using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// One rule for every surface's own live tick: a timer that drives a REAL pass and must not let
/// one bad pass end the ticking.
///
/// A failed pass is journaled once and the ticking goes on. A cancelled pass is not caught, so
/// cancellation still stops the loop without a journal line.
/// </summary>
public sealed class LiveTick
{
    private readonly LogSource _area;
    private readonly string _component;
    /// <summary>
    /// Set once, never reset: after the first failure, later failures in this instance log nothing.
    /// </summary>
    private bool _journaled;

    public LiveTick(LogSource area, string component) { _area = area; _component = component; }

    public async Task RunAsync(TimeSpan interval, Func<Task> pass, CancellationToken cancellationToken)
    {
        // The timer is created and disposed within this run.
        using var timer = new PeriodicTimer(interval);
        try
        {
            // The first pass waits one full interval; nothing runs at start.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    // An OperationCanceledException thrown by the pass escapes the inner filter
                    // and ends the loop, even when the token was not cancelled.
                    await pass();
                }
                catch (Exception failure) when (failure is not OperationCanceledException)
                {
                    if (!_journaled)
                    {
                        _journaled = true;
                        AppLog.For(_area, _component).Warning(
                            failure, "A live refresh failed; the surface keeps ticking.");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal leave on SURFACE EXIT.
        }
    }
}
