using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

using System.Linq;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// One named policy per <see cref="LocalPermission"/> flag, all keyed on the single
/// authenticated circuit identity. Callers write
/// <c>[Authorize(Policy = nameof(LocalPermission.UsersManage))]</c> and the compiler
/// stops a typo from compiling.
/// </summary>
public static class WebAuthorization
{
    public const string AuthenticationType = "FentatiaWebCircuit";
    public const string PermissionClaim = "fentatia:permission";

    /// <summary>Every flag under the <see cref="LocalPermission.ProcessView"/> mantle — the Process workspace gate.</summary>
    public const string ProcessWorkspacePolicy = "ProcessWorkspace";

    public const string WelcomePolicy = "Welcome";

    public static IServiceCollection AddWebAuthorization(this IServiceCollection services, bool visitorShowcase) =>
        services.AddAuthorization(options =>
        {
            foreach (var permission in Enum.GetValues<LocalPermission>())
            {
                if (permission is not LocalPermission.None)
                {
                    // Each policy is named after the flag's ToString, which matches the claim
                    // values written by WebAuthenticationStateProvider. Renaming a flag renames
                    // both the policy and the claim.
                    options.AddPolicy(permission.ToString(), policy => policy
                        .RequireAuthenticatedUser()
                        .RequireClaim(PermissionClaim, permission.ToString()));
                }
            }

            // RequireClaim with several values passes when any one of them is present.
            // HistoriesView alone is enough to open the Process workspace.
            options.AddPolicy(ProcessWorkspacePolicy, policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim(PermissionClaim,
                    nameof(LocalPermission.ProcessView),
                    nameof(LocalPermission.ProcessRun),
                    nameof(LocalPermission.ProcessEditRecipes),
                    nameof(LocalPermission.ProcessManage),
                    nameof(LocalPermission.HistoriesView)));

            // The landing page admits any of the bits its route table grants.
            options.AddPolicy(WelcomePolicy, policy =>
            {
                policy.RequireAuthenticatedUser();
                // The route table is read once, while the policy is being built, so a change to
                // visitorShowcase needs the services to be registered again.
                var admitting = Application.Shell.WelcomeEntry.RoutePermissions(visitorShowcase);
                // When the route table grants no bits, any authenticated user passes. RequireClaim
                // with an empty value list would accept any value of the claim instead.
                if (admitting is not LocalPermission.None)
                {
                    policy.RequireClaim(
                        PermissionClaim,
                        Enum.GetValues<LocalPermission>()
                            .Where(c => c is not LocalPermission.None && admitting.HasFlag(c))
                            .Select(c => c.ToString()));
                }
            });
        });
}
