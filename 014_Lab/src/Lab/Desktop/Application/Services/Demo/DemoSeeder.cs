/*
 * Builds a sample process model in memory, with an operate view and its cards, a ramp-and-soak
 * recipe, a soak-chart dashboard and label field mappings. Each built row takes its id from
 * RowIdFor with a hard-coded row number, so adding a row means choosing a free number in the
 * reserved block that no other builder uses. Most builders are static and take the model or
 * channel they hang off, while the dashboard builder uses the injected component catalog and the
 * served-source resolver queries the logic runtime. BuildSeedIds then gathers the model, screen
 * and template ids into one DemoSeedIds record. The only mutable state is the sample-report task,
 * which starts out completed.
 */
using System.Globalization;
using System.Text;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>Seeds the installation with the sample model. Every row routes through
/// <see cref="RowIdFor"/>, so the whole model occupies one reserved block
/// (<see cref="FirstRowId"/>..<see cref="LastRowId"/>).</summary>
public sealed partial class DemoSeeder
{
    private const string TemperatureTestName = "Temperature Test";
    private const string SoakReportName = "Soak test report";
    private const string UnitLabelTitle = "Unit identification · 4×2 in (ZPL)";
    private const string TestResultLabelTitle = "Test result · 4×2 in (ZPL)";

    /// <summary>The home-level folder each sample model is filed under.</summary>
    internal const string ProcessFolder = "Process";

    private const string DemoReportQueueName = "Demo report queue";

    private const string DemoLabelQueueName = "Demo label queue";

    private const string SampleSerialNumber = "SN-2026-0142";

    private const string DefaultSetpointText = "24";

    /// <summary>The inclusive lower bound of the rows this class reserves for itself.</summary>
    private const int FirstRowId = 601;

    /// <summary>Inclusive upper bound of <see cref="FirstRowId"/>.</summary>
    private const int LastRowId = 699;

    /// <summary>The row the operate view's card ids are counted from, one per card kind.</summary>
    private const int CardIdBase = 691;

    /// <summary>Seeds one row. The only way a row is given an id in this class, so
    /// the reserved block is visible in one place.</summary>
    private static Guid RowIdFor(int row)
    {
        // The bounds are inclusive, so 601 and 699 pass while 600 or 700 throw
        // ArgumentOutOfRangeException before any id is made.
        ArgumentOutOfRangeException.ThrowIfLessThan(row, FirstRowId);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(row, LastRowId);
        return global::Reporting.SimulatedTags.ScenarioGuid(row);
    }

    /// <summary>
    /// Starts completed, so awaiting SampleReportDrawn before any drawing is delivered returns at
    /// once.
    /// </summary>
    private Task sampleReportTask = Task.CompletedTask;

    /// <summary>
    /// Completes when the delivered sample-report document has been drawn. Completes at once when no
    /// drawing was delivered.
    /// </summary>
    internal Task SampleReportDrawn
    {
        get => sampleReportTask;
        private set => sampleReportTask = value;
    }

    private readonly SampleContent sampleContent;
    private readonly ComponentCatalog componentCatalog;
    private readonly IVariableService variableService;
    private readonly IDashboardService dashboardService;
    private readonly IProcessService processService;
    private readonly IReportTemplateService reportTemplateService;
    private readonly IProcessLabelService labelService;
    private readonly IDeclaredFolderService declaredFolderService;
    private readonly IUnitHomeFilingService unitHomeFilingService;
    /// <summary>
    /// Besides its own interface, this runtime is cast to the variable and alarm registry
    /// interfaces in ResolveServedSourceId, so whatever is injected here must implement both.
    /// </summary>
    private readonly ILogicRuntime logicRuntime;
    private readonly ILocalUserService localUserService;
    private readonly ILocalUserSession localUserSession;
    private readonly IStartupSettingsService startupSettingsService;
    private readonly IServiceScopeFactory serviceScopeFactory;
    private readonly IDaqAcquisitionStoreFactory daqStoreFactory;
    private readonly IChartImageRenderer chartImageRenderer;
    private readonly IOpcUaServedListService opcUaServedList;

