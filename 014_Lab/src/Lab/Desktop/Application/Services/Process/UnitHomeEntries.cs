using System.Linq;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// The unit-dashboard entries a ProcessView realises — its Layout.View
/// LayoutComponents and its Layout.Screen LayoutModuleEmbeddings —
/// structurally: each carries the span-bound entry together with the
/// model, unit and screen the view declares.
/// </summary>
public sealed record UnitHomeEntries(
    IReadOnlyList<UnitHomeView> Views,
    IReadOnlyList<UnitHomeScreen> Screens)
{
    /// <summary>Every entry, view-declared then screen-declared.</summary>
    public IEnumerable<DashboardDefinition> All => Views.Select(static view => view.Entry)
        .Concat(Screens.Select(static screen => screen.Entry));
}

/// <param name="Entry">The span-bound LayoutComponent entry.</param>
/// <param name="Model">The model the view declares for its screens.</param>
/// <param name="Unit">The unit the view declares for its screens.</param>
/// <param name="Screen">The identity the view declares for the entry.</param>
public sealed record UnitHomeScreen(
    DashboardDefinition Entry,
    ProcessModel Model,
    Unit Unit,
    DashboardDefinition Screen);

/// <param name="Entry">The span-bound LayoutComponent view entry.</param>
/// <param name="Model">The model the view declares.</param>
/// <param name="Unit">The unit the view declares.</param>
/// <param name="View">The identity the view declares for the entry.</param>
/// <param name="Screens">The LayoutModuleEmbedding screen entries the view's layout spans.</param>
public sealed record UnitHomeView(
    DashboardDefinition Entry,
    ProcessModel Model,
    Unit Unit,
    ProcessView View,
    IReadOnlyList<DashboardDefinition> Screens);
