using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// Adds the sample factory on top of whatever is already stored: users for each role,
/// dashboards and the served OPC UA rows. It is addressed by stable ids, so seeding again
/// updates the same rows rather than duplicating them.
/// </summary>
public sealed partial class DemoSeeder
{
    /// <summary>
    /// Deletes every stored dashboard and states the sample's screens for the given units
    /// in their place, returning the ids of the screens it stated.
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>> FilterExistingIdsAsync(IReadOnlyList<Guid> unitIds, CancellationToken cancellationToken)
    {
        // Every stored dashboard is deleted, including ones not made by the sample.
        var existing = await dashboardService.GetDashboardsAsync(cancellationToken);
        foreach (var dashboard in existing)
            await dashboardService.DeleteDashboardAsync(dashboard.Id, cancellationToken);

        var built = new List<Guid>();
        foreach (var dashboard in sampleContent.BuildScreens(unitIds))
        {
            await sampleContent.ReplaceScreenAsync(dashboard, cancellationToken);
            built.Add(dashboard.Id);
        }
        return built;
    }

    // --- users --------------------------------------------------------------

    /// <summary>
    /// Sets what the anonymous role may do for the given mode. A published demo seeds its
    /// reports; otherwise the sample users are stated and the master admin is signed in.
    /// Returns the roles the sample is handed to.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> ResolveSeedIdsAsync(DemoSeedMode mode, CancellationToken cancellationToken)
    {
        // Roles are loaded only when none are present yet, so FindRole can see the anonymous role
        // on a first run.
        if (localUserService.Roles.Count == 0)
            await localUserService.InitializeAsync(cancellationToken);

        // With no anonymous role stored, its permissions are left untouched and seeding carries
        // on.
        var anonymous = localUserService.FindRole(FactoryRoles.AnonymousRoleId);
        if (anonymous is not null)
        {
            // OperateDashboards is always masked out first, so a non-published seed strips it even
            // if ViewerMask grants it; only the published mode adds it back.
            var permissions = LocalPermissionRules.ViewerMask & ~LocalPermission.DashboardOperate;
            if (mode == DemoSeedMode.Published)
                permissions |= LocalPermission.DashboardOperate;
            await localUserService.SaveRoleAsync(anonymous.Id, anonymous.Name, permissions, null, cancellationToken);
        }

        if (mode == DemoSeedMode.Published)
        {
            await SeedReportsAsync(cancellationToken);
        }
        else
        {
            // The master admin is ensured before the sample users so that its id is known for the
            // sign-in at the end.
            var masterAdmin = await localUserService.EnsureMasterAdminAsync("Ada · administrator", cancellationToken);
            // Fixed scenario numbers 501 to 504 give each sample user a stable id, so seeding
            // again saves the same users.
            await localUserService.SaveUserAsync(SimulatedTags.ScenarioGuid(501), "Ola · operator", FactoryRoles.OperatorRoleId, cancellationToken);
            await localUserService.SaveUserAsync(SimulatedTags.ScenarioGuid(502), "Vera · viewer", FactoryRoles.ViewerRoleId, cancellationToken);
            await localUserService.SaveUserAsync(SimulatedTags.ScenarioGuid(503), "Mia · maintainer", FactoryRoles.MaintainerRoleId, cancellationToken);
            await localUserService.SaveUserAsync(SimulatedTags.ScenarioGuid(504), "Dora · developer", FactoryRoles.DeveloperRoleId, cancellationToken);
            await localUserSession.SignInAsync(masterAdmin.Id, null, cancellationToken);
        }

        // A published demo also hands the sample to the anonymous role; otherwise only operator,
        // maintainer and developer get it.
        if (mode == DemoSeedMode.Published)
            return [FactoryRoles.AnonymousRoleId, FactoryRoles.OperatorRoleId, FactoryRoles.MaintainerRoleId, FactoryRoles.DeveloperRoleId];
        return [FactoryRoles.OperatorRoleId, FactoryRoles.MaintainerRoleId, FactoryRoles.DeveloperRoleId];
    }

    /// <summary>
    /// Withdraws served OPC UA rows the sample does not own, then adds or updates one row
    /// per sample source. A source the sample lacks is logged and skipped.
    /// </summary>
    private async Task SyncServedListAsync(CancellationToken cancellationToken)
    {
        var rowIds = ServedSourceRows.Select(row => SimulatedTags.ScenarioGuid(row.Item1)).ToHashSet();
        var withdrawn = 0;
        // Rows whose ids are not derived from ServedSourceRows are deleted, so any served entry
        // added by hand is withdrawn on every seed.
        foreach (var entry in opcUaServedList.Entries.Where(entry => !rowIds.Contains(entry.Id)))
        {
            await opcUaServedList.DeleteEntryAsync(entry.Id, cancellationToken);
            withdrawn++;
        }

        // Ids are read after the deletions, so only rows the sample owns decide between save and
        // add; a row seen here is updated in place rather than added a second time.
        var knownIds = opcUaServedList.Entries.Select(entry => entry.Id).ToHashSet();
        var stated = 0;
        foreach (var (number, kind, source, writable) in ServedSourceRows)
        {
            // A source that cannot be resolved is skipped without counting, so the logged total
            // can be lower than the number of sample rows.
            if (ResolveServedSourceId(kind, source) is not { } sourceId)
            {
                AppLog.For(LogSource.App).Warning("Demo OPC UA list: {Kind} {Source} is not in the sample, so its row is not stated", kind, source);
                continue;
            }

            var entry = new OpcUaServedEntry { Id = SimulatedTags.ScenarioGuid(number), Writable = writable };
            entry.Bind(kind, sourceId);
            if (knownIds.Contains(entry.Id))
                await opcUaServedList.SaveEntryAsync(entry, cancellationToken);
            else
                await opcUaServedList.AddEntryAsync(entry, cancellationToken);
            stated++;
        }

        AppLog.For(LogSource.App).Information("Demo OPC UA list stated: {Stated} rows, {Withdrawn} withdrawn", stated, withdrawn);
    }
}
