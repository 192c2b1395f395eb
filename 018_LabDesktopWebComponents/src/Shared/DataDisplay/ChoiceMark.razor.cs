/*
 * Renders a small decorative preview for one picker choice. BuildRenderTree switches on the
 * runtime type of Option, then on its value, and emits a span wrapper that usually holds an inline
 * SVG in a 44×20, 24×20 or 30×20 view box. Most shapes are fixed markup or rectangles from static
 * coordinate tables. The segment, signal, limit, window and frame data are worked out once, when
 * the type is first used, by running sample inputs through domain helpers such as the recipe
 * profile chart and the evaluation band builder; rendering only looks them up and formats numbers
 * in the invariant culture. A null Option, or a value of a type no case matches, renders nothing.
 */
using System.Globalization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// Draws the small static mark of one picker choice, picked by the type and
/// value of the choice.
/// </summary>
public partial class ChoiceMark : ComponentBase
{
    /// <summary>
    /// Bottom edge shared by the bar-series columns and the labelled reading columns. Each rect's y
    /// is this minus the column height, so column (6, 5) becomes a rect at y 12 with height 5 and
    /// every column ends on y 17.
    /// </summary>
    private const double BarBaseline = 17d;
    /// <summary>
    /// Its first five vertices match the default line trace in TracePoints. The last two drop to
    /// the baseline at x 40 and x 4, so the polygon fills the region under that line and the trace
    /// drawn after it sits on the fill's top edge.
    /// </summary>
    private const string AreaPoints = "4,15 14,8 24,12 34,5 40,9 40,17 4,17";
    /// <summary>
    /// Dial centre and radius in the 24×20 gauge view box. The full-turn circle, Arc and Polar all
    /// use them, so the track, fill and needle share one centre.
    /// </summary>
    private const double DialCx = 12d;
    private const double DialCy = 12d;
    private const double DialR = 6.5;
    private const double DialReading = 0.62;
    /// <summary>
    /// The segmented progress mark draws this many cells and lights the first MarkLitSegments of
    /// them, so three of five are lit.
    /// </summary>
    private const int MarkSegments = 5;
    private const int MarkLitSegments = 3;
    /// <summary>
    /// Fraction used for the progress fill length and the range needle position. Percent turns 0.62
    /// into "62%" for the CSS custom properties.
    /// </summary>
    private const double MarkReading = 0.62;
    private const double OrderBaseline = 17d;
    /// <summary>
    /// Bottom edge of the KPI histogram bins. Bin (16, 6.5) is drawn from y 9.5 down to 16.
    /// </summary>
    private const double HistogramBaseline = 16d;
    /// <summary>
    /// Faint reference line for the sampling marks. Its peak at (15, 3) and dip at (21, 17) are the
    /// features each SpikeTrace variant keeps or smooths away.
    /// </summary>
    private const string SpikeGhost = "3,13 6,12.4 9,11.8 12,9.5 15,3 18,8 21,17 24,13.5 27,11.2 30,12.2 33,12 36,11 41,10.5";
    /// <summary>
    /// Sample count for the full-width ghost waves. ReportTrace also scales its own count from
    /// this, in proportion to the plot width.
    /// </summary>
    private const int GhostSamples = 23;
    /// <summary>
    /// Target levels are strings because RecipeSegmentTarget.Value is given a string. The soak
    /// carries the level to the first value, and the tested segment aims at the second.
    /// </summary>
    private const string SegmentCarried = "0.35";
    private const string SegmentTarget = "0.85";
    private const double SegmentScale = 1d;
    /// <summary>
    /// Duration given to both sample recipe segments, so each takes the same share of the profile's
    /// time axis.
    /// </summary>
    private const int SegmentDurationMs = 1000;
    /// <summary>
    /// Box the segment traces are projected into, inside the 30×20 profile view box. Bottom is
    /// passed as the low end so higher levels land higher on screen.
    /// </summary>
    private const double SegmentLeft = 3d;
    private const double SegmentRight = 27d;
    private const double SegmentTop = 3.5;
    private const double SegmentBottom = 16.5;
    /// <summary>
    /// Box the signal traces, the limit band and the limit reference trace are projected into,
    /// inside the 44×20 view box.
    /// </summary>
    private const double SignalLeft = 3d;
    private const double SignalRight = 41d;
    private const double SignalTop = 3.5;
    private const double SignalBottom = 16.5;
    /// <summary>
    /// Signal shapes run between these levels on a 0–1 scale. SignalSwing is half their distance,
    /// 0.42, so Mid ± Swing spans exactly Low to High.
    /// </summary>
    private const double SignalLow = 0.08;
    private const double SignalHigh = 0.92;
    private const double SignalMid = 0.5;
    private const double SignalSwing = (SignalHigh - SignalLow) / 2;
    /// <summary>
    /// The sine shape completes one and a half cycles across the 0–1 time axis.
    /// </summary>
    private const double SignalCycles = 1.5;
    /// <summary>
    /// Forty-one samples give a time step of 1/40 = 0.025 for the smooth shapes.
    /// </summary>
    private const int SignalSamples = 41;
    /// <summary>
    /// Number of levels in the counter staircase. Climb needs at least two, because it divides by
    /// holds − 1.
    /// </summary>
    private const int SignalHolds = 4;
    /// <summary>
    /// Time fractions where the setpoint and pulse shapes jump up (0.3) and where the pulse drops
    /// back (0.66).
    /// </summary>
    private const double SignalWrite = 0.3;
    private const double SignalFall = 0.66;
    /// <summary>
    /// Horizontal track for the anchor and mode marks: 38 units wide starting at x 3, and a band
    /// from y 7 to y 13.
    /// </summary>
    private const double TrackLeft = 3d;
    private const double TrackRight = 41d;
    private const double TrackTop = 7d;
    private const double TrackHeight = 6d;
    /// <summary>
    /// A divided track has three cells with gaps of 2. A judged span is never drawn thinner than
    /// 1.6 units, so an empty window still shows.
    /// </summary>
    private const double TrackGap = 2d;
    private const int TrackCells = 3;
    private const double TrackFloor = 1.6;
    /// <summary>
    /// The mode mark spreads this many sample dots across the judged stretch.
    /// </summary>
    private const int ModeDots = 5;
    private const double LimitLeft = 3d;
    private const double LimitRight = 41d;
    private const double LimitTop = 3.5;
    private const double LimitBottom = 16.5;
    /// <summary>
    /// Limits and tolerance of the sample criterion handed to the band builder for every limit
    /// kind, on the same 0–1 level scale as the reference trace.
    /// </summary>
    private const double LimitMin = 0.35;
    private const double LimitMax = 0.65;
    private const double LimitTolerance = 0.16;
    /// <summary>
    /// Thirteen samples place t at twelfths from 0 to 1 in the limit band and trace. DrawnCurve
    /// also uses this as its upper sample count.
    /// </summary>
    private const int LimitSamples = 13;
    /// <summary>
    /// The report plot can span x 2 to 42, 40 units wide. The inset keeps the trace one unit inside
    /// whichever plot a window kind produces.
    /// </summary>
    private const double ReportLeft = 2d;
    private const double ReportRight = 42d;
    private const double ReportInset = 1d;
    /// <summary>
    /// Each report window kind is framed as a 4-minute window on a 10-minute sample run; the
    /// frame's opening and closing fractions then place the plot.
    /// </summary>
    private const int ReportRunMinutes = 10;
    private const int ReportWindowMinutes = 4;
    /// <summary>
    /// Page outline inside the 24×20 sheet view box, running from x 5 to 19 and from y 1 to 19. The
    /// inset places the logo 1.5 units in from the chosen corner.
    /// </summary>
    private const double SheetLeft = 5d;
    private const double SheetTop = 1d;
    private const double SheetWidth = 14d;
    private const double SheetHeight = 18d;
    private const double SheetInset = 1.5;
    /// <summary>
    /// Logo block size. LogoBlock subtracts these from the far edges to place a trailing or footer
    /// logo.
    /// </summary>
    private const double LogoWidth = 4.4;
    private const double LogoHeight = 3.2;

    /// <summary>
    /// Only the runtime type and value matter. Each case in BuildRenderTree pattern-matches one
    /// enum type or string, and a value that matches none produces no output.
    /// </summary>
    [Parameter, EditorRequired]
    public object? Option { get; set; }

    /// <summary>
    /// Localizer for the sample words shown in the label alignment marks.
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedStrings> L { get; set; } = default!;

    /// <summary>Bar chart columns: left edge and height above the baseline.</summary>
    private static readonly (double X, double Height)[] BarColumns = [(6, 5), (15, 10), (24, 7), (33, 13)];

    /// <summary>Banded progress: start, length and tone of each span along the track.</summary>
    private static readonly (double Y, double Height, SemanticTone Tone)[] MarkBands =
    [
        (0d, 0.45d, SemanticTone.Critical), (0.45d, 0.30d, SemanticTone.Caution), (0.75d, 0.25d, SemanticTone.Success),
    ];

    /// <summary>Columns in declared order.</summary>
    private static readonly (double X, double Height)[] DeclaredColumns =
        [(5, 8), (13, 13), (21, 5), (29, 11), (37, 7)];

