namespace Lab.Desktop.Web.Components.Users;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;
/// <summary>
/// The display order of the station roles — the one order every page agrees on, so a row never
/// moves between a page and its own confirmation dialogs.
/// </summary>
public static class RoleOrder
{
    /// <summary>
    /// The roles ordered for display: the built-in pair (Admin, then the anonymous role) first, then the station's own roles; each
    /// group alphabetical for the signed-in language.
    /// </summary>
    public static IReadOnlyList<LocalRole> Of(IEnumerable<LocalRole> roles, IStringLocalizer text)
    {
        // Comparison follows the UI culture and ignores case, so the same roles sort the same way
        // wherever this runs under one language.
        StringComparer compare = StringComparer.Create(System.Globalization.CultureInfo.CurrentUICulture, ignoreCase: true);

        List<LocalRole> ordered = [];
        // Rank splits the built-in pair from the rest; names order only within a rank, so the anonymous role
        // stays second whatever its localized name.
        ordered.AddRange(roles
            .OrderBy(Rank)
            .ThenBy(r => FactoryRoleText.NameOf(r, text), compare));
        return ordered;
    }

    // 0 Admin, 1 the anonymous role, 2 every customized role in name order.
    private static int Rank(LocalRole role) => role.Kind switch
    {
        LocalRoleKind.Admin => 0,
        LocalRoleKind.Anonymous => 1,
        _ => 2,
    };
}
