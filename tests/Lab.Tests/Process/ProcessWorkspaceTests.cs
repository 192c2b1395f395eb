using System.Reflection;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Lab.Tests.Process;

/// <summary>
/// The Process workspace over the station's own model store. The process runtime is not in the
/// build yet, so a stand-in passes its model saves and reads straight to the store, as it does.
/// </summary>
public sealed class ProcessWorkspaceTests : IAsyncLifetime
{
    private readonly DatabaseHost _db = new();
    private readonly RecordingFeed _feed = new();
    private readonly List<DashboardDefinition> _dashboards = [];
    private readonly List<VariableDefinition> _variables = [];
    private ServiceProvider _services = null!;
    private IProcessService _process = null!;
    private ICommunicationService _communication = null!;
    private ProcessWorkspaceState _workspace = null!;

    private IStringLocalizer<ProcessStrings> Text => _services.GetRequiredService<IStringLocalizer<ProcessStrings>>();
    private IStringLocalizer<SharedStrings> Vocabulary => _services.GetRequiredService<IStringLocalizer<SharedStrings>>();

    public async Task InitializeAsync()
    {
        await _db.MigrateAsync();
        _services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        _process = Stand<IProcessService>.Create(new()
        {
            ["SaveModelAsync"] = args => StoreAsync((ProcessModel)args[0]!),
            ["SaveModelCopyAsync"] = args => StoreAsync((ProcessModel)args[0]!),
            ["GetModelsAsync"] = _ => StoredAsync(),
        });
        _communication = Stand<ICommunicationService>.Create(new() { ["get_Connector"] = _ => new Lab.Desktop.Domain.Components.Communication.Entities.Connector() });
        _workspace = new ProcessWorkspaceState(
            _process,
            _communication,
            Stand<ILogicRuntime>.Create(new() { ["get_Variables"] = _ => _variables.ToList() }),
            _feed,
            Stand<IReportTemplateService>.Create(),
            Stand<IProcessLabelService>.Create(),
            Stand<IDeclaredFolderService>.Create(),
            Stand<IDashboardService>.Create(new()
            {
                ["GetDashboardsAsync"] = _ => Task.FromResult<IReadOnlyList<DashboardDefinition>>(_dashboards.ToList()),
                ["SaveDashboardAsync"] = args => { _dashboards.Add((DashboardDefinition)args[0]!); return Task.CompletedTask; },
            }),
            Text,
            Vocabulary);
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

    private static IEnumerable<ProcessNode> Below(ProcessNode node) =>
        node.Children.SelectMany(child => Below(child).Prepend(child));

    [Fact]
    public async Task A_refused_save_is_reported_in_the_operators_words_and_answers_false()
    {
        var model = new ProcessModel { Name = "Mix", ProductivityWindowLength = 0 };

        Assert.False(await _workspace.TrySaveModelAsync(model));

        var (message, isError) = Assert.Single(_feed.Reports);
        Assert.True(isError);
        Assert.Equal("Model 'Mix' needs a positive rolling productivity period.", message);
        Assert.Empty(await StoredAsync());
    }

    [Fact]
    public async Task A_recipe_added_to_a_created_model_is_stored_and_drawn_under_it()
    {
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;

        var recipe = await _workspace.AddRecipeAsync(model);

        Assert.NotNull(recipe);
        Assert.Equal([recipe.Name], Assert.Single(await StoredAsync()).Recipes.Select(stored => stored.Name));
        var row = Assert.Single(Below(_workspace.FindModelNode(model.Id)!), node => node.Kind == ProcessNodeKind.Recipe);
        Assert.Same(recipe, row.Recipe);
    }

    [Fact]
    public async Task A_copied_model_takes_the_next_free_name_and_its_dashboards_follow_it()
    {
        var source = (await _workspace.CreateModelAsync(null, null))!.Model;
        string oldRoot = "Process." + TagAddressing.Segment(source.Name);
        _dashboards.Add(new DashboardDefinition
        {
            Name = "Overview",
            ModelId = source.Id,
            Components = [new DashboardComponent { Kind = "Label", PropertiesJson = $"{{\"ValueAddress\":\"{oldRoot}.Units.A\"}}" }],
        });
        await _workspace.LoadAsync();

        var copy = (await _workspace.CopyModelAsync(source))!.Model;

        Assert.Equal(source.Name + " (2)", copy.Name);
        Assert.Equal(2, (await StoredAsync()).Count);
        var screen = Assert.Single(_dashboards, dashboard => dashboard.ModelId == copy.Id);
        Assert.Contains($"Process.{TagAddressing.Segment(copy.Name)}.Units.A", screen.Components.Single().PropertiesJson);
    }

    [Fact]
    public async Task Renaming_a_folder_refiles_its_models_and_keeps_the_folder_open()
    {
        var model = (await _workspace.CreateModelAsync("Line A", null))!.Model;
        Below(_workspace.Roots[0]).Single(node => node.Kind == ProcessNodeKind.Folder).IsExpanded = true;

        Assert.True(await _workspace.RenameFolderAsync(ProcessNodeKind.ModelsRoot, "Line A", "Line B", null));

        Assert.Equal("Line B", Assert.Single(await StoredAsync()).FolderPath);
        var folder = Below(_workspace.Roots[0]).Single(node => node.Kind == ProcessNodeKind.Folder);
        Assert.Equal(("Line B", true), (folder.FolderPath, folder.IsExpanded));
        Assert.Same(model, Below(folder).Single(node => node.Kind == ProcessNodeKind.Model).Model);
    }

    [Fact]
    public async Task Selecting_a_variable_source_binds_the_unit_channel_and_stores_it()
    {
        var speed = new VariableDefinition { Name = "Speed", OutputType = ApplicationDataType.Real };
        _variables.Add(speed);
        var model = (await _workspace.CreateModelAsync(null, null))!.Model;
        var unit = new Unit { Name = "Line 1", ModelId = model.Id };
        model.Channels.Add(new ProcessChannel { Number = 1, Name = "Speed", ModelId = model.Id });
        model.Units.Add(unit);
        Assert.True(await _workspace.TrySaveModelAsync(model));
        await _workspace.LoadAsync();
        model = _workspace.FindModelNode(model.Id)!.Model;
        unit = model.Units.Single();
        using var bindings = new ProcessUnitBindingState(_workspace, _process, _communication, _feed, Text, Vocabulary);
        bindings.Track(model, unit);
        var row = Assert.Single(bindings.Rows);

        Assert.True(await bindings.SelectSourceAsync(model, unit, row, "variable:" + speed.Key));

        var stored = Assert.Single(Assert.Single(Assert.Single(await StoredAsync()).Units).Bindings);
        Assert.Equal(speed.Key, stored.VariableKey);
        Assert.Empty(_feed.Reports);
    }

    [Theory]
    [InlineData(LabelFieldSourceKind.None, "ActionRemark_MappingNoSource")]
    [InlineData(LabelFieldSourceKind.RunFinishedAt, "ActionRemark_MappingNotAtStart")]
    public void A_start_label_mapping_is_remarked_when_its_source_has_no_value_at_start(LabelFieldSourceKind source, string remark)
    {
        var command = new ProcessActionCommand { Kind = ProcessActionKind.Label, Trigger = ProcessActionTrigger.Start };

        var remarks = ActionCommandDiagnostics.MappingDiagnostics(new ProcessModel { Name = "Mix" }, command,
            new LabelFieldMapping { Marker = "SERIAL", SourceKind = source }, Text);

        Assert.Equal([Text[remark].Value], remarks);
    }

    [Fact]
    public async Task The_usages_of_a_logic_action_list_the_process_commands_and_triggers_that_run_it()
    {
        var actionId = Guid.NewGuid();
        var model = new ProcessModel { Name = "Mix" };
        var action = new ProcessAction { Name = "Finish", ModelId = model.Id };
        var command = new ProcessActionCommand { Kind = ProcessActionKind.LogicAction, LogicActionId = actionId };
        action.Commands.Add(command);
        // A label command carrying a stale action id is not a usage.
        action.Commands.Add(new ProcessActionCommand { Kind = ProcessActionKind.Label, LogicActionId = actionId, Order = 1 });
        model.Actions.Add(action);
        var trigger = new TriggerDefinition { Name = "Pump start", ActionId = actionId };
        var logic = Stand<ILogicRuntime>.Create(new() { ["get_Triggers"] = _ => new[] { trigger } });
        using var scoped = new ServiceCollection()
            .AddSingleton(Stand<IProcessService>.Create(new() { ["GetCachedModels"] = _ => new[] { model } }))
            .BuildServiceProvider();
        var finder = new global::Reporting.LogicUsageFinder(scoped.GetRequiredService<IServiceScopeFactory>(), logic,
            new global::Reporting.ReferenceRewriter(logic, Stand<IVariableService>.Create(), Stand<IActionService>.Create(),
                Stand<IAlarmService>.Create(), Stand<IDashboardService>.Create()),
            _services.GetRequiredService<IStringLocalizer<ConnectorStrings>>(), Text);

        var usages = await finder.FindActionUsagesAsync(actionId);

        Assert.Equal([(LogicUsageKind.ProcessCommand, command.Id), (LogicUsageKind.Trigger, trigger.Id)],
            usages.Select(usage => (usage.Kind, usage.TargetId)));
    }

    [Fact]
    public void A_view_sample_invents_a_shift_for_the_productive_procedures_only()
    {
        var model = new ProcessModel { Name = "Mix" };
        model.Procedures.Add(new Procedure { Name = "Fill", ModelId = model.Id, ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun });
        model.Procedures.Add(new Procedure { Name = "Clean", ModelId = model.Id });

        using var sample = new ProcessViewCardSample(model, new ComponentCatalog(), Text, Vocabulary);

        Assert.Equal("Clean", sample.StagedProcedure!.Name);
        Assert.Single(sample.Occurrences.Items);
        var fill = Assert.Single(sample.Productivity.Procedures);
        Assert.Equal(("Fill", 24d, 3d), (fill.Name, fill.Quantity, fill.RatePerHour));
        Assert.Equal(18, sample.Productivity.Summary.Outcomes.Ok);
    }

    private sealed class RecordingFeed : IActionFeed
    {
        public List<(string Message, bool IsError)> Reports { get; } = [];
        public void Report(string message, bool isError = false) => Reports.Add((message, isError));
    }

    /// <summary>A service that answers the named members through the given handlers and every other one with an empty result.</summary>
    public class Stand<T> : DispatchProxy where T : class
    {
        private Dictionary<string, Func<object?[], object?>> _handlers = [];

        public static T Create(Dictionary<string, Func<object?[], object?>>? handlers = null)
        {
            var proxy = Create<T, Stand<T>>();
            ((Stand<T>)(object)proxy)._handlers = handlers ?? [];
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            _handlers.TryGetValue(targetMethod!.Name, out var handler) ? handler(args ?? []) : Empty(targetMethod.ReturnType);

        private static object? Empty(Type type)
        {
            if (type == typeof(void) || type == typeof(string)) return null;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(null, [Empty(type.GetGenericArguments()[0])]);
            if (type.IsGenericType && type.IsInterface && type.GetGenericArguments() is [var item]
                && type.IsAssignableFrom(item.MakeArrayType()))
                return Array.CreateInstance(item, 0);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