    /// <summary>Columns ranked shortest to tallest.</summary>
    private static readonly (double X, double Height)[] SortedColumns =
        [(5, 4), (13, 7), (21, 10), (29, 13), (37, 15.5)];

    /// <summary>Columns of the labelled column mark, each with a chip above it.</summary>
    private static readonly (double X, double Height)[] ReadingColumns =
        [(8, 8), (20, 12), (32, 6)];

    /// <summary>Histogram bins rising to one peak, then falling.</summary>
    private static readonly (double X, double Height)[] HistogramColumns =
        [(6, 2), (11, 4), (16, 6.5), (21, 5), (26, 3), (31, 1.5)];

    /// <summary>Row tops of the banner list mark, top to bottom.</summary>
    private static readonly double[] BannerRows = [3, 8.5, 14];

    /// <summary>Each segment kind's profile trace, built once from a sample recipe.</summary>
    private static readonly IReadOnlyDictionary<SegmentKind, string> SegmentTraces = BuildSegmentTraces();

    /// <summary>Each simulated signal's shape, projected into the mark's box.</summary>
    private static readonly IReadOnlyDictionary<SimulatedSignalKind, string> SignalTraces =
        Enum.GetValues<SimulatedSignalKind>()
            .ToDictionary(kind => kind, kind => Points(SignalShape(kind)
                .Select(sample => (Project(sample.X, 0, 1, SignalLeft, SignalRight),
                                   Project(sample.Y, 0, 1, SignalBottom, SignalTop)))));

    /// <summary>Window shape of a sample criterion for each anchor kind.</summary>
    private static readonly IReadOnlyDictionary<EvaluationAnchorKind, CriterionWindowShape> AnchorWindows =
        Enum.GetValues<EvaluationAnchorKind>().ToDictionary(
            anchor => anchor,
            anchor => CriterionWindowShape.Of(new EvaluationCriterion
            {
                Anchor = anchor, WindowStartMs = 1000, WindowEndMs = 3000, SegmentIndex = 1, StabilizationMs = 400,
            }));

    /// <summary>Window shape of a sample criterion for each mode.</summary>
    private static readonly IReadOnlyDictionary<CriterionMode, CriterionWindowShape> ModeWindows =
        Enum.GetValues<CriterionMode>().ToDictionary(
            mode => mode,
            mode => CriterionWindowShape.Of(new EvaluationCriterion
            {
                Anchor = EvaluationAnchorKind.TimeWindow,
                WindowStartMs = 1000,
                WindowEndMs = 3000,
                Mode = mode,
            }));

    /// <summary>Reference channel id of the sample limit criteria.</summary>
    private static readonly Guid LimitReference = Guid.NewGuid();

    /// <summary>Area, upper edge and lower edge of the limit band for each limit kind.</summary>
    private static readonly IReadOnlyDictionary<CriterionLimitKind, (string Area, string MaxEdge, string MinEdge)>
        LimitBands = BuildLimitBands();

    /// <summary>The reference trace drawn behind the relative limit band.</summary>
    private static readonly string LimitTrace = BuildLimitTrace();

    /// <summary>Start of the sample run the report window marks are framed on.</summary>
    private static readonly DateTimeOffset ReportRunStart = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The frame each report window kind opens on the sample run.</summary>
    private static readonly IReadOnlyDictionary<ReportChartWindow, ReportChartFrame> ReportFrames =
        Enum.GetValues<ReportChartWindow>().ToDictionary(
            window => window,
            window => ReportChartFrame.Of(window, ReportWindowMinutes, ReportRunStart,
                ReportRunStart.AddMinutes(ReportRunMinutes)));

    /// <summary>
    /// Looked up again on every render, so the label marks follow the current UI culture.
    /// </summary>
    private string MarkWords => L["Mark_SampleWords"];

    /// <summary>
    /// Each case takes its own block of sequence numbers, such as 100s for series and 200s for
    /// legend. Helpers use their base number plus up to six after it, which is why calls are spaced
    /// ten apart. Loops repeat the same numbers on every pass, as Blazor expects for elements
    /// coming from one source position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Leaves the span open. The caller closes it last, after any SVG or inner spans.
        // aria-hidden keeps the decorative mark away from assistive technology, and data-mark
        // carries the option value.
        void OpenMark(int sequence, string kind, object mark)
        {
            builder.OpenElement(sequence, "span");
            builder.AddAttribute(sequence + 1, "class", "choice-mark choice-mark-" + kind);
            builder.AddAttribute(sequence + 2, "data-mark", mark);
            builder.AddAttribute(sequence + 3, "aria-hidden", "true");
        }

        // Leaves the svg open for the shapes that follow. It must be closed before the outer span.
        // The meet setting scales the drawing to fit and centres it.
        void OpenSvg(int sequence, string viewBox)
        {
            builder.OpenElement(sequence, "svg");
            builder.AddAttribute(sequence + 1, "viewBox", viewBox);
            builder.AddAttribute(sequence + 2, "preserveAspectRatio", "xMidYMid meet");
            builder.AddAttribute(sequence + 3, "focusable", "false");
        }

