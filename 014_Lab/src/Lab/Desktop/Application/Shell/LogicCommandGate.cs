using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Logic's permission-and-state gate: what may be configured or operated, and why not, in one
/// place.
/// </summary>
public static class LogicCommandGate
{
    public static string ConfigureDenied(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Both localizer overloads return LocalizedString, and the explicit cast takes its Value.
        return (string)text["Gate_ConfigureDenied"];
    }

    public static string OperateDenied(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return (string)text["Gate_OperateDenied"];
    }

    public static bool CanConfigure(bool hasConfigurePermission, bool engineeringLocked) =>
        hasConfigurePermission && !engineeringLocked;

    public static string NothingToAcknowledge(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return (string)text["Gate_NothingToAcknowledge"];
    }

    public static string NothingWaiting(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return (string)text["Gate_NothingWaiting"];
    }

    public static bool CanOperate(bool hasOperatePermission, bool stationReadOnly) =>
        hasOperatePermission && !stationReadOnly;

    /// <summary>
    /// Whether an alarm in this state is waiting for an answer, i.e. whether an Ack is worth
    /// offering. The permission half stays with <see cref="CanOperate"/>.
    /// </summary>
    public static bool IsWaitingForAnswer(AlarmState state) =>
        state is AlarmState.ActiveUnacked or AlarmState.ClearedUnacked;

    /// <summary>
    /// A lock takes precedence over permission: when locked, the caller's reason is returned even
    /// if it is null, so a locked gate may report no reason.
    /// </summary>
    public static string? ConfigureBlockReason(
        bool hasConfigurePermission,
        bool engineeringLocked,
        string? mutationBlockReason,
        IStringLocalizer text) =>
        engineeringLocked
            ? mutationBlockReason
            : hasConfigurePermission ? null : ConfigureDenied(text);

    /// <summary>
    /// This mirrors ConfigureBlockReason: a read-only station reports the caller's reason before
    /// any permission check.
    /// </summary>
    public static string? OperateBlockReason(
        bool hasOperatePermission,
        bool stationReadOnly,
        string? mutationBlockReason,
        IStringLocalizer text) =>
        stationReadOnly
            ? mutationBlockReason
            : hasOperatePermission ? null : OperateDenied(text);
}