    public DemoSeeder(
        SampleContent sample,
        ComponentCatalog catalog,
        IVariableService variables,
        IDashboardService dashboards,
        IProcessService procedures,
        IReportTemplateService reportTemplates,
        IProcessLabelService labels,
        IDeclaredFolderService declaredFolders,
        IUnitHomeFilingService filings,
        ILogicRuntime logic,
        ILocalUserService users,
        ILocalUserSession session,
        IStartupSettingsService startup,
        IServiceScopeFactory scopes,
        IDaqAcquisitionStoreFactory runStores,
        IChartImageRenderer charts,
        IOpcUaServedListService opcUaList)
    {
        opcUaServedList = opcUaList;
        serviceScopeFactory = scopes;
        daqStoreFactory = runStores;
        chartImageRenderer = charts;
        sampleContent = sample;
        componentCatalog = catalog;
        variableService = variables;
        dashboardService = dashboards;
        processService = procedures;
        reportTemplateService = reportTemplates;
        labelService = labels;
        declaredFolderService = declaredFolders;
        unitHomeFilingService = filings;
        logicRuntime = logic;
        localUserService = users;
        localUserSession = session;
        startupSettingsService = startup;
    }

    private const string StationAdminRole = "Station administrator";

    /// <summary>The home folder path a model's dashboards are filed under.</summary>
    internal static string FolderPathFor(string modelName)
    {
        // Null, empty or whitespace-only names throw ArgumentException here, before any path is
        // built.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);
        // Replacing '/' keeps the model name a single folder segment, for example "Oven A/B "
        // becomes "Oven A-B" after the replace and trim.
        string segment = modelName.Replace('/', '-').Trim();
        // A failed combine and a null result are both treated as unfilable and throw
        // InvalidOperationException, so callers never get a null path.
        if (!DashboardFolderPath.TryCombine(ProcessFolder, segment, out string? path) || path == null)
        {
            throw new InvalidOperationException($"The model '{modelName}' cannot be filed under {ProcessFolder}.");
        }
        return path;
    }

    private static DemoSeedIds BuildSeedIds(ProcessModel model, Guid screenId)
    {
        // The template id lists come from every command of every action, with no de-duplication,
        // so two commands sharing a template put its id in the list twice.
        return new DemoSeedIds(
            [FirstFixedId, SecondFixedId],
            [model.Id],
            [screenId],
            [.. model.Actions
                .SelectMany(action => action.Commands)
                .Where(command => command.ReportTemplateId.HasValue)
                .Select(command => command.ReportTemplateId.Value)],
            [.. model.Actions
                .SelectMany(action => action.Commands)
                .Where(command => command.LabelTemplateId.HasValue)
                .Select(command => command.LabelTemplateId.Value)]);
    }

    private static ProcessView BuildOperateView(Guid modelId, Guid screenId)
    {
        var view = new ProcessView
        {
            Id = RowIdFor(681),
            ModelId = modelId,
            Name = "Operate",
            Icon = "Play",
            Order = 0,
            ShowOnHome = true,
        };
        // These six kinds are shown enabled, in this order, taking orders 0 to 5.
        ProcessViewCardKind[] cardKinds =
        [
            ProcessViewCardKind.RunState,
            ProcessViewCardKind.RunCommands,
            ProcessViewCardKind.Staging,
            ProcessViewCardKind.Comments,
            ProcessViewCardKind.Occurrences,
            ProcessViewCardKind.QuickActions,
        ];
        int order = 0;
        foreach (ProcessViewCardKind kind in cardKinds)
        {
            // Each card's id is CardIdBase plus the kind's numeric value, so the view's own row
            // 681 and the screen card's 682 cannot collide with them.
            view.Cards.Add(BuildViewCard(view.Id, kind, true, order++));
        }
        // The embedded screen card sets ScreenId instead of a card kind and takes order 6, right
        // after the enabled kinds.
        view.Cards.Add(new ProcessViewCard
        {
            Id = RowIdFor(682),
            ViewId = view.Id,
            ScreenId = screenId,
            Enabled = true,
            HeightPx = 360,
            Order = order++,
        });
        // Every remaining catalog kind is still added, disabled, from order 7 on, so the view
        // holds a card for each catalog kind plus the screen card.
        foreach (ProcessViewCardKind kind in ProcessViewCard.Catalog.Where(kind => !cardKinds.Contains(kind)))
        {
            view.Cards.Add(BuildViewCard(view.Id, kind, false, order++));
        }
        return view;
    }

