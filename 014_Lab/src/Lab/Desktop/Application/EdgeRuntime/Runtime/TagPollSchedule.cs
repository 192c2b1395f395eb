using Opc.Ua.Edge.Translator.Models;

using System;
using System.Collections.Generic;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// Decides which signals are due for a reading and how long the cycle may idle before one is.
/// </summary>
internal sealed class TagPollSchedule
{
    /// <summary>
    /// Fallback cadence for a tag that declares none at all — an absent or non-positive
    /// interval must read as <i>unset</i>, never as "flood the line".
    /// </summary>
    public const int DefaultIntervalMs = 1000;

    /// <summary>
    /// Floor on a declared cadence.
    /// </summary>
    public const int MinimumIntervalMs = 100;

    /// <summary>
    /// Longest wait returned by <see cref="MillisecondsUntilNextReading"/>.
    /// </summary>
    public const int MaximumWaitMs = 1000;

    /// <summary>
    /// Holds the earliest moment each tag may be read again, in the same millisecond clock as the
    /// nowMs values passed in.
    /// </summary>
    private readonly Dictionary<string, long> _nextDueMs = new(StringComparer.Ordinal);

    /// <summary>
    /// Both sets only mark tags; a booking is removed from the map only when the matching Forget
    /// method runs, which then empties the set.
    /// </summary>
    private readonly HashSet<string> _bookedWithoutDevice = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wipedByBeatFailure = new(StringComparer.Ordinal);

    /// <summary>
    /// The declared demand, floored.
    /// </summary>
    public static int EffectiveIntervalMs(int declaredIntervalMs)
        => declaredIntervalMs > 0 ? Math.Max(MinimumIntervalMs, declaredIntervalMs) : DefaultIntervalMs;

    /// <summary>
    /// Due exactly at the booked millisecond, so a booking of 1500 is due when nowMs is 1500.
    /// </summary>
    public bool IsDue(string tagName, long nowMs)
        // A tag with no booking yet is always due.
        => !_nextDueMs.TryGetValue(tagName, out var due) || nowMs >= due;

    /// <summary>
    /// Books the next reading one cadence after the moment the current reading <i>ended</i>.
    /// </summary>
    public void BookNextReading(string tagName, int declaredIntervalMs, long readingEndedMs)
        => _nextDueMs[tagName] = readingEndedMs + EffectiveIntervalMs(declaredIntervalMs);

    /// <summary>
    /// Marks a tag whose booking was made without a device to answer. Such a booking is
    /// withdrawn by <see cref="ForgetBookingsMadeWithoutDevice"/>.
    /// </summary>
    public void MarkBookingMadeWithoutDevice(string tagName) => _bookedWithoutDevice.Add(tagName);

    /// <summary>
    /// Withdraws the bookings made without a device, so those tags are due at once.
    /// </summary>
    public void ForgetBookingsMadeWithoutDevice()
    {
        // Removing a tag that has no booking does nothing, so marks left over for tags already
        // withdrawn are harmless.
        foreach (var tagName in _bookedWithoutDevice)
        {
            _nextDueMs.Remove(tagName);
        }
        _bookedWithoutDevice.Clear();
    }

    /// <summary>
    /// Marks a tag whose booking was affected by a beat-failure pause. Such a booking is
    /// withdrawn by <see cref="ForgetBookingsWipedByBeatFailure"/>.
    /// </summary>
    public void MarkBookingWipedByBeatFailure(string tagName) => _wipedByBeatFailure.Add(tagName);

    /// <summary>
    /// Withdraws the bookings left behind by a beat-failure pause, so those tags are due at once.
    /// </summary>
    public void ForgetBookingsWipedByBeatFailure()
    {
        foreach (var tagName in _wipedByBeatFailure)
        {
            _nextDueMs.Remove(tagName);
        }
        _wipedByBeatFailure.Clear();
    }

    /// <summary>
    /// How long the cycle may sleep before any signal is due, capped at <see cref="MaximumWaitMs"/>.
    ///
    /// <para>
    /// Only observable tags contribute; an observable tag without a booking, or one already
    /// due, makes the wait zero.
    /// </para>
    /// </summary>
    public int MillisecondsUntilNextReading(IReadOnlyList<AssetTag> tags, long nowMs)
    {
        // Starts at the cap, so an empty list or one with no observable tags yields MaximumWaitMs
        // rather than zero.
        var wait = (long)MaximumWaitMs;
        foreach (var tag in tags)
        {
            if (!tag.IsObservable)
            {
                continue;
            }
            if (!_nextDueMs.TryGetValue(tag.Name, out var due))
            {
                // An unbooked observable tag has never been read, so the cycle must not sleep at
                // all.
                return 0;
            }
            var remaining = due - nowMs;
            if (remaining <= 0)
            {
                return 0;
            }
            if (remaining < wait)
            {
                wait = remaining;
            }
        }
        // The cast cannot overflow because wait only shrinks from MaximumWaitMs and stays positive
        // here.
        return (int)wait;
    }
}
