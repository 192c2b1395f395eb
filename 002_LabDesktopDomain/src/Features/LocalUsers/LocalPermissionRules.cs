using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// Pure rules over <see cref="LocalPermission"/> masks.
///
/// <para>
/// <b>Flags are a storage layout, not a public contract:</b> the member set and
/// the bit positions may change. Callers consult only the members published
/// here, never the raw bits. <see cref="DependentsOf"/> is the inverse view of
/// <see cref="PrerequisiteOf"/>.
/// </para>
/// </summary>
public static class LocalPermissionRules
{
    /// <summary>
    /// Declared first because the mask properties below call Normalize while the class initializes,
    /// in textual order, and would find this map null if it came later. Each key names one direct
    /// prerequisite; chains such as ProcessManage to ProcessEditRecipes to ProcessRun to
    /// ProcessView are left for Normalize to follow.
    /// </summary>
    private static readonly IReadOnlyDictionary<LocalPermission, LocalPermission> PrerequisiteMap =
        new Dictionary<LocalPermission, LocalPermission>
        {
            [LocalPermission.DashboardOperate] = LocalPermission.DashboardView,
            [LocalPermission.DashboardEdit] = LocalPermission.DashboardView,
            [LocalPermission.ConnectorCalibrate] = LocalPermission.ConnectorView,
            [LocalPermission.ConnectorConfigure] = LocalPermission.ConnectorView,
            [LocalPermission.ProcessRun] = LocalPermission.ProcessView,
            [LocalPermission.ProcessEditRecipes] = LocalPermission.ProcessRun,
            [LocalPermission.ProcessManage] = LocalPermission.ProcessEditRecipes,
            [LocalPermission.HistoriesExport] = LocalPermission.HistoriesView,
            [LocalPermission.HistoriesManage] = LocalPermission.HistoriesView,
            [LocalPermission.LogicConfigure] = LocalPermission.LogicView,
            [LocalPermission.LogicOperate] = LocalPermission.LogicView,
            [LocalPermission.RemoteAccessConfigure] = LocalPermission.RemoteAccessView,
        };

    /// <summary>Every permission the station has. Adding one receives it.</summary>
    public static LocalPermission All { get; } = ComputeAll();

    /// <summary>
    /// The least any normalized mask carries; <see cref="Normalize"/> always
    /// adds it.
    /// </summary>
    public const LocalPermission Floor = LocalPermission.DashboardView;

    /// <summary>The permission reserved to station administrators.</summary>
    public const LocalPermission AdminOnly = LocalPermission.UsersManage;

    /// <summary>
    /// What a station administrator holds. The admin carries everything, so it
    /// equals <see cref="All"/>.
    /// </summary>
    public static LocalPermission AdminMask => All;

    /// <summary>The rights a station operator starts a new custom role with.</summary>
    public static LocalPermission NewRoleMask { get; } =
        Normalize(LocalPermission.DashboardView | LocalPermission.ReportsSend);

    /// <summary>The read-only Viewer's rights.</summary>
    public static LocalPermission ViewerMask { get; } = Normalize(
        LocalPermission.DashboardView |
        LocalPermission.ConnectorView |
        LocalPermission.ProcessView |
        LocalPermission.HistoriesView |
        LocalPermission.LogicView |
        LocalPermission.ValidationView |
        LocalPermission.RemoteAccessView |
        LocalPermission.EventsView |
        LocalPermission.RemoteAccess |
        LocalPermission.ReportsSend);

    /// <summary>The Operator's rights; starts from <see cref="ViewerMask"/>.</summary>
    public static LocalPermission OperatorMask { get; } = Normalize(
        ViewerMask |
        LocalPermission.DashboardOperate |
        LocalPermission.LogicOperate |
        LocalPermission.ProcessRun);

    /// <summary>The Maintainer's rights; starts from <see cref="OperatorMask"/>.</summary>
    public static LocalPermission MaintainerMask { get; } = Normalize(
        OperatorMask |
        LocalPermission.ConnectorCalibrate |
        LocalPermission.ConnectorConfigure |
        LocalPermission.RemoteAccessConfigure |
        LocalPermission.HistoriesExport |
        LocalPermission.HistoriesManage);

