using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using static Lab.Tests.Process.ProcessWorkspaceTests;

namespace Lab.Tests.Process;

/// <summary>The workspace edits the Process page and its panels ask for, over the station's own model store.</summary>
public sealed class ProcessPageEditsTests : IAsyncLifetime
{
    private readonly DatabaseHost _db = new();
    private readonly List<DashboardDefinition> _dashboards = [];
    private ServiceProvider _services = null!;
    private ProcessWorkspaceState _workspace = null!;

    public async Task InitializeAsync()
    {
        await _db.MigrateAsync();
        _services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        _workspace = new ProcessWorkspaceState(
            Stand<IProcessService>.Create(new()
            {
                ["SaveModelAsync"] = args => StoreAsync((ProcessModel)args[0]!),
                ["GetModelsAsync"] = _ => StoredAsync(),
            }),
            Stand<ICommunicationService>.Create(), Stand<ILogicRuntime>.Create(), Stand<IActionFeed>.Create(),
            Stand<IReportTemplateService>.Create(), Stand<IProcessLabelService>.Create(), Stand<IDeclaredFolderService>.Create(),
            Stand<IDashboardService>.Create(new()
            {
                ["GetDashboardsAsync"] = _ => Task.FromResult<IReadOnlyList<DashboardDefinition>>(_dashboards.ToList()),
                ["SaveDashboardAsync"] = args => { _dashboards.Add((DashboardDefinition)args[0]!); return Task.CompletedTask; },
                ["DeleteDashboardAsync"] = args => { _dashboards.RemoveAll(d => d.Id == (Guid)args[0]!); return Task.CompletedTask; },
            }),
            _services.GetRequiredService<IStringLocalizer<ProcessStrings>>(),
            _services.GetRequiredService<IStringLocalizer<SharedStrings>>());
    }

    public async Task DisposeAsync()
    {
        _workspace.Dispose();
        await _services.DisposeAsync();
        await _db.DisposeAsync();
    }

    private async Task StoreAsync(ProcessModel model)
    {
        await using var scope = _db.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().SaveAsync(model);
    }

    private async Task<IReadOnlyList<ProcessModel>> StoredAsync()
    {
        await using var scope = _db.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().GetAllAsync();
    }

    [Fact]
    public async Task A_removed_procedure_leaves_no_unit_automation_choosing_it()
    {
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;
        var procedure = (await _workspace.AddProcedureAsync(model))!;
        var automation = (await _workspace.AddUnitAsync(model)).EnsureAutomation();
        automation.FixedProcedureId = procedure.Id;
        automation.ProcedureSelections.Add(new UnitAutomationProcedureSelection { AutomationId = automation.Id, Code = 1, ProcedureId = procedure.Id });
        Assert.True(await _workspace.TrySaveModelAsync(model));

        await _workspace.RemoveProcedureAsync(model, procedure);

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

        Assert.Equal(model.Id, Assert.Single(_dashboards).ModelId);
        Assert.Same(node, _workspace.FindModelScreenNode(node!.Screen!.Id));
        await _workspace.RemoveModelScreenAsync(node.Screen);
        Assert.Empty(_dashboards);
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
