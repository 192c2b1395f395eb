/*
 * Builds four sample dashboards: progress bars, alarm banners, alarms read as flags, and a
 * catalogue of symbols. Each builder creates a definition through CreateDashboardDefinition and
 * then appends components to its Components list one call at a time, so the list order is the
 * order of the calls. No state is shared between builders, since each works only on its own local
 * definition. The static helpers CreateCellProgress, CreateColumnProgress and CreateLed return
 * common property sets that the builders either use as they are or adjust. Every layout closes
 * with a full-width text label on the row that the grid above it fills up to.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

internal sealed partial class SampleDashboards
{
    /// <summary>
    /// Lays the progress samples out in four bands. Rows 1, 3 and 5 each hold four components of
    /// span 6 that start at 0, 6, 12 and 18, so each band fills the 24 that the closing label
    /// spans. Row 7 holds the columns, each with height 4, which ends at 11, exactly where the text
    /// label sits.
    /// </summary>
    private DashboardDefinition BuildProgressDashboard()
    {
        // The number after the description and the two trailing strings differ between builders
        // (18, 27, 26 and 28). They are passed on unchanged, so a new dashboard only needs its own
        // values in these places.
        DashboardDefinition dashboard = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(424),
            "Progress · cells, ends and direction",
            "The bargraph at four densities, the reversed track, ranges that do not start at nought, and the column.",
            18, "Components/Indicators", "Data Bar Horizontal");

        dashboard.Components.Add(CreateLabel("Progress: how much of the range is taken, counted every way"));
        // The four cell samples share one address and differ only in the segment count passed to
        // CreateCellProgress (4, 10, 20 and 40). Any difference between them on screen therefore
        // comes from the cell count alone.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 0, 1, 6, 2,
            "Progress · four cells", CreateCellProgress("Output", "Connector.Simulated.DemoController.Output", 4)));
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 6, 1, 6, 2,
            "Progress · ten cells", CreateCellProgress("Output", "Connector.Simulated.DemoController.Output", 10)));
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 12, 1, 6, 2,
            "Progress · twenty cells", CreateCellProgress("Output", "Connector.Simulated.DemoController.Output", 20)));
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 18, 1, 6, 2,
            "Progress · forty cells", CreateCellProgress("Output", "Connector.Simulated.DemoController.Output", 40)));

        // This is the only plain bar here that sets Reverse without a segmented presentation. The
        // next sample adds Segmented with 16 cells, so the two show reversal with and without
        // cells.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 0, 3, 6, 2,
            "Progress · reversed bar", new ProgressProperties
            {
                Address = "Connector.Simulated.DemoController.Output",
                Label = "Output",
                EngineeringUnit = "%",
                Decimals = 0,
                Reverse = true
            }));
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 6, 3, 6, 2,
            "Progress · reversed bargraph", new ProgressProperties
            {
                Address = "Connector.Simulated.DemoController.Output",
                Label = "Output",
                EngineeringUnit = "%",
                Decimals = 0,
                Presentation = ProgressPresentation.Segmented,
                SegmentCount = 16,
                Reverse = true
            }));
        // The scale is an extent, not a position: reversing the track changes where each number is
        // printed, so a reversed bar is the sharpest place to see that the ends still follow the range
        // rather than this particular drawing of it.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 12, 3, 6, 2,
            "Progress · reversed, ends written", new ProgressProperties
            {
                Address = "Variables.Loop.Headroom",
                Label = "Free",
                EngineeringUnit = "%",
                Decimals = 0,
                Reverse = true,
                ShowScale = true
            }));
        // Only ShowValue is switched off here. ShowScale is left unset, so whether a scale appears
        // depends on the property's default rather than on this line.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 18, 3, 6, 2,
            "Progress · neither reading nor scale", new ProgressProperties
            {
                Address = "Connector.Simulated.DemoController.Output",
                Label = "Output",
                ShowValue = false
            }));

        // Min 90 and Max 100 give a span of only 10. A quality of 95 then sits halfway, at (95 −
        // 90) / (100 − 90) = 0.5, rather than at 0.95 as it would on a 0 to 100 range.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 0, 5, 6, 2,
            "Progress · a range starting at ninety", new ProgressProperties
            {
                Address = "Variables.Line.Effectiveness.Quality",
                Label = "Quality",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 1,
                Min = 90,
                Max = 100,
                ShowScale = true
            }));
        // The range crosses zero, and the constant target at 0 marks its middle: (0 − (−10)) / (10
        // − (−10)) = 0.5. Readings either side of that mark show trim in both directions.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 6, 5, 6, 2,
            "Progress · a range through zero", new ProgressProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Label = "Trim",
                EngineeringUnit = "%",
                Decimals = 1,
                Min = -10,
                Max = 10,
                ShowScale = true,
                Target = CreateConstantTarget(0)
            }));
        // With DurationUnit set to Seconds, Max of 3600 is one hour, which is the span the caption
        // names. Min is not set, so the lower end is the property's default.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 12, 5, 6, 2,
            "Progress · a clock against an hour", new ProgressProperties
            {
                Address = "Variables.Furnace.CycleElapsed",
                Label = "Cycle",
                Format = ScalarDisplayFormat.Duration,
                DurationUnit = DurationUnit.Seconds,
                Max = 3600,
                ShowScale = true
            }));
        // Unlike CreateCaptionedComponent, this builds the component bare, wraps it in WithFrame
        // and only then adds the caption with WithCaption. The framed card shows the same bar
        // inside a frame. Its three bands are listed in ascending order of their numbers: 70, 90
        // and 100.
        dashboard.Components.Add(WithCaption(WithFrame(CreateComponent("Progress", 18, 5, 6, 2,
            new ProgressProperties
            {
                Address = "Variables.Line.Effectiveness.Performance",
                Label = "Performance",
                Format = ScalarDisplayFormat.Percent,
                Decimals = 0,
                Bands =
                [
                    CreateScaleBand(70, SemanticTone.Critical, "—"),
                    CreateScaleBand(90, SemanticTone.Caution, "—"),
                    CreateScaleBand(100, SemanticTone.Success, "—")
                ]
            }, 2)), "Progress · card"));

        // Every column sample from here on, except the last, starts from CreateColumnProgress and
        // changes only what differs. Because `with` makes a copy, each sample's changes stay on
        // that copy and do not reach the others.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 0, 7, 3, 4,
            "Progress · column", CreateColumnProgress("Level", "Connector.Simulated.DemoController.Level")));
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 3, 7, 3, 4,
            "Progress · column, cells", CreateColumnProgress("Level", "Connector.Simulated.DemoController.Level") with
            {
                Presentation = ProgressPresentation.Segmented,
                SegmentCount = 16
            }));
        // Range presentation puts the column on three bands listed in ascending order (25, 75 and
        // 100), each named as well as toned. The card at row 5 marks its bands with a dash
        // instead.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 6, 7, 3, 4,
            "Progress · column, on a banded scale", CreateColumnProgress("Level", "Connector.Simulated.DemoController.Level") with
            {
                Presentation = ProgressPresentation.Range,
                Bands =
                [
                    CreateScaleBand(25, SemanticTone.Critical, "Low"),
                    CreateScaleBand(75, SemanticTone.Success, "Normal"),
                    CreateScaleBand(100, SemanticTone.Caution, "High")
                ]
            }));
        // Reads the same headroom point as the reversed bar with its ends written out above. That
        // lets a reversed column be set beside a reversed bar over identical values.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 9, 7, 3, 4,
            "Progress · column, reversed", CreateColumnProgress("Free", "Variables.Loop.Headroom") with
            {
                Reverse = true
            }));
        // The base from CreateColumnProgress sets ShowScale to true, and this copy turns off only
        // the reading, so the scale stays. The bar at row 3 differs because there the scale was
        // never switched on.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 12, 7, 3, 4,
            "Progress · column, no reading", CreateColumnProgress("Level", "Connector.Simulated.DemoController.Level") with
            {
                ShowValue = false
            }));
        // Forty cells in a column only 4 high is the densest segmented case here, the counterpart
        // of the forty-cell bar in the first band.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 15, 7, 3, 4,
            "Progress · column, forty cells", CreateColumnProgress("Level", "Connector.Simulated.DemoController.Level") with
            {
                Presentation = ProgressPresentation.Segmented,
                SegmentCount = 40
            }));
        // Built from scratch rather than from CreateColumnProgress, because the unit, the 60
        // maximum, the target and the accent all differ from the shared base. The target follows
        // another point's address rather than a constant. The accent uses the same colour for
        // light and dark.
        dashboard.Components.Add(CreateCaptionedComponent("Progress", 18, 7, 6, 4,
            "Progress · column with a reference that moves", new ProgressProperties
            {
                Address = "Connector.Simulated.DemoController.ProcessValue",
                Label = "Process value",
                EngineeringUnit = "°C",
                Decimals = 1,
                Max = 60,
                Orientation = ProgressOrientation.Vertical,
                ShowScale = true,
                Target = CreateAddressTarget("Variables.Loop.Setpoint"),
                AccentSource = AccentSource.Color,
                AccentColorLight="#39C5CF",
                AccentColorDark = "#39C5CF"
            }));

        dashboard.Components.Add(CreateTextLabel(0, 11, 24,
            "A reading past an end is held at that end and the written number stays the real one; a reference past an end is not marked at all."));

        return dashboard;
    }

    /// <summary>
    /// Shared base for the segmented bars. The unit is a percent shown without decimals, and the
    /// caller chooses only the label, the address and the cell count.
    /// </summary>
    private static ProgressProperties CreateCellProgress(string label, string address, int segments) => new()
    {
        Address = address,
        Label = label,
        EngineeringUnit = "%",
        Decimals = 0,
        Presentation = ProgressPresentation.Segmented,
        SegmentCount = segments
    };

    /// <summary>
    /// Shared base for the vertical samples. Scale and vertical orientation are already set, so
    /// callers add only presentation, bands, Reverse or ShowValue through `with`.
    /// </summary>
    private static ProgressProperties CreateColumnProgress(string label, string address) => new()
    {
        Address = address,
        Label = label,
        EngineeringUnit = "%",
        Decimals = 0,
        Orientation = ProgressOrientation.Vertical,
        ShowScale = true
    };

    /// <summary>
    /// Lays out ten banner samples over the same alarms. Row 1 holds three 8-wide lists, row 5 the
    /// one-line and per-severity summaries (8 + 4 + 4 + 8 = 24), and row 7 the priority floors and
    /// row caps. Height 4 on row 7 brings the grid to 11 for the text label.
    /// </summary>
    private DashboardDefinition BuildAlarmBannerDashboard()
    {
        DashboardDefinition dashboard = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(429),
            "Alarm banner · rows, counts and floors",
            "The three presentations, the priority floor, the row cap and the acknowledge column, over one registry.",
            27, "Components/Alarms", "Alert");

        dashboard.Components.Add(CreateLabel("Alarm banner: one pending slice, read at every size the panel offers"));
        // An AlarmBannerProperties with nothing set is the reference sample. Every other banner
        // here changes one or two properties from it.
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 0, 1, 8, 4,
            "Banner · the whole list", new AlarmBannerProperties()));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 8, 1, 8, 4,
            "Banner · with the severity breakdown", new AlarmBannerProperties
            {
                ShowSeverityBreakdown = true
            }));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 16, 1, 8, 4,
            "Banner · without the acknowledge keys", new AlarmBannerProperties
            {
                ShowAcknowledgement = false
            }));

        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 0, 5, 8, 2,
            "Banner · one line", new AlarmBannerProperties
            {
                Presentation = AlarmBannerPresentation.CompactSummary
            }));
        // The one-line presentation appears at width 8, at width 4, and at width 4 inside a frame.
        // These three samples show how the compact summary behaves as space shrinks and when
        // framed.
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 8, 5, 4, 2,
            "Banner · one line, narrow", new AlarmBannerProperties
            {
                Presentation = AlarmBannerPresentation.CompactSummary
            }));
        dashboard.Components.Add(WithCaption(WithFrame(CreateComponent("AlarmBanner", 12, 5, 4, 2,
            new AlarmBannerProperties
            {
                Presentation = AlarmBannerPresentation.CompactSummary
            }, 2)), "Banner · card"));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 16, 5, 8, 2,
            "Banner · a count per severity", new AlarmBannerProperties
            {
                Presentation = AlarmBannerPresentation.SeveritySummary
            }));

        // The floors go up step by step: Medium here, Critical next. Both keep the severity
        // breakdown on, so the counts show which priorities the floor has dropped.
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 0, 7, 8, 4,
            "Banner · medium and above", new AlarmBannerProperties
            {
                MinimumPriority = AlarmPriority.Medium,
                ShowSeverityBreakdown = true
            }));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 8, 7, 8, 4,
            "Banner · critical only", new AlarmBannerProperties
            {
                MinimumPriority = AlarmPriority.Critical,
                ShowSeverityBreakdown = true
            }));
        // Both row caps sit in 4 by 4 boxes of the same size, so any difference between MaxRows 2
        // and 8 comes from the cap and not from the space given.
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 16, 7, 4, 4,
            "Banner · two rows at most", new AlarmBannerProperties
            {
                MaxRows = 2
            }));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 20, 7, 4, 4,
            "Banner · eight rows at most", new AlarmBannerProperties
            {
                MaxRows = 8
            }));

        dashboard.Components.Add(CreateTextLabel(0, 11, 24,
            "The banner is the one component that reads the registry itself; an indicator over an alarm address reads only that alarm's active flag."));

        return dashboard;
    }

    /// <summary>
    /// Sets banners in the top band beside the four alarm flags read as ordinary points below it.
    /// The two 8 by 2 banners at rows 1 and 3 stack to fill the same 8 by 4 slot that the banners
    /// on either side take up.
    /// </summary>
    private DashboardDefinition BuildAlarmsDashboard()
    {
        DashboardDefinition dashboard = CreateDashboardDefinition(
            SimulatedTags.ScenarioGuid(442),
            "Alarms · the registry and the flags over it",
            "Each banner named after the presentation it draws, beside the four alarms read one at a time as ordinary points.",
            26, "Components/Alarms", "Alert");

        dashboard.Components.Add(CreateLabel(
            "Alarms: the banner reads the registry, and every indicator here reads one alarm's flag"));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 0, 1, 8, 4,
            "Banner · the pending list, with the count per severity", new AlarmBannerProperties
            {
                ShowSeverityBreakdown = true
            }));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 8, 1, 8, 2,
            "Banner · one line", new AlarmBannerProperties
            {
                Presentation = AlarmBannerPresentation.CompactSummary
            }));
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 8, 3, 8, 2,
            "Banner · a count per severity", new AlarmBannerProperties
            {
                Presentation = AlarmBannerPresentation.SeveritySummary
            }));
        // Combines three changes from the defaults in one banner: a High floor, at most three
        // rows, and no acknowledge column.
        dashboard.Components.Add(CreateCaptionedComponent("AlarmBanner", 16, 1, 8, 4,
            "Banner · high and above, three rows, nothing to acknowledge with", new AlarmBannerProperties
            {
                MinimumPriority = AlarmPriority.High,
                MaxRows = 3,
                ShowAcknowledgement = false
            }));

        // Each LED row comes from CreateLed, which uses the label presentation and Green for the
        // off state. Only the on colour differs: Red, Orange, Orange and Yellow for the four
        // priorities named in the captions.
        dashboard.Components.Add(CreateCaptionedComponent("Led", 0, 5, 6, 2,
            "LED · Load cell overload (critical)",
            CreateLed("Alarms.Tensile.Load_cell_overload", "Over the cell", "Inside the cell", "Red")));
        dashboard.Components.Add(CreateCaptionedComponent("Led", 6, 5, 6, 2,
            "LED · Filler reject share high (high)",
            CreateLed("Alarms.Filling.Filler_reject_share_high", "Rejects high", "Rejects normal", "Orange")));
        dashboard.Components.Add(CreateCaptionedComponent("Led", 12, 5, 6, 2,
            "LED · Substrate dry (medium)",
            CreateLed("Alarms.Nursery.Substrate_dry", "A row is dry", "Trays damp", "Orange")));
        dashboard.Components.Add(CreateCaptionedComponent("Led", 18, 5, 6, 2,
            "LED · Base compressor off line (low)",
            CreateLed("Alarms.Air.Base_compressor_off_line", "C-2 is out", "C-2 is loaded", "Yellow")));

        // The alarm flags are given an empty unit string. The readings table at row 9 gives units
        // such as kN and %, because those rows hold measured values rather than flags.
        dashboard.Components.Add(CreateCaptionedComponent("PointTable", 0, 7, 10, 4,
            "Point table · the four alarms as flags", new PointTableProperties
            {
                Points =
                [
                    CreatePointRow("Alarms.Tensile.Load_cell_overload", "Load cell overload", ""),
                    CreatePointRow("Alarms.Filling.Filler_reject_share_high", "Filler reject share high", ""),
                    CreatePointRow("Alarms.Nursery.Substrate_dry", "Substrate dry", ""),
                    CreatePointRow("Alarms.Air.Base_compressor_off_line", "Base compressor off line", "")
                ]
            }));
        // This LED is built directly rather than through CreateLed, so no presentation or on and
        // off texts are set. It shows the load cell flag with only its two colours.
        dashboard.Components.Add(CreateCaptionedComponent("Led", 10, 7, 7, 2,
            "LED · the same alarm as a lamp", new LedProperties
            {
                Address = "Alarms.Tensile.Load_cell_overload",
                OnColor = "Red",
                OffColor = "Green"
            }));
        dashboard.Components.Add(CreateCaptionedComponent("Value", 17, 7, 7, 2,
            "Value · the same alarm written out", new ValueProperties
            {
                Address = "Alarms.Tensile.Load_cell_overload"
            }));
        // The LED and the value sample sit at columns 10 and 17, each 7 wide and 2 high. This
        // table fills the 14 columns below them, ending at row 11 with the rest of the grid.
        dashboard.Components.Add(CreateCaptionedComponent("PointTable", 10, 9, 14, 2,
            "Point table · the readings the four conditions watch", new PointTableProperties
            {
                Decimals = 2,
                Points =
                [
                    CreatePointRow("Variables.Tensile.PullLoad", "Pull load", "kN"),
                    CreatePointRow("Variables.Filling.RejectShare", "Reject share", "%"),
                    CreatePointRow("Variables.Nursery.DriestRow", "Driest row", "%"),
                    CreatePointRow("Variables.Air.Compressor2Duty", "C-2 duty", "%")
                ]
            }));

        dashboard.Components.Add(CreateTextLabel(0, 11, 24,
            "An alarm's active flag is an ordinary Logic point, which is why the lamps, the list and the readout above all reach it the same way; the banner is the only component that reads the registry itself: its counts, its floor and its acknowledgements."));

        return dashboard;
    }

    /// <summary>
    /// The off colour is fixed to Green for every LED made here, and the caller supplies only the
    /// address, the two texts and the on colour.
    /// </summary>
    private static LedProperties CreateLed(string address, string on, string off, string color) => new()
    {
        Address = address,
        Presentation = LedPresentation.Label,
        OnText = on,
        OffText = off,
        OnColor = color,
        OffColor = "Green"
    };

    /// <summary>
    /// Lays out twelve framed symbols in two rows of six. Each is 4 wide, so six fill 24, and each
    /// is 5 high, so rows 1 and 6 reach 11, where the label sits. This builder passes
    /// SimulatedTags.Scenario404Id rather than calling ScenarioGuid as the others do.
    /// </summary>
    private DashboardDefinition BuildSymbolCatalogueDashboard()
    {
        DashboardDefinition dashboard = CreateDashboardDefinition(
            SimulatedTags.Scenario404Id,
            "Symbol catalogue",
            "A drawing from each corner of the library, boxed and named, every input fed from the sample's own points.",
            28, "Components/Media", "Shapes");

        dashboard.Components.Add(CreateLabel("Symbol catalogue: one drawing per box, named, over points that move"));

        // The first argument names the box, and the system string picks the drawing. ToBindingMap
        // pairs each input of that drawing with a point address, while ToValueMap gives fixed
        // values. The four trailing arguments are the same on every symbol here.
        dashboard.Components.Add(CreateFramedComponent("Motor", "system:motor", 0, 1, 4, 5, ToBindingMap(new[]
        {
            ("speed", "Connector.Simulated.DemoController.Output"),
            ("running", "Connector.Simulated.DemoController.Running")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Centrifugal pump", "system:pump-centrifugal", 4, 1, 4, 5, ToBindingMap(new[]
        {
            ("speed", "Variables.Line.Effectiveness.Performance"),
            ("running", "Connector.Simulated.BottlingLine.ConveyorRunning")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Control valve", "system:valve-control", 8, 1, 4, 5, ToBindingMap(new[]
        {
            ("open", "Connector.Simulated.DemoController.Output")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Closed tank", "system:tank-closed", 12, 1, 4, 5, ToBindingMap(new[]
        {
            ("level", "Connector.Simulated.DemoController.Level"),
            ("contentColor", "Variables.Line.LineTone")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Heat exchanger", "system:heat-exchanger", 16, 1, 4, 5, ToBindingMap(new[]
        {
            ("temperature", "Variables.Furnace.HeaterDuty")
        }), null, 0, false, false, 1));
        // The belt conveyor mixes both maps: its load follows a point, while its content colour is
        // fixed through ToValueMap. The tank at column 12 instead takes its content colour from a
        // point.
        dashboard.Components.Add(CreateFramedComponent("Belt conveyor", "system:conveyor-belt", 20, 1, 4, 5, ToBindingMap(new[]
        {
            ("load", "Variables.Line.Effectiveness.Performance")
        }), ToValueMap(new[] { ("contentColor", "#F0883E") }), 0, false, false, 1));

        dashboard.Components.Add(CreateFramedComponent("Circuit breaker", "system:breaker", 0, 6, 4, 5, ToBindingMap(new[]
        {
            ("energized", "Connector.Simulated.DemoController.Running")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Field indicator", "system:indicator", 4, 6, 4, 5, ToBindingMap(new[]
        {
            ("value", "Connector.Simulated.DemoController.ProcessValue"),
            ("quality", "Connector.Simulated.DemoController.Running")
        }), ToValueMap(new[] { ("tag", "TT-1") }), 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Flow direction", "system:flow-direction", 8, 6, 4, 5, ToBindingMap(new[]
        {
            ("flow", "Variables.Loop.HighFlow"),
            ("lineColor", "Variables.Line.LineTone")
        }), null, 0, false, false, 1));
        // The stack light binds two of its inputs to alarm flag addresses. That uses the same flag
        // points that the LEDs on the alarms dashboard read.
        dashboard.Components.Add(CreateFramedComponent("Stack light", "system:mfg-stack-light", 12, 6, 4, 5, ToBindingMap(new[]
        {
            ("running", "Connector.Simulated.BottlingLine.ConveyorRunning"),
            ("warning", "Alarms.Filling.Filler_reject_share_high"),
            ("fault", "Alarms.Air.Air_header_pressure_low"),
            ("attention", "Variables.Loop.HighFlow")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Air temperature sensor", "system:iot-air-temperature", 16, 6, 4, 5, ToBindingMap(new[]
        {
            ("value", "Connector.Simulated.Utilities.AmbientTemperature")
        }), null, 0, false, false, 1));
        dashboard.Components.Add(CreateFramedComponent("Machining centre", "system:cnc-machining-center", 20, 6, 4, 5, ToBindingMap(new[]
        {
            ("spindleSpeed", "Connector.Simulated.DemoController.Output"),
            ("running", "Connector.Simulated.BottlingLine.ConveyorRunning")
        }), null, 0, false, false, 1));

        dashboard.Components.Add(CreateTextLabel(0, 11, 24,
            "A Symbol depicts a domain object, so what it can be told to do is the set of inputs its own drawing declares, never a property of the component."));

        return dashboard;
    }
}
