/*
 * Builds two sample dashboard definitions, a greenhouse propagation bench and a four-bay vehicle
 * charging yard, by adding frames, gauges, values, charts, symbols, alarm banners and run buttons
 * at grid positions, each bound to a variable or simulated connector address. Both pages use two
 * frame columns, 0 to 10 and 12 to 23, with content starting one row below each frame's top.
 * Symbols that take part in piping or cabling get fixed names. The static Build...Connections
 * methods later resolve terminals on those names in the finished definition, so they must run
 * after the matching dashboard is built. Several widgets share one address so a control and the
 * readouts it drives stay in step.
 */
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

/// <summary>
/// The seedling bench and the charging yard sample pages.
/// </summary>
internal sealed partial class SampleDashboards
{
    // -- The seedling bench · Leaf One plant ---------------------

    internal DashboardDefinition BuildNurseryDashboard()
    {
        // The definition gets the secondary seedling point id, while the run button at the end is
        // given the primary one; the offset and category path are passed through as given.
        var dashboard = CreateDashboardDefinition(
            SampleContent.PointIds.SeedlingSecondaryId, "Seedling greenhouse bench 3",
            "One propagation bench: the canopy and its vent, three rows of trays, and the drip line that answers the driest of them.",
            OffsetFromBase(8), "Use Cases/Makers & home", "Leaf One");

        // This frame covers columns 0 to 10 and rows 0 to 5, and its content starts at row 1.
        dashboard.Components.Add(CreateFrameComponent(0, 0, 11, 6, "Climate at bench 3"));
        // A 15 to 35 °C scale with SplitCount 10 puts a division every 2 °C. The band values rise
        // 18, 26, 35, and the last equals Max, so move it with Max if the range changes. The
        // target marker follows the CanopyCeiling variable rather than a fixed number.
        dashboard.Components.Add(CreateComponent("Gauge", 0, 1, 5, 4, new GaugeProperties
        {
            Address = "Variables.Nursery.CanopyTemperature", Label = "Canopy", EngineeringUnit = "°C",
            Min = 15, Max = 35, Decimals = 1, SplitCount = 10, Target = CreateAddressTarget("Variables.Nursery.CanopyCeiling"),
            Bands =
            [
                CreateScaleBand(18, SemanticTone.Information, "Cold"), CreateScaleBand(26, SemanticTone.Success, "Growing"), CreateScaleBand(35, SemanticTone.Critical, "Cooking"),
            ],
        }, 2));
        // The vent symbol and the LED below both read VentOpen. The empty name keeps it out of the
        // connection networks, which find symbols only by name.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:smarthome-window-contact", 5, 1, 3, 4, ToBindingMap([("open", "Variables.Nursery.VentOpen")]), null, 0, false, false, 0.86, null), "Roof vent", ""));
        // This 2-row value and the 2-row LED under it fill the frame's four content rows (1 to 4),
        // beside the 4-row gauge and symbol.
        dashboard.Components.Add(CreateTitledComponent("Value", 8, 1, 3, 2, "Air humidity", new ValueProperties
        {
            Address = "Connector.Simulated.Nursery.SeedlingBench.AirHumidity", Format = ScalarDisplayFormat.Percent, Decimals = 0,
        }));
        // On and off colours and texts apply to the same VentOpen flag the roof vent symbol shows.
        dashboard.Components.Add(CreateFramedComponent("Led", 8, 3, 3, 2, new LedProperties
        {
            Address = "Variables.Nursery.VentOpen", Presentation = LedPresentation.Label,
            OnText = "Vent open", OffText = "Vent shut", OnColor = "Green", OffColor = "Orange",
        }));
        // One row at row 5, the frame's last, spanning all 11 columns. Bands 300, 600, 1000 end at
        // Max 1000.
        dashboard.Components.Add(CreateFramedComponent("Progress", 0, 5, 11, 1, new ProgressProperties
        {
            Address = "Connector.Simulated.Nursery.SeedlingBench.Irradiance", Label = "Sun on the roof",
            EngineeringUnit = "W/m²", Min = 0, Max = 1000, Decimals = 0,
            Bands =
            [
                CreateScaleBand(300, SemanticTone.Information, "Dull"), CreateScaleBand(600, SemanticTone.Success, "Bright"), CreateScaleBand(1000, SemanticTone.Caution, "Full sun"),
            ],
        }));

        // The right frame covers columns 12 to 23, the same rows as the climate frame.
        dashboard.Components.Add(CreateFrameComponent(12, 0, 12, 6, "Substrate in rows 1 to 3"));
        // Bound to DriestRow, the same address as the KPI below, so symbol and figure show one
        // value.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:smarthome-soil-moisture", 12, 1, 3, 4, ToBindingMap([("moisture", "Variables.Nursery.DriestRow")]), null, 0, false, false, 0.86, null), "Driest row", ""));
        // The three row bars share one property builder and stack at rows 1, 2 and 3 in the same
        // columns. A fourth row would need the KPI at row 4 to move down.
        dashboard.Components.Add(CreateFramedComponent("Progress", 15, 1, 9, 1, CreateRowMoistureProperties("Row 1", "Variables.Nursery.Row1Moisture")));
        dashboard.Components.Add(CreateFramedComponent("Progress", 15, 2, 9, 1, CreateRowMoistureProperties("Row 2", "Variables.Nursery.Row2Moisture")));
        dashboard.Components.Add(CreateFramedComponent("Progress", 15, 3, 9, 1, CreateRowMoistureProperties("Row 3", "Variables.Nursery.Row3Moisture")));
        // Dry and Watch end at 26 and 32, the same thresholds as the row bars, so a row and the
        // driest-row figure colour alike. The target is SubstrateFloor, as on every row bar.
        // ShowMin reports the lowest value over the 300 s window.
        dashboard.Components.Add(CreateTitledComponent("Kpi", 15, 4, 9, 2, "Driest row", new KpiProperties
        {
            Address = "Variables.Nursery.DriestRow", Format = ScalarDisplayFormat.Percent, Decimals = 0,
            WindowSeconds = 300, ShowMin = true, ShowMax = false, MiniChart = KpiMiniChart.Sparkline,
            Target = CreateAddressTarget("Variables.Nursery.SubstrateFloor"), ShowDelta = true,
            Bands =
            [
                CreateScaleBand(26, SemanticTone.Critical, "Dry"), CreateScaleBand(32, SemanticTone.Caution, "Watch"), CreateScaleBand(60, SemanticTone.Success, "Damp"),
            ],
        }));

        // The lower left frame spans rows 6 to 11 under the climate frame.
        dashboard.Components.Add(CreateFrameComponent(0, 6, 11, 6, "The afternoon, in one picture"));
        // Series given 1 as their last argument line up with the single LowerPlots entry, whose
        // axis is labelled for sun in W/m². DriestRow is drawn on the secondary 10 to 50 % axis. A
        // 300 s window sampled every 1000 ms holds 300 points, and the 900 s retention keeps three
        // such windows.
        dashboard.Components.Add(CreateComponent("LineChart", 0, 7, 11, 5, new LineChartProperties
        {
            Series =
            [
                CreateLineChartSeries("Variables.Nursery.CanopyTemperature", "Canopy", "#F0883E", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.Nursery.CanopyCeiling", "Ceiling", "#484F58", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.Nursery.DriestRow", "Driest row", "#3FB950", ChartYAxisSide.Secondary, 0),
                CreateLineChartSeries("Connector.Simulated.Nursery.SeedlingBench.Irradiance", "Sun", "#8957E5", ChartYAxisSide.Primary, 1),
            ],
            WindowSeconds = 300, SampleIntervalMs = 1000,
            Retention = new SampleRetention { Mode = SampleRetentionMode.Duration, Seconds = 900 },
            Chart = new()
            {
                Title = "The sun, the canopy and the driest row",
                PrimaryYAxis = new() { Label = "Canopy", EngineeringUnit = "°C", Min = 15, Max = 35 },
                SecondaryYAxis = new() { Label = "Substrate", EngineeringUnit = "%", Min = 10, Max = 50 },
                LowerPlots = [new ChartPlotPresentation { YAxis = new() { Label = "Sun", EngineeringUnit = "W/m²" }, Height = 0.5 }],
                Legend = ChartLegendPlacement.Outside, Zoom = ChartZoomMode.Navigator,
            },
            Toolbox = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale | ChartTool.SavePng | ChartTool.CopyPng
                | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen | ChartTool.WindowStatistics | ChartTool.ReferenceLines,
        }, 2));

        // -- Irrigation: the shut-off, the meter and the line, around the loop the source draws --

        dashboard.Components.Add(CreateFrameComponent(12, 6, 12, 3, "Irrigation"));
        // These three names must match those BuildNurseryConnections resolves. Columns 12, 15 and
        // 18 leave one-column gaps that the two connection lines cross from left to right.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:smarthome-water-shutoff", 12, 7, 2, 2, ToBindingMap([("open", "Variables.Nursery.WateringWindow")]), null, 0, false, false, 0.86, null), "Shut-off", NurseryShutoffId));
        // The meter's total reads the same WaterToday address as the value readout beside the
        // toggle.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:iot-water-meter", 15, 7, 2, 2, ToBindingMap([("total", "Connector.Simulated.Nursery.SeedlingBench.WaterToday")]), null, 0, false, false, 0.86, null), "Meter", NurseryWaterMeterId));
        // The drip line's watering binding reads BenchWatering, not the WateringWindow flag that
        // the toggle and shut-off share.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:smarthome-irrigation", 18, 7, 3, 2, ToBindingMap([("watering", "Variables.Nursery.BenchWatering")]), null, 0, false, false, 0.86, null), "Drip line", NurseryDripLineId));
        // The toggle writes WateringWindow, the address the shut-off symbol's open binding reads,
        // so switching it changes the symbol.
        dashboard.Components.Add(CreateFramedComponent("Toggle", 21, 7, 3, 1, new ToggleProperties { Address = "Variables.Nursery.WateringWindow", Label = "Open" }));
        // Digits 4 with no decimals sizes the readout for litre counts up to four figures.
        dashboard.Components.Add(CreateTitledComponent("Value", 21, 8, 3, 1, "Water today", new ValueProperties
        {
            Address = "Connector.Simulated.Nursery.SeedlingBench.WaterToday", EngineeringUnit = "L", Decimals = 0, Digits = 4,
        }));

        // The frame takes the last three rows, 9 to 11: the banner fills row 10 and the run button
        // row 11.
        dashboard.Components.Add(CreateFrameComponent(12, 9, 12, 3, "Station alarms · nothing raises by itself"));
        dashboard.Components.Add(CreateAlarmBanner(12, 10, 12, 1, 1));
        // The button gets the primary seedling point id, unlike the definition's secondary id.
        dashboard.Components.Add(CreateRunButton(12, 11, 12, 1, SampleContent.PointIds.SeedlingPrimaryId, "Run one sunny afternoon"));
        return dashboard;
    }

    /// <summary>
    /// Returns two separate links rather than one branched network: shut-off to meter and meter to
    /// drip line, each from a right-50 terminal to the next symbol's left-50. It resolves
    /// components by name, so it needs the built dashboard.
    /// </summary>
    private static IReadOnlyList<DashboardConnectionNetwork> BuildNurseryConnections(DashboardDefinition dashboard) =>
    [
        // The whole loop: the scene draws left to right, so the source sits where its line begins.
        ConnectTerminals(dashboard, NurseryShutoffId, "right-50", NurseryWaterMeterId, "left-50"),
        ConnectTerminals(dashboard, NurseryWaterMeterId, "right-50", NurseryDripLineId, "left-50"),
    ];

    /// <summary>
    /// Bars run from 10 to 55 %. Dry and Watch end at 26 and 32, and the last band ends at Max.
    /// Every row's target is the shared SubstrateFloor variable, so one floor value marks all three
    /// bars.
    /// </summary>
    private static ProgressProperties CreateRowMoistureProperties(string caption, string address) => new()
    {
        Address = address, Label = caption, EngineeringUnit = "%", Min = 10, Max = 55, Decimals = 0,
        Target = CreateAddressTarget("Variables.Nursery.SubstrateFloor"),
        Bands =
        [
            CreateScaleBand(26, SemanticTone.Critical, "Dry"), CreateScaleBand(32, SemanticTone.Caution, "Watch"), CreateScaleBand(55, SemanticTone.Success, "Damp"),
        ],
    };

    /// <summary>
    /// Both AddBayComponents and BuildChargeYardConnections derive the id from the bay number, so
    /// bay 3 becomes yard-bay-3 on both sides.
    /// </summary>
    private static string BayComponentId(int bay) => $"yard-bay-{bay}";

    // -- The charging yard ---------------------------------------

    internal DashboardDefinition BuildChargeYardDashboard()
    {
        // As on the nursery page, the definition gets the secondary id, while the run button later
        // gets the root id.
        var dashboard = CreateDashboardDefinition(
            SampleContent.ChargeYardTags.ChargeYardSecondaryId, "EV charging yard (4 bays)",
            "Four sockets dividing one contracted limit: what the site takes, what each bay is allowed, and what happens when the yard fills up.",
            OffsetFromBase(10), "Use Cases/IT & infrastructure", "Battery Charge");

        dashboard.Components.Add(CreateFrameComponent(0, 0, 11, 6, "North car park"));
        // A 0 to 75 kW scale split 15 ways gives 5 kW per division, the same step the limit keys
        // use. The target needle follows YardLimit.
        dashboard.Components.Add(CreateComponent("Gauge", 0, 1, 5, 4, new GaugeProperties
        {
            Address = "Variables.ChargeYard.YardDemand", Label = "Site demand", EngineeringUnit = "kW",
            Min = 0, Max = 75, Decimals = 1, SplitCount = 15, Target = CreateAddressTarget("Variables.ChargeYard.YardLimit"),
            Bands =
            [
                CreateScaleBand(40, SemanticTone.Success, "Quiet"), CreateScaleBand(57, SemanticTone.Caution, "Busy"), CreateScaleBand(75, SemanticTone.Critical, "At the limit"),
            ],
        }, 2));
        // Shows YardLimit, the value the step keys below write.
        dashboard.Components.Add(CreateTitledComponent("Value", 5, 1, 3, 2, "Contracted", new ValueProperties
        {
            Address = "Variables.ChargeYard.YardLimit", EngineeringUnit = "kW", Decimals = 0,
        }));
        // The bands rise 3, 12, 80 with empty labels, so headroom below 3 kW shows as critical and
        // below 12 as caution.
        dashboard.Components.Add(CreateTitledComponent("Value", 8, 1, 3, 2, "Headroom", new ValueProperties
        {
            Address = "Variables.ChargeYard.YardHeadroom", EngineeringUnit = "kW", Decimals = 1,
            Bands = [CreateScaleBand(3, SemanticTone.Critical, ""), CreateScaleBand(12, SemanticTone.Caution, ""), CreateScaleBand(80, SemanticTone.Success, "")],
        }));
        // Uses the gauge's bands and target, so both widgets colour demand alike. Only the maximum
        // over the 300 s window is shown.
        dashboard.Components.Add(CreateTitledComponent("Kpi", 5, 3, 6, 2, "Site demand", new KpiProperties
        {
            Address = "Variables.ChargeYard.YardDemand", EngineeringUnit = "kW", Decimals = 1, Digits = 2,
            WindowSeconds = 300, ShowMin = false, ShowMax = true, ShowAvg = false,
            MiniChart = KpiMiniChart.Sparkline, Target = CreateAddressTarget("Variables.ChargeYard.YardLimit"),
            Bands =
            [
                CreateScaleBand(40, SemanticTone.Success, "Quiet"), CreateScaleBand(57, SemanticTone.Caution, "Busy"), CreateScaleBand(75, SemanticTone.Critical, "At the limit"),
            ],
        }));
        // Writes YardLimit in 5 kW steps from 20 to 75, which gives twelve settings. 75 is also
        // the gauge's Max, so a higher Maximum would set limits above the gauge scale.
        dashboard.Components.Add(CreateFramedComponent("StepKeys", 0, 5, 11, 1, new StepKeysProperties
        {
            Address = "Variables.ChargeYard.YardLimit", Step = 5,
            Minimum = 20, Maximum = 75, Decimals = 0,
        }));

        // Rows 0 to 7: LEDs at row 1, pedestals at rows 2 to 4, the board at rows 6 and 7.
        dashboard.Components.Add(CreateFrameComponent(12, 0, 12, 8, "Bays 1 to 4"));
        // Columns 12, 15, 18 and 21, three wide each, fill the frame's 12 columns exactly. Bay 4
        // sits at the far right.
        AddBayComponents(dashboard, 1, 12, "Bay 1 · fleet", "Connector.Simulated.ChargeYard.ChargeYard.Bay1Plugged", "Variables.ChargeYard.YardBay1Power", "Variables.ChargeYard.YardBay1State");
        AddBayComponents(dashboard, 2, 15, "Bay 2 · visitor", "Connector.Simulated.ChargeYard.ChargeYard.Bay2Plugged", "Variables.ChargeYard.YardBay2Power", "Variables.ChargeYard.YardBay2State");
        AddBayComponents(dashboard, 3, 18, "Bay 3 · visitor", "Connector.Simulated.ChargeYard.ChargeYard.Bay3Plugged", "Variables.ChargeYard.YardBay3Power", "Variables.ChargeYard.YardBay3State");
        AddBayComponents(dashboard, 4, 21, "Bay 4 · fleet", "Connector.Simulated.ChargeYard.ChargeYard.Bay4Plugged", "Variables.ChargeYard.YardBay4Power", "Variables.ChargeYard.YardBay4State");

        // The busbar has no bindings and spans all 12 columns under the pedestals. It is named
        // YardBoardId so the connection code can resolve its left terminal.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:electrical-busbar", 12, 6, 12, 2, ToBindingMap([]), null, 0, false, false, 1, null), "Yard board", YardBoardId));

        dashboard.Components.Add(CreateFrameComponent(0, 6, 11, 6, "Load management"));
        // The bay powers share a 0 to 25 kW primary axis. Site demand and contract, given 1 as
        // their last argument, sit on the lower plot labelled Site, at height 0.6.
        dashboard.Components.Add(CreateComponent("LineChart", 0, 7, 11, 5, new LineChartProperties
        {
            Series =
            [
                CreateLineChartSeries("Variables.ChargeYard.YardBay1Power", "Bay 1", "#2F81F7", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.ChargeYard.YardBay2Power", "Bay 2", "#F0883E", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.ChargeYard.YardBay3Power", "Bay 3", "#8957E5", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.ChargeYard.YardBay4Power", "Bay 4", "#39C5CF", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.ChargeYard.YardDemand", "Site", "#3FB950", ChartYAxisSide.Primary, 1),
                CreateLineChartSeries("Variables.ChargeYard.YardLimit", "Contract", "#484F58", ChartYAxisSide.Primary, 1),
            ],
            WindowSeconds = 300, SampleIntervalMs = 1000,
            Retention = new SampleRetention { Mode = SampleRetentionMode.Duration, Seconds = 900 },
            Chart = new()
            {
                Title = "Two rise, two come down, the contract holds",
                PrimaryYAxis = new() { Label = "Bay", EngineeringUnit = "kW", Min = 0, Max = 25 },
                LowerPlots = [new ChartPlotPresentation { YAxis = new() { Label = "Site", EngineeringUnit = "kW" }, Height = 0.6 }],
                Legend = ChartLegendPlacement.Outside, Zoom = ChartZoomMode.Navigator,
            },
            Toolbox = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale | ChartTool.SavePng | ChartTool.CopyPng
                | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen | ChartTool.WindowStatistics | ChartTool.ReferenceLines,
        }, 2));

        // This frame spans rows 8 to 11, so the banner gets two rows (9 and 10) and the button row
        // 11.
        dashboard.Components.Add(CreateFrameComponent(12, 8, 12, 4, "Station alarms · nothing raises by itself"));
        dashboard.Components.Add(CreateAlarmBanner(12, 9, 12, 2, 2));
        // The button gets the charge yard root id rather than the secondary id the definition
        // uses.
        dashboard.Components.Add(CreateRunButton(12, 11, 12, 1, SampleContent.ChargeYardTags.ChargeYardRootId, "Bring two cars in at once"));
        return dashboard;
    }

    /// <summary>
    /// Adds one bay in the three columns starting at column: a state LED on row 1 and a pedestal
    /// symbol on rows 2 to 4, named through BayComponentId.
    /// </summary>
    private void AddBayComponents(DashboardDefinition dashboard, int bay, int column, string caption, string plugged, string power, string state)
    {
        // State values 0, 1 and 2 map to Free, Charging and Fault, each with its own colour and
        // icon.
        dashboard.Components.Add(CreateFramedComponent("Led", column, 1, 3, 1, new LedProperties
        {
            Address = state, Presentation = LedPresentation.Label,
            States = [CreateLedState(0, "Free", "Gray", "Stop"), CreateLedState(1, "Charging", "Green", "Play"), CreateLedState(2, "Fault", "Red", "Warning")],
        }));
        // The pedestal's charging binding reads the plugged connector signal, and its power
        // binding reads the bay power variable.
        dashboard.Components.Add(WithCaptionAndName(CreateSymbolComponent("system:emobility-evse-pedestal", column, 2, 3, 3, ToBindingMap([("charging", plugged), ("power", power)]), null, 0, false, false, 0.9, null), caption, BayComponentId(bay)));
    }

    private static IReadOnlyList<DashboardConnectionNetwork> BuildChargeYardConnections(DashboardDefinition dashboard)
    {
        // Every port hangs off the board, so a fifth bay is one more line, not four new ones.
        var bay4 = ResolveTerminal(dashboard, BayComponentId(4), "bottom-50");
        var board = ResolveTerminal(dashboard, YardBoardId, "left-50");
        // Connect draws the trunk. Each branch below is added to the network returned by the
        // previous call.
        var first = Connect(dashboard, bay4, board);
        // Before any branch exists the first connection has exactly one segment, so Single is safe
        // here and would throw if Connect ever drew more than one. Bay 3 joins a quarter
        // of the way from bay 4 to the board.
        var second = AddBranch(first, first.Segments.Single().Id, dashboard, BayComponentId(3), "bottom-50", Interpolate(bay4, board, 1, 4));
        // Bay 2 joins halfway (2 of 4). Each junction lies further toward the board than the last,
        // so the branch is taken from the segment that ends at the board.
        var third = AddBranch(second, FindTerminalSegment(second, board), dashboard, BayComponentId(2), "bottom-50", Interpolate(bay4, board, 2, 4));
        // Bay 1 joins at three quarters. Only the last network, holding all four bays, is
        // returned, as a one-element list.
        return [AddBranch(third, FindTerminalSegment(third, board), dashboard, BayComponentId(1), "bottom-50", Interpolate(bay4, board, 3, 4))];
    }
}