    private static ProcessViewCard BuildViewCard(Guid viewId, ProcessViewCardKind kind, bool enabled, int order)
    {
        return new ProcessViewCard
        {
            Id = RowIdFor(CardIdBase + (int)kind),
            ViewId = viewId,
            Card = kind,
            Enabled = enabled,
            Order = order,
        };
    }

    private static Recipe BuildSoakRecipe(ProcessModel model, ProcessChannel channel)
    {
        var recipe = new Recipe
        {
            Id = RowIdFor(612),
            ModelId = model.Id,
            Name = "Ramp and soak at 60 °C",
            Kind = RecipeKind.Temporal,
            Notes = "Settle at ambient, climb 3.5 °C per minute to the test temperature, hold it for half an hour, then return.",
        };
        // Segment rows run 615 to 618 with orders 0 to 3. Their targets sit at row+4, which gives
        // 619, 620 and 622, while the soak's row 621 stays unused because it has no target.
        recipe.Segments.Add(BuildRecipeSegment(recipe, 615, 0, SegmentKind.Step, 60000, channel, "25"));
        // The ramp climbs from 25 to 60 over 600000 ms, which is ten minutes, and 35 degrees over
        // ten minutes is the 3.5 °C per minute that the notes state. The soak holds for 1800000
        // ms, half an hour.
        recipe.Segments.Add(BuildRecipeSegment(recipe, 616, 1, SegmentKind.Ramp, 600000, channel, "60"));
        recipe.Segments.Add(BuildRecipeSegment(recipe, 617, 2, SegmentKind.Soak, 1800000, channel, null));
        recipe.Segments.Add(BuildRecipeSegment(recipe, 618, 3, SegmentKind.Ramp, 600000, channel, "25"));
        // The finalization setpoint brings the channel back to 25 after the segments, and it takes
        // row 614.
        recipe.Setpoints.Add(new RecipeSetpoint
        {
            Id = RowIdFor(614),
            RecipeId = recipe.Id,
            ChannelId = channel.Id,
            Value = "25",
            IsFinalization = true,
        });
        return recipe;
    }

    private static RecipeSegment BuildRecipeSegment(Recipe recipe, int row, int order, SegmentKind kind, int durationMs, ProcessChannel channel, string? target)
    {
        var segment = new RecipeSegment
        {
            Id = RowIdFor(row),
            RecipeId = recipe.Id,
            Order = order,
            Kind = kind,
            DurationMs = durationMs,
            TimeCounting = kind.BornTimeCounting(),
        };
        // A null target adds no target row, so that segment only carries its duration.
        if (target != null)
        {
            segment.Targets.Add(new RecipeSegmentTarget
            {
                Id = RowIdFor(row + 4),
                SegmentId = segment.Id,
                ChannelId = channel.Id,
                Value = target,
            });
        }
        return segment;
    }

    private DashboardDefinition BuildSoakDashboard(ProcessModel model, ProcessChannel channel)
    {
        var dashboard = new DashboardDefinition
        {
            Id = RowIdFor(683),
            Name = "Soak chart",
            Description = "The recorded temperature of whichever unit opens it.",
            Icon = "Temperature",
            ModelId = model.Id,
            // The chart fills the whole 24 by 12 grid.
            Columns = 24,
            Rows = 12,
        };
        DashboardComponent chart = componentCatalog.CreateComponent(componentCatalog.Find("LineChart"), new CellRect(0, 0, 24, 12));
        chart.PropertiesJson = ComponentCatalog.Serialize(new LineChartProperties
        {
            Series =
            [
                new LineChartSeries
                {
                    // The address keeps the literal "{unit}" marker in place of a concrete unit,
                    // matching the description that the chart shows whichever unit opens it.
                    Address = global::Admission.ProcessTagAddresses.ChannelAddress(model, "{unit}", channel),
                    Presentation = new ChartSeriesPresentation { Name = channel.Name, ColorHex = "#F0883E" },
                },
            ],
            WindowSeconds = 300,
            SampleIntervalMs = 500,
            Retention = new SampleRetention { Mode = SampleRetentionMode.Duration, Seconds = 900 },
            Chart = new ChartPresentation
            {
                Title = "The soak, as the model draws it",
                PrimaryYAxis = new ChartAxisPresentation { Label = channel.Name, EngineeringUnit = channel.EngineeringUnit },
                Legend = ChartLegendPlacement.Outside,
                Zoom = ChartZoomMode.Navigator,
            },
            Drawing = ChartDrawingPresets.Settings(ChartDrawingPreset.MaximumFidelity) ?? new ChartDrawing(),
            Toolbox = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale | ChartTool.SavePng
                | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen
                | ChartTool.WindowStatistics | ChartTool.ReferenceLines,
        });
        dashboard.Components.Add(chart);
        return dashboard;
    }

