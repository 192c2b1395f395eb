/*
 * Tracks total time spent between Start and Stop calls, and measures wall time since a snapshot
 * minus the held time that accrued after it. One lock guards all state; a Stop without a running
 * Start does nothing.
 */
namespace Reporting;

internal sealed class AccumulatingStopwatch
{
    private readonly TimeProvider _time;
    private readonly object _gate;
    private TimeSpan _accumulated;
    private long? _startedAt;

    public AccumulatingStopwatch(TimeProvider time)
    {
        _time = time;
        _gate = new object();
    }

    public void Start()
    {
        lock (_gate)
        {
            // A second Start while running keeps the first timestamp, so the open interval is not
            // reset.
            _startedAt ??= _time.GetTimestamp();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_startedAt is not { } started)
            {
                return;
            }

            _accumulated += _time.GetElapsedTime(started);
            _startedAt = null;
        }
    }

    public HoldReading Snapshot()
    {
        lock (_gate)
        {
            return new HoldReading(_time.GetTimestamp(), Accumulated());
        }
    }

    public TimeSpan ElapsedSince(HoldReading reading)
    {
        lock (_gate)
        {
            var total = _time.GetElapsedTime(reading.StartedAt);
            var heldSince = Accumulated() - reading.HeldAtStart;
            // Example: 10s since the snapshot with 3s held since then gives 7s; the result is
            // clamped at zero.
            return total > heldSince ? total - heldSince : TimeSpan.Zero;
        }
    }

    private TimeSpan Accumulated()
    {
        // Includes the still-open interval, if any.
        return _startedAt is not { } started
            ? _accumulated
            : _accumulated + _time.GetElapsedTime(started);
    }

    public readonly record struct HoldReading(long StartedAt, TimeSpan HeldAtStart);
}
