using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class DemoSeeder
{
    /// <summary>
    /// Signs out the current session, withdraws the local identities and seals the
    /// administrator, so every visitor is the walk-up identity.
    /// </summary>
    private async Task PublishPublicProfileAsync(CancellationToken cancellationToken)
    {
        await localUserSession.SignOutAsync(cancellationToken);
        var withdrawn = 0;
        // The list is copied before deleting, so removing users does not change the collection
        // being enumerated. A user of the anonymous role is kept because it is the walk-up identity
        // every visitor uses.
        foreach (var user in localUserService.Users.Where(u => u.RoleId != FactoryRoles.AnonymousRoleId).ToList())
        {
            await localUserService.DeleteUserAsync(user.Id, cancellationToken);
            withdrawn++;
        }

        // The administrator is ensured and saved with the admin role before sealing, so the sealed
        // account always exists and keeps that role.
        var administrator = await localUserService.EnsureMasterAdminAsync("Station administrator", cancellationToken);
        await localUserService.SaveUserAsync(administrator.Id, "Station administrator", FactoryRoles.AdminRoleId, cancellationToken);
        await localUserService.SealMasterAsync(cancellationToken);
        AppLog.For(LogSource.App).Information(
            "Published demo: {Withdrawn} local identities withdrawn and the administrator sealed, so every visitor is the walk-up identity",
            withdrawn);
    }
}
