/*
 * Turns a station permission mask into a level per area and into short localized text. Of builds
 * six AreaReach entries through Rung, which walks each area's rungs from the highest down and
 * keeps the first one the mask touches. PostureOf and SummaryOf then count the areas at level 2 or
 * above to choose their text.
 */
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// What a station mask reaches, area by area. The first rung whose flags the mask
/// holds, checked from the highest down, is the area's level.
/// </summary>
public static class StationReach
{
    /// <summary>
    /// The top rung level. PostureOf also uses it as the number of raised areas at which the
    /// station counts as open.
    /// </summary>
    public const int MaxLevel = 3;

    /// <summary>
    /// Rung order matters because the first match wins. For Process, EditRecipes is checked before
    /// Run, so a mask holding both shows EditRecipes.
    /// </summary>
    public static IReadOnlyList<AreaReach> Of(LocalPermission mask, IStringLocalizer text) =>
    [
        Rung(text, "Dashboard", mask, (LocalPermission.DashboardEdit, 3, "Edit"),
            (LocalPermission.DashboardOperate, 2, "Operate"),
            (LocalPermission.DashboardView, 1, "View")),
        Rung(text, "Connector", mask, (LocalPermission.ConnectorConfigure, 3, "Configure"),
            (LocalPermission.ConnectorCalibrate, 2, "Calibrate"),
            (LocalPermission.ConnectorView, 1, "View")),
        Rung(text, "Process", mask, (LocalPermission.ProcessManage, 3, "Manage"),
            (LocalPermission.ProcessEditRecipes, 2, "EditRecipes"),
            (LocalPermission.ProcessRun, 2, "Run"), (LocalPermission.ProcessView, 1, "Look")),
        Rung(text, "Histories", mask, (LocalPermission.HistoriesManage, 3, "Manage"),
            (LocalPermission.HistoriesExport, 2, "Export"),
            (LocalPermission.HistoriesView | LocalPermission.HistoriesView, 1, "View")),
        Rung(text, "Logic", mask, (LocalPermission.LogicConfigure, 3, "Configure"),
            (LocalPermission.LogicOperate, 2, "Operate"), (LocalPermission.LogicView, 1, "View")),
        Rung(text, "System", mask, (LocalPermission.UsersManage, 3, "ManageUsers"),
            (LocalPermission.SettingsChange | LocalPermission.SettingsChange, 2, "Settings"),
            (LocalPermission.RemoteAccessConfigure, 2, "Configure"),
            (LocalPermission.EventsView, 1, "Events"),
            (LocalPermission.RemoteAccess, 1, "Remote")),
    ];

    public static StationPosture PostureOf(IReadOnlyList<AreaReach> reach, IStringLocalizer text)
    {
        // Example: levels 3, 2, 1, 0, 0, 1 give raised = 2. That is below 3 and not zero, so the
        // badge is Restricted, filled with 2 and 6.
        var raised = reach.Count(a => a.Level >= 2);
        var total = reach.Count;
        return raised >= MaxLevel
            ? new(text["Posture_Open"], text["Posture_OpenDetail", raised, total])
            : raised is 0
                ? new(text["Posture_ViewOnly"], text["Posture_ViewOnlyDetail"])
                : new(text["Posture_Restricted"], text["Posture_RestrictedDetail", raised, total]);
    }

    public static string SummaryOf(IReadOnlyList<AreaReach> reach, IStringLocalizer text)
    {
        var raised = reach.Count(a => a.Level >= 2);
        if (raised > 0)
        {
            return text["Reach_CanChange", raised, reach.Count];
        }

        // Reached only when no area is at level 2 or above. Any level-1 area means view only; all
        // zeros mean no access.
        return reach.Any(static a => a.Level >= 1)
            ? text["Reach_ViewOnly"] : text["Reach_NoAccess"];
    }

    private static AreaReach Rung(IStringLocalizer text, string areaKey, LocalPermission mask,
        params (LocalPermission Flags, int Level, string RungKey)[] rungs)
    {
        var area = (string)text["Area_" + areaKey];
        foreach (var (flags, level, rungKey) in rungs)
        {
            // Sharing any one flag is enough, so a rung built from several flags matches on a
            // partial overlap.
            if ((mask & flags) != 0)
            {
                return new(area, level, (string)text["Rung_" + rungKey]);
            }
        }

        // No rung overlapped the mask, so the area gets level 0.
        return new(area, 0, text["Rung_NoAccess"]);
    }
}
