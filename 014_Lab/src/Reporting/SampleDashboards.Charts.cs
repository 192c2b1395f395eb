/*
 * Builds the sample dashboard definitions for the line chart and the bar chart, one page per Build
 * method. Each page starts from CreateDashboardDefinition, adds a heading label, then a set of
 * captioned chart components whose properties differ in one or two settings, and ends with a
 * full-width text label before returning the definition. Chart positions tile the page: the first
 * number steps across by exactly the width that follows it, and the second steps down by the
 * height, so charts meet edge to edge above the closing text. Two static helpers give the legend
 * and toolbox page one shared frame, so only its chrome varies between charts.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

/// <summary>
/// The sample pages for the line chart's own options and for the bar chart.
/// </summary>
internal sealed partial class SampleDashboards
{
    /// <summary>
    /// The rolling frame against the retained one, retention by the clock and by count, the cadence, and the
    /// three drawing presets.
    /// </summary>
    private DashboardDefinition BuildLineChartDashboard()
    {
        // The definition is created first and its Components collection is then filled by the Add
        // calls below, in order, before being returned. The number given to ScenarioGuid and the
        // integer after the description differ from page to page.
        DashboardDefinition definition = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(440),
            "Line chart · window, retention and drawing",
            "The rolling frame against the retained one, retention by the clock and by count, the cadence, and the three drawing presets.",
            20,
            "Components/Charts",
            "Data Area");

        // The heading is added with no position arguments, unlike the closing CreateTextLabel,
        // which is given 0, 11 and 24.
        definition.Components.Add(CreateLabel("Line chart: what the station keeps, what the frame shows, and how much of it is drawn"));

        // Sets no WindowMode or Retention, so both keep the defaults of LineChartProperties; the
        // title calls this the rolling frame. A 60 second window sampled every 500 ms holds 60 /
        // 0.5 = 120 samples of the single series.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            0,
            1,
            8,
            5,
            "Chart · a rolling minute",
            new LineChartProperties
            {
                Series = [CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0)],
                WindowSeconds = 60,
                SampleIntervalMs = 500,
                Chart = new ChartPresentation
                {
                    Title = "Rolling · the frame follows the newest sample",
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" }
                }
            }));

        // Sits at 8, directly right of the first chart (0 plus its width of 8). A 300 second
        // window at 1000 ms is 300 samples per series, 600 points for the two series, all drawn
        // through the Balanced preset.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            8,
            1,
            8,
            5,
            "Chart · the balanced drawing, a sample a second",
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Loop.Setpoint", "Setpoint", "#F0883E", ChartYAxisSide.Primary, 0)
                ],
                WindowSeconds = 300,
                SampleIntervalMs = 1000,
                Chart = new ChartPresentation
                {
                    Title = "Balanced · reduce far above what a screen holds",
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" }
                },
                Drawing = ChartDrawingPresets.Balanced
            }));

        // Pairs a Retained window with Duration retention of 900 seconds. At 500 ms that keeps 900
        // / 0.5 = 1800 samples per series, while the 120 second WindowSeconds spans 240. Navigator
        // zoom is set here, alongside the retained frame.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            16,
            1,
            8,
            5,
            "Chart · opened on the whole quarter hour kept",
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Loop.Setpoint", "Setpoint", "#F0883E", ChartYAxisSide.Primary, 0)
                ],
                WindowSeconds = 120,
                WindowMode = ChartWindowMode.Retained,
                SampleIntervalMs = 500,
                Retention = new SampleRetention
                {
                    Mode = SampleRetentionMode.Duration,
                    Seconds = 900
                },
                Chart = new ChartPresentation
                {
                    Title = "Retained · a quarter hour, all of it framed",
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" },
                    Zoom = ChartZoomMode.Navigator
                }
            }));

        // Retention is by Samples, not Duration: 5000 samples at 100 ms span 500 seconds, more
        // than the 120 second window (1200 samples). Pressure is placed on the Secondary side, so
        // it reads against the bar axis and flow against L/min.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            0,
            6,
            8,
            5,
            "Chart · five thousand samples at a tenth of a second",
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Connector.Simulated.DemoController.Flow", "Flow", "#3FB950", ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries(
                        "Connector.Simulated.DemoController.Pressure",
                        "Pressure",
                        "#39C5CF",
                        ChartYAxisSide.Secondary,
                        0)
                ],
                WindowSeconds = 120,
                SampleIntervalMs = 100,
                Retention = new SampleRetention
                {
                    Mode = SampleRetentionMode.Samples,
                    Samples = 5000
                },
                Chart = new ChartPresentation
                {
                    Title = "Kept by count, not by the clock",
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "L/min" },
                    SecondaryYAxis = new ChartAxisPresentation { EngineeringUnit = "bar" }
                }
            }));

        // Same retention as the third chart (900 seconds, Retained, Navigator) but with a 180
        // second window and the MaximumFidelity preset. Its toolbox carries all ten flags used in
        // this file, the same set as the right-hand chart on the legend and toolbox page.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            8,
            6,
            8,
            5,
            "Chart · maximum fidelity, and the mode in the corner",
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0),
                    CreateLineChartSeries("Variables.Loop.Setpoint", "Setpoint", "#F0883E", ChartYAxisSide.Primary, 0)
                ],
                WindowSeconds = 180,
                WindowMode = ChartWindowMode.Retained,
                SampleIntervalMs = 500,
                Retention = new SampleRetention
                {
                    Mode = SampleRetentionMode.Duration,
                    Seconds = 900
                },
                Chart = new ChartPresentation
                {
                    Title = "Maximum fidelity · nothing reduced away",
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" },
                    Zoom = ChartZoomMode.Navigator
                },
                Drawing = ChartDrawingPresets.MaximumFidelity,
                Toolbox =
                    ChartTool.AreaZoom
                    | ChartTool.ResetZoom
                    | ChartTool.ManualScale
                    | ChartTool.SavePng
                    | ChartTool.CopyPng
                    | ChartTool.SeriesVisibility
                    | ChartTool.Tooltip
                    | ChartTool.Fullscreen
                    | ChartTool.WindowStatistics
                    | ChartTool.ReferenceLines
            }));

        // The `with` expression builds a copy of MaximumPerformance with ShowStateIndicator turned
        // on, so the shared preset itself is left as it is for every other chart. The toolbox is
        // the seven ordinary flags plus ManualScale only, without WindowStatistics or
        // ReferenceLines.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            16,
            6,
            8,
            5,
            "Chart · maximum performance, with the manual scale",
            new LineChartProperties
            {
                Series =
                [
                    CreateLineChartSeries(
                        "Connector.Simulated.Utilities.ActivePower",
                        "Active power",
                        "#8957E5",
                        ChartYAxisSide.Primary,
                        0),
                    CreateLineChartSeries(
                        "Connector.Simulated.Utilities.WaterFlow",
                        "Water",
                        "#2F81F7",
                        ChartYAxisSide.Secondary,
                        0)
                ],
                WindowSeconds = 300,
                SampleIntervalMs = 1000,
                Chart = new ChartPresentation
                {
                    Title = "Maximum performance · reduced early, and it says so",
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "kW" },
                    SecondaryYAxis = new ChartAxisPresentation { EngineeringUnit = "m³/h" }
                },
                Drawing = ChartDrawingPresets.MaximumPerformance with
                {
                    ShowStateIndicator = true
                },
                Toolbox =
                    ChartTool.AreaZoom
                    | ChartTool.ResetZoom
                    | ChartTool.ManualScale
                    | ChartTool.SavePng
                    | ChartTool.CopyPng
                    | ChartTool.SeriesVisibility
                    | ChartTool.Tooltip
                    | ChartTool.Fullscreen
            }));

        // Starts at 11, where the second row of charts ends (6 plus height 5), and spans 24, the
        // sum of the three chart widths of 8.
        definition.Components.Add(CreateTextLabel(
            0,
            11,
            24,
            "Retention is what the station keeps and the window is what the frame shows: two settings, not one. The reduction a drawing asks for happens as it is drawn and never in what was kept, so zooming in always reveals the measurement."));

        // The page now holds eight components: the heading, six charts and the closing text.
        return definition;
    }

    /// <summary>
    /// The axes: what they say, where their endpoints stand, and where they stop. Elapsed against wall clock,
    /// a sample count, a bottom pinned at nought, both ends held out by hand, and sides and decimals per
    /// series — each on a frame of its own.
    /// </summary>
    private DashboardDefinition BuildLineChartAxesDashboard()
    {
        // Same build shape as the window page, with its own ScenarioGuid number, title and
        // description.
        DashboardDefinition definition = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(425),
            "Line chart · axes and limits",
            "The three ways the time axis reads, ends held by hand, ticks asked for, sides swapped and decimals per series.",
            21,
            "Components/Charts",
            "Data Area");

        definition.Components.Add(CreateLabel("Line chart rulers: what they say, where they stand and where they stop"));

        // Sets no XAxisMode, only a label and unit for the X axis, so the time axis keeps the
        // default mode of ChartPresentation.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            0,
            1,
            8,
            5,
            "Chart · elapsed time",
            new LineChartProperties
            {
                Series = [CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0)],
                WindowSeconds = 120,
                Chart = new ChartPresentation
                {
                    Title = "Elapsed from the window's edge",
                    XAxis = new ChartAxisPresentation
                    {
                        Label = "Elapsed",
                        EngineeringUnit = "s"
                    },
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" }
                }
            }));

        // AbsoluteTime with no AbsoluteTimeFormat set, so the format keeps its default; compare
        // the next chart, which sets DateAndTime.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            8,
            1,
            8,
            5,
            "Chart · wall clock",
            new LineChartProperties
            {
                Series = [CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0)],
                WindowSeconds = 120,
                Chart = new ChartPresentation
                {
                    Title = "The station's own clock",
                    XAxisMode = ChartXAxisMode.AbsoluteTime,
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" }
                }
            }));

        // Differs from the wall-clock chart beside it in AbsoluteTimeFormat and in a 300 second
        // window instead of 120.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            16,
            1,
            8,
            5,
            "Chart · wall clock with the day",
            new LineChartProperties
            {
                Series = [CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0)],
                WindowSeconds = 300,
                Chart = new ChartPresentation
                {
                    Title = "Where the day matters",
                    XAxisMode = ChartXAxisMode.AbsoluteTime,
                    AbsoluteTimeFormat = ChartAbsoluteTimeFormat.DateAndTime,
                    PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" }
                }
            }));

        // SampleCount mode plots by index, yet WindowSeconds is still given as 120. Ticks = 4 is
        // set on the Y axis only.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            0,
            6,
            8,
            5,
            "Chart · counted samples",
            new LineChartProperties
            {
                Series = [CreateLineChartSeries("Connector.Simulated.DemoController.Flow", "Flow", "#3FB950", ChartYAxisSide.Primary, 0)],
                WindowSeconds = 120,
                Chart = new ChartPresentation
                {
                    Title = "Sample index (time ignored)",
                    XAxisMode = ChartXAxisMode.SampleCount,
                    PrimaryYAxis = new ChartAxisPresentation
                    {
                        EngineeringUnit = "L/min",
                        Ticks = 4
                    }
                }
            }));

        // Only Min is set on the primary axis; Max stays unset, so just the lower end is held, as
        // the title describes.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            8,
            6,
            8,
            5,
            "Chart · a floor held at nought",
            new LineChartProperties
            {
                Series = [CreateLineChartSeries("Connector.Simulated.DemoController.Output", "Output", "#F0883E", ChartYAxisSide.Primary, 0)],
                WindowSeconds = 180,
                Chart = new ChartPresentation
                {
                    Title = "The bottom stops moving, the top still breathes",
                    PrimaryYAxis = new ChartAxisPresentation
                    {
                        EngineeringUnit = "%",
                        Min = 0
                    }
                }
            }));

        // Both ends of the primary axis are held, at 170 and 250, an 80 °C span with 8 ticks asked
        // for. The primary axis is put on the Right and the secondary on the Left, swapping the
        // sides, and the legend is placed Outside.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            16,
            6,
            8,
            5,
            "Chart · both ends held, axes swapped",
            new LineChartProperties
            {
                Series =
                [
                    new LineChartSeries
                    {
                        // The series are written out as LineChartSeries literals rather than
                        // through CreateLineChartSeries so that each can carry its own Decimals, 2
                        // for the zone and 0 for the chamber. The first leaves Axis unset; the
                        // second sets Secondary.
                        Address = "Connector.Simulated.HeatTreat.ZoneA",
                        Presentation = new ChartSeriesPresentation
                        {
                            Name = "Zone A",
                            ColorHex = "#F0883E",
                            Decimals = 2
                        }
                    },
                    new LineChartSeries
                    {
                        Address = "Connector.Simulated.HeatTreat.ChamberPressure",
                        Presentation = new ChartSeriesPresentation
                        {
                            Name = "Chamber",
                            ColorHex = "#39C5CF",
                            Axis = ChartYAxisSide.Secondary,
                            Decimals = 0
                        }
                    }
                ],
                WindowSeconds = 180,
                Chart = new ChartPresentation
                {
                    Title = "Held ends, and each ruler on the other edge",
                    PrimaryYAxis = new ChartAxisPresentation
                    {
                        Label = "Zone",
                        EngineeringUnit = "°C",
                        Min = 170,
                        Max = 250,
                        Side = ChartAxisSide.Right,
                        Ticks = 8
                    },
                    SecondaryYAxis = new ChartAxisPresentation
                    {
                        Label = "Chamber",
                        EngineeringUnit = "mbar",
                        Side = ChartAxisSide.Left
                    },
                    Legend = ChartLegendPlacement.Outside
                }
            }));

        // Same 0, 11, 24 placement as the other closing labels, under the two rows of charts.
        definition.Components.Add(CreateTextLabel(
            0,
            11,
            24,
            "The decimal places under the cursor are per series: a chamber pressure with none beside a zone with two, on the same chart."));

        // Eight components again: heading, six axis charts and the note.
        return definition;
    }

    /// <summary>
    /// The legend, the navigation and the toolbox: the same three-minute two-variable frame wearing each
    /// placement, then at no movement with the bar empty, then on a retained frame with a navigation bar and
    /// the three tools an integrator opts into turned on.
    /// </summary>
    private DashboardDefinition BuildLegendToolboxDashboard()
    {
        // The page built from the two static helpers below, so every chart shares one series set
        // and window.
        DashboardDefinition definition = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(426),
            "Line chart · legend, navigation and toolbox",
            "Where the legend sits, how far the frame may be walked, and which buttons the bar draws.",
            22,
            "Components/Charts",
            "Data Area");

        definition.Components.Add(CreateLabel("Line chart chrome: the legend, the navigation and the tools"));

        // Each chart on this page starts from a fresh CreateLineChartBaseProperties() copy and
        // replaces only Chart, and sometimes Toolbox. The three legend charts differ only in title
        // and legend placement and all use Wheel zoom, with Toolbox left at its default.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            0,
            1,
            8,
            5,
            "Chart · legend inside",
            CreateLineChartBaseProperties() with
            {
                Chart = CreateChartPresentation("Overlaid on the plot", ChartLegendPlacement.Inside, ChartZoomMode.Wheel)
            }));

        // Outside placement, the only change from the chart to its left apart from the title.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            8,
            1,
            8,
            5,
            "Chart · legend below",
            CreateLineChartBaseProperties() with
            {
                Chart = CreateChartPresentation(
                    "Its own panel under the plot",
                    ChartLegendPlacement.Outside,
                    ChartZoomMode.Wheel)
            }));

        // Hidden legend, still with Wheel zoom, so navigation matches the two charts beside it.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            16,
            1,
            8,
            5,
            "Chart · no legend",
            CreateLineChartBaseProperties() with
            {
                Chart = CreateChartPresentation("Named by the corner title instead", ChartLegendPlacement.Hidden, ChartZoomMode.Wheel)
            }));

        // Zoom None together with an explicit ChartTool.None, so neither the frame nor the toolbar
        // offers any movement.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            0,
            6,
            8,
            5,
            "Chart · nothing moves the frame",
            CreateLineChartBaseProperties() with
            {
                Chart = CreateChartPresentation("Fixed frame, no toolbox", ChartLegendPlacement.Hidden, ChartZoomMode.None),
                Toolbox = ChartTool.None
            }));

        // Seven flags: the ten of the right-hand chart without ManualScale, WindowStatistics and
        // ReferenceLines, the three the closing note names as opt-in.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            8,
            6,
            8,
            5,
            "Chart · the ordinary toolbox",
            CreateLineChartBaseProperties() with
            {
                Chart = CreateChartPresentation("Wheel, and the row a chart always drew", ChartLegendPlacement.Outside, ChartZoomMode.Wheel),
                Toolbox =
                    ChartTool.AreaZoom
                    | ChartTool.ResetZoom
                    | ChartTool.SavePng
                    | ChartTool.CopyPng
                    | ChartTool.SeriesVisibility
                    | ChartTool.Tooltip
                    | ChartTool.Fullscreen
            }));

        // Overrides WindowMode, Retention, Chart, Drawing and Toolbox while keeping the base's two
        // series and 180 second window. With 900 seconds retained against 180 framed, the
        // Navigator has five windows' worth of history to walk.
        definition.Components.Add(CreateCaptionedComponent<LineChartProperties>(
            "LineChart",
            16,
            6,
            8,
            5,
            "Chart · navigator and every tool",
            CreateLineChartBaseProperties() with
            {
                WindowMode = ChartWindowMode.Retained,
                Retention = new SampleRetention
                {
                    Mode = SampleRetentionMode.Duration,
                    Seconds = 900
                },
                Chart = CreateChartPresentation(
                    "A navigation bar, and the three opt-in tools",
                    ChartLegendPlacement.Outside,
                    ChartZoomMode.Navigator),
                Drawing = ChartDrawingPresets.MaximumFidelity,
                Toolbox =
                    ChartTool.AreaZoom
                    | ChartTool.ResetZoom
                    | ChartTool.ManualScale
                    | ChartTool.SavePng
                    | ChartTool.CopyPng
                    | ChartTool.SeriesVisibility
                    | ChartTool.Tooltip
                    | ChartTool.Fullscreen
                    | ChartTool.WindowStatistics
                    | ChartTool.ReferenceLines
            }));

        // The claim that only the right-hand chart carries the three opt-in tools holds because it
        // is the only Toolbox on this page that includes ManualScale, WindowStatistics and
        // ReferenceLines.
        definition.Components.Add(CreateTextLabel(
            0,
            11,
            24,
            "The manual scale, the window's minimum/average/maximum and the reference lines are the three an integrator opts into: only the right-hand chart carries them."));

        // Eight components: the heading, six chrome charts and the note.
        return definition;
    }

    /// <summary>
    /// The frame every chrome chart is drawn on, so what differs between them is the chrome and nothing else.
    /// </summary>
    private static LineChartProperties CreateLineChartBaseProperties()
    {
        // Returns a new object with a new series array on every call, so the `with` copies on the
        // legend page never share a series collection between charts.
        return new LineChartProperties
        {
            Series =
            [
                CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", "#2F81F7", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries("Variables.Loop.Setpoint", "Setpoint", "#F0883E", ChartYAxisSide.Primary, 0)
            ],
            WindowSeconds = 180
        };
    }

    /// <summary>
    /// The presentation every chrome chart carries about itself.
    /// </summary>
    private static ChartPresentation CreateChartPresentation(
        string title,
        ChartLegendPlacement legendPlacement,
        ChartZoomMode zoom)
    {
        // The °C primary axis is fixed here; title, legend placement and zoom are the only things
        // a caller varies.
        return new ChartPresentation
        {
            Title = title,
            PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" },
            Legend = legendPlacement,
            Zoom = zoom
        };
    }

    /// <summary>
    /// Builds the bar chart page: one temperature set compared across orientation, order, value
    /// labels and scale bands, plus a stacked power chart and a 0–100 effectiveness chart.
    /// </summary>
    private DashboardDefinition BuildBarChartDashboard()
    {
        // Like the line pages except for its own ScenarioGuid number, title and description, and a
        // different final string.
        DashboardDefinition definition = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(427),
            "Bar chart · orientation, order and stack",
            "Standing and lying down, the three orders, the stack, the written readings and ends held by hand.",
            24,
            "Components/Charts",
            "Data Bar Vertical");

        // Heading label with no position, as on the line pages.
        definition.Components.Add(CreateLabel("Bar chart: the same three readings, compared eight ways"));

        // Bar charts are six wide, stepping 0, 6, 12, 18 so that four of them reach 24 per row.
        // This first one sets only Categorical, so ShowValues and Horizontal keep their defaults.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            0,
            1,
            6,
            5,
            "Bar · standing, readings written",
            new BarChartProperties
            {
                Categorical = CreateTemperatureChart("Furnace zones")
            }));

        // Identical to the chart to its left except ShowValues = false.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            6,
            1,
            6,
            5,
            "Bar · readings not written",
            new BarChartProperties
            {
                ShowValues = false,
                Categorical = CreateTemperatureChart("Furnace zones")
            }));

        // Horizontal = true is the only change from the first bar chart.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            12,
            1,
            6,
            5,
            "Bar · lying down",
            new BarChartProperties
            {
                Horizontal = true,
                Categorical = CreateTemperatureChart("Furnace zones")
            }));

        // The `with` copies the chart returned by CreateTemperatureChart and replaces only Order
        // with Descending; Horizontal is kept on for the comparison with the chart before it.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            18,
            1,
            6,
            5,
            "Bar · lying down, largest first",
            new BarChartProperties
            {
                Horizontal = true,
                Categorical = CreateTemperatureChart("Furnace zones") with { Order = CategoricalOrder.Descending }
            }));

        // Ascending order on an upright chart, so the first chart's order sits between this one
        // and the descending chart above.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            0,
            6,
            6,
            5,
            "Bar · smallest first",
            new BarChartProperties
            {
                Categorical = CreateTemperatureChart("Furnace zones") with { Order = CategoricalOrder.Ascending }
            }));

        // Stacked uses CreatePowerChart rather than the temperature set, and turns ShowValues off.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            6,
            6,
            6,
            5,
            "Bar · stacked into one",
            new BarChartProperties
            {
                Stacked = true,
                ShowValues = false,
                Categorical = CreatePowerChart("Power by area")
            }));

        // ValueMin and ValueMax hold both ends at 0 and 100 on the effectiveness data.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            12,
            6,
            6,
            5,
            "Bar · ends held at nought and a hundred",
            new BarChartProperties
            {
                ValueMin = 0,
                ValueMax = 100,
                Categorical = CreateOeeChart("Effectiveness")
            }));

        // Copies the temperature chart with Legend set to Outside and three scale bands, given in
        // rising order of their first argument: 190, 235, 260.
        definition.Components.Add(CreateCaptionedComponent<BarChartProperties>(
            "BarChart",
            18,
            6,
            6,
            5,
            "Bar · a banded scale, legend below",
            new BarChartProperties
            {
                Categorical = CreateTemperatureChart("Furnace zones") with
                {
                    Legend = ChartLegendPlacement.Outside,
                    Bands =
                    [
                        CreateScaleBand(190d, SemanticTone.Information, ""),
                        CreateScaleBand(235d, SemanticTone.Success, ""),
                        CreateScaleBand(260d, SemanticTone.Critical, "")
                    ]
                }
            }));

        // Placed like the line pages' notes, at 0, 11 across 24, which the four six-wide charts
        // per row fill exactly.
        definition.Components.Add(CreateTextLabel(
            0,
            11,
            24,
            "A bar is read by its length from zero, so there is no axis here to walk and no window to take a statistic over. The bar is the reading, at the instant the screen ticks."));

        // Ten components: the heading, eight bar charts and the note.
        return definition;
    }
}
