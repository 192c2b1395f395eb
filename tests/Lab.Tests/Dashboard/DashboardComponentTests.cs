/*
 * Checks the dashboard model from creation to storage. Every catalog kind survives a detached copy
 * and resolves to its own view model, while an unknown kind falls back to a placeholder. A
 * three-way merge keeps the session's component only where the session changed it, and saved
 * chrome and manual routes read back intact. A view model's bounds go through a hook the editor
 * supplies. The database tests run over a migrated DatabaseHost and read through a fresh scope, so
 * the values come from storage rather than from the scope that saved them.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Tests.Dashboard;

public class DashboardComponentTests
{
    [Fact]
    public void EveryKindPlacedOnADashboardComesBackAsItsOwnViewModel()
    {
        var catalog = new ComponentCatalog();
        var dashboard = new DashboardDefinition { Name = "All kinds", Columns = 24, Rows = 40 };
        var row = 0;
        // Stacks each kind at its default size below the previous one: with heights 2 and 3, the
        // second starts at row 2 and the third at row 5.
        foreach (var descriptor in catalog.Components)
        {
            var component = catalog.CreateComponent(descriptor, new CellRect(0, row, descriptor.DefaultWidth, descriptor.DefaultHeight));
            row += descriptor.DefaultHeight;
            dashboard.Components.Add(component);
        }
        // Only the first component is framed, so the two asserts on the view models show that the
        // flag follows each component through the copy rather than being shared; this needs at
        // least two kinds in the catalog.
        dashboard.Components.First().ShowFrame = true;

        // The saved copy is what a page loads: same ids, its own component objects.
        var saved = dashboard.CreateDetachedCopy();
        Assert.NotSame(dashboard.Components.First(), saved.Components.First());

        var viewModels = saved.Components.Select(catalog.CreateResolvedOrPlaceholderViewModel).ToList();
        Assert.Equal(catalog.Components.Count, viewModels.Count);
        Assert.All(viewModels, vm => Assert.IsNotType<UnknownComponentViewModel>(vm));
        Assert.Equal(catalog.Components.Select(d => d.Kind), viewModels.Select(vm => vm.Descriptor.Kind));
        Assert.True(viewModels[0].ShowFrame);
        Assert.False(viewModels[1].ShowFrame);
    }

    [Fact]
    public void UnknownKindBecomesThePlaceholderInsteadOfFailingTheDashboard()
    {
        var catalog = new ComponentCatalog();
        var vm = catalog.CreateResolvedOrPlaceholderViewModel(new DashboardComponent { Kind = "FromANewerBuild" });
        Assert.IsType<UnknownComponentViewModel>(vm);
    }

    [Theory]
    [InlineData(true, false)]   // the session only switched the frame on: its version is kept
    [InlineData(false, true)]   // the session left it alone: the stored version wins
    public void MergeKeepsTheSessionsComponentOnlyWhereTheSessionChangedIt(bool sessionFramed, bool storedWins)
    {
        var baseline = new DashboardDefinition { Name = "Line" };
        var component = new DashboardComponent { Kind = ComponentCatalog.ValueKind, Caption = "Before", W = 4, H = 2 };
        baseline.Components.Add(component);

        // Working is the session's copy and stored is the copy another station saved; both start
        // from the same baseline. With the frame switched on, the session's whole component is
        // kept and the stored rename is lost. With the frame left off, working equals the
        // baseline, so the stored component, rename included, replaces it.
        var working = baseline.CreateDetachedCopy();
        working.Components.Single().ShowFrame = sessionFramed;
        var stored = baseline.CreateDetachedCopy();
        stored.Components.Single().Caption = "Renamed by another station";

        // The merge writes its result into working, which is why the asserts read from it.
        DashboardMerger.MergeDashboard(working, baseline, stored);

        var merged = working.Components.Single();
        Assert.Equal(storedWins ? "Renamed by another station" : "Before", merged.Caption);
        Assert.Equal(sessionFramed, merged.ShowFrame);
    }

    [Fact]
    public async Task SavedDashboardKeepsItsChromeAndItsManualRoute()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var dashboard = new DashboardDefinition { Name = "Air", Columns = 24, Rows = 12 };
        var symbol = new DashboardComponent { Kind = ComponentCatalog.SymbolKind, W = 4, H = 2, ShowFrame = true, ShowBackground = true };
        dashboard.Components.Add(symbol);
        // Connects the symbol's right-50 terminal at cell (4,1) to a free point at (8,1); the next
        // step routes that segment by hand through (6,1).
        var network = DashboardConnectionNetworkGraph.CreateTerminalToPointConnection(dashboard.Id,
            symbol.Id, "right-50", 4, 1, DashboardConnectionRole.Output, DashboardConnectionDirection.East, "gas", 8, 1);
        var segment = network.Segments.Single();
        network = DashboardConnectionNetworkGraph.SetManualRoute(network, segment.Id, [(6d, 1d)]);
        // Moving the free end of a manual route flags the route for adjustment and bumps its revision.
        var point = network.Nodes.Single(node => node.Kind != DashboardConnectionNodeKind.Terminal);
        network = DashboardConnectionNetworkGraph.MoveNode(network, point.Id, 8, 3);
        dashboard.ConnectionNetworks.Add(network);

        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IDashboardRepository>().SaveAsync(dashboard.CreateDetachedCopy());

        using (var scope = host.Services.CreateScope())
        {
            var read = await scope.ServiceProvider.GetRequiredService<IDashboardRepository>().GetAsync(dashboard.Id);
            Assert.NotNull(read);
            var component = Assert.Single(read.Components);
            Assert.True(component.ShowFrame && component.ShowBackground);
            var route = Assert.Single(Assert.Single(read.ConnectionNetworks).Segments);
            // After the manual route and the move, the segment is expected at revision 2, still
            // flagged for adjustment, with its one waypoint kept.
            Assert.Equal((DashboardConnectionRouteMode.Manual, 2L, true, 1), (route.RouteMode, route.Revision, route.NeedsAdjustment, route.Waypoints.Count));
        }
    }

    [Fact]
    public async Task NewDashboardWithNoGridStatedIsSavedOnTheDefaultGrid()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var service = new DashboardService(host.Services.GetRequiredService<IServiceScopeFactory>(), new ConfigurationMutationGate());

        // The editor's new-dashboard path names the dashboard and nothing else.
        var dashboard = new DashboardDefinition { Name = "New dashboard" };
        await service.SaveDashboardAsync(dashboard);

        var read = Assert.Single(await service.GetDashboardsAsync());
        Assert.Equal((24, 12), (read.Columns, read.Rows));
    }

    [Fact]
    public void BoundsAskedThroughTheEditorHookApplyOrBumpTheRevision()
    {
        var catalog = new ComponentCatalog();
        var vm = catalog.CreateResolvedOrPlaceholderViewModel(
            catalog.CreateComponent(catalog.Find(ComponentCatalog.ValueKind)!, new CellRect(0, 0, 4, 2)));
        // The editor's hook: clamp onto a 24-column grid, refuse what changes nothing.
        vm.BoundsRequested = (target, rect) =>
        {
            var clamped = DashboardLayout.Clamp(rect, 24, 12);
            if (clamped == target.Bounds) return false;
            target.ApplyBounds(clamped);
            return true;
        };

        // Trace: the component is 4 wide, so asking for X=30 clamps to X=20 and is applied, with
        // the revision left at 0. Asking for X=99 clamps to 20 again, the hook refuses because
        // nothing would change, and the view model bumps BoundsRevision to 1 while the bounds stay
        // put.
        vm.Bounds = vm.Bounds with { X = 30 };
        Assert.Equal((20, 0), (vm.Bounds.X, vm.BoundsRevision));
        vm.Bounds = vm.Bounds with { X = 99 };
        Assert.Equal((20, 1), (vm.Bounds.X, vm.BoundsRevision));
    }
}
