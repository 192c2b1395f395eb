/*
 * Builds the permission catalogue as a new list on every call to All, reading each entry's wording
 * from the localizer in the caller's current language. Each entry goes through Entry, which pairs
 * a LocalPermission with a plain group key and three localized strings. Entries that share a group
 * key sit next to each other. Consumers that group rows by first appearance, such as the role
 * editor's BuildGroups, therefore get groups and rows in this list's order.
 */
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     Every permission, named in operator language and grouped by what it governs — the catalogue the
///     role editor reads. The wording lives in the string table and is read where an operator reads it.
/// </summary>
public static class LocalPermissionCatalog
{
    /// <summary>The permissions in catalogue order, each with where it sits and what it is called.</summary>
    public static IReadOnlyList<PermissionInfo> All(IStringLocalizer text) =>
        [
            Entry(text, LocalPermission.DashboardView, "Dashboard", "DashboardView"),
            Entry(text, LocalPermission.DashboardOperate, "Dashboard", "DashboardOperate"),
            Entry(text, LocalPermission.DashboardEdit, "Dashboard", "DashboardEdit"),
            Entry(text, LocalPermission.ConnectorView, "Connector", "ConnectorView"),
            Entry(text, LocalPermission.ConnectorCalibrate, "Connector", "ConnectorCalibrate"),
            Entry(text, LocalPermission.ConnectorConfigure, "Connector", "ConnectorConfigure"),
            Entry(text, LocalPermission.ProcessView, "Process", "ProcessView"),
            Entry(text, LocalPermission.ProcessRun, "Process", "ProcessRun"),
            Entry(text, LocalPermission.ProcessEditRecipes, "Process", "ProcessEditRecipes"),
            Entry(text, LocalPermission.ProcessManage, "Process", "ProcessManage"),
            Entry(text, LocalPermission.HistoriesView, "Histories", "HistoriesView"),
            Entry(text, LocalPermission.HistoriesExport, "Histories", "HistoriesExport"),
            Entry(text, LocalPermission.HistoriesManage, "Histories", "HistoriesManage"),
            Entry(text, LocalPermission.LogicView, "Logic", "LogicView"),
            Entry(text, LocalPermission.LogicConfigure, "Logic", "LogicConfigure"),
            Entry(text, LocalPermission.LogicOperate, "Logic", "LogicOperate"),
            Entry(text, LocalPermission.ValidationView, "Validation", "ValidationView"),
            Entry(text, LocalPermission.EventsView, "System", "EventsView"),
            Entry(text, LocalPermission.SettingsChange, "System", "SettingsChange"),
            Entry(text, LocalPermission.AgentManage, "System", "AgentManage"),
            Entry(text, LocalPermission.RemoteAccessView, "System", "RemoteAccessView"),
            Entry(text, LocalPermission.RemoteAccessConfigure, "System", "RemoteAccessConfigure"),
            Entry(text, LocalPermission.UsersManage, "System", "UsersManage"),
            Entry(text, LocalPermission.RemoteAccess, "System", "RemoteAccess"),
            Entry(text, LocalPermission.ReportsSend, "System", "ReportsSend")
        ];

    /// <summary>
    /// Derives every lookup key from the two plain key strings. For example, "Dashboard" and
    /// "DashboardView" read "Group_Dashboard", "Perm_DashboardView" and "Perm_DashboardView_What".
    /// The group key itself is also kept in the entry beside the translated group name. Grouping
    /// can then compare the fixed key rather than translated text, which may differ by language or
    /// repeat across groups.
    /// </summary>
    private static PermissionInfo Entry(
        IStringLocalizer text, LocalPermission permission, string groupKey, string key) =>
        new(permission, groupKey, text["Group_" + groupKey], text["Perm_" + key], text["Perm_" + key + "_What"]);
}