        // Emits a complete, self-closed rect. All geometry arrives as strings, so callers format
        // numbers through Num.
        void Rect(int sequence, string cssClass, string x, string y, string width, string height, string rx)
        {
            builder.OpenElement(sequence, "rect");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "x", x);
            builder.AddAttribute(sequence + 3, "y", y);
            builder.AddAttribute(sequence + 4, "width", width);
            builder.AddAttribute(sequence + 5, "height", height);
            builder.AddAttribute(sequence + 6, "rx", rx);
            builder.CloseElement();
        }

        // Serves both polyline and polygon elements, since both take a points list.
        void Trace(int sequence, string element, string cssClass, string? points)
        {
            builder.OpenElement(sequence, element);
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "points", points);
            builder.CloseElement();
        }

        void Path(int sequence, string cssClass, string d)
        {
            builder.OpenElement(sequence, "path");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "d", d);
            builder.CloseElement();
        }

        void Circle(int sequence, string cssClass, string cx, string cy, string r)
        {
            builder.OpenElement(sequence, "circle");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "cx", cx);
            builder.AddAttribute(sequence + 3, "cy", cy);
            builder.AddAttribute(sequence + 4, "r", r);
            builder.CloseElement();
        }

        // Inline styles carry CSS custom properties such as --at and --len, which the progress
        // styles read to size and place the span.
        void StyledSpan(int sequence, string cssClass, string style)
        {
            builder.OpenElement(sequence, "span");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "style", style);
            builder.CloseElement();
        }

        // The cases match distinct types, so their order only matters for readability. A null
        // Option matches no type pattern and falls through without output.
        switch (Option)
        {
            case ChartSeriesType series:
                OpenMark(100, "series", series);
                OpenSvg(110, "0 0 44 20");
                // Bar series draw columns from the static table. Every other series type draws a
                // polyline, with an area fill first for the area type.
                if (series == ChartSeriesType.Bar)
                {
                    foreach (var (x, height) in BarColumns)
                    {
                        // Column (15, 10) becomes a rect at x 15, y 7, width 6 and height 10,
                        // ending on the baseline at y 17.
                        Rect(120, "mark-bar", Num(x), Num(BarBaseline - height), "6", Num(height), "1");
                    }
                }
                else
                {
                    // The fill is emitted before the trace so the line is painted on top of it.
                    if (series == ChartSeriesType.Area)
                    {
                        Trace(130, "polygon", "mark-area", AreaPoints);
                    }

                    // Step series get a staircase through the same vertices. Every other non-bar
                    // type gets the straight-segment line.
                    Trace(140, "polyline", "mark-trace", TracePoints(series));
                }

                // Closes the svg, then the mark span, in reverse order of opening. Every SVG case
                // ends this way.
                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartLegendPlacement legend:
                OpenMark(200, "legend", legend);
                OpenSvg(210, "0 0 44 20");
                // A bottom legend shortens the plot to 11 units and puts two chips below it.
                // Hidden keeps the tall plot with no chips, and any other placement overlays the
                // chips near the plot's top.
                if (legend == ChartLegendPlacement.Bottom)
                {
                    builder.AddMarkupContent(220,
                        "<rect class=\"mark-plot\" x=\"3\" y=\"2\" width=\"38\" height=\"11\" rx=\"2\"></rect>" +
                        "<g class=\"mark-legend\"><rect x=\"12\" y=\"16\" width=\"7\" height=\"2\" rx=\"1\"></rect>" +
                        "<rect x=\"24\" y=\"16\" width=\"7\" height=\"2\" rx=\"1\"></rect></g>");
                }
                else
                {
                    builder.AddMarkupContent(221,
                        "<rect class=\"mark-plot\" x=\"3\" y=\"2\" width=\"38\" height=\"16\" rx=\"2\"></rect>");
                    if (legend != ChartLegendPlacement.Hidden)
                    {
                        builder.AddMarkupContent(222,
                            "<g class=\"mark-legend\"><rect x=\"6\" y=\"5\" width=\"7\" height=\"2\" rx=\"1\"></rect>" +
                            "<rect x=\"17\" y=\"5\" width=\"7\" height=\"2\" rx=\"1\"></rect></g>");
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case GaugePreset preset:
                OpenMark(300, "gauge", preset);
                OpenSvg(310, "0 0 24 20");
                // A full turn is drawn as a circle because an SVG arc whose start and end points
                // coincide draws nothing.
                if (IsFullTurn(preset))
                {
                    Circle(320, "mark-track", Num(DialCx), Num(DialCy), Num(DialR));
                }
                else
                {
                    Path(330, "mark-track", DialTrack(preset));
                }

                // Drawn in order track, fill, needle, so the needle paints over the fill. Either
                // can be missing depending on the preset.
                if (DialFill(preset) is { } fill)
                {
                    Path(340, "mark-fill", fill);
                }

                if (DialNeedle(preset) is { } needle)
                {
                    Path(350, "mark-needle", needle);
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            // Builds the same span structure and classes the progress component uses, so the
            // shared styles draw it. Four spans are opened here and closed together below.
            case ProgressPresentation progress:
                OpenMark(400, "progress", progress);
                builder.OpenElement(410, "span");
                builder.AddAttribute(411, "class", "cmp-progress");
                builder.OpenElement(412, "span");
                builder.AddAttribute(413, "class", "progress-body");
                builder.OpenElement(414, "span");
                // Only the segmented presentation adds is-segmented. The others keep the plain
                // track class.
                builder.AddAttribute(415, "class",
                    "progress-track " + (progress == ProgressPresentation.Segmented ? "is-segmented" : null));
                if (progress == ProgressPresentation.Segmented)
                {
                    // Cells 0, 1 and 2 get the lit class, and cells 3 and 4 stay unlit.
                    for (var cell = 0; cell < MarkSegments; cell++)
                    {
                        builder.OpenElement(420, "span");
                        builder.AddAttribute(421, "class", "progress-cell " + (cell < MarkLitSegments ? "lit" : null));
                        builder.CloseElement();
                    }
                }
                else if (progress == ProgressPresentation.Range)
                {
                    // Each band is placed by start and length, so the table produces 0–45%
                    // critical, 45–75% caution and 75–100% success, together covering the whole
                    // track.
                    foreach (var (start, length, tone) in MarkBands)
                    {
                        StyledSpan(430, "progress-span",
                            "--at:" + Percent(start) + ";--len:" + Percent(length) + ";--span-ink:" + SemanticToneInk.ColorVar(tone));
                    }

                    // Emitted after the bands so the needle sits above them, at the 62% reading.
                    StyledSpan(440, "progress-needle", "--at:" + Percent(MarkReading));
                }
                else
                {
                    // Any presentation other than segmented or range is drawn as a single 62%
                    // fill.
                    StyledSpan(450, "progress-fill", "--len:" + Percent(MarkReading));
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case LedPresentation led:
                // Both branches tint the lamp with the LED component's default on colour from
                // LampInk.
                OpenMark(500, "led", led);
                builder.OpenElement(510, "span");
                builder.AddAttribute(511, "class", "cmp-led " + (led == LedPresentation.Label ? "is-label" : null));
                // The label presentation nests the LedBornOnText component inside a state span
                // tinted through --led-ink. The other presentations draw only a coloured dot.
                if (led == LedPresentation.Label)
                {
                    builder.OpenElement(520, "span");
                    builder.AddAttribute(521, "class", "state");
                    builder.AddAttribute(522, "style", "--led-ink:" + LampInk);
                    builder.OpenComponent<LedBornOnText>(523);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    StyledSpan(530, "dot", "background:" + LampInk);
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            // Horizontal alignment varies --label-align and holds the anchor at safe center. The
            // vertical case below does the reverse.
            case LabelHorizontalAlignment horizontal:
                OpenMark(600, "label", horizontal);
                builder.OpenElement(610, "span");
                builder.AddAttribute(611, "class", "cmp-label");
                builder.AddAttribute(612, "style",
                    "--label-align:" + LabelComponentViewModel.AlignCss(horizontal) + ";--label-anchor:safe center");
                builder.OpenElement(613, "span");
                builder.AddAttribute(614, "class", "text");
                builder.AddContent(615, MarkWords);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case LabelVerticalAlignment vertical:
                // Both label cases share the "label" kind, so they get the same CSS class and
                // differ only in the inline style.
                OpenMark(700, "label", vertical);
                builder.OpenElement(710, "span");
                builder.AddAttribute(711, "class", "cmp-label");
                builder.AddAttribute(712, "style",
                    "--label-align:center;--label-anchor:" + LabelComponentViewModel.AnchorCss(vertical));
                builder.OpenElement(713, "span");
                builder.AddAttribute(714, "class", "text");
                builder.AddContent(715, MarkWords);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartZoomMode zoom:
                OpenMark(800, "zoom", zoom);
                OpenSvg(810, "0 0 44 20");
                // The navigator shortens the plot and adds a strip below it with a highlighted
                // chip marking the visible range. Pan keeps the tall plot and adds a two-headed
                // arrow hint, and other modes show only the plot and trace.
                if (zoom == ChartZoomMode.Navigator)
                {
                    builder.AddMarkupContent(820,
                        "<rect class=\"mark-plot\" x=\"3\" y=\"2\" width=\"38\" height=\"11\" rx=\"2\"></rect>" +
                        "<polyline class=\"mark-trace\" points=\"7,10.5 15,5 23,8 31,4 37,7\"></polyline>" +
                        "<rect class=\"mark-pane\" x=\"3\" y=\"15\" width=\"38\" height=\"4\" rx=\"1.5\"></rect>" +
                        "<rect class=\"mark-chip\" x=\"9\" y=\"15\" width=\"15\" height=\"4\" rx=\"1.5\"></rect>");
                }
                else
                {
                    builder.AddMarkupContent(821,
                        "<rect class=\"mark-plot\" x=\"3\" y=\"2\" width=\"38\" height=\"16\" rx=\"2\"></rect>" +
                        "<polyline class=\"mark-trace\" points=\"7,13 15,6.5 23,10 31,5 37,8.5\"></polyline>");
                    if (zoom == ChartZoomMode.Pan)
                    {
                        builder.AddMarkupContent(822,
                            "<path class=\"mark-hint\" d=\"M 13 15.4 L 31 15.4 M 15.4 13.4 L 13 15.4 L 15.4 17.4 M 28.6 13.4 L 31 15.4 L 28.6 17.4\"></path>");
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartXAxisMode axis:
                OpenMark(900, "xaxis", axis);
                OpenSvg(910, "0 0 44 20");
                // The axis line and three ticks are common to every mode. Only the hint above the
                // ticks changes.
                builder.AddMarkupContent(920,
                    "<path class=\"mark-axis\" d=\"M 4 14 L 40 14 M 10 14 L 10 16.4 M 22 14 L 22 16.4 M 34 14 L 34 16.4\"></path>");
                // Absolute time draws a circle with two hands from its centre. Sample count puts a
                // dot over each tick, and other modes draw an arrow along the axis.
                if (axis == ChartXAxisMode.AbsoluteTime)
                {
                    builder.AddMarkupContent(921,
                        "<circle class=\"mark-outline\" cx=\"22\" cy=\"7\" r=\"4.6\"></circle>" +
                        "<path class=\"mark-hint\" d=\"M 22 7 L 22 3.8 M 22 7 L 24.6 8.4\"></path>");
                }
                else if (axis == ChartXAxisMode.SampleCount)
                {
                    builder.AddMarkupContent(922,
                        "<circle class=\"mark-chip\" cx=\"10\" cy=\"7.6\" r=\"1.9\"></circle>" +
                        "<circle class=\"mark-chip\" cx=\"22\" cy=\"7.6\" r=\"1.9\"></circle>" +
                        "<circle class=\"mark-chip\" cx=\"34\" cy=\"7.6\" r=\"1.9\"></circle>");
                }
                else
                {
                    builder.AddMarkupContent(923,
                        "<path class=\"mark-hint\" d=\"M 5.4 4.4 L 5.4 14 M 5.4 8.6 L 38.6 8.6 M 36.2 6.4 L 38.6 8.6 L 36.2 10.8\"></path>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartAxisSide side:
                OpenMark(1000, "side", side);
                OpenSvg(1010, "0 0 44 20");
                // Right puts the plot on the left with the axis and ticks to its right. Any other
                // side mirrors this, moving the plot to x 13 and the ticks to the left of x 11.
                if (side == ChartAxisSide.Right)
                {
                    builder.AddMarkupContent(1020,
                        "<rect class=\"mark-plot\" x=\"3\" y=\"3\" width=\"28\" height=\"14\" rx=\"2\"></rect>" +
                        "<path class=\"mark-axis\" d=\"M 33 3 L 33 17 M 33 4.6 L 36.2 4.6 M 33 10 L 36.2 10 M 33 15.4 L 36.2 15.4\"></path>");
                }
                else
                {
                    builder.AddMarkupContent(1021,
                        "<rect class=\"mark-plot\" x=\"13\" y=\"3\" width=\"28\" height=\"14\" rx=\"2\"></rect>" +
                        "<path class=\"mark-axis\" d=\"M 11 3 L 11 17 M 11 4.6 L 7.8 4.6 M 11 10 L 7.8 10 M 11 15.4 L 7.8 15.4\"></path>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case GaugePointer pointer:
                OpenMark(1100, "pointer", pointer);
                OpenSvg(1110, "0 0 44 20");
                // The track is a half circle of radius 11 centred at (22, 16). The needle runs
                // from that centre about 9.5 units outward. The marker lies along the same
                // direction, from radius of roughly 9.4 to 12.6, so it straddles the track.
                builder.AddMarkupContent(1120, "<path class=\"mark-track\" d=\"M 11 16 A 11 11 0 0 1 33 16\"></path>");
                if (pointer == GaugePointer.Needle)
                {
                    builder.AddMarkupContent(1121, "<path class=\"mark-needle\" d=\"M 22 16 L 18.5 7.2\"></path>");
                }
                else if (pointer == GaugePointer.Marker)
                {
                    builder.AddMarkupContent(1122, "<path class=\"mark-pin\" d=\"M 18.54 7.26 L 17.36 4.28\"></path>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case KpiMiniChart mini:
                OpenMark(1200, "mini", mini);
                OpenSvg(1210, "0 0 44 20");
                builder.AddMarkupContent(1220, "<rect class=\"mark-plot\" x=\"2\" y=\"1\" width=\"40\" height=\"18\" rx=\"2\"></rect>");
                // None shows only a value chip in the middle. The other kinds move the chip to the
                // top left and draw either histogram bins or a line below it.
                if (mini == KpiMiniChart.None)
                {
                    builder.AddMarkupContent(1221, "<rect class=\"mark-chip\" x=\"9\" y=\"7\" width=\"26\" height=\"6\" rx=\"2\"></rect>");
                }
                else
                {
                    builder.AddMarkupContent(1222, "<rect class=\"mark-chip\" x=\"6\" y=\"4\" width=\"17\" height=\"4.4\" rx=\"1.6\"></rect>");
                    if (mini == KpiMiniChart.Histogram)
                    {
                        foreach (var (x, height) in HistogramColumns)
                        {
                            Rect(1230, "mark-bar", Num(x), Num(HistogramBaseline - height), "4", Num(height), "0.8");
                        }
                    }
                    else
                    {
                        builder.AddMarkupContent(1240,
                            "<polyline class=\"mark-trace\" points=\"6,15 12,12 18,15.5 24,11 30,13.5 38,10.5\"></polyline>");
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case ProgressOrientation orientation:
                OpenMark(1300, "run", orientation);
                OpenSvg(1310, "0 0 44 20");
                // Both lit bars fill about the same share: 10 of 16 units upward from the bottom
                // when vertical, 22 of 36 units from the left otherwise.
                if (orientation == ProgressOrientation.Vertical)
                {
                    builder.AddMarkupContent(1320,
                        "<rect class=\"mark-pane\" x=\"18\" y=\"2\" width=\"8\" height=\"16\" rx=\"3\"></rect>" +
                        "<rect class=\"mark-lit\" x=\"18\" y=\"8\" width=\"8\" height=\"10\" rx=\"3\"></rect>");
                }
                else
                {
                    builder.AddMarkupContent(1321,
                        "<rect class=\"mark-pane\" x=\"4\" y=\"7\" width=\"36\" height=\"6\" rx=\"3\"></rect>" +
                        "<rect class=\"mark-lit\" x=\"4\" y=\"7\" width=\"22\" height=\"6\" rx=\"3\"></rect>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case AlarmBannerPresentation banner:
                OpenMark(1400, "banner", banner);
                OpenSvg(1410, "0 0 44 20");
                // Severity summary shows three chips, compact summary one chip and a bar, and any
                // other presentation a three-row list from BannerRows.
                if (banner == AlarmBannerPresentation.SeveritySummary)
                {
                    builder.AddMarkupContent(1420,
                        "<rect class=\"mark-chip\" x=\"4\" y=\"7\" width=\"10\" height=\"6\" rx=\"3\"></rect>" +
                        "<rect class=\"mark-chip\" x=\"17\" y=\"7\" width=\"10\" height=\"6\" rx=\"3\"></rect>" +
                        "<rect class=\"mark-chip\" x=\"30\" y=\"7\" width=\"10\" height=\"6\" rx=\"3\"></rect>");
                }
                else if (banner == AlarmBannerPresentation.CompactSummary)
                {
                    builder.AddMarkupContent(1421,
                        "<rect class=\"mark-chip\" x=\"4\" y=\"8\" width=\"4\" height=\"4\" rx=\"1\"></rect>" +
                        "<rect class=\"mark-pane\" x=\"11\" y=\"8.4\" width=\"29\" height=\"3.2\" rx=\"1.6\"></rect>");
                }
                else
                {
                    foreach (var row in BannerRows)
                    {
                        Rect(1430, "mark-chip", "4", Num(row), "4", "3", "1");
                        // The bar's 0.3 offset centres it on the chip. For row 3 the chip spans y
                        // 3 to 6 and the bar y 3.3 to 5.7, both centred on y 4.5.
                        Rect(1440, "mark-pane", "11", Num(row + 0.3), "29", "2.4", "1.2");
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case PieChartRing ring:
                OpenMark(1500, "pie", ring);
                OpenSvg(1510, "0 0 24 20");
                // Pie draws the disc, then the slice, then the outline on top. Half doughnut draws
                // an upper half ring with a partial slice, and any other ring a full ring with a
                // slice.
                if (ring == PieChartRing.Pie)
                {
                    builder.AddMarkupContent(1520,
                        "<circle class=\"mark-pane\" cx=\"12\" cy=\"10\" r=\"7.4\"></circle>" +
                        "<path class=\"mark-slice\" d=\"M 12 10 L 12 2.6 A 7.4 7.4 0 0 1 18.41 13.7 Z\"></path>" +
                        "<circle class=\"mark-outline\" cx=\"12\" cy=\"10\" r=\"7.4\"></circle>");
                }
                else if (ring == PieChartRing.HalfDoughnut)
                {
                    builder.AddMarkupContent(1521,
                        "<path class=\"mark-ring\" d=\"M 6.2 15 A 5.8 5.8 0 0 1 17.8 15\"></path>" +
                        "<path class=\"mark-ring-slice\" d=\"M 6.2 15 A 5.8 5.8 0 0 1 10.99 9.29\"></path>");
                }
                else
                {
                    builder.AddMarkupContent(1522,
                        "<circle class=\"mark-ring\" cx=\"12\" cy=\"10\" r=\"5.4\"></circle>" +
                        "<path class=\"mark-ring-slice\" d=\"M 12 4.6 A 5.4 5.4 0 0 1 16.68 12.7\"></path>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case PieLabelPlacement pieLabel:
                OpenMark(1600, "pielabel", pieLabel);
                OpenSvg(1610, "0 0 44 20");
                builder.AddMarkupContent(1620,
                    "<circle class=\"mark-pane\" cx=\"20\" cy=\"10\" r=\"7\"></circle>" +
                    "<circle class=\"mark-outline\" cx=\"20\" cy=\"10\" r=\"7\"></circle>");
                // Inside puts the label chip on the disc. Any other placement draws a leader line
                // out to a chip at the top right.
                if (pieLabel == PieLabelPlacement.Inside)
                {
                    builder.AddMarkupContent(1621,
                        "<rect class=\"mark-chip\" x=\"15.5\" y=\"8.4\" width=\"9\" height=\"3.2\" rx=\"1.6\"></rect>");
                }
                else
                {
                    builder.AddMarkupContent(1622,
                        "<path class=\"mark-hint\" d=\"M 24.9 5.1 L 28.4 3.6 L 30.8 3.6\"></path>" +
                        "<rect class=\"mark-chip\" x=\"31\" y=\"2\" width=\"10\" height=\"3.2\" rx=\"1.6\"></rect>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case CategoricalOrder order:
                OpenMark(1700, "order", order);
                OpenSvg(1710, "0 0 44 20");
                // OrderColumns hands back the declared, ascending or descending table. Each column
                // is drawn with width 5 from the baseline at y 17.
                foreach (var (x, height) in OrderColumns(order))
                {
                    Rect(1720, "mark-bar", Num(x), Num(OrderBaseline - height), "5", Num(height), "1");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartSamplingMode sampling:
                OpenMark(1800, "sampling", sampling);
                OpenSvg(1810, "0 0 44 20");
                // The ghost is emitted first so the mode's trace is painted over it, making it
                // visible which features the mode drops.
                Trace(1820, "polyline", "mark-ghost", SpikeGhost);
                Trace(1830, "polyline", "mark-trace", SpikeTrace(sampling));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartDrawingPreset drawingPreset:
                OpenMark(1900, "fidelity", drawingPreset);
                // When the preset yields no settings, no svg is opened and only the empty mark
                // span is rendered. That is why the closing svg call sits inside the if.
                var drawing = ChartDrawingPresets.Settings(drawingPreset);
                if (drawing is not null)
                {
                    OpenSvg(1910, "0 0 44 20");
                    // The ghost spans the full 0–44 width. The plot rectangle emitted next covers
                    // the part inside x 3 to 41, and the trace comes last on top.
                    Trace(1920, "polyline", "mark-ghost", Points(Curve(0d, 44d, GhostSamples)));
                    builder.AddMarkupContent(1930,
                        "<rect class=\"mark-plot\" x=\"3\" y=\"2\" width=\"38\" height=\"16\" rx=\"2\"></rect>");
                    // The points are computed once and used twice, for the polyline and for the
                    // optional dots, so each dot sits exactly on a vertex.
                    var drawn = DrawnCurve(drawing);
                    Trace(1940, "polyline", "mark-trace", Points(drawn));
                    // A positive marker threshold draws a dot of radius 1.2 at every drawn sample.
                    if (drawing.MarkerThreshold > 0)
                    {
                        foreach (var (x, y) in drawn)
                        {
                            Circle(1950, "mark-dot", Num(x), Num(y), "1.2");
                        }
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                break;

            case ChartWindowMode windowMode:
                OpenMark(2000, "window", windowMode);
                OpenSvg(2010, "0 0 44 20");
                Trace(2020, "polyline", "mark-ghost", Points(Curve(4d, 40d, GhostSamples)));
                // "Retained" shows the whole wave in a wide plot. Any other mode shows only the last
                // stretch, x 28–40, in a narrow plot at the right, with 8 samples.
                if (windowMode == ChartWindowMode.Retained)
                {
                    builder.AddMarkupContent(2030,
                        "<rect class=\"mark-plot\" x=\"2\" y=\"2\" width=\"40\" height=\"16\" rx=\"2\"></rect>");
                    Trace(2040, "polyline", "mark-trace", Points(Curve(4d, 40d, GhostSamples)));
                }
                else
                {
                    builder.AddMarkupContent(2050,
                        "<rect class=\"mark-plot\" x=\"26\" y=\"2\" width=\"16\" height=\"16\" rx=\"2\"></rect>");
                    // Curve's height depends only on x, so these eight samples lie on the same
                    // wave as the ghost drawn from 4 to 40 and overlay its right end.
                    Trace(2060, "polyline", "mark-trace", Points(Curve(28d, 40d, 8)));
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case SelectorPresentation selector:
                OpenMark(2100, "choice", selector);
                OpenSvg(2110, "0 0 44 20");
                // List shows a closed dropdown box with a caret. Any other presentation shows
                // three side-by-side buttons with the middle one highlighted.
                if (selector == SelectorPresentation.List)
                {
                    builder.AddMarkupContent(2120,
                        "<rect class=\"mark-outline\" x=\"4\" y=\"6\" width=\"36\" height=\"9\" rx=\"2\"></rect>" +
                        "<rect class=\"mark-pane\" x=\"7.6\" y=\"9.4\" width=\"14\" height=\"2.4\" rx=\"1.2\"></rect>" +
                        "<path class=\"mark-hint\" d=\"M 33 9.4 L 35.4 11.8 L 37.8 9.4\"></path>");
                }
                else
                {
                    builder.AddMarkupContent(2121,
                        "<rect class=\"mark-outline\" x=\"4\" y=\"6\" width=\"11\" height=\"9\" rx=\"2\"></rect>" +
                        "<rect class=\"mark-chip\" x=\"16.5\" y=\"6\" width=\"11\" height=\"9\" rx=\"2\"></rect>" +
                        "<rect class=\"mark-outline\" x=\"29\" y=\"6\" width=\"11\" height=\"9\" rx=\"2\"></rect>");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case SegmentKind segment:
                OpenMark(2200, "profile", segment);
                OpenSvg(2210, "0 0 30 20");
                // The trace string is precomputed at type initialization. An unknown kind yields
                // an empty points list, and the empty svg is still emitted.
                Trace(2220, "polyline", "mark-trace", SegmentTrace(segment));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case SimulatedSignalKind signal:
                OpenMark(2300, "signal", signal);
                var signalTrace = SignalTrace(signal);
                // An empty trace skips the svg entirely, leaving only the mark span, so the close
                // inside the if matches the svg opened there.
                if (signalTrace is { Length: > 0 })
                {
                    OpenSvg(2310, "0 0 44 20");
                    Trace(2320, "polyline", "mark-trace", signalTrace);
                    builder.CloseElement();
                }

                builder.CloseElement();
                break;

            case string fit:
                OpenMark(2400, "fit", fit);
                OpenSvg(2410, "0 0 44 20");
                // Values are compared as exact, case-sensitive strings. Any other string takes the
                // last branch and shows the content at its natural small size.
                if (fit == "Uniform")
                {
                    builder.AddMarkupContent(2420,
                        "<rect class=\"mark-pane\" x=\"12.4\" y=\"2\" width=\"19.2\" height=\"16\"></rect>" +
                        "<circle class=\"mark-outline\" cx=\"22\" cy=\"10\" r=\"5.6\"></circle>");
                }
                else if (fit == "UniformToFill")
                {
                    builder.AddMarkupContent(2421,
                        "<rect class=\"mark-pane\" x=\"8\" y=\"0.6\" width=\"28\" height=\"18.8\"></rect>" +
                        "<circle class=\"mark-outline\" cx=\"22\" cy=\"10\" r=\"8.4\"></circle>");
                }
                else if (fit == "Fill")
                {
                    builder.AddMarkupContent(2422,
                        "<rect class=\"mark-pane\" x=\"8\" y=\"2\" width=\"28\" height=\"16\"></rect>" +
                        "<ellipse class=\"mark-outline\" cx=\"22\" cy=\"10\" rx=\"9.2\" ry=\"5.6\"></ellipse>");
                }
                else
                {
                    builder.AddMarkupContent(2423,
                        "<rect class=\"mark-pane\" x=\"16\" y=\"5\" width=\"12\" height=\"10\"></rect>" +
                        "<circle class=\"mark-outline\" cx=\"22\" cy=\"10\" r=\"3.5\"></circle>");
                }

                // The frame is emitted after the content so its outline sits over the pane, which
                // overflows it in the fill-to-frame case.
                builder.AddMarkupContent(2430,
                    "<rect class=\"mark-plot\" x=\"8\" y=\"2\" width=\"28\" height=\"16\" rx=\"1.5\"></rect>");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChoiceSwitchMark switchMark:
                OpenMark(2500, "switch", switchMark);
                OpenSvg(2510, "0 0 44 20");
                if (switchMark == ChoiceSwitchMark.BarsHorizontal)
                {
                    builder.AddMarkupContent(2520,
                        "<path class=\"mark-axis\" d=\"M 5.4 2 L 5.4 19\"></path>" +
                        "<rect class=\"mark-bar\" x=\"6\" y=\"3\" width=\"26\" height=\"4\" rx=\"1\"></rect>" +
                        "<rect class=\"mark-bar\" x=\"6\" y=\"9\" width=\"34\" height=\"4\" rx=\"1\"></rect>" +
                        "<rect class=\"mark-bar\" x=\"6\" y=\"15\" width=\"17\" height=\"4\" rx=\"1\"></rect>");
                }
                else if (switchMark == ChoiceSwitchMark.BarsStacked)
                {
                    builder.AddMarkupContent(2521,
                        "<path class=\"mark-axis\" d=\"M 8 17.6 L 36 17.6\"></path>" +
                        "<rect class=\"mark-pane\" x=\"17\" y=\"3\" width=\"10\" height=\"4.6\"></rect>" +
                        "<rect class=\"mark-chip\" x=\"17\" y=\"7.6\" width=\"10\" height=\"4.6\"></rect>" +
                        "<rect class=\"mark-bar\" x=\"17\" y=\"12.2\" width=\"10\" height=\"4.8\"></rect>");
                }
                else
                {
                    builder.AddMarkupContent(2522, "<path class=\"mark-axis\" d=\"M 5 17.6 L 41 17.6\"></path>");
                    // Each chip sits 4.6 above its column's top and is 3 tall, leaving a gap of
                    // 1.6. For column (20, 12) the bar starts at y 5 and the chip spans y 0.4 to
                    // 3.4.
                    foreach (var (x, height) in ReadingColumns)
                    {
                        Rect(2530, "mark-chip", Num(x), Num(BarBaseline - height - 4.6), "7", "3", "1.2");
                        Rect(2540, "mark-bar", Num(x), Num(BarBaseline - height), "7", Num(height), "1");
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case ChartTool tool:
                OpenMark(2600, "tool", tool);
                // The glyph comes from the shared ChartToolGlyph component, so the mark matches
                // the tool's toolbar icon.
                builder.OpenComponent<ChartToolGlyph>(2610);
                builder.AddComponentParameter(2611, "Tool", tool);
                builder.CloseComponent();
                builder.CloseElement();
                break;

            case EvaluationAnchorKind anchor:
                OpenMark(2700, "anchor", anchor);
                OpenSvg(2710, "0 0 44 20");
                // Background cells come first, then the lit judged span over them. Only a segment
                // anchor divides the track into three cells.
                foreach (var (x, width) in AnchorCells(anchor))
                {
                    Rect(2720, "mark-pane", Num(x), Num(TrackTop), Num(width), Num(TrackHeight), "2");
                }

                var judged = AnchorJudged(anchor);
                Rect(2730, "mark-lit", Num(judged.X), Num(TrackTop), Num(judged.Width), Num(TrackHeight), "2");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case CriterionMode mode:
                OpenMark(2800, "mode", mode);
                OpenSvg(2810, "0 0 44 20");
                // The pane is the judged span of the sample window criterion. The dots are then
                // spaced across it, with only the judged ones lit.
                var stretch = ModeStretch();
                Rect(2820, "mark-pane", Num(stretch.X), Num(TrackTop), Num(stretch.Width), Num(TrackHeight), "2");
                foreach (var (x, isJudged) in ModeSamples(mode))
                {
                    // Dots sit on the track's centre line, y 7 + 3 = 10.
                    Circle(2830, isJudged ? "mark-lit" : "mark-dot", Num(x), Num(TrackTop + TrackHeight / 2), "1.7");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;

            case CriterionLimitKind limit:
                OpenMark(2900, "limit", limit);
                OpenSvg(2910, "0 0 44 20");
                builder.AddMarkupContent(2920,
                    "<rect class=\"mark-plot\" x=\"2\" y=\"2\" width=\"40\" height=\"16\" rx=\"2\"></rect>");
                // Only the relative limit kind shows the reference trace behind its band, because
                // that band's edges follow the reference.
                if (limit == CriterionLimitKind.RelativeToSetpoint)
                {
                    Trace(2930, "polyline", "mark-ghost", LimitTrace);
                }

                // An unknown kind gets three empty strings, so the three elements are still
                // emitted with no points.
                var (area, maxEdge, minEdge) = LimitBand(limit);
                Trace(2940, "polygon", "mark-area", area);
                Trace(2950, "polyline", "mark-trace", maxEdge);
                Trace(2960, "polyline", "mark-trace", minEdge);
                builder.CloseElement();
                builder.CloseElement();
                break;

            case ReportChartWindow reportWindow:
                OpenMark(3000, "framed", reportWindow);
                OpenSvg(3010, "0 0 44 20");
                // The ghost spans the whole report area. The plot and the trace then show the part
                // of the run the window frames.
                Trace(3020, "polyline", "mark-ghost", Points(Curve(ReportLeft, ReportRight, GhostSamples)));
                var (plotX, plotWidth) = ReportPlot(reportWindow);
                Rect(3030, "mark-plot", Num(plotX), "2", Num(plotWidth), "16", "2");
                Trace(3040, "polyline", "mark-trace", ReportTrace(reportWindow));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case ReportLogoPlacement placement:
                OpenMark(3100, "sheet", placement);
                OpenSvg(3110, "0 0 24 20");
                // The sheet and its two text lines are common to every placement. The logo is
                // added only when the placement names a spot.
                Rect(3120, "mark-plot", Num(SheetLeft), Num(SheetTop), Num(SheetWidth), Num(SheetHeight), "1.5");
                builder.AddMarkupContent(3130,
                    "<rect class=\"mark-pane\" x=\"7.5\" y=\"8.5\" width=\"9\" height=\"1.4\" rx=\"0.7\"></rect>" +
                    "<rect class=\"mark-pane\" x=\"7.5\" y=\"11\" width=\"9\" height=\"1.4\" rx=\"0.7\"></rect>");
                if (LogoBlock(placement) is { } logo)
                {
                    Rect(3140, "mark-chip", Num(logo.X), Num(logo.Y), Num(LogoWidth), Num(LogoHeight), "0.8");
                }

                builder.CloseElement();
                builder.CloseElement();
                break;
        }
    }

    /// <summary>
    /// The step trace turns each straight segment of the default line into a horizontal run
    /// followed by a vertical riser at the next x.
    /// </summary>
    private static string TracePoints(ChartSeriesType type) => type switch
    {
        ChartSeriesType.Step => "4,15 14,15 14,8 24,8 24,12 34,12 34,5 40,5",
        _ => "4,15 14,8 24,12 34,5 40,9",
    };

    /// <summary>
    /// Starts from a fresh GaugeProperties each call, so each helper sees only what the preset
    /// applies on top of the defaults.
    /// </summary>
    private static GaugeProperties Dial(GaugePreset preset) =>
        GaugePresets.Apply(preset, new GaugeProperties());

    /// <summary>Complete turn when the dial leaves no start-end gap.</summary>
    private static bool IsFullTurn(GaugePreset preset)
    {
        var gauge = Dial(preset);
        // The 359.5 threshold still counts a sweep that falls just short of 360 degrees as a full
        // turn.
        return Math.Abs(gauge.StartAngle - gauge.EndAngle) >= 359.5d;
    }

    /// <summary>One preset's swept range as an arc.</summary>
    private static string DialTrack(GaugePreset preset)
    {
        var gauge = Dial(preset);
        // Arc picks the large-arc and sweep flags from the angles, so a preset whose start lies
        // above its end sweeps clockwise on screen.
        return Arc(gauge.StartAngle, gauge.EndAngle);
    }

    /// <summary>The reading's fill from the start: the arc to the 62%
    /// fraction of the same range, or none when the preset shows no progress.</summary>
    private static string? DialFill(GaugePreset preset)
    {
        var gauge = Dial(preset);
        // A preset that hides progress gets no fill path, and the caller then skips the fill
        // element.
        if (!gauge.ShowProgress)
        {
            return null;
        }

        var fraction = 0.62d;
        // The end angle moves 62% of the way from start to end. With start 180 and end 0 it is 180
        // − 180 × 0.62 = 68.4, so the fill arc spans 111.6 degrees.
        var endAngle = gauge.StartAngle - (gauge.StartAngle - gauge.EndAngle) * fraction;
        return Arc(gauge.StartAngle, endAngle);
    }

    /// <summary>The needle at the 62% fraction, none for the other pointer kinds.</summary>
    private static string? DialNeedle(GaugePreset preset)
    {
        var gauge = Dial(preset);
        // Only the needle pointer gets a line here. Other pointer kinds leave the dial with just
        // its track and fill.
        if (gauge.Pointer != GaugePointer.Needle)
        {
            return null;
        }

        var angle = gauge.StartAngle - (gauge.StartAngle - gauge.EndAngle) * 0.62d;
        // A radius of 5.07 is shorter than the track radius of 6.5, so the needle tip stays inside
        // the ring.
        var (endX, endY) = Polar(angle, 5.07);
        // The invariant culture keeps dots as decimal separators whatever the UI culture, because
        // a comma would break the SVG path data.
        return string.Create(CultureInfo.InvariantCulture,
            $"M {DialCx:0.##} {DialCy:0.##} L {endX:0.##} {endY:0.##}");
    }

    private static (double X, double Y) Polar(double degrees, double radius)
    {
        // The y term is subtracted because SVG y grows downward. Positive angles therefore turn
        // counterclockwise on screen: 0 degrees gives (18.5, 12) and 90 degrees gives (12, 5.5) at
        // radius 6.5.
        var radians = degrees * Math.PI / 180;
        return (DialCx + radius * Math.Cos(radians), DialCy - radius * Math.Sin(radians));
    }

    private static string Arc(double from, double to)
    {
        var (startX, startY) = Polar(from, DialR);
        var (endX, endY) = Polar(to, DialR);
        // A span above 180 degrees needs the large-arc flag. Going from a higher angle to a lower
        // one is clockwise on screen, which is sweep flag 1. For example, 225 to −45 gives large 1
        // and sweep 1.
        var large = Math.Abs(from - to) > 180d ? 1 : 0;
        var sweep = from > to ? 1 : 0;
        return string.Create(CultureInfo.InvariantCulture,
            $"M {startX:0.##} {startY:0.##} A {DialR:0.##} {DialR:0.##} 0 {large} {sweep} {endX:0.##} {endY:0.##}");
    }

    /// <summary>
    /// Keeps up to three decimals, so 0.45 becomes "45%" and 0.62 becomes "62%".
    /// </summary>
    private static string Percent(double fraction) =>
        (fraction * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Rounds to at most two decimals and drops trailing zeros, so 7 becomes "7", 5.5 becomes "5.5"
    /// and 1.236 becomes "1.24".
    /// </summary>
    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The lamp's lit color, the LED component's default on color.</summary>
    private static string LampInk => LedColors.Css(new LedProperties().OnColor);

    /// <summary>Columns in declared order, or ranked ascending or descending.</summary>
    private static IReadOnlyList<(double X, double Height)> OrderColumns(CategoricalOrder order) => order switch
    {
        CategoricalOrder.Ascending => SortedColumns,
        CategoricalOrder.Descending => SortedColumns.Select((column, index) =>
            (column.X, SortedColumns[^(index + 1)].Height)).ToArray(),
        _ => DeclaredColumns,
    };

    /// <summary>The trace a sampling mode leaves of the spiky ghost curve.</summary>
    private static string SpikeTrace(ChartSamplingMode sampling) => sampling switch
    {
        ChartSamplingMode.PreserveShape => "3,13 9,11.5 15,7 21,14 27,11.5 33,12 41,10.6",
        ChartSamplingMode.Average => "3,12.3 9,11.9 15,11.4 21,11.9 27,11.8 33,11.7 41,11.4",
        _ => "3,13 9,11.8 15,3 21,17 27,11.2 33,12 41,10.5",
    };

    /// <summary>Samples the mark's wave, two sines summed, evenly between two horizontal positions.</summary>
    private static (double X, double Y)[] Curve(double from, double to, int samples)
    {
        var curve = new (double X, double Y)[samples];
        for (var index = 0; index < samples; index++)
        {
            // Samples run evenly with both ends included. Curve(28, 40, 8) steps by 12 / 7 ≈ 1.71.
            // At least two samples are needed because the step divides by samples − 1; callers
            // pass 4 or more.
            var x = from + (to - from) * index / (samples - 1d);
            // The height depends only on x, so curves sampled over different spans all lie on one
            // wave. At x = 0 both sines vanish and y is 10.
            curve[index] = (x, 10 - 4.6 * Math.Sin(x * 0.36d) - 2 * Math.Sin(x * 0.95d));
        }

        return curve;
    }

    /// <summary>The curve a drawing preset draws: more samples for a higher sampling
    /// threshold, running past the plot when the preset draws out of view.</summary>
    private static (double X, double Y)[] DrawnCurve(ChartDrawing drawing)
    {
        // A threshold of 1000 gives round(3 × 2.6) = round(7.8) = 8 samples. Thresholds of 100 or
        // below clamp to 5, and those from 100000 up clamp to 13.
        var count = Math.Clamp((int)Math.Round(Math.Log10(drawing.SamplingThreshold) * 2.6), 5, LimitSamples);
        // Drawing out of view samples the full 0–44 width, past the plot edges at 3 and 41.
        // Otherwise the curve starts and ends on them.
        return drawing.DrawOutOfView
            ? Curve(0d, 44d, count)
            : Curve(3d, 41d, count);
    }

    /// <summary>
    /// Produces the space-separated "x,y" list SVG polylines and polygons expect. An empty sequence
    /// gives an empty string.
    /// </summary>
    private static string Points(IEnumerable<(double X, double Y)> curve) =>
        string.Join(' ', curve.Select(point => Num(point.X) + "," + Num(point.Y)));

    /// <summary>The trace for one segment kind, or empty for an unknown kind.</summary>
    private static string SegmentTrace(SegmentKind kind)
    {
        return SegmentTraces.TryGetValue(kind, out var points) ? points : string.Empty;
    }

    /// <summary>Builds every kind's trace on one shared scale; every trace is
    /// empty when no kind yields a profile.</summary>
    private static Dictionary<SegmentKind, string> BuildSegmentTraces()
    {
        // Every enum value gets an entry, even one whose profile is empty, so the lookup succeeds
        // for every defined kind.
        var profiles = Enum.GetValues<SegmentKind>()
            .ToDictionary(kind => kind, SegmentProfile);
        // All kinds' samples are pooled so one scale serves every trace, which keeps levels and
        // durations comparable between marks.
        var data = profiles.Values.SelectMany(profile => profile).ToArray();
        if (data.Length == 0)
        {
            // With no data at all the min and max below cannot be taken, so every kind falls back
            // to an empty trace.
            return profiles.ToDictionary(entry => entry.Key, _ => string.Empty);
        }

        const double pad = 2d;
        // The ranges always include 0 to 2 on x and 0 to 1 on y, so short or flat data is not
        // stretched across the box. A level of 0.85 on the 0–1 range maps to y 16.5 − 0.85 × 13 =
        // 5.45.
        var x0 = Math.Min(0, data.Min(sample => sample.X));
        var x1 = Math.Max(pad, data.Max(sample => sample.X));
        var y0 = Math.Min(0, data.Min(sample => sample.Y));
        var y1 = Math.Max(1, data.Max(sample => sample.Y));

        // X maps left to right and y maps bottom to top, because the bottom is passed as the low
        // end.
        return profiles.ToDictionary(entry => entry.Key, entry => Points(entry.Value.Select(sample =>
            (Project(sample.X, x0, x1, SegmentLeft, SegmentRight), Project(sample.Y, y0, y1, SegmentBottom, SegmentTop)))));
    }

    /// <summary>Maps a value from one range to another, collapsing a
    /// degenerate range to its middle rather than dividing by zero.</summary>
    private static double Project(double value, double from, double to, double low, double high) =>
        Math.Abs(to - from) < 1e-9 ? (low + high) / 2d : low + (value - from) / (to - from) * (high - low);

    /// <summary>The profile chart's series for a two-segment sample recipe:
    /// a soak, then a segment of the given kind.</summary>
    private static IReadOnlyList<(double X, double Y)> SegmentProfile(SegmentKind kind)
    {
        // The target below is keyed by this channel's Id, which is how the chart ties the
        // segment's value to the channel.
        var channel = new ProcessChannel { Number = 1, Name = "Mark", DataType = ApplicationDataType.Real };
        var process = new ProcessModel { Name = "Mark", Channels = [channel] };
        // The recipe is temporal, so the two segments run one after the other, each lasting
        // SegmentDurationMs.
        var recipe = new Recipe { Name = "Mark", Kind = RecipeKind.Temporal };
        // The first soak carries the level to 0.35. The tested segment then starts from there,
        // making ramps and steps toward 0.85 visible.
        recipe.Segments.Add(Segment(0, SegmentKind.Soak, channel.Id, target: SegmentCarried));
        // A step gets no target, so its trace shows what the chart does with a segment that sets
        // nothing.
        recipe.Segments.Add(Segment(1, kind, channel.Id, kind == SegmentKind.Step ? null : SegmentTarget));

        var chart = new RecipeProfileChart();
        // The source is set before the spec is built, so the spec reflects this sample process and
        // recipe.
        chart.SetSource(process, recipe);
        // Only the first series is used. A spec with no series yields an empty profile.
        var series = chart.BuildChartSpec().Series.FirstOrDefault();
        // X and y are paired by index, so each x is matched with the y at the same position.
        return series is not null
            ? [.. series.Xs.Select((x, index) => (x, series.Ys[index]))]
            : [];
    }

    private static RecipeSegment Segment(int order, SegmentKind kind, Guid channelId, string? target)
    {
        var segment = new RecipeSegment { Order = order, Kind = kind, DurationMs = SegmentDurationMs };
        // A null target adds no target entry, leaving the segment with nothing to set.
        if (target is not null)
        {
            segment.Targets.Add(new RecipeSegmentTarget { ChannelId = channelId, Value = target });
        }

        return segment;
    }

    /// <summary>The trace for one signal kind, or empty for an unknown kind.</summary>
    private static string SignalTrace(SimulatedSignalKind kind)
    {
        // A kind without an entry, or one whose shape was empty, yields an empty string, and the
        // caller then skips the svg.
        return SignalTraces.TryGetValue(kind, out var trace) ? trace : string.Empty;
    }

    /// <summary>Each signal kind's shape on a 0–1 time and level axis.</summary>
    private static IReadOnlyList<(double X, double Y)> SignalShape(SimulatedSignalKind kind)
    {
        // ToggleBool and EnumString share the same square wave between high and low. Any kind not
        // listed gets an empty shape.
        return kind switch
        {
            SimulatedSignalKind.Sine =>
                Sampled(t => SignalMid + SignalSwing * Math.Sin(2 * Math.PI * SignalCycles * t)),
            SimulatedSignalKind.RandomWalk =>
                Sampled(t => SignalMid + SignalSwing * (0.3 * Math.Sin(9.7 * t + 0.6)
                    + 0.24 * Math.Sin(21.3 * t + 2.1) + 0.16 * Math.Sin(29.3 * t))),
            SimulatedSignalKind.Counter => Staircase(Climb(SignalHolds)),
            SimulatedSignalKind.ToggleBool or SimulatedSignalKind.EnumString => Staircase([SignalHigh, SignalLow, SignalHigh, SignalLow]),
            SimulatedSignalKind.Ramp =>
                [(0d, SignalLow), (1d / 3, SignalHigh), (2d / 3, SignalLow), (1d, SignalHigh)],
            SimulatedSignalKind.SetpointHold =>
                [(0d, SignalLow), (SignalWrite, SignalLow), (SignalWrite, SignalHigh), (1d, SignalHigh)],
            SimulatedSignalKind.Pulse =>
            [
                (0d, SignalLow), (SignalWrite, SignalLow), (SignalWrite, SignalHigh),
                (SignalFall, SignalHigh), (SignalFall, SignalLow), (1d, SignalLow),
            ],
            _ => [],
        };
    }

    /// <summary>Evenly spaced samples of a 0–1 shape across the whole axis, ends included.</summary>
    private static (double X, double Y)[] Sampled(Func<double, double> shape)
    {
        // Each shape function receives t from 0 to 1 and returns a level. The sine reaches 0.5 ±
        // 0.42, staying between the low and high levels.
        var points = new (double X, double Y)[SignalSamples];
        for (var index = 0; index < SignalSamples; index++)
        {
            // With 41 samples t goes 0, 0.025, 0.05 and so on up to exactly 1.
            var t = index / (double)(SignalSamples - 1);
            points[index] = (t, shape(t));
        }

        return points;
    }

    /// <summary>Evenly rising levels from low to high over the given number of holds.</summary>
    private static double[] Climb(int holds) =>
        [.. Enumerable.Range(0, holds).Select(step => SignalLow + SignalSwing * 2 * step / (holds - 1d))];

    /// <summary>
    /// Each level is held for an equal slot of the 0–1 axis. Four levels give slots of 0.25.
    /// </summary>
    private static (double X, double Y)[] Staircase(IReadOnlyList<double> levels)
    {
        // Each level takes two points, at the start and end of its slot. Consecutive levels
        // therefore join by vertical risers: (0, a), (0.25, a), (0.25, b), (0.5, b).
        var points = new (double X, double Y)[levels.Count * 2];
        for (var index = 0; index < levels.Count; index++)
        {
            points[index * 2] = (index / (double)levels.Count, levels[index]);
            points[index * 2 + 1] = ((index + 1d) / levels.Count, levels[index]);
        }

        return points;
    }

    /// <summary>The judged span of an anchor kind's window.</summary>
    private static (double X, double Width) AnchorJudged(EvaluationAnchorKind anchor) =>
        Judged(AnchorWindows[anchor]);

    /// <summary>
    /// The stretch is always the judged span of the window-mode sample criterion, so every mode
    /// draws its dots across the same track.
    /// </summary>
    private static (double X, double Width) ModeStretch() =>
        Judged(ModeWindows[CriterionMode.Window]);

    private static IReadOnlyList<(double X, bool Judged)> ModeSamples(CriterionMode mode)
    {
        var stretch = ModeStretch();
        // Index of the final dot, the only one lit when a mode decides at the window's close.
        const int last = ModeDots - 1;
        // Read from the precomputed window shape for this mode. Every mode's entry exists because
        // the dictionary is built from all enum values.
        var decidedAtClose = ModeWindows[mode].DecidedAtClose;
        // Dots sit at the centres of equal slots. For a stretch at x 3 with width 38 the first
        // lands at 3 + 38 × 0.5 / 5 = 6.8.
        return [.. Enumerable.Range(0, ModeDots)
            .Select(index => (
                X: stretch.X + stretch.Width * (index + 0.5d) / ModeDots,
                Judged: !decidedAtClose || index == last))];
    }

    /// <summary>The track an anchor kind judges on: a segment anchor's track is divided into steps.</summary>
    private static IReadOnlyList<(double X, double Width)> AnchorCells(EvaluationAnchorKind anchor) =>
        Cells(anchor == EvaluationAnchorKind.Segment);

    /// <summary>The judged span of a window shape along the track, never thinner than the floor.</summary>
    private static (double X, double Width) Judged(CriterionWindowShape shape)
    {
        var span = TrackRight - TrackLeft;
        // Opening is clamped into 0–1 and closing into opening–1, so the width is never negative.
        // Opens 0.25 and closes 0.75 give x 12.5 and width 19.
        var opens = Math.Clamp(shape.OpensAt, 0d, 1d);
        var closes = Math.Clamp(shape.ClosesAt, opens, 1d);
        // Equal opening and closing fractions still produce a visible sliver 1.6 units wide.
        return (TrackLeft + opens * span, Math.Max(TrackFloor, (closes - opens) * span));
    }

    private static IReadOnlyList<(double X, double Width)> Cells(bool divided)
    {
        if (!divided)
        {
            // An undivided track is one cell covering x 3 to 41.
            return [(TrackLeft, TrackRight - TrackLeft)];
        }

        // Three cells with two gaps of 2 share 38 − 4 = 34 units, so each is about 11.33 wide,
        // starting at x 3, 16.33 and 29.67 and ending exactly at 41.
        var width = (TrackRight - TrackLeft - TrackGap * (TrackCells - 1)) / TrackCells;
        return [.. Enumerable.Range(0, TrackCells)
            .Select(index => (TrackLeft + index * (width + TrackGap), width))];
    }

    /// <summary>
    /// An unknown kind gets three empty strings, which draw nothing.
    /// </summary>
    private static (string Area, string MaxEdge, string MinEdge) LimitBand(CriterionLimitKind kind) =>
        LimitBands.TryGetValue(kind, out var band) ? band : (string.Empty, string.Empty, string.Empty);

    /// <summary>The sample reference channel's value at a fraction of the run.</summary>
    private static double LimitReferenceAt(double t) => 0.5 + 0.26 * Math.Sin(6.911503837897546 * t + 0.4d);

    /// <summary>A 0–1 value's height in the limit mark.</summary>
    private static double LimitY(double value) => Project(value, 0d, 1d, SignalBottom, SignalTop);

    /// <summary>
    /// Runs during static initialization. It relies on LimitReference being declared above
    /// LimitBands, because static fields initialize in textual order.
    /// </summary>
    private static Dictionary<CriterionLimitKind, (string, string, string)> BuildLimitBands()
    {
        var bands = new Dictionary<CriterionLimitKind, (string, string, string)>();
        // One sample criterion per kind, differing only in LimitKind, so the marks compare how
        // each kind turns the same limits into a band.
        foreach (CriterionLimitKind kind in Enum.GetValues<CriterionLimitKind>())
        {
            var criterion = new EvaluationCriterion
            {
                LimitKind = kind,
                Min = LimitMin,
                Max = LimitMax,
                ReferenceChannelId = LimitReference,
                Tolerance = LimitTolerance,
            };
            var upper = new List<(double X, double Y)>(LimitSamples);
            var lower = new List<(double X, double Y)>(LimitSamples);
            for (var sample = 0; sample <= LimitSamples - 1; sample++)
            {
                // Twelfths place the 13 samples at t 0, 1/12 and so on up to exactly 1.
                var t = sample / 12d;
                // The resolver ignores the channel id it receives and returns the sample reference
                // at this t. Only the first band built is used.
                var band = EvaluationBandBuilder.Build([criterion],
                    _ => LimitReferenceAt(t)).FirstOrDefault();
                // A sample counts only when the band has both edges. One missing either edge is
                // left out of all three traces.
                if (band?.MinY is { } lowEdge && band.MaxY is { } highEdge)
                {
                    // The edges use the same 0–1 to box projection as the reference trace, so both
                    // line up. A limit of 0.35 lands at y 11.95 and 0.65 at y 8.05.
                    var x = Project(t, 0d, 1d, SignalLeft, SignalRight);
                    upper.Add((x, LimitY(highEdge)));
                    lower.Add((x, LimitY(lowEdge)));
                }
            }

            // The area walks the upper edge left to right, then the lower edge right to left,
            // closing a polygon between them. No usable samples leaves all three strings empty.
            bands[kind] = upper.Count == 0
                ? (string.Empty, string.Empty, string.Empty)
                : (Points([.. upper, .. ((IEnumerable<(double X, double Y)>)lower).Reverse()]),
                   Points(upper),
                   Points(lower));
        }

        return bands;
    }

    private static string BuildLimitTrace()
    {
        var points = new List<(double X, double Y)>(LimitSamples);
        for (var sample = 0; sample <= LimitSamples - 1; sample++)
        {
            // Uses the same twelfths as BuildLimitBands, so the trace's vertices share x positions
            // with the band edges.
            var t = sample / 12d;
            points.Add((Project(t, 0d, 1d, SignalLeft, SignalRight), LimitY(LimitReferenceAt(t))));
        }

        return Points(points);
    }

    /// <summary>The plot's left edge and width for a report window's frame.</summary>
    private static (double X, double Width) ReportPlot(ReportChartWindow window)
    {
        // Every window kind has a frame, because the dictionary is built from every enum value.
        var frame = ReportFrames[window];
        var width = ReportRight - ReportLeft;
        // The frame's fractions place the plot across the 40-unit report width. A frame opening at
        // 0.6 and closing at 1 would give x 26 and width 16.
        return (ReportLeft + width * frame.OpensAt,
            width * (frame.ClosesAt - frame.OpensAt));
    }

    private static string ReportTrace(ReportChartWindow window)
    {
        var (left, width) = ReportPlot(window);
        const double inset = ReportInset;
        // Start and end are inset by one unit from the plot's sides, so the trace never touches
        // the plot outline.
        var start = left + inset;
        var end = left + width - inset;
        // The sample count scales with the trace's share of the full width. A 16-wide plot gives a
        // 14-unit trace and round(23 × 14 / 40) = 8 samples. Narrow plots still get at least 4.
        var count = Math.Max(4, (int)Math.Round(GhostSamples * (end - start) /
            (ReportRight - ReportLeft)));
        // The trace comes from the same wave as the full-width ghost, so it overlays the ghost
        // inside the plot.
        return Points(Curve(start, end, count));
    }

    /// <summary>Where the logo sits on the sheet, or none when the placement shows no logo.</summary>
    private static (double X, double Y)? LogoBlock(ReportLogoPlacement placement)
    {
        var spot = ReportLogoSpot.Of(placement);
        // A leading spot sits 1.5 in from the sheet's left edge, at x 6.5, and otherwise at x 5 +
        // 14 − 1.5 − 4.4 = 13.1. A footer spot sits at y 1 + 18 − 1.5 − 3.2 = 14.3, and otherwise
        // at y 2.5.
        return spot is null
            ? null
            : (spot.Leading ? SheetLeft + SheetInset : SheetLeft + SheetWidth - SheetInset - LogoWidth,
               spot.InFooter ? SheetTop + SheetHeight - SheetInset - LogoHeight : SheetTop + SheetInset);
    }
}
