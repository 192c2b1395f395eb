/*
 * Groups the time limits for stopping each host unit. Default gives finalization three minutes,
 * the process monitor and logic thirty seconds each, communication sixty seconds and cancellation
 * grace five seconds.
 */
using System;

namespace App.Validation;

/// <summary>Maximum time allowed for each host shutdown unit, in stop order.</summary>
internal sealed record RuntimeStopDeadlines(
    TimeSpan Finalization,
    TimeSpan ProcessMonitor,
    TimeSpan Logic,
    TimeSpan Communication,
    TimeSpan CancellationGrace)
{
    public static readonly RuntimeStopDeadlines Default = new(
        Finalization: TimeSpan.FromMinutes(3),
        ProcessMonitor: TimeSpan.FromSeconds(30),
        Logic: TimeSpan.FromSeconds(30),
        Communication: TimeSpan.FromSeconds(60),
        CancellationGrace: TimeSpan.FromSeconds(5));
}
