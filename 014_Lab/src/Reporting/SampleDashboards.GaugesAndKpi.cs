/*
 * Builds three sample dashboard definitions that show off the gauge and the KPI card, one setting
 * at a time. Each builder follows the same path: it creates the definition, adds a heading label,
 * fills two or three rows of captioned components, closes with a full-width text label, and
 * returns it. Most tiles start from one of three private factories (plain gauge, percent gauge,
 * KPI card) and then change only the member under test through a `with` expression. Because `with`
 * copies the value, one tile's change never reaches another tile or the factory's defaults.
 */
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting
{
    internal sealed partial class SampleDashboards
    {
        /// <summary>
        /// Lays out six gauges per row: the first number steps 0, 4, 8, 12, 16 and 20, matching the
        /// width of 4, so a row fills 24 units. The upper row crosses presets with pointers and the
        /// lower row switches off one face part per tile.
        /// </summary>
        private DashboardDefinition BuildGaugeDashboard()
        {
            // Each builder passes its own scenario number to SimulatedTags.ScenarioGuid, and the
            // number after the description runs 15, 16, 17 across the three builders. The last two
            // strings place the dashboard in the Components/Indicators group under a tag.
            var av = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(423), "Gauge · face and pointer", "The three shapes crossed with the three pointers, then every part of the face turned off one at a time.", 15, "Components/Indicators", "Gauge");

            av.Components.Add(CreateLabel("Gauge: the shape, what points at the reading, and what the face writes"));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 0, 1, 4, 5, "Gauge · dial, needle", GaugePresets.Apply(GaugePreset.Dial, CreateGaugeProperties("Process value", "Connector.Simulated.DemoController.ProcessValue"))));
            // The `with` is applied to the result of GaugePresets.Apply, so this Pointer wins over
            // whatever the Dial preset set. Moving it inside the Apply call would let the preset
            // overwrite it.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 4, 1, 4, 5, "Gauge · dial, marker", GaugePresets.Apply(GaugePreset.Dial, CreateGaugeProperties("Process value", "Connector.Simulated.DemoController.ProcessValue")) with { Pointer = GaugePointer.Marker }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 8, 1, 4, 5, "Gauge · dial, no pointer", GaugePresets.Apply(GaugePreset.Dial, CreateGaugeProperties("Process value", "Connector.Simulated.DemoController.ProcessValue")) with { Pointer = GaugePointer.None }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 12, 1, 4, 5, "Gauge · semicircle, needle", GaugePresets.Apply(GaugePreset.Semicircle, CreateGaugeProperties("Level", "Connector.Simulated.DemoController.Level", 100, "%"))));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 16, 1, 4, 5, "Gauge · semicircle, marker", GaugePresets.Apply(GaugePreset.Semicircle, CreateGaugeProperties("Level", "Connector.Simulated.DemoController.Level", 100, "%")) with { Pointer = GaugePointer.Marker }));
            // Same ordering as the dial tiles: the Ring preset is applied first and the Needle is
            // set afterwards, so the needle shows even if the preset chose another pointer.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 20, 1, 4, 5, "Gauge · ring, with a needle put back", GaugePresets.Apply(GaugePreset.Ring, CreateGaugeProperties("Level", "Connector.Simulated.DemoController.Level", 100, "%")) with { Pointer = GaugePointer.Needle }));

            // This row uses no preset, so each tile differs from the plain factory gauge (0 to 120
            // L/min, one decimal) in exactly one member.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 0, 6, 4, 5, "Gauge · no ticks", CreateGaugeProperties("Flow", "Connector.Simulated.DemoController.Flow", 120, "L/min") with { ShowTicks = false }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 4, 6, 4, 5, "Gauge · no scale labels", CreateGaugeProperties("Flow", "Connector.Simulated.DemoController.Flow", 120, "L/min") with { ShowScaleLabels = false }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 8, 6, 4, 5, "Gauge · no reading written", CreateGaugeProperties("Flow", "Connector.Simulated.DemoController.Flow", 120, "L/min") with { ShowValue = false }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 12, 6, 4, 5, "Gauge · no label written", CreateGaugeProperties("Flow", "Connector.Simulated.DemoController.Flow", 120, "L/min") with { ShowLabel = false }));
            // On a 0 to 120 L/min scale, five divisions give steps of 24 L/min, while the next
            // tile's twenty divisions give steps of 6 L/min.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 16, 6, 4, 5, "Gauge · five divisions", CreateGaugeProperties("Flow", "Connector.Simulated.DemoController.Flow", 120, "L/min") with { SplitCount = 5 }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 20, 6, 4, 5, "Gauge · twenty divisions", CreateGaugeProperties("Flow", "Connector.Simulated.DemoController.Flow", 120, "L/min") with { SplitCount = 20 }));

            // Starts at row 11, below the second row of tiles (rows 6 to 10), and spans the full
            // width of 24.
            av.Components.Add(CreateTextLabel(0, 11, 24, "Everything above reads the same two points: what changes between them is the face, and the value, its quality and the band it falls in are the same whichever face is drawn."));
            return av;
        }

        /// <summary>
        /// Baseline gauge shared by most tiles: Min is fixed at 0 and Decimals at 1. Max and unit
        /// default to 60 and °C, so callers passing only a label and an address get 0 to 60 °C.
        /// Passing 100 and "%" instead gives 0 to 100 %.
        /// </summary>
        private static GaugeProperties CreateGaugeProperties(string label, string address, double max = 60, string unit = "°C") => new GaugeProperties
        {
            Address = address,
            Label = label,
            EngineeringUnit = unit,
            Min = 0,
            Max = max,
            Decimals = 1
        };

        /// <summary>
        /// Shows bands, references, scales that do not start at 0, and the accent, on the same
        /// six-by-two grid as the face dashboard.
        /// </summary>
        private DashboardDefinition BuildGaugeBandsDashboard()
        {
            var av = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(437), "Gauge · bands, references and scales", "Named and wordless bands, the two reference sources, scales that are not nought to a hundred, and the accent.", 16, "Components/Indicators", "Gauge");

            av.Components.Add(CreateLabel("Gauge: what the track means, what is marked on it, and where the scale ends"));
            // The first argument of each band ascends and the last equals the gauge's Max: 3, 7
            // and 10 on a 0 to 10 bar scale. Two decimals suit a span of only 10 bar.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 0, 1, 4, 5, "Gauge · named bands", CreateGaugeProperties("Pressure", "Connector.Simulated.DemoController.Pressure", 10, "bar") with
            {
                Decimals = 2,
                Bands = new ArrayReadOnlyList<ScaleBand>([CreateScaleBand(3, SemanticTone.Information, "Low"), CreateScaleBand(7, SemanticTone.Success, "Normal"), CreateScaleBand(10, SemanticTone.Critical, "High")])
            }));
            // Same tones and the same ascending pattern as the named bands (20, 45, 60 against a
            // Max of 60), so only the words differ between the two tiles.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 4, 1, 4, 5, "Gauge · bands with no words", CreateGaugeProperties("Process value", "Connector.Simulated.DemoController.ProcessValue") with
            {
                Bands = new ArrayReadOnlyList<ScaleBand>([CreateScaleBand(20, SemanticTone.Information, ""), CreateScaleBand(45, SemanticTone.Success, ""), CreateScaleBand(60, SemanticTone.Critical, "")])
            }));
            // Built from scratch because Min is 5, not 0. The band values 5.8, 7.2 and 8 stay
            // inside 5 to 8 and end at Max. ShowProgress is off, so only the bands colour the
            // track.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 8, 1, 4, 5, "Gauge · a banded track, no arc under it", new GaugeProperties
            {
                Address = "Connector.Simulated.Utilities.AirPressure",
                Label = "Air header",
                EngineeringUnit = "bar",
                Min = 5,
                Max = 8,
                Decimals = 2,
                ShowProgress = false,
                Bands = new ArrayReadOnlyList<ScaleBand>([CreateScaleBand(5.8, SemanticTone.Critical, "Low"), CreateScaleBand(7.2, SemanticTone.Success, "Normal"), CreateScaleBand(8, SemanticTone.Caution, "High")])
            }));

            // The reference comes from another address and follows it, while the next tile fixes
            // it at 6 on a 0 to 10 bar scale.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 12, 1, 4, 5, "Gauge · a reference that moves", CreateGaugeProperties("Process value", "Connector.Simulated.DemoController.ProcessValue") with { Target = CreateAddressTarget("Variables.Loop.Setpoint") }));
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 16, 1, 4, 5, "Gauge · a fixed reference", CreateGaugeProperties("Pressure", "Connector.Simulated.DemoController.Pressure", 10, "bar") with { Decimals = 2, SplitCount = 5, Target = CreateConstantTarget(6) }));
            // Combines an address reference with bands on a 150 to 260 °C scale. The bands end at
            // 260, equal to Max, and Decimals is 0 for whole degrees.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 20, 1, 4, 5, "Gauge · bands and a reference together", new GaugeProperties
            {
                Address = "Connector.Simulated.HeatTreat.ZoneA",
                Label = "Zone A",
                EngineeringUnit = "°C",
                Min = 150,
                Max = 260,
                Decimals = 0,
                Target = CreateAddressTarget("Variables.Furnace.FurnaceSetpoint"),
                Bands = new ArrayReadOnlyList<ScaleBand>([CreateScaleBand(190, SemanticTone.Information, ""), CreateScaleBand(235, SemanticTone.Success, ""), CreateScaleBand(260, SemanticTone.Critical, "")])
            }));

            // The percent factory narrows the scale to 90 to 100, so small changes in quality
            // spread across the whole arc.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 0, 6, 4, 5, "Gauge · a scale from ninety to a hundred", CreatePercentGaugeProperties("Quality", "Variables.Line.Effectiveness.Quality")));
            // Same scale, decimals and five divisions (2 bar each) as the fixed-reference tile
            // above, with only the direction reversed, so the two can be compared directly.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 4, 6, 4, 5, "Gauge · the same arc, walked anticlockwise", CreateGaugeProperties("Pressure", "Connector.Simulated.DemoController.Pressure", 10, "bar") with { Decimals = 2, Clockwise = false, SplitCount = 5 }));
            // Max is 3600 with a Seconds duration unit, so the scale spans one hour. Six divisions
            // make each step 600 seconds, ten minutes.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 8, 6, 4, 5, "Gauge · a clock against an hour", new GaugeProperties
            {
                Address = "Variables.Furnace.CycleElapsed",
                Label = "Cycle time",
                Min = 0,
                Max = 3600,
                Format = ScalarDisplayFormat.Duration,
                DurationUnit = DurationUnit.Seconds,
                SplitCount = 6
            }));
            // With AccentSource.Address, the accent is read from the given address rather than set
            // in the properties.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 12, 6, 4, 5, "Gauge · the accent from Logic", CreatePercentGaugeProperties("Quality", "Variables.Line.Effectiveness.Quality") with { AccentSource = AccentSource.Address, AccentAddress = "Variables.Line.LineTone" }));
            // Here the accent is set inside the argument to Apply, so the Ring preset runs on a
            // copy that already carries it. Any of these members that the preset also sets would
            // take the preset's value. The light and dark values are equal, so the accent does not
            // change with the theme.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 16, 6, 4, 5, "Gauge · a ring, accent chosen by hand", GaugePresets.Apply(GaugePreset.Ring, CreateGaugeProperties("Level", "Connector.Simulated.DemoController.Level", 100, "%") with
            {
                Decimals = 0,
                AccentSource = AccentSource.Color,
                AccentColorLight = "#39C5CF",
                AccentColorDark = "#39C5CF"
            })));
            // Min and Max are left at the GaugeProperties defaults, and the pointer is removed
            // after the Semicircle preset so the preset cannot bring one back.
            av.Components.Add(CreateCaptionedComponent<GaugeProperties>("Gauge", 20, 6, 4, 5, "Gauge · a semicircle with no pointer", GaugePresets.Apply(GaugePreset.Semicircle, new GaugeProperties
            {
                Address = "Connector.Simulated.DemoController.Output",
                Label = "Output",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 0
            }) with { Pointer = GaugePointer.None }));

            av.Components.Add(CreateTextLabel(0, 11, 24, "A band is a stretch of the scale and what a reading inside it means; a reference is one value marked on that same scale. A reading the dial cannot place leaves the pointer off the arc rather than parked at the minimum."));
            return av;
        }

        /// <summary>
        /// Percent-format gauge fixed to 90 to 100 with one decimal and no engineering unit. The
        /// gauge and KPI dashboards both use it for the quality reading.
        /// </summary>
        private static GaugeProperties CreatePercentGaugeProperties(string label, string address) => new GaugeProperties
        {
            Address = address,
            Label = label,
            Format = ScalarDisplayFormat.Percent,
            Decimals = 1,
            Min = 90,
            Max = 100
        };

        /// <summary>
        /// Lays out four KPI cards per row, 6 units wide, in three rows. The last row is only 2
        /// high, to test how a small card copes.
        /// </summary>
        private DashboardDefinition BuildKpiDashboard()
        {
            // The tag differs from the two gauge dashboards, so this one groups under Data
            // Trending rather than Gauge.
            var av = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(438), "KPI card · window, statistics and trend", "The window and its cadence, the statistics row, both references, the two mini-charts and their classes, and a stated size.", 17, "Components/Indicators", "Data Trending");

            av.Components.Add(CreateLabel("KPI card: a reading, the stretch behind it, and what is drawn under it"));
            // Uses the KPI factory unchanged: 120-second window and one decimal, with all other
            // members at their defaults.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 0, 1, 6, 4, "KPI · the sparkline, lowest and highest", CreateKpiProperties("Connector.Simulated.DemoController.ProcessValue", "°C")));
            // Turns off the lowest and highest values and turns on the average, so the statistics
            // row shows only the window average.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 6, 1, 6, 4, "KPI · the window average alone", CreateKpiProperties("Connector.Simulated.DemoController.ProcessValue", "°C") with
            {
                ShowMin = false,
                ShowMax = false,
                ShowAvg = true
            }));
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 12, 1, 6, 4, "KPI · a reference that moves, and the difference", CreateKpiProperties("Connector.Simulated.DemoController.ProcessValue", "°C") with
            {
                ShowAvg = true,
                ShowDelta = true,
                Target = CreateAddressTarget("Variables.Loop.Setpoint")
            }));
            // Built from scratch with a 180-second window and a fixed reference of 320. The accent
            // is a stated colour, the same in light and dark themes.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 18, 1, 6, 4, "KPI · a fixed reference, its own accent", new KpiProperties
            {
                Address = "Connector.Simulated.BottlingLine.FillRate",
                EngineeringUnit = "bottles/min",
                Decimals = 0,
                WindowSeconds = 180,
                ShowDelta = true,
                Target = CreateConstantTarget(320),
                AccentSource = AccentSource.Color,
                AccentColorLight = "#8957E5",
                AccentColorDark = "#8957E5"
            }));

            // Switches the mini-chart from sparkline to histogram, sorting the last 240 samples
            // into 10 classes.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 0, 5, 6, 4, "KPI · a distribution, ten classes", CreateKpiProperties("Connector.Simulated.DemoController.Flow", "L/min") with
            {
                MiniChart = KpiMiniChart.Histogram,
                HistogramBins = 10,
                HistogramSamples = 240
            }));
            // At 250 ms per sample, the 300-second window covers 1200 samples, while retention
            // keeps 2000 (500 seconds). The histogram's 2000 samples match retention, so it draws
            // on more history than the window shows.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 6, 5, 6, 4, "KPI · a distribution, twenty-four classes over two thousand samples", new KpiProperties
            {
                Address = "Connector.Simulated.DemoController.Flow",
                EngineeringUnit = "L/min",
                Decimals = 1,
                WindowSeconds = 300,
                SampleIntervalMs = 250,
                Retention = new SampleRetention { Mode = SampleRetentionMode.Samples, Samples = 2000 },
                MiniChart = KpiMiniChart.Histogram,
                HistogramBins = 24,
                HistogramSamples = 2000
            }));
            // Bands work on the KPI card too: the caution band ends at 95 and the success band at
            // 100, matching the percent format.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 12, 5, 6, 4, "KPI · a percentage on a banded scale", new KpiProperties
            {
                Address = "Variables.Line.Effectiveness.Quality",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 1,
                WindowSeconds = 180,
                ShowAvg = true,
                Bands = new ArrayReadOnlyList<ScaleBand>([CreateScaleBand(95, SemanticTone.Caution, ""), CreateScaleBand(100, SemanticTone.Success, "")])
            }));
            // A duration reading counted in seconds, with its accent taken from an address as on
            // the gauge dashboard.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 18, 5, 6, 4, "KPI · a clock, accent from Logic", new KpiProperties
            {
                Address = "Variables.Furnace.CycleElapsed",
                Format = ScalarDisplayFormat.Duration,
                DurationUnit = DurationUnit.Seconds,
                WindowSeconds = 300,
                AccentSource = AccentSource.Address,
                AccentAddress = "Variables.Line.LineTone"
            }));

            // Only 2 high, with the mini-chart and the lowest and highest values off, leaving the
            // bare reading.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 0, 9, 6, 2, "KPI · the number alone", new KpiProperties
            {
                Address = "Variables.Line.ShiftCount",
                Decimals = 0,
                MiniChart = KpiMiniChart.None,
                ShowMin = false,
                ShowMax = false
            }));
            // One sample per second over a 300-second window gives 300 samples on screen. Duration
            // retention of 1800 seconds keeps 1800 samples, six times the window.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 6, 9, 6, 2, "KPI · a sample a second, keeping half an hour", new KpiProperties
            {
                Address = "Connector.Simulated.Utilities.ActivePower",
                EngineeringUnit = "kW",
                Decimals = 1,
                WindowSeconds = 300,
                SampleIntervalMs = 1000,
                Retention = new SampleRetention { Mode = SampleRetentionMode.Duration, Seconds = 1800 },
                ShowAvg = true
            }));
            // SizeMode.Fixed makes the reading use the stated 20 points instead of sizing to the
            // card.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 12, 9, 6, 2, "KPI · a stated 20 pt reading", new KpiProperties
            {
                Address = "Connector.Simulated.BottlingLine.MotorCurrent",
                EngineeringUnit = "A",
                Decimals = 2,
                WindowSeconds = 120,
                SizeMode = DisplaySizeMode.Fixed,
                FontSizePoints = 20,
                ShowAvg = true
            }));
            // A stated 96 points in a card only 2 high is larger than the card can show, so it
            // exercises the case described in the closing text.
            av.Components.Add(CreateCaptionedComponent<KpiProperties>("Kpi", 18, 9, 6, 2, "KPI · a stated size taller than its cell", new KpiProperties
            {
                Address = "Connector.Simulated.Utilities.Humidity",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 0,
                WindowSeconds = 300,
                SizeMode = DisplaySizeMode.Fixed,
                FontSizePoints = 96
            }));

            av.Components.Add(CreateTextLabel(0, 11, 24, "The window is what the card shows and the retention is what the station keeps behind it: two settings, not one. A stated size is literal, so it is never quietly shrunk: a field too small for the reading at that size shows the not-fitting mark instead, with the whole reading in the tooltip."));

            return av;
        }

        /// <summary>
        /// Baseline KPI card: one decimal and a 120-second window. Every other member, including
        /// the mini-chart and the statistics flags, is left at the KpiProperties defaults.
        /// </summary>
        private static KpiProperties CreateKpiProperties(string address, string unit) => new KpiProperties
        {
            Address = address,
            EngineeringUnit = unit,
            Decimals = 1,
            WindowSeconds = 120
        };
    }
}
