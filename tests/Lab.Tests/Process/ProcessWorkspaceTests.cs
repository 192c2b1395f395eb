/*
 * Tests the Process workspace and the pieces around it: saving, creating, copying and refiling
 * models, binding unit channels, diagnostics, logic usages, view samples and rendered panels.
 * Every test gets a fresh station and a ProcessWorkspaceState built from the station's container,
 * with the RecordingFeed as its action feed; both are disposed after the test. Results are checked
 * in three ways: against the stored models read through StoredAsync in a new scope, against the
 * workspace's tree walked with Below, or against HTML from Blazor components rendered with
 * PageServices. Some tests call static helpers directly with localized strings and need no
 * workspace state.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Lab.Tests.Process;

/// <summary>
/// The Process workspace as the program builds it, from the station's container over its own model store. Only the
/// action feed is the test's own: the launcher or the page's circuit supplies it, and here it records what is reported.
/// </summary>
public sealed class ProcessWorkspaceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so Reports starts empty every time.
    /// </summary>
    private readonly RecordingFeed _feed = new();
    /// <summary>
    /// Both fields are set in InitializeAsync, before any test body runs, and are released in
    /// DisposeAsync.
    /// </summary>
    private StationHost _station = null!;
    private ProcessWorkspaceState _workspace = null!;

    private IServiceProvider Services => _station.Services;
    /// <summary>
    /// The localizers are resolved from the station on each access, so they exist only once
    /// InitializeAsync has created the station.
    /// </summary>
    private IStringLocalizer<ProcessStrings> Text => Services.GetRequiredService<IStringLocalizer<ProcessStrings>>();
    private IStringLocalizer<SharedStrings> Vocabulary => Services.GetRequiredService<IStringLocalizer<SharedStrings>>();

    public async Task InitializeAsync()
    {
        // This station is started without the built-in simulated driver, unlike the run tests.
        _station = await StationHost.StartAsync();
        _workspace = ActivatorUtilities.CreateInstance<ProcessWorkspaceState>(Services, (IActionFeed)_feed);
    }

    public async Task DisposeAsync()
    {
        // The workspace is disposed before the station whose services it was built from.
        _workspace.Dispose();
        await _station.DisposeAsync();
    }

    private async Task<IReadOnlyList<ProcessModel>> StoredAsync()
    {
        await using var scope = Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().GetAllAsync();
    }

    /// <summary>
    /// Walks the tree depth-first, each child before its own descendants, leaving out the starting
    /// node; for example, a root with children A (holding B) and C yields A, B, C.
    /// </summary>
    private static IEnumerable<ProcessNode> Below(ProcessNode node) =>
        node.Children.SelectMany(child => Below(child).Prepend(child));

    [Fact]
    public async Task A_refused_save_is_reported_in_the_operators_words_and_answers_false()
    {
        // A rolling productivity period of 0 is what makes this save refused.
        var model = new ProcessModel { Name = "Mix", ProductivityWindowLength = 0 };

        Assert.False(await _workspace.TrySaveModelAsync(model));

        // A refusal produces exactly one report, flagged as an error, and nothing reaches the
        // store.
        var (message, isError) = Assert.Single(_feed.Reports);
        Assert.True(isError);
        Assert.Equal("Model 'Mix' needs a positive rolling productivity period.", message);
        Assert.Empty(await StoredAsync());
    }

    [Fact]
    public async Task A_recipe_added_to_a_created_model_is_stored_and_drawn_under_it()
    {
        // A null folder and a null second argument create a model, which is stored at once.
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;

        var recipe = await _workspace.AddRecipeAsync(model);

        Assert.NotNull(recipe);
        Assert.Equal([recipe.Name], Assert.Single(await StoredAsync()).Recipes.Select(stored => stored.Name));
        // The recipe row must hold the very instance that AddRecipeAsync returned, not a reloaded
        // copy.
        var row = Assert.Single(Below(_workspace.FindModelNode(model.Id)!), node => node.Kind == ProcessNodeKind.Recipe);
        Assert.Same(recipe, row.Recipe);
    }

    [Fact]
    public async Task A_copied_model_takes_the_next_free_name_and_its_dashboards_follow_it()
    {
        var source = (await _workspace.CreateModelAsync(null, null))!.Model;
        // Dashboard value addresses start with "Process." followed by the model name as an address
        // segment; the copy must rewrite that prefix.
        string oldRoot = "Process." + TagAddressing.Segment(source.Name);
        var dashboards = Services.GetRequiredService<IDashboardService>();
        await dashboards.SaveDashboardAsync(new DashboardDefinition
        {
            Name = "Overview",
            ModelId = source.Id,
            Components = [new DashboardComponent { Kind = "Label", W = 2, H = 1, PropertiesJson = $"{{\"ValueAddress\":\"{oldRoot}.Units.A\"}}" }],
        });
        // The workspace is reloaded after the dashboard is saved and before the copy, so it knows
        // the model's dashboards when copying.
        await _workspace.LoadAsync();

        var copy = (await _workspace.CopyModelAsync(source))!.Model;

        // The source name is already taken, so the copy gets the suffix " (2)".
        Assert.Equal(source.Name + " (2)", copy.Name);
        Assert.Equal(2, (await StoredAsync()).Count);
        var screen = Assert.Single(await dashboards.GetDashboardsAsync(), dashboard => dashboard.ModelId == copy.Id);
        // The copied dashboard's address now starts with the copy's own root.
        Assert.Contains($"Process.{TagAddressing.Segment(copy.Name)}.Units.A", screen.Components.Single().PropertiesJson);
    }

    [Fact]
    public async Task Renaming_a_folder_refiles_its_models_and_keeps_the_folder_open()
    {
        var model = (await _workspace.CreateModelAsync("Line A", null))!.Model;
        // The folder is expanded before the rename, so the check below shows that the expansion
        // state carries over to the renamed folder.
        Below(_workspace.Roots[0]).Single(node => node.Kind == ProcessNodeKind.Folder).IsExpanded = true;

        Assert.True(await _workspace.RenameFolderAsync(ProcessNodeKind.ModelsRoot, "Line A", "Line B", null));

        Assert.Equal("Line B", Assert.Single(await StoredAsync()).FolderPath);
        var folder = Below(_workspace.Roots[0]).Single(node => node.Kind == ProcessNodeKind.Folder);
        // Comparing the folder path and expansion as a tuple checks both in one assertion.
        Assert.Equal(("Line B", true), (folder.FolderPath, folder.IsExpanded));
        Assert.Same(model, Below(folder).Single(node => node.Kind == ProcessNodeKind.Model).Model);
    }

    [Fact]
    public async Task Selecting_a_variable_source_binds_the_unit_channel_and_stores_it()
    {
        var speed = new VariableDefinition { Name = "Speed", OutputType = ApplicationDataType.Real };
        // The variable is saved first, since its Key forms the source id used below.
        await Services.GetRequiredService<IVariableService>().SaveVariableAsync(speed);
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;
        var unit = new Unit { Name = "Line 1", ModelId = model.Id };
        model.Channels.Add(new ProcessChannel { Number = 1, Name = "Speed", ModelId = model.Id });
        model.Units.Add(unit);
        Assert.True(await _workspace.TrySaveModelAsync(model));
        // After the save, the model and unit are taken again from the workspace tree, so the
        // binding state tracks the instances the workspace holds.
        await _workspace.LoadAsync();
        model = _workspace.FindModelNode(model.Id)!.Model;
        unit = model.Units.Single();
        using var bindings = ActivatorUtilities.CreateInstance<ProcessUnitBindingState>(Services, _workspace, (IActionFeed)_feed);
        bindings.Track(model, unit);
        // The model's single channel gives the unit exactly one binding row.
        var row = Assert.Single(bindings.Rows);

        // The source is named by the text "variable:" followed by the variable's key.
        Assert.True(await bindings.SelectSourceAsync(model, unit, row, "variable:" + speed.Key));

        var stored = Assert.Single(Assert.Single(Assert.Single(await StoredAsync()).Units).Bindings);
        Assert.Equal(speed.Key, stored.VariableKey);
        // A successful bind reports nothing to the feed.
        Assert.Empty(_feed.Reports);
    }

    [Theory]
    [InlineData(LabelFieldSourceKind.None, "ActionRemark_MappingNoSource")]
    [InlineData(LabelFieldSourceKind.RunFinishedAt, "ActionRemark_MappingNotAtStart")]
    public void A_start_label_mapping_is_remarked_when_its_source_has_no_value_at_start(LabelFieldSourceKind source, string remark)
    {
        var command = new ProcessActionCommand { Kind = ProcessActionKind.Label, Trigger = ProcessActionTrigger.Start };

        // Each case must produce exactly one remark, equal to the localized text for the expected
        // resource key.
        var remarks = ActionCommandDiagnostics.MappingDiagnostics(new ProcessModel { Name = "Mix" }, command,
            new LabelFieldMapping { Marker = "SERIAL", SourceKind = source }, Text);

        Assert.Equal([Text[remark].Value], remarks);
    }

    [Fact]
    public async Task The_usages_of_a_logic_action_list_the_process_commands_and_triggers_that_run_it()
    {
        var logicAction = new ActionDefinition { Name = "Finish" };
        // The logic action is saved first so that it has the Id the command and the trigger refer
        // to.
        await Services.GetRequiredService<IActionService>().SaveActionAsync(logicAction);
        var actionId = logicAction.Id;
        var model = new ProcessModel { Name = "Mix" };
        var action = new ProcessAction { Name = "Finish", ModelId = model.Id };
        var command = new ProcessActionCommand { Kind = ProcessActionKind.LogicAction, LogicActionId = actionId };
        action.Commands.Add(command);
        // A label command carrying a stale action id is not a usage.
        action.Commands.Add(new ProcessActionCommand { Kind = ProcessActionKind.Label, LogicActionId = actionId, Order = 1 });
        model.Actions.Add(action);
        // The model is saved through the process service directly; the workspace plays no part in
        // this test.
        await Services.GetRequiredService<IProcessService>().SaveModelAsync(model);
        var trigger = new TriggerDefinition { Name = "Pump start", ActionId = actionId };
        await Services.GetRequiredService<ITriggerService>().SaveTriggerAsync(trigger);

        var usages = await Services.GetRequiredService<ILogicReferenceService>().FindActionUsagesAsync(actionId);

        // The expected order is the process command first, then the trigger, and the label command
        // is left out.
        Assert.Equal([(LogicUsageKind.ProcessCommand, command.Id), (LogicUsageKind.Trigger, trigger.Id)],
            usages.Select(usage => (usage.Kind, usage.TargetId)));
    }

    [Fact]
    public void A_view_sample_invents_a_shift_for_the_productive_procedures_only()
    {
        var model = new ProcessModel { Name = "Mix" };
        // Only Fill has a productive output mode; Clean has none.
        model.Procedures.Add(new Procedure { Name = "Fill", ModelId = model.Id, ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun });
        model.Procedures.Add(new Procedure { Name = "Clean", ModelId = model.Id });

        using var sample = new ProcessViewCardSample(model, Services.GetRequiredService<ComponentCatalog>(), Text, Vocabulary);

        // The staged procedure is Clean, while the productivity figures list only Fill, with the
        // quantity and rate the sample supplies.
        Assert.Equal("Clean", sample.StagedProcedure!.Name);
        Assert.Single(sample.Occurrences.Items);
        var fill = Assert.Single(sample.Productivity.Procedures);
        Assert.Equal(("Fill", 24d, 3d), (fill.Name, fill.Quantity, fill.RatePerHour));
        Assert.Equal(18, sample.Productivity.Summary.Outcomes.Ok);
    }

    [Fact]
    public async Task The_units_overview_draws_each_unit_card_as_a_button_that_opens_its_node()
    {
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;
        // Adding a unit gives the model an operate folder, which is the node the overview panel is
        // rendered for.
        await _workspace.AddUnitAsync(model);
        var operate = Assert.Single(Below(_workspace.FindModelNode(model.Id)!), node => node.Kind == ProcessNodeKind.OperateFolder);
        // The renderer takes its services from PageServices and logs nothing.
        await using var renderer = new Microsoft.AspNetCore.Components.Web.HtmlRenderer(
            new PageServices(Services, _workspace), Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);

        // Rendering runs on the renderer's dispatcher, with the operate folder passed as the
        // Folder parameter.
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<Lab.Desktop.Web.Components.Process.UnitsOverviewPanel>(
            Microsoft.AspNetCore.Components.ParameterView.FromDictionary(new Dictionary<string, object?> { ["Folder"] = operate }))).ToHtmlString());

        // A click handler is wired, not written out as a plain "@onclick" attribute the browser ignores.
        Assert.Contains("as-overview-open", html);
        Assert.DoesNotContain("@onclick", html);
    }

    [Fact]
    public async Task A_units_printer_grid_offers_the_two_label_slots_beside_the_two_report_slots()
    {
        // Only the start label queue is set; the panel must still offer both label slots and both
        // report slots.
        var model = new ProcessModel { Name = "Mix", LabelStartPrinterQueue = "Labels" };
        await using var renderer = new Microsoft.AspNetCore.Components.Web.HtmlRenderer(
            new PageServices(Services, _workspace), Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);

        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<Lab.Desktop.Web.Components.Process.UnitPrintersPanel>(
            Microsoft.AspNetCore.Components.ParameterView.FromDictionary(new Dictionary<string, object?> { ["Model"] = model }))).ToHtmlString());

        // Splitting the HTML on the tooltip text and subtracting one counts its occurrences; for
        // example, text found twice yields three pieces, and 3 - 1 = 2.
        Assert.Equal(2, html.Split(WebText["UnitPrinters_LabelTooltip"].Value).Length - 1);
        Assert.Equal(2, html.Split(WebText["UnitPrinters_ReportTooltip"].Value).Length - 1);
    }

    [Fact]
    public void A_units_coverage_reads_how_many_channels_are_bound_and_how_many_are_not()
    {
        // CoverageLabel takes the bound count and then the total: with 2 of 2 bound it reads
        // "All", and with 1 of 2 bound it counts the units that are not bound.
        Assert.Equal("All 2 units are bound.", Lab.Desktop.Web.Components.Process.ChannelsPanel.CoverageLabel(2, 2, WebText));
        Assert.Equal("1 of 2 units are not bound.", Lab.Desktop.Web.Components.Process.ChannelsPanel.CoverageLabel(1, 2, WebText));
    }

    /// <summary>
    /// These are the web project's process strings, separate from the application's ProcessStrings
    /// that Text reads.
    /// </summary>
    private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> WebText =>
        Services.GetRequiredService<IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings>>();

    /// <summary>The page's services: the workspace the launcher registers, a circuit's command gate (a browser off the
    /// station's own window) and JS runtime (which a render never calls), the rest from the station's container.</summary>
    private sealed class PageServices(IServiceProvider station, ProcessWorkspaceState workspace) : IServiceProvider
    {
        /// <summary>
        /// Returns the given workspace, a new command gate built for a host circuit key on each
        /// request, and an unused JS runtime proxy; every other service comes from the station's
        /// container.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(ProcessWorkspaceState) ? workspace
            : serviceType == typeof(Lab.Desktop.Web.Components.Users.WebCommandGate)
                ? ActivatorUtilities.CreateInstance<Lab.Desktop.Web.Components.Users.WebCommandGate>(station,
                    new Lab.Desktop.Web.Components.Users.CircuitOrigin(new Lab.Desktop.Web.Components.Users.HostCircuitKey("key"),
                        new Microsoft.AspNetCore.Http.HttpContextAccessor()),
                    new Lab.Desktop.Web.Hosting.WebHostOptions(), new Lab.Desktop.Application.Services.LocalUsers.LocalSignInThrottle())
            : serviceType == typeof(Microsoft.JSInterop.IJSRuntime)
                ? System.Reflection.DispatchProxy.Create<Microsoft.JSInterop.IJSRuntime, Lab.Tests.Connector.ConnectorWorkspaceTests.UnusedProxy>()
            : station.GetService(serviceType);
    }

    /// <summary>The action feed the launcher supplies, recording what is reported.</summary>
    internal sealed class RecordingFeed : IActionFeed
    {
        public List<(string Message, bool IsError)> Reports { get; } = [];
        /// <summary>
        /// Records each report with its error flag in arrival order; nothing is ever removed, so a
        /// test sees every report its actions made.
        /// </summary>
        public void Report(string message, bool isError = false) => Reports.Add((message, isError));
    }
}
