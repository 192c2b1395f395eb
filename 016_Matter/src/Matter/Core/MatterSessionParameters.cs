using System.Collections.Generic;
using System.Globalization;

namespace Matter.Core;

/// <summary>
/// A peer's session parameters (Matter Core spec §4.12.8, §4.3.1.8): how long it waits between retransmissions
/// while active and while idle, and how long it stays active after it last sent something.
/// </summary>
public sealed record MatterSessionParameters(TimeSpan IdleInterval, TimeSpan ActiveInterval, TimeSpan ActiveThreshold)
{
    /// <summary>The largest interval a peer may announce: one hour.</summary>
    private const int MaximumIntervalMs = 3_600_000;

    /// <summary>The largest active threshold a peer may announce, a 16-bit value in milliseconds.</summary>
    private const int MaximumThresholdMs = ushort.MaxValue;

    /// <summary>The spec's defaults: SESSION_IDLE_INTERVAL 500 ms, SESSION_ACTIVE_INTERVAL 300 ms, SESSION_ACTIVE_THRESHOLD 4000 ms.</summary>
    public static MatterSessionParameters Default { get; } = new(
        TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(4000));

    /// <summary>
    /// The parameters a node announces in its operational DNS-SD TXT record: <c>SII</c> (idle interval),
    /// <c>SAI</c> (active interval) and <c>SAT</c> (active threshold), each in milliseconds. A key that is
    /// missing, not a whole number or out of range keeps its default.
    /// </summary>
    public static MatterSessionParameters FromTxt(IEnumerable<string>? strings)
    {
        var idle = Default.IdleInterval;
        var active = Default.ActiveInterval;
        var threshold = Default.ActiveThreshold;
        foreach (var entry in strings ?? [])
        {
            var separator = entry?.IndexOf('=', StringComparison.Ordinal) ?? -1;
            if (separator <= 0)
            {
                continue;
            }

            var key = entry![..separator];
            if (!int.TryParse(entry[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds))
            {
                continue;
            }

            switch (key)
            {
                case "SII" when milliseconds <= MaximumIntervalMs:
                    idle = TimeSpan.FromMilliseconds(milliseconds);
                    break;
                case "SAI" when milliseconds <= MaximumIntervalMs:
                    active = TimeSpan.FromMilliseconds(milliseconds);
                    break;
                case "SAT" when milliseconds <= MaximumThresholdMs:
                    threshold = TimeSpan.FromMilliseconds(milliseconds);
                    break;
            }
        }

        return new MatterSessionParameters(idle, active, threshold);
    }
}
