/*
 * Builds a sample plant setup for the simulated driver and writes it through the injected
 * services. The setup covers devices with generated signal tags, logic variables, process
 * channels, bindings, datalogs, evaluation criteria, operator views and dashboards. The static
 * helpers derive Ids from scenario and slot numbers through SimulatedTags, so a rerun produces the
 * same Ids. Variables, alarms and triggers instead reuse the Id of an item the logic runtime
 * already holds under a matching name. The bottling line seed pairs one device factory with the
 * logic, tutorial, model and screen builders for that scenario.
 */
using Admission;
using Reporting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>The generator that writes the sample configuration into the local store.</summary>
public sealed partial class SampleContent
{
    /// <summary>
    /// Base slot for operator-view cards; a card's slot is this value plus its kind's numeric
    /// value, so the Id depends only on scenario and kind.
    /// </summary>
    private const int CardIdBase = 601;
    /// <summary>
    /// Height given to the dashboard card that CreateProcessView places after the requested cards.
    /// </summary>
    private const int DefaultCardHeightPx = 360;

    private readonly IServiceScopeFactory ScopeFactory;
    private readonly IConnectorProvisioningService ConnectorService;
    private readonly IVariableService VariableService;
    private readonly ILogicFolderService FolderService;
    private readonly IActionService ActionService;
    private readonly ITriggerService TriggerService;
    private readonly IAlarmService AlarmService;
    private readonly IDashboardService DashboardService;
    private readonly IProcessService ProcessService;
    private readonly ComponentCatalog ComponentCatalog;
    /// <summary>
    /// Resolve*Id casts this object to the variable, alarm and trigger registry interfaces, so the
    /// runtime must implement all three or those casts throw InvalidCastException.
    /// </summary>
    private readonly ILogicRuntime LogicRuntime;
    /// <summary>
    /// Ids collected while content is saved; SaveConstantVariableAsync and
    /// SaveExpressionVariableAsync append to VariableIds just before each save.
    /// </summary>
    private readonly List<Guid> DeviceIds = new();
    private readonly List<Guid> VariableIds = new();
    private readonly List<Guid> ActionIds = new();
    private readonly List<Guid> TriggerIds = new();
    private readonly List<Guid> AlarmIds = new();
    private readonly List<Guid> DashboardIds = new();
    private readonly List<Guid> ProcessIds = new();

    public SampleContent(IServiceScopeFactory scopes, IConnectorProvisioningService connector,
        IVariableService variables, ILogicFolderService folders, IActionService actions, ITriggerService triggers,
        IAlarmService alarms, IDashboardService dashboards, IProcessService procedures, ComponentCatalog catalog,
        ILogicRuntime logic)
    {
        this.ScopeFactory = scopes;
        this.ConnectorService = connector;
        this.VariableService = variables;
        this.FolderService = folders;
        this.ActionService = actions;
        this.TriggerService = triggers;
        this.AlarmService = alarms;
        this.DashboardService = dashboards;
        this.ProcessService = procedures;
        this.ComponentCatalog = catalog;
        this.LogicRuntime = logic;
    }

    /// <summary>
    /// Dashboards bound to the given operating roles come first, followed by the dashboards from
    /// BuildDashboards; both use the same SampleDashboards built from the component catalog.
    /// </summary>
    public IReadOnlyList<DashboardDefinition> BuildScreens(IReadOnlyList<Guid> operatingRoleIds)
    {
        var knownRole = new SampleDashboards(ComponentCatalog);
        var result = new List<DashboardDefinition>();
        result.AddRange(knownRole.GetDashboards(operatingRoleIds));
        result.AddRange(BuildDashboards(knownRole));
        return result;
    }

    private partial Task SeedAllAsync(CancellationToken cancellationToken);

    private partial Task SeedDeviceAsync(Device device, CancellationToken cancellationToken);

    /// <summary>
    /// Device Ids come from the scenario number, so the same number always yields the same device
    /// Id; the device is always enabled and uses the simulated driver.
    /// </summary>
    private static Device CreateDevice(string name, int number, int pollingIntervalMs, string folder = null) =>
        new Device
        {
            Id = SimulatedTags.ScenarioGuid(number),
            Name = name,
            FolderPath = folder,
            DriverKind = DriverKind.Simulated,
            Enabled = true,
            PollingIntervalMs = pollingIntervalMs
        };

    /// <summary>
    /// Tags default to read-only with an empty unit and address; the Id is derived from the number
    /// the same way as for devices.
    /// </summary>
    private static Tag CreateTag(int number, string name, OpcUaDataType dataType, SimulatedSignalKind signal, string unit = "",
        string address = "", TagAccessType access = TagAccessType.ReadOnly) =>
        new Tag
        {
            Id = SimulatedTags.ScenarioGuid(number),
            Name = name,
            Address = address,
            OpcUaType = dataType,
            SignalKind = signal,
            EngineeringUnit = unit,
            AccessType = access,
            Enabled = true
        };

