using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// How much of the standing alarm picture still needs a human (FR-24.49) — the indicator's own reading of the same
/// store the logic popup consumes.
/// </summary>
/// <remarks>
/// <b>Worst is among every alarm, not among the active ones</b>, and that is the point of having one. An unacknowledged <i>cleared</i>
/// alarm is the one that went wrong and came back, between two looks at the board, and a colour computed over the
/// raised set alone would read as though nothing happened.
///
/// Kept in the application library rather than the presentation so the aggregation is a <b>seam under test</b>: what
/// the indicator displays follows from the priorities and the acknowledgement state alone — no transport, no SDK, no
/// component.
/// </remarks>
public static class AlarmActivity
{
    /// <summary>Everything the indicator states, as one value — so a caller reads them together and a change to
    /// the aggregation lands in one place.</summary>
    public readonly record struct Summary(int Active, int Unacked, AlarmPriority? Worst)
    {
        /// <summary>Whether outstanding work exists at all. <c>false</c> is a board that is genuinely up to date,
        /// which the indicator spells out rather than going quiet.</summary>
        public bool HasActivity => Active > 0 || Unacked > 0;
    }

    /// <summary>The indicator's aggregate from the same definition list the logic surface renders.</summary>
    public static Summary Compute(IReadOnlyList<AlarmDefinition> alarms)
    {
        Summary summary = default;

        foreach (AlarmDefinition alarm in alarms)
        {
            // The fold starts from default, so an empty list yields 0 active, 0 unacked and no
            // worst priority. Merge keeps the lower enum value as the worse one. An acknowledged
            // alarm that has cleared contributes nothing.
            summary = Merge(summary, Of(alarm));
        }

        return summary;
    }

    /// <summary>One alarm's contribution — the same acknowledgement rule the logic screen's queue toggle filters
    /// on, so the button and the popup never disagree about what is outstanding.</summary>
    public static Summary Of(AlarmDefinition alarm) => alarm.IsActive || !alarm.IsAcked
        ? new Summary(Active: alarm.IsActive ? 1 : 0, Unacked: alarm.IsAcked ? 0 : 1, alarm.Priority)
        : default;

    /// <summary>Combines two summaries: the counts add, and the worst priority is the more severe of the ones
    /// present.</summary>
    public static Summary Merge(Summary first, Summary second) => new(
        first.Active + second.Active,
        first.Unacked + second.Unacked,
        first.Worst is { } worstOfFirst
            ? second.Worst is { } worstOfSecond && worstOfSecond < worstOfFirst ? worstOfSecond : worstOfFirst
            : second.Worst);
}
