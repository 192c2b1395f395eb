/*
 * Persists dashboards and their parts. GetDashboardsAsync loads all dashboards, and the save
 * methods store a whole dashboard, a dashboard after symbol geometry changes to the given
 * component ids, or only its connection networks. Component delete and restore act on one
 * component or on a batch, and Changed carries a nullable dashboard.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Domain.Features.Dashboard.Abstractions;

public interface IDashboardService
{
    event EventHandler<DashboardDefinition?>? Changed;

    Task<IReadOnlyList<DashboardDefinition>> GetDashboardsAsync(CancellationToken cancellationToken = default);

    Task SaveDashboardAsync(DashboardDefinition dashboard, CancellationToken cancellationToken = default);

    Task SaveDashboardAfterSymbolGeometryChangeAsync(
        DashboardDefinition dashboard,
        IReadOnlyCollection<Guid> componentIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Upserts and removals travel in one call, and the method returns a list of networks rather
    /// than nothing.
    /// </summary>
    Task<IReadOnlyList<DashboardConnectionNetwork>> SaveConnectionNetworksAsync(
        DashboardDefinition dashboard,
        IReadOnlyCollection<DashboardConnectionNetwork> upserts,
        IReadOnlyCollection<DashboardConnectionNetworkRemoval> removals,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteDashboardComponentAsync(DashboardDefinition dashboard, Guid componentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the components together with their terminal nodes and returns an int.
    /// </summary>
    Task<int> RestoreDashboardComponentsAsync(
        DashboardDefinition dashboard,
        IReadOnlyCollection<DashboardComponent> components,
        IReadOnlyCollection<DashboardConnectionNode> terminals,
        CancellationToken cancellationToken = default);

    Task DeleteDashboardAsync(Guid id, CancellationToken cancellationToken = default);
}