    /// <summary>
    /// Changes the tag in place and returns the same instance for chaining; values outside [min,
    /// max] are clamped rather than rejected.
    /// </summary>
    private static Tag WithLimits(Tag tag, double min, double max)
    {
        tag.LimitsEnabled = true;
        tag.LimitAction = LimitAction.Clamp;
        tag.MinValue = min;
        tag.MaxValue = max;
        return tag;
    }

    /// <summary>
    /// Changes the tag in place so one tag can poll at a rate other than its device's.
    /// </summary>
    private static Tag WithPollingInterval(Tag tag, int pollingIntervalMs)
    {
        tag.PollingIntervalMs = pollingIntervalMs;
        return tag;
    }

    private partial Task SeedSupportAsync(CancellationToken cancellationToken);

    private partial Task<DemoFolders> CreateDemoFoldersAsync(CancellationToken cancellationToken);

    private partial Task<Guid> CreateSectionAsync(LogicSection section, string folderName, Guid? parentId, CancellationToken cancellationToken);

    private partial Task ApplySeedPlanAsync(DemoFolders plan, CancellationToken cancellationToken);

    private partial Task SeedRuntimeAsync(DemoFolders plan, CancellationToken cancellationToken);

    private partial Task SeedFollowUpAsync(CancellationToken cancellationToken);

    /// <summary>
    /// An existing variable whose name matches is kept under its registered Id; only when none
    /// matches does the deterministic scenario Id apply.
    /// </summary>
    private Guid ResolveVariableId(int number, string name)
    {
        Guid? stored = FindStoredId(((ILogicVariableRegistry)LogicRuntime).Variables.Select(variable => (variable.Id, variable.Name)), name);
        return stored ?? SimulatedTags.ScenarioGuid(number);
    }

    private Guid ResolveAlarmId(int number, string name)
    {
        Guid? stored = FindStoredId(((ILogicAlarmRegistry)LogicRuntime).Alarms.Select(alarm => (alarm.Id, alarm.Name)), name);
        return stored ?? SimulatedTags.ScenarioGuid(number);
    }

    private Guid ResolveTriggerId(int number, string name)
    {
        Guid? stored = FindStoredId(((ILogicTriggerRegistry)LogicRuntime).Triggers.Select(trigger => (trigger.Id, trigger.Name)), name);
        return stored ?? SimulatedTags.ScenarioGuid(number);
    }

    /// <summary>
    /// Names are reduced to their TagAddressing segment and compared case-insensitively, so two
    /// names with the same segment count as the same item. The first match in enumeration order
    /// wins, and null means no match, which sends the caller to its fallback Id.
    /// </summary>
    private Guid? FindStoredId(IEnumerable<(Guid Id, string Name)> stored, string name)
    {
        string segment = TagAddressing.Segment(name);
        foreach (var (id, storedName) in stored)
        {
            if (string.Equals(TagAddressing.Segment(storedName), segment, StringComparison.OrdinalIgnoreCase))
            {
                return id;
            }
        }
        return null;
    }

    /// <summary>
    /// Memory variable that starts from initialValue. The Id is recorded in VariableIds before the
    /// save task is returned unawaited, so it is listed even if that save later fails.
    /// </summary>
    private Task SaveConstantVariableAsync(int number, string name, Guid folderId, ApplicationDataType dataType,
        string initialValue, string unit, string description, CancellationToken cancellationToken)
    {
        var variable = new VariableDefinition
        {
            Id = ResolveVariableId(number, name),
            Name = name,
            FolderId = folderId,
            Kind = VariableKind.Memory,
            OutputType = dataType,
            InitialValue = initialValue,
            EngineeringUnit = unit,
            Description = description
        };
        VariableIds.Add(variable.Id);
        return VariableService.SaveVariableAsync(variable, cancellationToken);
    }

    /// <summary>
    /// Same as the constant helper, except the value comes from the expression and no initial value
    /// is set.
    /// </summary>
    private Task SaveExpressionVariableAsync(int number, string name, Guid folderId, ApplicationDataType dataType,
        string expression, string unit, string description, CancellationToken cancellationToken)
    {
        var variable = new VariableDefinition
        {
            Id = ResolveVariableId(number, name),
            Name = name,
            FolderId = folderId,
            Kind = VariableKind.Expression,
            OutputType = dataType,
            Expression = expression,
            EngineeringUnit = unit,
            Description = description
        };
        VariableIds.Add(variable.Id);
        return VariableService.SaveVariableAsync(variable, cancellationToken);
    }

    private partial Task<ActionDefinition> CreateActionAsync(Guid actionId, string actionName, string folderPath,
        string script, string description, CancellationToken cancellationToken);

