/*
 * Builds three sample dashboard definitions (a compressed-air header, a tensile rig and a pull
 * chart) and the pipe network that joins the compressed-air symbols. Each builder creates a
 * definition through CreateDashboardDefinition, then appends frames and components to its
 * Components list. Children usually start one row below their frame's top, and the right-hand
 * panels end at column 24: 14 + 10, 11 + 13, or a full 24-wide frame. The compressed-air dashboard
 * must be built before BuildCompressedAirConnections, which finds the compressor and receiver
 * symbols by the names given to them here.
 */
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

using UiComponents = Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using UiModels = Lab.Desktop.Application.Models;

namespace Reporting;

internal sealed partial class SampleDashboards
{
    /// <summary>
    /// Lays out the header panel at columns 0 to 12, the compressor room at 14 to 23 and the record
    /// and alarms below them. The AirCompressor1Tag, AirC2Id, AirCompressor3Tag and AirReceiverName
    /// names given to the symbols are the keys BuildCompressedAirConnections resolves terminals by,
    /// so changing one breaks that network.
    /// </summary>
    internal DashboardDefinition BuildCompressedAirDashboard()
    {
        // Keyed by SecondaryAirId. The run button at the bottom targets PrimaryAirId, a different
        // id, so the two must not be merged.
        DashboardDefinition definition = CreateDashboardDefinition(
            SampleContent.CompressedAirTags.SecondaryAirId,
            "Compressed air 7 bar header",
            "The header the plant's tools are supplied at, the three machines holding it, and the room they run in.",
            OffsetFromBase(3),
            "Use Cases/Industrial monitoring",
            "Gauge");

        // ---------- the header, and the room supplying it ----------
        definition.Components.Add(CreateFrameComponent(0, 0, 13, 6, "7 bar header"));
        // Spans 4 to 9 bar in 5 splits, so each division is 1 bar. The bands rise 6.5, 7.8, 9.0,
        // and the last one meets Max so the top of the dial is coloured. The needle is compared
        // against the HeaderTarget address rather than a fixed number.
        definition.Components.Add(CreateComponent(
            "Gauge",
            0,
            1,
            5,
            4,
            new UiComponents.GaugeProperties
            {
                Address = "Variables.Air.HeaderAtPlant",
                Label = "Header",
                EngineeringUnit = "bar",
                Min = 4,
                Max = 9,
                Decimals = 2,
                SplitCount = 5,
                Target = CreateAddressTarget("Variables.Air.HeaderTarget"),
                Bands =
                [
                    CreateScaleBand(6.5, UiComponents.SemanticTone.Critical, "Tools stall"),
                    CreateScaleBand(7.8, UiComponents.SemanticTone.Success, "Band"),
                    CreateScaleBand(9.0, UiComponents.SemanticTone.Caution, "High"),
                ],
            },
            2));
        // Shares row 1 with the Margin box. Columns 5 to 8 and 9 to 12 fill the 13-wide frame
        // beside the 5-wide gauge.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            5,
            1,
            4,
            2,
            "Dew point",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Air.DewPointAtPlant",
                EngineeringUnit = "°C",
                Decimals = 1,
                Bands = [CreateScaleBand(-10, UiComponents.SemanticTone.Success, string.Empty), CreateScaleBand(30, UiComponents.SemanticTone.Critical, string.Empty)],
            }));
        // The bands climb from 0.00 through 0.25 to 5.00. A reading just above zero falls in the
        // critical-to-caution step, and only a margin past 0.25 bar reaches the success tone.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            9,
            1,
            4,
            2,
            "Margin",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Air.HeaderMargin",
                EngineeringUnit = "bar",
                Decimals = 2,
                Bands =
                [
                    CreateScaleBand(0.00, UiComponents.SemanticTone.Critical, string.Empty),
                    CreateScaleBand(0.25, UiComponents.SemanticTone.Caution, string.Empty),
                    CreateScaleBand(5.00, UiComponents.SemanticTone.Success, string.Empty),
                ],
            }));
        // Reads the same HeaderAtPlant address as the gauge and repeats its three bands exactly.
        // If one copy is changed without the other, the gauge and KPI colour the same pressure
        // differently. Average and minimum are shown over a 300 s window, while the maximum is
        // left off.
        definition.Components.Add(CreateTitledComponent(
            "Kpi",
            5,
            3,
            8,
            2,
            "Header pressure",
            new UiComponents.KpiProperties
            {
                Address = "Variables.Air.HeaderAtPlant",
                EngineeringUnit = "bar",
                Decimals = 2,
                Digits = 2,
                WindowSeconds = 300,
                ShowAvg = true,
                ShowMin = true,
                ShowMax = false,
                MiniChart = UiComponents.KpiMiniChart.Sparkline,
                Bands =
                [
                    CreateScaleBand(6.5, UiComponents.SemanticTone.Critical, "Tools stall"),
                    CreateScaleBand(7.8, UiComponents.SemanticTone.Success, "Band"),
                    CreateScaleBand(9.0, UiComponents.SemanticTone.Caution, "High"),
                ],
            }));
        // The bottom row of the header frame, 13 wide at row 5. It is shown as a percent with
        // bands at 60, 85 and 100, so a load of 90 lands in the 85-to-100 step.
        definition.Components.Add(CreateFramedComponent(
            "Progress",
            0,
            5,
            13,
            1,
            new UiComponents.ProgressProperties
            {
                Address = "Variables.Air.PlantLoad",
                Label = "Room load",
                Format = UiComponents.ScalarDisplayFormat.Percent,
                Decimals = 0,
                Bands =
                [
                    CreateScaleBand(60, UiComponents.SemanticTone.Success, string.Empty),
                    CreateScaleBand(85, UiComponents.SemanticTone.Caution, string.Empty),
                    CreateScaleBand(100, UiComponents.SemanticTone.Critical, string.Empty),
                ],
            }));

        // Sits at row 6, directly under the 6-row header frame, and has the same 13-column width.
        definition.Components.Add(CreateFrameComponent(0, 6, 13, 6, "The record"));
        // A 300 s window sampled every 1000 ms holds 300 points. The 900 s duration retention
        // keeps three windows' worth, 900 points per series. Header and its target share the 4 to
        // 9 bar primary axis, so the two lines are directly comparable. Dew point uses the
        // secondary axis, from -40 to 20 °C.
        definition.Components.Add(CreateComponent(
            "LineChart",
            0,
            7,
            13,
            5,
            new UiComponents.LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Variables.Air.HeaderAtPlant", "Header", "#2F81F7", UiModels.Charting.ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Air.HeaderTarget", "Held at", "#F0883E", UiModels.Charting.ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Air.DewPointAtPlant", "Dew point", "#39C5CF", UiModels.Charting.ChartYAxisSide.Secondary, 0),
                ],
                WindowSeconds = 300,
                SampleIntervalMs = 1000,
                Retention = new UiComponents.SampleRetention
                {
                    Mode = UiComponents.SampleRetentionMode.Duration,
                    Seconds = 900,
                },
                Chart = new UiModels.Charting.ChartPresentation
                {
                    Title = "The header, and the water in what it delivers",
                    PrimaryYAxis = new UiModels.Charting.ChartAxisPresentation
                    {
                        Label = "Header",
                        EngineeringUnit = "bar",
                        Min = 4,
                        Max = 9,
                    },
                    SecondaryYAxis = new UiModels.Charting.ChartAxisPresentation
                    {
                        Label = "Dew point",
                        EngineeringUnit = "°C",
                        Min = -40,
                        Max = 20,
                    },
                    Legend = UiModels.Charting.ChartLegendPlacement.Outside,
                    Zoom = UiModels.Charting.ChartZoomMode.Navigator,
                },
                Toolbox = UiModels.Charting.ChartTool.AreaZoom
                    | UiModels.Charting.ChartTool.ResetZoom
                    | UiModels.Charting.ChartTool.ManualScale
                    | UiModels.Charting.ChartTool.SavePng
                    | UiModels.Charting.ChartTool.CopyPng
                    | UiModels.Charting.ChartTool.SeriesVisibility
                    | UiModels.Charting.ChartTool.Tooltip
                    | UiModels.Charting.ChartTool.Fullscreen
                    | UiModels.Charting.ChartTool.WindowStatistics
                    | UiModels.Charting.ChartTool.ReferenceLines,
            },
            2));

        // ---------- the three room compressors ----------
        definition.Components.Add(CreateFrameComponent(14, 0, 10, 8, "Compressor room"));
        // The three compressors stack at column 14, rows 1, 3 and 5, each 3 wide and 2 tall, so
        // their right edges face the receiver at column 20. C-1 takes its speed from a Connector
        // path, while C-2 and C-3 read Variables addresses.
        definition.Components.Add(WithCaptionAndName(
            CreateSymbolComponent(
                "system:compressor-screw",
                14,
                1,
                3,
                2,
                ToBindingMap([("speed", "Connector.Simulated.Air.CompressedAir.Unit1Load"), ("running", "Variables.Air.Compressor1Loaded")]),
                null,
                0,
                false,
                false,
                0.94,
                null),
            "C-1",
            AirCompressor1Tag));
        // Its name, AirC2Id, is the supply end of the pipe network. The other two machines branch
        // into the run that starts here.
        definition.Components.Add(WithCaptionAndName(
            CreateSymbolComponent(
                "system:compressor-screw",
                14,
                3,
                3,
                2,
                ToBindingMap([("speed", "Variables.Air.Compressor2Duty"), ("running", "Variables.Air.Compressor2Loaded")]),
                null,
                0,
                false,
                false,
                0.94,
                null),
            "C-2",
            AirC2Id));
        // Same symbol and size as C-1 and C-2. Only the row and the two bound addresses differ,
        // and its name is the second branch resolved in the network.
        definition.Components.Add(WithCaptionAndName(
            CreateSymbolComponent(
                "system:compressor-screw",
                14,
                5,
                3,
                2,
                ToBindingMap([("speed", "Variables.Air.Compressor3Duty"), ("running", "Variables.Air.Compressor3Loaded")]),
                null,
                0,
                false,
                false,
                0.94,
                null),
            "C-3",
            AirCompressor3Tag));

        // ---------- the receiver, and the rotation across the room ----------
        definition.Components.Add(WithCaptionAndName(
            CreateSymbolComponent(
                "system:vessel-horizontal",
                20,
                3,
                4,
                2,
                ToBindingMap([]),
                null,
                0,
                false,
                false,
                0.94,
                ToSelectionMap([("stored-medium", "gas")])),
            "Receiver",
            AirReceiverName));
        // Placed above the receiver in the same 4-wide column. Shown as text, so DutyLeader is
        // displayed as read rather than as a scaled number.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            20,
            1,
            4,
            2,
            "Lead",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Air.DutyLeader",
                Format = UiComponents.ScalarDisplayFormat.Text,
                Digits = 3,
            }));
        // Fits the gap at columns 17 to 19 on row 7, between the compressor column and the
        // receiver column, on the last row of the 8-row room frame.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            17,
            7,
            3,
            1,
            "Hours spread",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Air.HoursGap",
                EngineeringUnit = "h",
                Decimals = 0,
                Digits = 4,
            }));

        // ---------- what each machine has run ----------
        definition.Components.Add(CreateTitledComponent(
            "PointTable",
            20,
            5,
            4,
            3,
            "Running hours",
            new UiComponents.PointTableProperties
            {
                Decimals = 0,
                ShowUnits = false,
                Digits = 6,
                Points =
                [
                    CreatePointRow("Connector.Simulated.Air.CompressedAir.Unit1Hours", "C-1", "h"),
                    CreatePointRow("Connector.Simulated.Air.CompressedAir.Unit2Hours", "C-2", "h"),
                    CreatePointRow("Connector.Simulated.Air.CompressedAir.Unit3Hours", "C-3", "h"),
                ],
            }));

        // ---------- station alarms, and the one command ----------
        definition.Components.Add(CreateFrameComponent(14, 8, 10, 4, "Station alarms · nothing raises by itself"));
        // Takes the two rows under the alarm frame's first row, leaving row 11 for the run button.
        definition.Components.Add(CreateAlarmBanner(14, 9, 10, 2, 2));
        // Fills the last row of the 4-row alarm frame, which starts at row 8.
        definition.Components.Add(CreateRunButton(
            14,
            11,
            10,
            1,
            SampleContent.CompressedAirTags.PrimaryAirId,
            "Take C-2 off line for 35 s"));

        // The definition comes back without pipe connections. Those are built separately from it
        // by BuildCompressedAirConnections.
        return definition;
    }

    // ----- the three-machine connection network -----

    private static IReadOnlyList<DashboardConnectionNetwork> BuildCompressedAirConnections(DashboardDefinition dashboard)
    {
        // C-2 is the supply end. Its "right-75" terminal and the receiver's "left-50" terminal fix
        // both ends of the main run.
        SeededTerminal supply = ResolveTerminal(dashboard, AirC2Id, "right-75");
        // The terminal is resolved by name on the given dashboard, so the receiver symbol must
        // already be in its components.
        SeededTerminal receiver = ResolveTerminal(dashboard, AirReceiverName, "left-50");
        // Produces the network holding the C-2 to receiver run, which the two branches below are
        // grafted onto.
        DashboardConnectionNetwork network = Connect(dashboard, supply, receiver);

        // Single() throws unless Connect returned exactly one segment. This branch must
        // therefore be added first, while the C-2 to receiver run is still the only segment.
        DashboardConnectionNetwork first = AddBranch(
            network,
            network.Segments.Single().Id,
            dashboard,
            AirCompressor1Tag,
            "right-75",
            Interpolate(supply, receiver, 1, 3));

        // The C-3 branch is built on first, not on network, and the segment is looked up with
        // FindTerminalSegment as the one touching the receiver. Its Interpolate call uses step 2
        // of 3 where C-1 used step 1 of 3 between the same terminals. Only the final network is
        // returned, so the list always holds one element.
        return
        [
            AddBranch(
                first,
                FindTerminalSegment(first, receiver),
                dashboard,
                AirCompressor3Tag,
                "right-75",
                Interpolate(supply, receiver, 2, 3)),
        ];
    }

    /// <summary>
    /// The rig and its readings fill columns 0 to 9, and the record and alarms fill columns 11 to
    /// 23. Column 10 is left as a gap between the two sides.
    /// </summary>
    internal DashboardDefinition BuildTensileDashboard()
    {
        // Uses RigSecondaryId for the dashboard, while its run button targets RigPrimaryId.
        DashboardDefinition definition = CreateDashboardDefinition(
            SampleContent.ElementIds.RigSecondaryId,
            "Tensile pull on steel 1020",
            "The bench watched while it pulls: the cell against its rating, the extensometer over it, and what the last pull peaked at.",
            OffsetFromBase(7),
            "Use Cases/Test & quality labs",
            "Wrench");

        // ---------- the rig, and the specimen it is pulling on ----------
        definition.Components.Add(CreateFrameComponent(0, 0, 10, 8, "Rig and coupon"));
        // The rig symbol is given an empty name, unlike the compressor symbols, and no connection
        // network here looks it up.
        definition.Components.Add(WithCaptionAndName(
            CreateSymbolComponent(
                "system:lab-load-cell-rig",
                0,
                1,
                4,
                5,
                ToBindingMap([("force", "Variables.Tensile.CrossheadShare")]),
                null,
                0,
                false,
                false,
                0.9,
                null),
            "Bench 1",
            string.Empty));
        // Spans 0 to 60 kN in 12 splits, so each division is 5 kN. The bands rise 35, 50, 60, with
        // the last equal to Max. The target needle reads CellRating, the same address the KPI and
        // chart use.
        definition.Components.Add(CreateComponent(
            "Gauge",
            4,
            1,
            6,
            5,
            new UiComponents.GaugeProperties
            {
                Address = "Variables.Tensile.PullLoad",
                Label = "Load",
                EngineeringUnit = "kN",
                Min = 0,
                Max = 60,
                Decimals = 1,
                SplitCount = 12,
                Target = CreateAddressTarget("Variables.Tensile.CellRating"),
                Bands =
                [
                    CreateScaleBand(35, UiComponents.SemanticTone.Information, "Elastic"),
                    CreateScaleBand(50, UiComponents.SemanticTone.Success, "Hardening"),
                    CreateScaleBand(60, UiComponents.SemanticTone.Critical, "Over cell"),
                ],
            },
            2));
        // Coupon, Extension and Stress share row 6 at widths 4, 3 and 3, filling the 10-column
        // frame.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            0,
            6,
            4,
            2,
            "Coupon",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Tensile.CouponId",
                Format = UiComponents.ScalarDisplayFormat.Text,
            }));
        // Extension is given in mm to two decimals, matching the 0 to 10 mm secondary axis of the
        // chart beside it.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            4,
            6,
            3,
            2,
            "Extension",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Tensile.PullExtension",
                EngineeringUnit = "mm",
                Decimals = 2,
            }));
        // Stress has no decimals, so a reading such as 412.6 MPa appears as 413.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            7,
            6,
            3,
            2,
            "Stress",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Tensile.PullStress",
                EngineeringUnit = "MPa",
                Decimals = 0,
            }));

        // ---------- what the last pull reached, against what the cell can take ----------
        definition.Components.Add(CreateFrameComponent(0, 8, 10, 4, "Last pull"));
        // The peak is taken over a 600 s window, twice the chart's 300 s view, so it still holds a
        // pull that has scrolled off the chart. Max is shown and min hidden, and a delta is shown
        // against CellRating.
        definition.Components.Add(CreateTitledComponent(
            "Kpi",
            0,
            9,
            6,
            3,
            "Peak load",
            new UiComponents.KpiProperties
            {
                Address = "Variables.Tensile.PullLoad",
                EngineeringUnit = "kN",
                Decimals = 1,
                WindowSeconds = 600,
                ShowMin = false,
                ShowMax = true,
                MiniChart = UiComponents.KpiMiniChart.Sparkline,
                Target = CreateAddressTarget("Variables.Tensile.CellRating"),
                ShowDelta = true,
            }));
        // Shown as a percent with one decimal. It fills columns 6 to 9 beside the 6-wide KPI.
        definition.Components.Add(CreateTitledComponent(
            "Value",
            6,
            9,
            4,
            3,
            "Strain",
            new UiComponents.ValueProperties
            {
                Address = "Variables.Tensile.PullStrain",
                Format = UiComponents.ScalarDisplayFormat.Percent,
                Decimals = 1,
            }));

        // ---------- the record of the last pull ----------
        definition.Components.Add(CreateFrameComponent(11, 0, 13, 8, "The record"));
        // Sampling every 250 ms gives 1200 points in the 300 s window, and 3600 per series over
        // the 900 s retention. CellRating is drawn on the same 0 to 60 kN axis as Load, so the
        // rating shows as a line the load can be read against.
        definition.Components.Add(CreateComponent(
            "LineChart",
            11,
            1,
            13,
            7,
            new UiComponents.LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Variables.Tensile.PullLoad", "Load", "#2F81F7", UiModels.Charting.ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Tensile.CellRating", "Cell rating", "#484F58", UiModels.Charting.ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Tensile.PullExtension", "Extension", "#F0883E", UiModels.Charting.ChartYAxisSide.Secondary, 0),
                ],
                WindowSeconds = 300,
                SampleIntervalMs = 250,
                Retention = new UiComponents.SampleRetention
                {
                    Mode = UiComponents.SampleRetentionMode.Duration,
                    Seconds = 900,
                },
                Chart = new UiModels.Charting.ChartPresentation
                {
                    Title = "The pull, against what the cell is rated for",
                    PrimaryYAxis = new UiModels.Charting.ChartAxisPresentation
                    {
                        Label = "Load",
                        EngineeringUnit = "kN",
                        Min = 0,
                        Max = 60,
                    },
                    SecondaryYAxis = new UiModels.Charting.ChartAxisPresentation
                    {
                        Label = "Extension",
                        EngineeringUnit = "mm",
                        Min = 0,
                        Max = 10,
                    },
                    Legend = UiModels.Charting.ChartLegendPlacement.Outside,
                    Zoom = UiModels.Charting.ChartZoomMode.Navigator,
                },
                Toolbox = UiModels.Charting.ChartTool.AreaZoom
                    | UiModels.Charting.ChartTool.ResetZoom
                    | UiModels.Charting.ChartTool.ManualScale
                    | UiModels.Charting.ChartTool.SavePng
                    | UiModels.Charting.ChartTool.CopyPng
                    | UiModels.Charting.ChartTool.SeriesVisibility
                    | UiModels.Charting.ChartTool.Tooltip
                    | UiModels.Charting.ChartTool.Fullscreen
                    | UiModels.Charting.ChartTool.WindowStatistics
                    | UiModels.Charting.ChartTool.ReferenceLines,
            },
            2));

        // ---------- station alarms, and demanding a pull ----------
        definition.Components.Add(CreateFrameComponent(11, 8, 13, 4, "Station alarms · nothing raises by itself"));
        // Mirrors the compressed-air alarm block: a 2-row banner under the frame's first row, then
        // the button on row 11.
        definition.Components.Add(CreateAlarmBanner(11, 9, 13, 2, 2));
        // This button and the compressed-air one share the same layout and take a target id and a
        // label.
        definition.Components.Add(CreateRunButton(
            11,
            11,
            13,
            1,
            SampleContent.ElementIds.RigPrimaryId,
            "Demand one pull, 26 s"));
        // Like the compressed-air builder, it returns the definition with only components added.
        return definition;
    }

    /// <summary>
    /// Holds one full-width chart whose series come from SampleContent element paths rather than
    /// fixed Variables addresses.
    /// </summary>
    internal DashboardDefinition BuildPullChartDashboard()
    {
        // Passes 0 and null where the other two builders pass an OffsetFromBase value and a "Use
        // Cases/..." path.
        DashboardDefinition definition = CreateDashboardDefinition(
            SampleContent.ElementIds.RigTertiaryId,
            "Pull chart",
            "The load and the extensometer of whichever bench opens it, on one time axis.",
            0,
            null,
            "Wrench");

        // Only this definition sets ModelId. It ties the dashboard to PrimaryTensileId, while its
        // own id is RigTertiaryId.
        definition.ModelId = SampleContent.ElementIds.PrimaryTensileId;

        // The frame covers the whole 24 by 12 area used by the other two dashboards, and the chart
        // starts one row lower at row 1.
        definition.Components.Add(CreateFrameComponent(0, 0, 24, 12, "The record"));
        // Uses the same 250 ms sampling, 900 s retention, axes and toolbox as the tensile record
        // chart, but drops the cell rating series. The window therefore holds 1200 points each for
        // Load and Extension.
        definition.Components.Add(CreateComponent(
            "LineChart",
            0,
            1,
            24,
            11,
            new UiComponents.LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries(SampleContent.ElementIds.LoadChannelPath, "Load", "#2F81F7", UiModels.Charting.ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries(SampleContent.ElementIds.ExtensionChannelPath, "Extension", "#F0883E", UiModels.Charting.ChartYAxisSide.Secondary, 0),
                ],
                WindowSeconds = 300,
                SampleIntervalMs = 250,
                Retention = new UiComponents.SampleRetention
                {
                    Mode = UiComponents.SampleRetentionMode.Duration,
                    Seconds = 900,
                },
                Chart = new UiModels.Charting.ChartPresentation
                {
                    Title = "The pull, as the model draws it",
                    PrimaryYAxis = new UiModels.Charting.ChartAxisPresentation
                    {
                        Label = "Load",
                        EngineeringUnit = "kN",
                        Min = 0,
                        Max = 60,
                    },
                    SecondaryYAxis = new UiModels.Charting.ChartAxisPresentation
                    {
                        Label = "Extension",
                        EngineeringUnit = "mm",
                        Min = 0,
                        Max = 10,
                    },
                    Legend = UiModels.Charting.ChartLegendPlacement.Outside,
                    Zoom = UiModels.Charting.ChartZoomMode.Navigator,
                },
                Toolbox = UiModels.Charting.ChartTool.AreaZoom
                    | UiModels.Charting.ChartTool.ResetZoom
                    | UiModels.Charting.ChartTool.ManualScale
                    | UiModels.Charting.ChartTool.SavePng
                    | UiModels.Charting.ChartTool.CopyPng
                    | UiModels.Charting.ChartTool.SeriesVisibility
                    | UiModels.Charting.ChartTool.Tooltip
                    | UiModels.Charting.ChartTool.Fullscreen
                    | UiModels.Charting.ChartTool.WindowStatistics
                    | UiModels.Charting.ChartTool.ReferenceLines,
            },
            2));
        // Returned with only the frame and chart.
        return definition;
    }
}
