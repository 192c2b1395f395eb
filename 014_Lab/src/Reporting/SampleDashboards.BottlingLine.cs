using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

/// <summary>
/// The dashboards the demo carries on the Bottling line 2 models.
/// </summary>
internal sealed partial class SampleDashboards
{
    /// <summary>
    /// The start-up dashboard of Bottling line 2: the tank and its CO₂, the filler and its lot,
    /// and the gate that weighs what comes off, with the line's regime and its station alarms.
    /// </summary>
    internal DashboardDefinition BuildBottlingLineDashboard()
    {
        // Keeps the ids of BottlingLine2Tags apart: this dashboard takes LotDatalogId, the lot
        // chart takes LotViewId with LotRecipeId as its model, and the run button at the end takes
        // LotModelId.
        var dashboard = CreateDashboardDefinition(
            SampleContent.BottlingLine2Tags.LotDatalogId,
            "Bottling line 2",
            "The 350 ml line: the tank and its CO₂, the filler and its lot, and the gate that weighs what comes off.",
            OffsetFromBase(1),
            "Use Cases/Manufacturing & recipes",
            "Drink Bottle");
        // Of the two dashboards here, only this one is marked as the start-up dashboard; the lot
        // chart leaves the flag as CreateDashboardDefinition sets it.
        dashboard.IsStartup = true;

        // Tank section. Going by the numbers, the frame spans 0 to 9 across and 0 to 6 down, and
        // everything after it stays inside: symbols at 0 and 3, value tiles at 6, each three wide,
        // and the bar on the bottom row at 5.
        dashboard.Components.Add(this.CreateFrameComponent(0, 0, 9, 6, "Product tank T-21"));
        // Named with Line2TankTag so the connection list can attach to it; its level binding reads
        // the same connector address as the Tank level tile, while contentColor is a fixed value,
        // not a binding.
        dashboard.Components.Add(WithCaptionAndName(
            this.CreateSymbolComponent(
                "system:tank-closed",
                0,
                2,
                3,
                3,
                ToBindingMap([("level", "Connector.Simulated.Filling.BottlingLine2.TankLevel")]),
                ToValueMap([("contentColor", "#C9922E")]),
                0,
                false,
                false,
                0.86,
                null),
            "T-21",
            Line2TankTag));
        // The valve's open state is bound to FillerRunning, the same variable that drives the
        // filler symbol and the filler LED, so all three change together.
        dashboard.Components.Add(WithCaptionAndName(
            this.CreateSymbolComponent(
                "system:valve-control",
                3,
                2,
                3,
                2,
                ToBindingMap([("open", "Variables.Filling.FillerRunning")]),
                null,
                0,
                false,
                false,
                0.9,
                null),
            "Fill valve",
            FillValveElementId));
        // Reads the same TankLevel address as the tank symbol, shown as a whole percent.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            6,
            1,
            3,
            2,
            "Tank level",
            new ValueProperties
            {
                Address = "Connector.Simulated.Filling.BottlingLine2.TankLevel",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 0,
            }));
        // The connector's own supply reading in bar; the bar below shows a different variable,
        // Co2Header, the pressure at the heads.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            6,
            3,
            3,
            2,
            "CO₂ supply",
            new ValueProperties
            {
                Address = "Connector.Simulated.Filling.BottlingLine2.Co2Supply",
                EngineeringUnit = "bar",
                Decimals = 1,
            }));
        // The scale runs 1.5 to 5 bar, the same range as the secondary axis of the regime chart.
        // The band values rise, 3.2 tagged Foaming as critical and 5, equal to Max, tagged Seated
        // as success. The target is read from Co2Floor rather than fixed, so it moves with that
        // variable.
        dashboard.Components.Add(this.CreateFramedComponent(
            "Progress",
            0,
            5,
            9,
            1,
            new ProgressProperties
            {
                Address = "Variables.Filling.Co2Header",
                Label = "CO₂ at the heads",
                EngineeringUnit = "bar",
                Min = 1.5d,
                Max = 5d,
                Decimals = 2,
                Target = CreateAddressTarget("Variables.Filling.Co2Floor"),
                Bands =
                [
                    CreateScaleBand(3.2d, SemanticTone.Critical, "Foaming"),
                    CreateScaleBand(5d, SemanticTone.Success, "Seated"),
                ],
            }));

        // Filler section, 10 to 16 across: the symbol at 10, and the rate tile and LED at 13, each
        // three wide, leaving one column between it and the tank frame and the gate frame at 17.
        dashboard.Components.Add(this.CreateFrameComponent(10, 0, 6, 6, "Filler F-2"));
        // Named with FillerElementId, the start of the filler-to-checkweigher connection, and
        // bound to FillerRunning like the fill valve.
        dashboard.Components.Add(WithCaptionAndName(
            this.CreateSymbolComponent(
                "system:bottle-filling-station",
                10,
                2,
                3,
                3,
                ToBindingMap([("filling", "Variables.Filling.FillerRunning")]),
                null,
                0,
                false,
                false,
                0.9,
                null),
            "F-2",
            FillerElementId));
        // No unit is set on the tile, so the caption carries it; LineRate is also the first series
        // of the regime chart.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            13,
            1,
            3,
            2,
            "Bottles/min",
            new ValueProperties
            {
                Address = "Variables.Filling.LineRate",
                Decimals = 0,
            }));
        // With the Label presentation, FillerRunning switches both text and colour: Filling in
        // green when on, Head jammed in red when off.
        dashboard.Components.Add(this.CreateFramedComponent(
            "Led",
            13,
            3,
            3,
            1,
            new LedProperties
            {
                Address = "Variables.Filling.FillerRunning",
                Presentation = LedPresentation.Label,
                OnText = "Filling",
                OffText = "Head jammed",
                OnColor = "Green",
                OffColor = "Red",
            }));
        // The constant target of 100 equals the upper band value, Complete, while the Filling band
        // stops at 99.
        dashboard.Components.Add(this.CreateFramedComponent(
            "Progress",
            10,
            5,
            6,
            1,
            new ProgressProperties
            {
                Address = "Variables.Filling.BatchProgress",
                Label = "Lot",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 0,
                Target = CreateConstantTarget(100d),
                Bands =
                [
                    CreateScaleBand(99d, SemanticTone.Information, "Filling"),
                    CreateScaleBand(100d, SemanticTone.Success, "Complete"),
                ],
            }));

        // Gate section, 17 to 24 across: the symbol at 17, three wide, and the two value tiles at
        // 20, four wide; 17 plus 7 ends at 24, the full width the lot chart's frames take.
        dashboard.Components.Add(this.CreateFrameComponent(17, 0, 7, 6, "Quality gate"));
        // Two bindings on one symbol: weight from the connector's CheckWeight and the accept state
        // from WeightInBand, so the accepted look follows that variable, not the bands on the net
        // weight bar.
        dashboard.Components.Add(WithCaptionAndName(
            this.CreateSymbolComponent(
                "system:dynamic-checkweigher",
                17,
                2,
                3,
                3,
                ToBindingMap(
                [
                    ("weight", "Connector.Simulated.Filling.BottlingLine2.CheckWeight"),
                    ("accepted", "Variables.Filling.WeightInBand"),
                ]),
                null,
                0,
                false,
                false,
                0.88,
                null),
            "Gate",
            CheckweigherElementId));
        // Same address and the same band values, 3, 5 and 20, as the Reject share KPI further
        // down, but with empty labels; a change to the thresholds has to be made in both lists.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            20,
            1,
            4,
            2,
            "Reject share",
            new ValueProperties
            {
                Address = "Variables.Filling.RejectShare",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 1,
                Bands =
                [
                    CreateScaleBand(3d, SemanticTone.Success, ""),
                    CreateScaleBand(5d, SemanticTone.Caution, ""),
                    CreateScaleBand(20d, SemanticTone.Critical, ""),
                ],
            }));
        // Text format, so the tile shows the cause as the variable delivers it, with no decimals
        // or unit.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            20,
            3,
            4,
            2,
            "Main cause",
            new ValueProperties
            {
                Address = "Variables.Filling.RejectCause",
                Format = ScalarDisplayFormat.Text,
            }));
        // Scale 340 to 360 g, ten either side of the 350 g target. Bands at 347, 353 and 360 leave
        // 3 g each side of 350 tagged In band, with under and over tagged critical, and the last
        // band equals Max.
        dashboard.Components.Add(this.CreateFramedComponent(
            "Progress",
            17,
            5,
            7,
            1,
            new ProgressProperties
            {
                Address = "Connector.Simulated.Filling.BottlingLine2.CheckWeight",
                Label = "Net weight",
                EngineeringUnit = "g",
                Min = 340d,
                Max = 360d,
                Decimals = 1,
                Target = CreateConstantTarget(350d),
                Bands =
                [
                    CreateScaleBand(347d, SemanticTone.Critical, "Under"),
                    CreateScaleBand(353d, SemanticTone.Success, "In band"),
                    CreateScaleBand(360d, SemanticTone.Critical, "Over"),
                ],
            }));

        // Regime section, 0 to 13 across, starting at row 6 under the upper sections; the chart
        // inside starts at 7 and is five high, ending with the frame at 12.
        dashboard.Components.Add(this.CreateFrameComponent(0, 6, 13, 6, "The line's regime"));
        // Rate and rated rate share the primary axis, 120 to 360 b/min, and the CO₂ series goes to
        // the secondary axis, 1.5 to 5 bar, matching the CO₂ bar above. At one sample per 1000 ms,
        // the 300 s window holds 300 points, and the 900 s retention keeps three windows, or 900
        // points.
        dashboard.Components.Add(this.CreateComponent(
            "LineChart",
            0,
            7,
            13,
            5,
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Variables.Filling.LineRate", "Bottles/min", "#2F81F7", ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Filling.NominalRate", "Rated at", "#484F58", ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Filling.Co2Header", "CO₂ at the heads", "#F0883E", ChartYAxisSide.Secondary, 0),
                ],
                WindowSeconds = 300,
                SampleIntervalMs = 1000,
                Retention = new SampleRetention
                {
                    Mode = SampleRetentionMode.Duration,
                    Seconds = 900,
                },
                Chart = new ChartPresentation
                {
                    Title = "The rate follows the counter-pressure",
                    PrimaryYAxis = new ChartAxisPresentation
                    {
                        Label = "Rate",
                        EngineeringUnit = "b/min",
                        Min = 120,
                        Max = 360,
                    },
                    SecondaryYAxis = new ChartAxisPresentation
                    {
                        Label = "CO₂",
                        EngineeringUnit = "bar",
                        Min = 1.5,
                        Max = 5,
                    },
                    Legend = ChartLegendPlacement.Outside,
                    Zoom = ChartZoomMode.Navigator,
                },
                Toolbox = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale | ChartTool.SavePng
                    | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen
                    | ChartTool.WindowStatistics | ChartTool.ReferenceLines,
            },
            2));

        // Right part of the lower row, 14 to 24 across, holding the lot tiles, the alarm banner
        // and the run button.
        dashboard.Components.Add(this.CreateFrameComponent(
            14,
            6,
            10,
            6,
            "The lot · station alarms · nothing raises by itself"));
        // The lot code as text, with Digits set on a text format, unlike the numeric tiles where
        // it pairs with Decimals.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            14,
            7,
            4,
            2,
            "Lot",
            new ValueProperties
            {
                Address = "Connector.Simulated.Filling.BottlingLine2.LotCode",
                Format = ScalarDisplayFormat.Text,
                Digits = 11,
            }));
        // A KPI over a 300 s window, the same span as the regime chart's, showing max and delta
        // but not min or average, with a sparkline. Its target comes from RejectLimit, and its
        // bands repeat the 3, 5 and 20 of the Reject share tile, labelled Normal, Watch and Over
        // here.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Kpi",
            18,
            7,
            6,
            2,
            "Reject share",
            new KpiProperties
            {
                Address = "Variables.Filling.RejectShare",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 1,
                Digits = 2,
                WindowSeconds = 300,
                ShowMin = false,
                ShowMax = true,
                ShowAvg = false,
                ShowDelta = true,
                MiniChart = KpiMiniChart.Sparkline,
                Target = CreateAddressTarget("Variables.Filling.RejectLimit"),
                Bands =
                [
                    CreateScaleBand(3d, SemanticTone.Success, "Normal"),
                    CreateScaleBand(5d, SemanticTone.Caution, "Watch"),
                    CreateScaleBand(20d, SemanticTone.Critical, "Over"),
                ],
            }));
        // Sits under the lot and KPI tiles on rows 9 and 10, leaving row 11 for the run button.
        dashboard.Components.Add(this.CreateAlarmBanner(14, 9, 10, 2, 2));
        // Runs the model named by LotModelId, not the recipe id the lot chart is tied to; its
        // label matches the Head jammed text of the filler LED.
        dashboard.Components.Add(this.CreateRunButton(
            14,
            11,
            10,
            1,
            SampleContent.BottlingLine2Tags.LotModelId,
            "Jam a filling head for 30 s"));

        // Returned without connections, which BuildBottlingLineConnections builds when handed this
        // dashboard.
        return dashboard;
    }

    /// <summary>
    /// The connections between the line's symbols: the tank to the fill valve, and the filler
    /// to the check-weigher.
    /// </summary>
    private static IReadOnlyList<DashboardConnectionNetwork> BuildBottlingLineConnections(DashboardDefinition dashboard)
    {
        // Each call names a source symbol and terminal, then a target symbol and terminal, with
        // the element ids given to WithCaptionAndName above; no network here joins the valve to
        // the filler.
        return
        [
            ConnectTerminals(dashboard, Line2TankTag, "right-75", FillValveElementId, "left-50"),
            ConnectTerminals(dashboard, FillerElementId, "right-75", CheckweigherElementId, "left-75"),
        ];
    }

    /// <summary>
    /// The record of the lot as a dashboard of a <i>model</i>, so every line of that model can
    /// open it. Its addresses are its line's, through the model's channel and procedure addresses.
    /// </summary>
    internal DashboardDefinition BuildLotChartDashboard()
    {
        // Passes 0 and null where the line dashboard passes OffsetFromBase(1) and a category
        // string; both use the same icon name.
        var dashboard = CreateDashboardDefinition(
            SampleContent.BottlingLine2Tags.LotViewId,
            "Lot chart",
            "The rate and the reject share of whichever line opened it, with the run's own state over them.",
            0,
            null,
            "Drink Bottle");
        // Ties the definition to LotRecipeId, and the addresses below are built through
        // BottlingLine2Tags rather than written out, unlike the line dashboard's fixed strings.
        dashboard.ModelId = SampleContent.BottlingLine2Tags.LotRecipeId;

        dashboard.Components.Add(this.CreateFrameComponent(0, 0, 24, 3, "The lot on this line"));

        // Elapsed comes from the procedure address, not a channel, and is shown as a duration
        // counted in seconds.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            0,
            1,
            8,
            2,
            "Elapsed",
            new ValueProperties
            {
                Address = SampleContent.BottlingLine2Tags.ProcedureAddress("Elapsed"),
                Format = ScalarDisplayFormat.Duration,
                DurationUnit = DurationUnit.Seconds,
            }));
        // Packed and Lot is for share unit, decimals and six digits, so the count and its target
        // read alike side by side.
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            8,
            1,
            8,
            2,
            "Packed",
            new ValueProperties
            {
                Address = SampleContent.BottlingLine2Tags.ChannelAddress("Packed bottles"),
                EngineeringUnit = "bottles",
                Decimals = 0,
                Digits = 6,
            }));
        dashboard.Components.Add(this.CreateTitledComponent(
            "Value",
            16,
            1,
            8,
            2,
            "Lot is for",
            new ValueProperties
            {
                Address = SampleContent.BottlingLine2Tags.ChannelAddress("Lot target"),
                EngineeringUnit = "bottles",
                Decimals = 0,
                Digits = 6,
            }));

        // The record frame spans rows 4 to 12 across the full 24; the chart starts one row lower
        // at 5 and is seven high.
        dashboard.Components.Add(this.CreateFrameComponent(0, 4, 24, 8, "The record"));
        // Rate goes on the primary axis, 0 to 400 b/min, and reject share on the secondary axis, 0
        // to 12 %. At one sample per 500 ms, the 600 s window holds 1200 points, and the 1800 s
        // retention keeps three windows, or 3600 points. The toolbox is the same set as the regime
        // chart's.
        dashboard.Components.Add(this.CreateComponent(
            "LineChart",
            0,
            5,
            24,
            7,
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries(
                        SampleContent.BottlingLine2Tags.ChannelAddress("Line rate"),
                        "Achieved rate",
                        "#2F81F7",
                        ChartYAxisSide.Primary,
                        0),
                    CreateLineChartSeries(
                        SampleContent.BottlingLine2Tags.ChannelAddress("Reject share"),
                        "Reject share",
                        "#F85149",
                        ChartYAxisSide.Secondary,
                        0),
                ],
                WindowSeconds = 600,
                SampleIntervalMs = 500,
                Retention = new SampleRetention
                {
                    Mode = SampleRetentionMode.Duration,
                    Seconds = 1800,
                },
                Chart = new ChartPresentation
                {
                    Title = "What the lot is running at, and what it is losing",
                    PrimaryYAxis = new ChartAxisPresentation
                    {
                        Label = "Rate",
                        EngineeringUnit = "b/min",
                        Min = 0,
                        Max = 400,
                    },
                    SecondaryYAxis = new ChartAxisPresentation
                    {
                        Label = "Rejects",
                        EngineeringUnit = "%",
                        Min = 0,
                        Max = 12,
                    },
                    Legend = ChartLegendPlacement.Outside,
                    Zoom = ChartZoomMode.Navigator,
                },
                Toolbox = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale | ChartTool.SavePng
                    | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen
                    | ChartTool.WindowStatistics | ChartTool.ReferenceLines,
            },
            2));

        // Returned with no connections and without the start-up flag, which only the line
        // dashboard sets.
        return dashboard;
    }
}
