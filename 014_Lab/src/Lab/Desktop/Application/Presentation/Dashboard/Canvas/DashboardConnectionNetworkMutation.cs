namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

using Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>Changes one dashboard's connection-network graph without also carrying its component layout.</summary>
public sealed record DashboardConnectionNetworkMutation(
    IReadOnlyList<DashboardConnectionNetwork> Upserts,
    IReadOnlyList<DashboardConnectionNetworkRemoval> Removals);