    /// <summary>The Developer's rights; starts from <see cref="MaintainerMask"/>.</summary>
    public static LocalPermission DeveloperMask { get; } = Normalize(
        MaintainerMask |
        LocalPermission.DashboardEdit |
        LocalPermission.LogicConfigure |
        LocalPermission.ProcessManage);

    /// <summary>Not signed in: everything except the station secrets and user management.</summary>
    public static LocalPermission AnonymousMask { get; } =
        All
        & ~LocalPermission.SettingsChange
        & ~LocalPermission.UsersManage;

    /// <summary>
    /// ORs every declared member, so a new enum member joins All, AdminMask and AnonymousMask with
    /// no edit here.
    /// </summary>
    static LocalPermission ComputeAll()
    {
        var all = LocalPermission.None;
        foreach (var permission in Enum.GetValues<LocalPermission>())
        {
            all |= permission;
        }

        return all;
    }

    /// <summary>
    /// Adds <see cref="Floor"/> and closes <paramref name="mask"/> under the
    /// prerequisite relation, so a stored or hand-built mask is stable from
    /// then on.
    /// </summary>
    public static LocalPermission Normalize(LocalPermission mask)
    {
        // An empty mask still carries the floor.
        mask |= LocalPermission.DashboardView;

        LocalPermission before;
        // One pass may meet a dependent before the step that adds it, so passes repeat until
        // nothing changes. ProcessManage alone becomes ProcessManage, ProcessEditRecipes,
        // ProcessRun, ProcessView and DashboardView. The loop ends because the mask only gains
        // bits.
        do
        {
            before = mask;
            foreach (var (dependent, prerequisite) in PrerequisiteMap)
            {
                if (mask.HasFlag(dependent))
                {
                    mask |= prerequisite;
                }
            }
        }
        while (mask != before);

        return mask;
    }

    /// <summary>
    /// What <paramref name="role"/> carries: its stored mask closed under its
    /// own prerequisites; a missing role carries only <see cref="Floor"/>.
    /// </summary>
    public static LocalPermission PermissionsOf(LocalRole? role)
    {
        // A null role gets the floor rather than None, the same result as Normalize(None).
        return role is null ? LocalPermission.DashboardView : Normalize(role.Permissions);
    }

    /// <summary>What must be held alongside <paramref name="permission"/>; <see cref="LocalPermission.None"/> for one that stands alone.</summary>
    public static LocalPermission PrerequisiteOf(LocalPermission permission)
    {
        // One level only. PrerequisiteOf(ProcessManage) is ProcessEditRecipes, not ProcessView;
        // use Normalize for the full closure.
        return PrerequisiteMap.TryGetValue(permission, out var prerequisite)
            ? prerequisite
            : LocalPermission.None;
    }

    /// <summary>
    /// What is lost with <paramref name="permission"/>; empty for one nothing
    /// else needs. Derived from the same map as <see cref="PrerequisiteOf"/>, so
    /// the two cannot drift.
    /// </summary>
    public static IReadOnlyList<LocalPermission> DependentsOf(LocalPermission permission)
    {
        // Direct dependents only: ProcessView yields ProcessRun but not ProcessManage. A new list
        // is built on every call.
        return PrerequisiteMap
            .Where(kv => kv.Value == permission)
            .Select(kv => kv.Key)
            .ToList();
    }

    /// <summary>
    /// A role an admin may remove. Built-ins are the seed, so they stay.
    /// </summary>
    public static bool IsDeletable(LocalRoleKind kind) => kind == LocalRoleKind.Custom;

    /// <summary>
    /// A role whose rights can be changed. The station administrator's rights
    /// are not editable.
    /// </summary>
    public static bool ArePermissionsEditable(LocalRoleKind kind) => kind != LocalRoleKind.Admin;

    /// <summary>
    /// A role an admin may rename. The built-ins keep their names.
    /// </summary>
    public static bool IsRenamable(LocalRoleKind kind) => kind == LocalRoleKind.Custom;
}
