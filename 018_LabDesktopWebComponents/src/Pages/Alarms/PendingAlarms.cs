using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages.Alarms;

/// <summary>
/// The decisions the alarm situation board executes: which alarms are waiting and in what order, the
/// full logic address of an alarm, and the reason an acknowledgement cannot be taken. Everything that
/// decides stays here — the page only dispatches the answers and renders them.
///
/// Only an alarm with activity is waiting, and the only operation a row carries is acknowledge.
/// </summary>
internal static class PendingAlarms
{
    /// <summary>
    /// The resource key of the board's title when nothing waits.
    /// </summary>
    public const string EmptyTitleKey = "Pending_EmptyTitle";

    /// <summary>
    /// The resource key of the board's copy when nothing waits.
    /// </summary>
    public const string EmptyCopyKey = "Pending_EmptyCopy";

    /// <summary>
    /// Why a row needs nothing — the disabled button's tooltip, not a warning.
    /// </summary>
    public static string NothingWaitingReason(IStringLocalizer logic) =>
        LogicCommandGate.NothingWaiting(logic);

    /// <summary>
    /// The waiting alarms ordered by priority, then by how long each has been active within the
    /// priority, so the longest waiting leads. An alarm that waits without a timestamp sorts last —
    /// never silently discarded.
    /// </summary>
    public static List<AlarmDefinition> Waiting(IReadOnlyList<AlarmDefinition> alarms)
    {
        // Alarms without activity are dropped before ordering, so they never appear on the board.
        return alarms
            .Where(alarm => AlarmActivity.Of(alarm).HasActivity)
            .OrderBy(alarm => alarm.Priority)
            .ThenBy(alarm => alarm.ActiveSince()
                ?? alarm.LastTransitionAt()
                ?? DateTimeOffset.MaxValue)
            .ToList();
    }

    /// <summary>
    /// The alarm's full logic address: the alarms root, the folders holding it from the root down,
    /// then its own identifier-valid name.
    /// </summary>
    public static string Address(IReadOnlyList<LogicFolder> folders, AlarmDefinition alarm)
    {
        // The folder segments run from the root down to the alarm's folder.
        var segments = LogicFolderPath.Segments(folders, alarm.FolderId);
        var face = TagAddressing.Segment(alarm.Name);

        // An alarm outside any folder sits straight under the root: with no folders, alarm
        // "Overheat" addresses as the alarms root, a dot, then its segment.
        return segments.Count == 0
            ? $"{LogicRoot.Alarms}.{face}"
            : $"{LogicRoot.Alarms}.{string.Join('.', segments)}.{face}";
    }

    /// <summary>
    /// The state and priority a card reads, each through its own table — a machine value is never
    /// interpolated raw.
    /// </summary>
    public static string StateText(
        AlarmDefinition alarm,
        IStringLocalizer text,
        IStringLocalizer vocabulary) =>
        text["Pending_StateAndPriority", AlarmStateNames.For(alarm.CurrentState, vocabulary), AlarmPriorityNames.For(alarm.Priority, vocabulary)];

    /// <summary>
    /// When the alarm became active, read through the localization service; the dash for one
    /// without an activation time.
    /// </summary>
    public static string SinceText(AlarmDefinition alarm, ILocalizationService localization)
    {
        var since = alarm.ActiveSince();

        // The dash is shown only when there is no activation time; the last transition is not used
        // here, unlike the ordering.
        return since is { } instant
            ? DateTimeReadout.DateAndTime(instant, localization)
            : "—";
    }

    /// <summary>
    /// The board's summary line: how many alarms are active and how many are unacknowledged.
    /// </summary>
    public static string SummaryText(AlarmActivity.Summary summary, IStringLocalizer text) =>
        text["Pending_Summary", summary.Active, summary.Unacked];

    /// <summary>
    /// Acknowledge takes an operate grant and a station that is not read-only.
    /// </summary>
    public static bool CanAcknowledge(bool hasLogicOperate, bool stationReadOnly) =>
        LogicCommandGate.CanOperate(hasLogicOperate, stationReadOnly);

    /// <summary>
    /// The station's block reason behind a read-only button, null while the station is live.
    /// </summary>
    public static string? SituationReason(bool stationReadOnly, string? mutationBlockReason) =>
        stationReadOnly ? mutationBlockReason : null;

    /// <summary>
    /// The tooltip a disabled acknowledge button shows.
    /// </summary>
    public static string? BlockReason(
        bool hasLogicOperate,
        bool stationReadOnly,
        string? mutationBlockReason,
        IStringLocalizer logic) =>
        LogicCommandGate.OperateBlockReason(
            hasLogicOperate,
            stationReadOnly,
            mutationBlockReason,
            logic);
}
