/*
 * Drops the anonymous role from a role list, then uses the remaining roles to build localized rows
 * in RoleOrder's order, to pick a default role id, and to word the feed message after a user is
 * added.
 */
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

public static class AssignableRoles
{
    /// <summary>
    /// The anonymous role is left out (it cannot be assigned). The order comes from RoleOrder, and each row carries localized
    /// text.
    /// </summary>
    public static IReadOnlyList<LocalRoleRow> Of(IReadOnlyList<LocalRole> roles, IStringLocalizer text)
    {
        var rows = new List<LocalRoleRow>();
        rows.AddRange(RoleOrder.Of(Assignable(roles), text).Select(r =>
            new LocalRoleRow(r.Id, FactoryRoleText.NameOf(r, text), r.IsBuiltIn, StationReach.Of(r.Permissions, text), FactoryRoleText.DescriptionOf(r, text))));
        return rows.AsReadOnly();
    }

    private static IEnumerable<LocalRole> Assignable(IReadOnlyList<LocalRole> roles)
        => roles.Where(r => r.Kind != LocalRoleKind.Anonymous);

    /// <summary>
    /// Prefers the operator role, then the first non-admin role, then whatever is left; with no
    /// assignable roles, such as an empty list or only the anonymous role, it still returns the
    /// admin id.
    /// </summary>
    public static Guid DefaultFor(IReadOnlyList<LocalRole> roles)
    {
        var choices = Assignable(roles).ToList();
        var chosen = choices.FirstOrDefault(r => r.Id == FactoryRoles.OperatorRoleId)
                     ?? choices.FirstOrDefault(r => r.Id != FactoryRoles.AdminRoleId)
                     ?? choices.FirstOrDefault();
        return chosen?.Id ?? FactoryRoles.AdminRoleId;
    }

    /// <summary>
    /// A null role gives a message without a role name, and admin-kind roles get their own message
    /// key.
    /// </summary>
    public static string CreationReport(string displayName, LocalRole? role, IStringLocalizer text)
        => role is null ? text["Feed_UserAdded", displayName]
           : role.Kind == LocalRoleKind.Admin ? text["Feed_UserAddedAsAdmin", displayName, FactoryRoleText.NameOf(role, text)]
           : text["Feed_UserAddedInRole", displayName, FactoryRoleText.NameOf(role, text)];
}