    private partial Task SaveRecipeStepAsync(int triggerCode, string triggerName, string folderPath, int intervalMs,
        Guid actionId, bool enabled, string description, CancellationToken cancellationToken);

    private partial Task SaveAlarmAsync(int alarmCode, string alarmName, string folderPath, string condition,
        AlarmPriority priority, string message, bool requiresAck, int onDelayMs, CancellationToken cancellationToken);

    /// <summary>
    /// Order is zero-based while number is one-based, so channel 1 sorts first with Order 0. The
    /// channel Id comes from scenario and slot, not from the channel number.
    /// </summary>
    private static ProcessChannel CreateChannel(int scenario, int slot, int number, string name, string engineeringUnit,
        Guid modelId, string colorHex, string chartGroup, ChannelRole role = ChannelRole.ReadOnly,
        ApplicationDataType dataType = ApplicationDataType.Real) =>
        new ProcessChannel
        {
            Id = SimulatedTags.TagGuid(scenario, slot),
            ModelId = modelId,
            Number = number,
            Name = name,
            EngineeringUnit = engineeringUnit,
            ColorHex = colorHex,
            ChartGroup = chartGroup,
            Role = role,
            DataType = dataType,
            Order = number - 1
        };

    /// <summary>
    /// A variable Id takes precedence and is stored as its Guid string. Otherwise the binding
    /// points at tagKey; with neither argument, tagKey is null and is passed on as is.
    /// </summary>
    private static ChannelBinding CreateChannelBinding(int scenario, int slot, Guid channelId, Guid unitId,
        Guid? variableId = null, string tagKey = null)
    {
        var binding = new ChannelBinding
        {
            Id = SimulatedTags.TagGuid(scenario, slot),
            ChannelId = channelId,
            UnitId = unitId
        };
        if (variableId is Guid id)
        {
            binding.BindToVariable(id.ToString());
        }
        else
        {
            binding.BindToTag(tagKey);
        }
        return binding;
    }

    /// <summary>
    /// Units are spaced ten slots apart from 550. For example, unit 2 with offset 3 gives 550 + 20
    /// + 3 = 573. Offsets 0 to 9 keep units apart, and offset 10 would reach the next unit's first
    /// slot.
    /// </summary>
    private static int ComputeSlotId(int unit, int offset) => 550 + 10 * unit + offset;

    /// <summary>
    /// The device part is prefixed with the simulated driver kind's enum name, so device
    /// "BottlingLine2" and tag "TankLevel" become GatewayKey("Simulated.BottlingLine2",
    /// "TankLevel").
    /// </summary>
    private static string BuildGatewayKey(string device, string tag) =>
        TagAddressing.GatewayKey($"{DriverKind.Simulated}.{device}", tag);

    /// <summary>
    /// Adds the channel to the datalog's own collection and links it back through DatalogId, so the
    /// datalog Id must be set beforehand.
    /// </summary>
    private static void AddDatalogChannel(Datalog datalog, int scenario, int slot, Guid channelId, int order)
    {
        datalog.Channels.Add(new DatalogChannel
        {
            Id = SimulatedTags.TagGuid(scenario, slot),
            DatalogId = datalog.Id,
            ChannelId = channelId,
            Order = order
        });
    }

    /// <summary>
    /// Defaults give a critical window check anchored to the run, with a zero-length window from 0
    /// to 0 ms. The limits are always a fixed band, and a null min or max leaves that side open.
    /// </summary>
    private static EvaluationCriterion CreateCriterion(int scenario, int slot, EvaluationDefinition evaluation, string name,
        Guid channelId, int order, double? min = null, double? max = null, CriterionMode mode = CriterionMode.Window,
        CriterionSeverity severity = CriterionSeverity.Critical, EvaluationAnchorKind anchor = EvaluationAnchorKind.Run,
        int windowStartMs = 0, int windowEndMs = 0) =>
        new EvaluationCriterion
        {
            Id = SimulatedTags.TagGuid(scenario, slot),
            EvaluationId = evaluation.Id,
            Name = name,
            ChannelId = channelId,
            Anchor = anchor,
            WindowStartMs = windowStartMs,
            WindowEndMs = windowEndMs,
            Mode = mode,
            LimitKind = CriterionLimitKind.FixedBand,
            Min = min,
            Max = max,
            Severity = severity,
            Order = order
        };