    private static byte[] JoinLinesToUtf8(params string[] lines)
    {
        // The lines are joined with '\n' and one '\n' is appended, so ("a", "b") gives "a\nb\n"
        // and an empty array gives a single "\n".
        return Encoding.UTF8.GetBytes(string.Join('\n', lines) + "\n");
    }

    private static Guid FindTemplateId(IReadOnlyList<LabelTemplate> templates, string name)
    {
        // The name match is exact and takes the first hit. When nothing matches, a fresh random
        // Guid is returned instead of null.
        return templates.FirstOrDefault(template => template.Name == name)?.Id ?? Guid.NewGuid();
    }

    private static LabelFieldMapping[] BuildLabelMappings(Guid serialFieldId)
    {
        // These are seven mappings, and only SERIAL carries a source id, the metadata field passed
        // in. The others take their value from their source kind alone.
        return
        [
            BuildLabelMapping("MODEL", LabelFieldSourceKind.ModelName),
            BuildLabelMapping("REVISION", LabelFieldSourceKind.ModelRevision),
            BuildLabelMapping("UNIT", LabelFieldSourceKind.UnitName),
            BuildLabelMapping("PROCEDURE", LabelFieldSourceKind.ProcedureName),
            BuildLabelMapping("SERIAL", LabelFieldSourceKind.Metadata, serialFieldId),
            BuildLabelMapping("STARTED", LabelFieldSourceKind.RunStartedAt),
            BuildLabelMapping("RUN_ID", LabelFieldSourceKind.RunId),
        ];
    }

    private static LabelFieldMapping BuildLabelMapping(string marker, LabelFieldSourceKind sourceKind, Guid? sourceId = null, int? decimalPlaces = null)
    {
        return new LabelFieldMapping
        {
            Marker = marker,
            SourceKind = sourceKind,
            SourceId = sourceId,
            DecimalPlaces = decimalPlaces,
        };
    }

    private static void AssignMappingIds(ProcessActionCommand command, int firstRow, int lastRow, IEnumerable<LabelFieldMapping> mappings)
    {
        int row = firstRow;
        foreach (LabelFieldMapping mapping in mappings)
        {
            // The check runs before each assignment, so the seven standard mappings need lastRow
            // to be at least firstRow + 6. On overflow, the mappings already processed stay added
            // to the command when the exception is thrown.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(row, lastRow);
            // The command id is written into each mapping before it is attached, so every mapping
            // points back to this command.
            mapping.Id = RowIdFor(row++);
            mapping.CommandId = command.Id;
            command.Mappings.Add(mapping);
        }
    }

    private Guid? ResolveServedSourceId(ServedSourceKind kind, string name)
    {
        switch (kind)
        {
            case ServedSourceKind.Tag:
                // Tag names must be invariant-culture integers. A non-numeric name makes int.Parse
                // throw rather than return null.
                return global::Reporting.SimulatedTags.ScenarioGuid(int.Parse(name, CultureInfo.InvariantCulture));
            case ServedSourceKind.Variable:
                // The cast throws InvalidCastException if the runtime lacks the variable registry.
                // An unknown path returns null.
                return ((ILogicVariableRegistry)logicRuntime).ResolveVariableByPath(name)?.Id;
            case ServedSourceKind.Alarm:
                // The alarm match is an exact name comparison that takes the first hit, and null
                // is returned when no alarm has that name.
                return ((ILogicAlarmRegistry)logicRuntime).Alarms.FirstOrDefault(alarm => alarm.Name == name)?.Id;
            default:
                // Any other source kind resolves to no id.
                return null;
        }
    }
}
