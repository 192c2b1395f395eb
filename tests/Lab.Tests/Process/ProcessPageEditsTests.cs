/*
 * Builds the ProcessWorkspaceState from a started station's container through ActivatorUtilities,
 * passing only the action feed by hand. It checks the page's edits by reading back through the
 * model repository and the dashboard service. Removing a procedure must clear every unit
 * automation reference to it. A new model screen must be a dashboard tied to its model and found
 * in the tree until removed. An automation source's data type decides whether it may feed a text
 * metadata field.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;
using static Lab.Tests.Process.ProcessWorkspaceTests;

namespace Lab.Tests.Process;

/// <summary>
/// The workspace edits the Process page and its panels ask for, on the workspace as the program builds it from the
/// station's container; the action feed the launcher supplies is a recording one.
/// </summary>
public sealed class ProcessPageEditsTests : IAsyncLifetime
{
    private StationHost _station = null!;
    private ProcessWorkspaceState _workspace = null!;

    public async Task InitializeAsync()
    {
        _station = await StationHost.StartAsync();
        // ActivatorUtilities resolves the other constructor parameters from the container. The
        // explicit argument fills the IActionFeed parameter, and the cast gives it exactly that
        // type.
        _workspace = ActivatorUtilities.CreateInstance<ProcessWorkspaceState>(_station.Services, (IActionFeed)new RecordingFeed());
    }

    public async Task DisposeAsync()
    {
        // The workspace is disposed before the station whose services it uses.
        _workspace.Dispose();
        await _station.DisposeAsync();
    }

    private async Task<IReadOnlyList<ProcessModel>> StoredAsync()
    {
        // Each read gets a new async scope, so the repository reports what was stored, separate
        // from the workspace's in-memory model.
        await using var scope = _station.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().GetAllAsync();
    }

    private Task<IReadOnlyList<DashboardDefinition>> DashboardsAsync() =>
        _station.Services.GetRequiredService<IDashboardService>().GetDashboardsAsync();

    [Fact]
    public async Task A_removed_procedure_leaves_no_unit_automation_choosing_it()
    {
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;
        var procedure = (await _workspace.AddProcedureAsync(model))!;
        // Both the fixed choice and a code-1 selection point at the procedure, so the removal has
        // two references to clear.
        var automation = (await _workspace.AddUnitAsync(model)).EnsureAutomation();
        automation.FixedProcedureId = procedure.Id;
        automation.ProcedureSelections.Add(new UnitAutomationProcedureSelection { AutomationId = automation.Id, Code = 1, ProcedureId = procedure.Id });
        // The model is saved first, so the removal acts on stored references.
        Assert.True(await _workspace.TrySaveModelAsync(model));

        await _workspace.RemoveProcedureAsync(model, procedure);

        // Read back from the store: the procedure is gone and both references are cleared, while
        // the unit and its automation remain.
        var stored = Assert.Single(await StoredAsync());
        Assert.Empty(stored.Procedures);
        var unit = Assert.Single(stored.Units);
        Assert.Null(unit.Automation!.FixedProcedureId);
        Assert.Empty(unit.Automation.ProcedureSelections);
    }

    [Fact]
    public async Task A_new_model_dashboard_is_drawn_under_its_model_until_it_is_removed()
    {
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;

        var node = await _workspace.NewModelScreenAsync(model);

        Assert.Equal(model.Id, Assert.Single(await DashboardsAsync()).ModelId);
        // Assert.Same requires the lookup to return the very node that NewModelScreenAsync
        // returned, not an equal copy.
        Assert.Same(node, _workspace.FindModelScreenNode(node!.Screen!.Id));
        await _workspace.RemoveModelScreenAsync(node.Screen);
        // Removing the screen deletes the dashboard and drops its node from the tree.
        Assert.Empty(await DashboardsAsync());
        Assert.Null(_workspace.FindModelScreenNode(node.Screen.Id));
    }

    [Theory]
    [InlineData(ApplicationDataType.Integer, true)]
    [InlineData(ApplicationDataType.DateTime, true)]
    [InlineData(ApplicationDataType.Image, false)]
    [InlineData(null, false)]
    public void A_text_metadata_field_takes_plain_values_only(ApplicationDataType? type, bool compatible) =>
        Assert.Equal(compatible, new AutomationSourceChoice("tag:x", "x", Guid.NewGuid(), null, type, true, false).IsMetadataCompatible);
}