    /// <summary>
    /// Cards are ordered as follows: the requested kinds enabled in the given order, then the
    /// dashboard card, then every other catalog kind disabled. With two requested kinds, they get
    /// orders 0 and 1, the dashboard card gets 2, and the rest start at 3. The view uses slot and
    /// the dashboard card uses slot + 1, so both must be free.
    /// </summary>
    private static ProcessView CreateProcessView(int scenario, int slot, Guid modelId, Guid screenId,
        params ProcessViewCardKind[] cards)
    {
        var view = new ProcessView
        {
            Id = SimulatedTags.TagGuid(scenario, slot),
            ModelId = modelId,
            Name = "Operate",
            Icon = "Play",
            Order = 0,
            ShowOnHome = true
        };
        int order = 0;
        foreach (var card in cards)
        {
            view.Cards.Add(CreateViewCard(scenario, view.Id, card, true, order++));
        }
        view.Cards.Add(new ProcessViewCard
        {
            Id = SimulatedTags.TagGuid(scenario, slot + 1),
            ViewId = view.Id,
            ScreenId = screenId,
            Enabled = true,
            HeightPx = DefaultCardHeightPx,
            Order = order++
        });
        // Catalog kinds already requested are skipped so that a kind is not added a second time; a
        // kind passed twice in cards would still give two cards sharing one Id.
        foreach (var kind in ProcessViewCard.Catalog.Where(kind => !cards.Contains(kind)))
        {
            view.Cards.Add(CreateViewCard(scenario, view.Id, kind, false, order++));
        }
        return view;
    }

    /// <summary>
    /// For example, a kind whose numeric value is 2 gets slot 601 + 2 = 603 within the scenario.
    /// </summary>
    private static ProcessViewCard CreateViewCard(int scenario, Guid viewId, ProcessViewCardKind kind, bool enabled, int order) =>
        new ProcessViewCard
        {
            Id = SimulatedTags.TagGuid(scenario, CardIdBase + (int)kind),
            ViewId = viewId,
            Card = kind,
            Enabled = enabled,
            Order = order
        };

    /// <summary>
    /// Scenario number 1 groups the bottling line's device, logic folder, logic, tutorial, process
    /// model and screens. The screen builder returns the line dashboard and the lot chart
    /// dashboard.
    /// </summary>
    internal SampleDefinition CreateBottlingLineSeed() =>
        new SampleDefinition
        {
            Number = 1,
            Name = "Bottling line 2 (350 ml)",
            LogicFolder = "Filling",
            Devices = new SingleItemList<Device>(CreateBottlingDevice()),
            Logic = RunBottlingLineLogic,
            Tutorial = RunBottlingLineTutorial,
            Model = BuildBottlingProcessModel,
            Screens = dashboards => [dashboards.BuildBottlingLineDashboard(), dashboards.BuildLotChartDashboard()]
        };

    /// <summary>
    /// The device polls every 500 ms in the Filling folder, and its tag Ids come from unit numbers
    /// 101 to 108. Each address holds the simulation parameters as a query string, such as min,
    /// max, period and phase for sine signals or a default for held values.
    /// </summary>
    private static Device CreateBottlingDevice()
    {
        var device = CreateDevice("BottlingLine2", BottlingLine2Tags.UnitIdFor(1), 500, "Filling");
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(101), "TankLevel", OpcUaDataType.Float, SimulatedSignalKind.Sine, "%", "/TankLevel?min=26&max=88&period=260&phase=0"));
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(102), "Co2Supply", OpcUaDataType.Float, SimulatedSignalKind.Sine, "bar", "/Co2Supply?min=3.6&max=4.6&period=170&phase=0"));
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(103), "FillerSpeed", OpcUaDataType.Float, SimulatedSignalKind.Sine, "bottles/min", "/FillerSpeed?min=250&max=345&period=170&phase=20"));
        // CaseCount alone overrides the device interval, polling every 2400 ms instead of 500 ms.
        device.Tags.Add(WithPollingInterval(CreateTag(BottlingLine2Tags.UnitIdFor(104), "CaseCount", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "cases", "/CaseCount?default=0"), 2400));
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(105), "LotCode", OpcUaDataType.String, SimulatedSignalKind.SetpointHold, string.Empty, "/LotCode?default=L2-350-0731"));
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(106), "CheckWeight", OpcUaDataType.Float, SimulatedSignalKind.Sine, "g", "/CheckWeight?min=346&max=353&period=95&phase=0"));
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(107), "FillerReleased", OpcUaDataType.Boolean, SimulatedSignalKind.SetpointHold, string.Empty, "/FillerReleased?default=true"));
        // HeadJam is the only read-and-write tag here, so it can be written as well as read.
        device.Tags.Add(CreateTag(BottlingLine2Tags.UnitIdFor(108), "HeadJam", OpcUaDataType.Float, SimulatedSignalKind.Pulse, "heads", "/HeadJam?baseline=0&hold=30", TagAccessType.ReadAndWrite));
        return device;
    }

    private partial Task RunBottlingLineLogic(Guid modelId, CancellationToken cancellationToken);

    private partial Task RunBottlingLineTutorial(CancellationToken cancellationToken);
}
