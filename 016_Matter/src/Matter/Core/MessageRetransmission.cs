using System;
using System.Threading;

namespace Matter.Core;

/// <summary>
/// Computes the Matter retransmission backoff delay (Matter Core spec §4.11.8). A reliable message
/// is sent at most <see cref="MaxTransmissions"/> times; after each transmission the initiator waits a
/// jittered, exponentially growing interval derived from the peer's active/idle retry intervals.
/// The peer's active state is tracked from messages observed on the session.
/// </summary>
public sealed class MessageRetransmission
{
    /// <summary>
    /// Maximum number of times a reliable message may be transmitted before its exchange fails
    /// (Matter Core spec §4.11.8).
    /// </summary>
    internal const int MaxTransmissions = 5;
    private const double BackoffBase = 1.6;
    private const double BackoffJitter = 0.25;
    private const double BackoffMargin = 1.1;
    /// <summary>
    /// With a threshold of 1 the exponent is max(0, n - 1), so the waits after the first and second
    /// transmissions share factor 1.
    /// </summary>
    private const int BackoffThreshold = 1;

    private readonly Func<double> _random;
    private readonly TimeProvider _time;
    private long _activeTimestamp;

    /// <param name="parameters">Peer retransmission parameters; <see langword="null"/> uses the defaults.</param>
    /// <param name="random">
    /// Source of a value in [0,1) used for the jitter; supply a fixed value in tests. Defaults to
    /// the shared pseudo-random number generator.
    /// </param>
    /// <param name="time">Clock used to track peer activity; supply a fixed time in tests.</param>
    internal MessageRetransmission(
        MatterSessionParameters? parameters = null, Func<double>? random = null, TimeProvider? time = null)
    {
        Parameters = parameters ?? MatterSessionParameters.Default;
        _random = random ?? Random.Shared.NextDouble;
        _time = time ?? TimeProvider.System;
        // A new instance counts the peer as active until ActiveThreshold passes without a
        // NoteActivity call.
        _activeTimestamp = _time.GetTimestamp();
    }

    internal MatterSessionParameters Parameters { get; }

    /// <summary>Records that the peer showed activity, keeping it in the "active" state.</summary>
    internal void NoteActivity() => Interlocked.Exchange(ref _activeTimestamp, _time.GetTimestamp());

    /// <summary>
    /// Interlocked.Read keeps the 64-bit timestamp read atomic even on 32-bit platforms, where a
    /// plain long read can tear.
    /// </summary>
    internal bool PeerActive => _time.GetElapsedTime(Interlocked.Read(ref _activeTimestamp)) < Parameters.ActiveThreshold;

    /// <summary>Computes the delay to wait after <paramref name="previousTransmissions"/> transmissions.</summary>
    internal TimeSpan BackoffTime(int previousTransmissions)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(previousTransmissions);
        var baseInterval = (PeerActive ? Parameters.ActiveInterval : Parameters.IdleInterval).TotalMilliseconds * BackoffMargin;
        // Example with a 300 ms interval: base 330 ms; after 3 transmissions 330 × 1.6² = 844.8
        // ms, and jitter stretches that to at most 1056 ms.
        var exponent = Math.Pow(BackoffBase, Math.Max(BackoffThreshold - 1, previousTransmissions - 1));
        // The clamp keeps the jitter factor within [1, 1.25] even if an injected source strays
        // outside [0,1).
        var jitter = 1 + (Math.Clamp(_random(), 0, 1) * BackoffJitter);
        return TimeSpan.FromMilliseconds(baseInterval * exponent * jitter);
    }
}
