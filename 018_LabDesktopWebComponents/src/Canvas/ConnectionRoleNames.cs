using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// Maps the language-neutral directional roles from the domain model to their
/// localized display names for the Web presentation layer.
/// </summary>
internal static class ConnectionRoleNames
{
    /// <summary>
    /// Any role other than Input or Output, including values outside the enum, is shown as
    /// bidirectional, so a newly added role needs its own arm here.
    /// </summary>
    public static string For(DashboardConnectionRole role, IStringLocalizer text)
    {
        // Only the localizer is checked; the role is a value type and cannot be null.
        ArgumentNullException.ThrowIfNull(text);
        return role switch
        {
            DashboardConnectionRole.Input   => text["Conn_RoleInput"],
            DashboardConnectionRole.Output  => text["Conn_RoleOutput"],
            _                               => text["Conn_RoleBidirectional"],
        };
    }
}
