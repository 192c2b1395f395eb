/*
 * Builds an ECharts option tree for a bar or pie chart view model and serializes it to JSON. When
 * the toolbar keeps touch room, a second full tree for the touch pass is nested inside the first.
 * Each chart kind starts from Frame, which sets the base settings, title and legend, and then adds
 * axes or a ring plus an ordered "media" array of width and height queries. Several helpers walk
 * the card width down in 10 px steps and add a query only where the computed layout changes;
 * ECharts merges every matching query in order, so the narrower entries that come later win. All
 * sizes are fixed pixel estimates, such as NamePx's per-character widths, and the Heading record
 * supplies the vertical offsets they share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.DataDisplay;

namespace Lab.Desktop.Web.Charting;

/// <summary>
/// Turns an application-owned categorical chart ("Pie" or "Bar") into one
/// `ECharts` option object, including the media rules that keep it readable in
/// narrow or short cards.
/// </summary>
public static class CategoricalChartOptionBuilder
{
    /// <summary>
    /// Caps each bar at 64 px however wide its category band is.
    /// </summary>
    private const double MaxBarWidth = 64d;

    private const string BarCategoryGap = "34%";
    private const string StackName = "total";
    /// <summary>
    /// Key under which Build nests the touch variant of the option.
    /// </summary>
    internal const string TouchKey = "__touch";
    /// <summary>
    /// Pixel estimates for the horizontal budget of a lying bar chart: frame padding on both sides,
    /// the gap between names and plot, the least plot width, the share of the width names may take,
    /// and the per-character widths NamePx adds up.
    /// </summary>
    private const double FrameLeftPx = 12d;
    private const double FrameRightPx = 16d;
    private const double NameGapPx = 8d;
    private const double PlotLeastPx = 40d;
    private const double NameShare = 0.40d;
    private const double NameLeastPx = 24d;
    private const double NarrowStepPx = 10d;
    private const double NameCharPx = 7d;
    private const double NameCapitalPx = 9d;
    private const double NameWideCharPx = 12d;

    /// <summary>
    /// One extra character added to every NumberChars count as slack.
    /// </summary>
    private const int NumberSlackChars = 1;
    /// <summary>
    /// LabelledPx counts the axis line with the same 12 px as the left frame padding.
    /// </summary>
    private const double AxisLinePx = FrameLeftPx;

    // The plot a standing bar reading keeps beneath the labels.
    private const double PlotLeastTallPx = 24d;

    /// <summary>
    /// Outer radius percentages for full and half rings. Each has a smaller labelled variant that
    /// leaves room for leader lines, and the hole is the inner radius of both doughnut kinds.
    /// </summary>
    private const double RingOuterPercent = 72d;
    private const double RingOuterPercentLabelled = 58d;
    private const double HalfRingOuterPercent = 78d;
    private const double HalfRingOuterPercentLabelled = 62d;
    private const double RingHolePercent = 45d;
    private const double LeaderPx = 8d;
    private const double LeaderTailPx = 4d;
    private const double LabelGapPx = 5d;
    private const double LabelEdgePx = LeaderTailPx;
    /// <summary>
    /// Least width an outside label needs beside the ring; NarrowestLabelledPx derives the labelled
    /// width threshold from it.
    /// </summary>
    private const double LabelLeastRoomPx = 48d;
    private const string LabelEllipsis = "…";
    /// <summary>
    /// A vertical list legend shows at most five rows, and height media never cut it below two
    /// rows.
    /// </summary>
    private const int ListRowsMost = 5;
    /// <summary>
    /// The list legend may take at most two thirds of the card height, so the drawing keeps one
    /// third (see ListFitsPx).
    /// </summary>
    private const double DrawingLeastShare = 1d / 3d;
    private const int PagedRowsLeast = 2;
    private const double ListSwatchPx = 14d;
    private const double SwatchGapPx = LabelGapPx;
    private const double LegendPaddingPx = LabelGapPx;
    /// <summary>
    /// Frame allowance of one list row, subtracted from the card width when NameSteps shrinks
    /// legend names.
    /// </summary>
    private const double ListRowFramePx = 29d;
    private const double ListRowGapPx = 6d;
    private const double RowSwatchPx = 25d;
    private const double RowItemGapPx = 8d;
    private const double RowPageIconPx = 15d;
    /// <summary>
    /// Extra room for value labels: one row above vertical bars, one column right of horizontal
    /// bars.
    /// </summary>
    private const double ValueLabelRowPx = 18d;
    private const double ValueLabelColPx = 56d;

    /// <summary>
    /// The category chart as one JSON option. `dark` repaints both palettes.
    /// </summary>
    public static string BuildOptionJson(CategoricalChartComponentViewModel chart, bool dark) =>
        System.Text.Json.JsonSerializer.Serialize(Build(chart, dark), EChartsOptionBuilder.OptionJson);

    /// <summary>
    /// `BuildOptionJson` as a structural tree.
    /// </summary>
    public static Dictionary<string, object> Build(CategoricalChartComponentViewModel chart, bool dark)
    {
        ArgumentNullException.ThrowIfNull(chart);

        CategoricalChartSpec spec = chart.BuildCategoricalSpec();

        ChartTool invitations = chart.Toolbox;

        // The regular pass is built with touch false, and its dictionary is the one returned.
        Dictionary<string, object> option = Option(chart, spec, invitations, false, dark);

        // The touch pass is only built when the toolbar keeps room for touch.
        if (EChartsOptionBuilder.ToolbarTouchRoomPx(invitations) > 0d)
        {
            // The touch variant is a complete option rebuilt from the same spec with the Heading's
            // touch flag set, so legend, plot and ring may sit under a toolbar that stays.
            option[TouchKey] = Option(chart, spec, invitations, true, dark);
        }

        return option;
    }

    private static Dictionary<string, object> Option(
        CategoricalChartComponentViewModel chart,
        CategoricalChartSpec spec,
        ChartTool invitations,
        bool touch,
        bool dark)
    {
        // Any toolbar room marks the heading as barred, which moves the legend offsets computed in
        // Heading.
        double bar = EChartsOptionBuilder.ToolbarRoomPx(invitations);
        var heading = new Heading(spec.Title, bar > 0, touch);

        // A chart that is neither bars nor a pie gets only the frame: no series, axes or media.
        Dictionary<string, object> option = chart switch
        {
            BarChartComponentViewModel bars => Bars(spec, bars, heading, dark),
            PieChartComponentViewModel pie => Pie(spec, pie, heading, dark),
            _ => Frame(heading, ChartLegendPlacement.None, dark),
        };

        // Runs after the type-specific build, so the title entry lands in whichever dictionary was
        // produced.
        TitleRoom(option, spec.Title, bar, EChartsOptionBuilder.ToolbarTouchRoomPx(invitations));
        return option;
    }

    private static void TitleRoom(Dictionary<string, object> option, string title, double bar, double touch)
    {
        // A blank or whitespace title adds no "__title" entry at all.
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        option["__title"] = EChartsOptionBuilder.TitleRoom(0d, bar, touch);
    }

    private static Dictionary<string, object> Bars(
        CategoricalChartSpec spec,
        BarChartComponentViewModel bars,
        Heading heading,
        bool dark)
    {
        // top and bottom are filled in further down. The local Reserved reads them only when it is
        // called, which happens after both are set. Reserved(rows) adds 20 px (swatch plus row
        // gap) for each legend row past the first, e.g. top 54, bottom 0 and three rows give 94.
        double top = 0d;
        double bottom = 0d;
        double Reserved(int rows) => top + bottom + (rows - 1) * (ListSwatchPx + ListRowGapPx);

        // Only stacked bars get a legend, because only then is each slice its own named series;
        // side-by-side bars name their slices on the category axis.
        ChartLegendPlacement legend = bars.Stacked ? spec.Legend : ChartLegendPlacement.None;
        Dictionary<string, object> option = Frame(heading, legend, dark);

        string inked = EChartsOptionBuilder.AxisTextInk(dark);
        string lined = EChartsOptionBuilder.AxisLineInk(dark);

        // Horizontal side-by-side bars list the slices in reverse order; every other layout keeps
        // spec order.
        IReadOnlyList<CategoricalChartSlice> reading =
            bars is { Horizontal: true, Stacked: false }
                ? [.. spec.Slices.Reverse()]
                : spec.Slices;

        var labels = new Dictionary<string, object>
        {
            ["color"] = inked,
            ["hideOverlap"] = true,
        };

        // The category axis. In a stack it holds one empty category, so every slice series piles
        // onto a single bar.
        var value = new Dictionary<string, object>
        {
            ["type"] = "category",
            ["data"] = bars.Stacked
                ? new List<object> { string.Empty }
                : [.. reading.Select(slice => (object)slice.Label)],
            ["axisLine"] = Lined(lined),
            ["axisTick"] = new Dictionary<string, object> { ["show"] = false },
            ["axisLabel"] = labels,
        };

        // The value axis; the swap below decides whether it is x or y.
        var value_ = new Dictionary<string, object>
        {
            ["type"] = "value",
            ["axisLine"] = Lined(lined),
            ["axisLabel"] = new Dictionary<string, object> { ["color"] = inked, ["hideOverlap"] = true },
            ["splitLine"] = Lined(EChartsOptionBuilder.SplitLineInk(dark)),
        };

        // An authored bound is applied only when present and finite; NaN or infinity leaves the
        // extent to ECharts.
        if (spec.ValueMin is { } end && double.IsFinite(end))
        {
            value_["min"] = end;
        }

        if (spec.ValueMax is { } peak && double.IsFinite(peak))
        {
            value_["max"] = peak;
        }

        // Horizontal bars put values on x and categories on y, vertical bars the reverse.
        option["xAxis"] = bars.Horizontal ? value_ : value;
        option["yAxis"] = bars.Horizontal ? value : value_;

        // gridTop leaves out the value-label row; ShortRoom and the stacked legend media receive
        // it separately and add readings themselves.
        double gridTop = GridTop(heading, legend, bars.Horizontal);

        // A vertical reading writes each pillar's number above it, so the plate
        // is lowered by one value-label row.
        double readings = bars is { ShowValues: true, Horizontal: false, Stacked: false }
            ? ValueLabelRowPx
            : 0d;
        // top includes the label row; Reserved and the stacked legend's reach read this value.
        top = gridTop + readings;

        // Only the first item of the bottom strip is used here; Legend reads the second for a
        // bottom legend.
        bottom = EChartsOptionBuilder.BottomStrip(legend, true, false, false).Item1;
        option["grid"] = new Dictionary<string, object>
        {
            ["left"] = FrameLeftPx,

            // A side-by-side horizontal reading writes each bar's number past its
            // tip, so the right edge keeps room for it.
            ["right"] = FrameRightPx + (bars is { ShowValues: true, Horizontal: true, Stacked: false }
                ? ValueLabelColPx
                : 0d),
            ["top"] = top,
            ["bottom"] = bottom,
            ["containLabel"] = true,
        };

        // Media entries, collected in the order ECharts should merge them.
        var overflow = new List<object>();

        // Value labels sit inside stacked segments, past the tip of horizontal bars and above
        // vertical ones.
        string valueEdge = bars.Stacked ? "inside" : bars.Horizontal ? "right" : "top";
        var measured = new List<object>();

        if (bars.Stacked)
        {
            // Each slice becomes its own single-datum series, named after the slice and sharing
            // one stack, so the legend can list it.
            foreach (CategoricalChartSlice slice in spec.Slices)
            {
                Dictionary<string, object> item = Bar(bars, valueEdge, dark, [slice]);
                item["name"] = slice.Label;
                item["stack"] = StackName;

                // The slice's ink is set at series level as well, next to the colour Datum already
                // put on the datum.
                if (Ink(slice, dark) is string inked_)
                {
                    item["itemStyle"] = new Dictionary<string, object> { ["color"] = inked_ };
                }

                measured.Add(item);
            }

            // ShortRoom height media are added only when there is at least one series to draw.
            if (spec.Slices.Count > 0)
            {
                overflow.AddRange(ShortRoom(gridTop, 0d, bottom));
            }

            // Legend media need at least one name; ListOverRow's Max would throw on an empty list.
            if (legend != ChartLegendPlacement.None && spec.Slices.Count > 0)
            {
                string edge = legend == ChartLegendPlacement.Top ? "top" : "bottom";
                // reach is the plot edge on the legend's side, and each list row past the first
                // pushes that edge a further 20 px.
                double reach = legend == ChartLegendPlacement.Top ? top : bottom;
                IReadOnlyList<string> kpi = [.. spec.Slices.Select(slice => slice.Label)];

                overflow.AddRange(ListOverRow(
                    kpi,
                    legend,
                    heading,
                    dark,
                    clear: rows => PlotEdge(edge, reach + (rows - 1) * (ListSwatchPx + ListRowGapPx)),
                    reserved: Reserved,
                    whole: PlotEdge(edge, reach)));

                // Inside the width where the list legend is used, hides the x-axis labels in cards
                // too short to keep them.
                overflow.AddRange(ListShortRoom(kpi, Reserved));
            }
        }
        else if (spec.Slices.Count > 0)
        {
            // Side-by-side bars form one series whose data are the slices in reading order.
            Dictionary<string, object> item = Bar(bars, valueEdge, dark, reading);
            item["barCategoryGap"] = BarCategoryGap;
            measured.Add(item);

            // labels is the same dictionary already placed on the category axis, so these keys
            // change that axis.
            labels["overflow"] = "truncate";
            labels["ellipsis"] = LabelEllipsis;
            if (bars.Horizontal)
            {
                labels["margin"] = NameGapPx;
                // Horizontal bars get width media that narrow the category names and drop the
                // value column.
                overflow.AddRange(NarrowRoom(spec.Slices, bars.ShowValues));
            }

            // Height media for side-by-side bars also handle the value-label row above vertical
            // bars.
            overflow.AddRange(ShortRoom(gridTop, readings, bottom));
        }

        // Vertical bars, stacked or not, get width media for the value-axis numbers and, when not
        // stacked, for the category names.
        if (!bars.Horizontal && spec.Slices.Count > 0)
        {
            overflow.AddRange(StandingRoom(
                spec.Slices,
                bars.Stacked,
                NumbersPx(spec, bars.Stacked)));
        }

        // No media key is written when no entry was produced.
        if (overflow.Count > 0)
        {
            option["media"] = overflow.ToArray();
        }

        option["series"] = measured;
        return option;
    }

    private static Dictionary<string, object> Bar(
        BarChartComponentViewModel bars,
        string position,
        bool dark,
        IReadOnlyList<CategoricalChartSlice> slices)
    {
        var bar = new Dictionary<string, object>
        {
            ["type"] = "bar",
            ["barMaxWidth"] = MaxBarWidth,
            ["data"] = slices.Select(slice => Datum(slice, bars.ShowValues, position, dark)).ToList(),
        };

        if (bars.ShowValues)
        {
            // Every value is written in full; overlapping marks are thinned
            // rather than shortened.
            bar["label"] = new Dictionary<string, object> { ["show"] = true };
            bar["labelLayout"] = new Dictionary<string, object> { ["hideOverlap"] = true };
        }

        return bar;
    }

    /// <summary>
    /// Width media for horizontal bars. The first entry, from header-1 up, restores full names and
    /// the value column. Widths are then walked down in 10 px steps; each step computes Room at its
    /// own width and adds a maxWidth entry only when the result differs from the last entry added,
    /// so later, narrower entries override wider ones as ECharts merges matches.
    /// </summary>
    private static object[] NarrowRoom(
        IReadOnlyList<CategoricalChartSlice> reading,
        bool writesValues)
    {
        // Callers pass a non-empty list; Max throws on none.
        double names = reading.Max(slice => NamePx(slice.Label));

        double width = writesValues ? ValueLabelColPx : 0d;
        // header is the narrowest width needing no shrinking, e.g. a longest name "Sales" (37 px)
        // with values: ceil(12 + 8 + 37 + 56 + 40 + 16) = 169.
        double header = Math.Ceiling(FrameLeftPx + NameGapPx + names + width + PlotLeastPx + FrameRightPx);
        var checks = new List<object>
        {
            new Dictionary<string, object>
            {
                ["query"] = new Dictionary<string, object> { ["minWidth"] = header - 1 },
                ["option"] = LyingDrawing(null, writesValues, writesValues),
            },
        };

        (double Names, bool Values)? checked_ = null;
        double clears = header;
        // The walk starts at the largest multiple of ten below header: 168 gives 160.
        double measures = Math.Floor((header - 1) / NarrowStepPx) * NarrowStepPx;

        while (true)
        {
            (double Names, bool Values) step = Room(Math.Max(measures, 0), names, width);
            // A step whose layout equals the last one added is skipped, and each band added
            // carries the layout computed at its lowest width.
            if (checked_ is not (var drawn1, var drawn2) || drawn1 != step.Names ||
                drawn2 != step.Values)
            {
                checks.Add(new Dictionary<string, object>
                {
                    ["query"] = new Dictionary<string, object> { ["maxWidth"] = clears - 1 },
                    ["option"] = LyingDrawing(step.Names, step.Values, writesValues),
                });
                checked_ = step;
            }

            // The value column leaves first, and at width 0 the names band is
            // empty too: below this step there is nothing left to give back.
            if (measures <= 0 || (step.Names == 0 && !step.Values))
            {
                break;
            }

            // The next band's upper bound is this step's width, so the bands tile without gaps.
            clears = measures;
            measures -= NarrowStepPx;
        }

        return [.. checks];
    }

    /// <summary>
    /// For "Sales" (37 px) with a 56 px column: at width 110 the column does not fit (185 &gt;
    /// 110), so the names get min(37, 44, 110 − 76) = 34. At 90 they would get min(36, 14) = 14,
    /// under the 24 px floor, so they drop to 0.
    /// </summary>
    private static (double Names, bool Values) Room(double width, double names, double column)
    {
        // The names take at most their share of the width; the value column is
        // kept only while the plot still fits beside it.
        double suspension = Math.Min(names, NameShare * width);
        bool values = column > 0 && FrameLeftPx + NameGapPx + suspension + column +
            PlotLeastPx + FrameRightPx <= width;

        // Without the column the names give up whatever the least plot and frame still need; a
        // name shorter than 24 px is dropped only once its whole width no longer fits.
        if (!values)
        {
            suspension = Math.Min(suspension, width - FrameLeftPx - NameGapPx - PlotLeastPx - FrameRightPx);
        }

        // A name band this small writes nothing rather than a smear.
        return (suspension >= Math.Min(names, NameLeastPx) ? Math.Floor(suspension) : 0d, values);
    }

    /// <summary>
    /// names null resets the label width to null so names show whole, 0 hides them, and any other
    /// value truncates them to that width. The grid and series parts are written only when the
    /// chart writes values, so a chart without values never gets a value column.
    /// </summary>
    private static Dictionary<string, object> LyingDrawing(double? names, bool column, bool writesValues)
    {
        var labels = new Dictionary<string, object>
        {
            ["show"] = names != 0,
        };

        if (names != 0)
        {
            labels["width"] = names ?? (object)Cleared;
        }

        // The names sit on the y axis, since this drawing serves only horizontal bars.
        var lying = new Dictionary<string, object> { ["yAxis"] = new Dictionary<string, object> { ["axisLabel"] = labels } };

        if (writesValues)
        {
            lying["grid"] = new Dictionary<string, object> { ["right"] = FrameRightPx + (column ? ValueLabelColPx : 0d) };
            lying["series"] = new object[] { new Dictionary<string, object> { ["label"] = new Dictionary<string, object> { ["show"] = column } } };
        }

        return lying;
    }

    /// <summary>
    /// Estimates a label's width one Unicode scalar at a time: 12 px for code points 0x1100–0x115F
    /// or from 0x2E80 up, 9 px for upper-case letters, 7 px otherwise. "Sales" gives 9 + 4 × 7 =
    /// 37.
    /// </summary>
    private static double NamePx(string name)
    {
        var width = 0d;
        foreach (System.Text.Rune rune in name.EnumerateRunes())
        {
            width += rune.Value is >= 0x1100 and <= 0x115F or >= 0x2E80
                ? NameWideCharPx
                : System.Text.Rune.IsUpper(rune) ? NameCapitalPx : NameCharPx;
        }

        return width;
    }

    /// <summary>
    /// Width media for vertical bars. From header-1 up the value-axis numbers show and names keep
    /// their full width. Every entry below hides the value-axis numbers and, for side-by-side bars,
    /// sets the name width from NameBox. An entry is added on the first step and then whenever that
    /// width changes, and the walk ends once a step reaches 28 px or less.
    /// </summary>
    private static object[] StandingRoom(
        IReadOnlyList<CategoricalChartSlice> reading,
        bool stacked,
        double numbers)
    {
        // A number is never cut off: a narrow frame narrows the category names
        // instead. In a stack the names are not cut.
        double wide = stacked ? 0d : reading.Max(slice => NamePx(slice.Label));
        // header is the least width that shows the numbers beside a 40 px plot, e.g. 49 px of
        // numbers gives ceil(12 + 49 + 8 + 40 + 16) = 125.
        double header = Math.Ceiling(FrameLeftPx + numbers + NameGapPx + PlotLeastPx + FrameRightPx);
        var checks = new List<object>
        {
            new Dictionary<string, object>
            {
                ["query"] = new Dictionary<string, object> { ["minWidth"] = header - 1 },
                ["option"] = StandingDrawing(true, null, !stacked),
            },
        };

        // narrower is the same list as checks, so entries added through it are the ones returned.
        List<object> narrower = checks;

        double? checked_ = null;
        double clears = header;
        double measures = Math.Floor((header - 1) / NarrowStepPx) * NarrowStepPx;
        while (true)
        {
            double? along = stacked ? null : NameBox(Math.Max(measures, 0), reading.Count, wide);

            // The first step always adds an entry because it hides the numbers; later steps add
            // one only when the name width changes.
            if (checks.Count == 1 || along != checked_)
            {
                narrower.Add(new Dictionary<string, object>
                {
                    ["query"] = new Dictionary<string, object> { ["maxWidth"] = clears - 1 },
                    ["option"] = StandingDrawing(false, along, !stacked),
                });

                checked_ = along;
            }

            if (measures <= 28)
            {
                break;
            }

            clears = measures;
            measures -= NarrowStepPx;
        }

        return [.. checks];
    }

    /// <summary>
    /// Each category gets an equal share of the width inside the frame plus 24 px. With 4
    /// categories at width 150: floor(122 / 4 + 24) = 54. Null means the widest name fits whole.
    /// </summary>
    private static double? NameBox(double width, int count, double names)
    {
        double box = Math.Floor(Math.Max(width - FrameLeftPx - FrameRightPx, 0) / count + NameLeastPx);
        return box >= names ? null : box;
    }

    /// <summary>
    /// Shows or hides the value-axis numbers. When names may be cut, sets their width to the box or
    /// resets it to null; stacks pass cutsNames false, so their x-axis labels are left alone.
    /// </summary>
    private static Dictionary<string, object> StandingDrawing(bool numbers, double? box, bool cutsNames)
    {
        var axis = new Dictionary<string, object>
        {
            ["yAxis"] = new Dictionary<string, object> { ["axisLabel"] = new Dictionary<string, object> { ["show"] = numbers } },
        };

        if (cutsNames)
        {
            axis["xAxis"] = new Dictionary<string, object>
            {
                ["axisLabel"] = new Dictionary<string, object> { ["width"] = box ?? (object)Cleared },
            };
        }

        return axis;
    }

    /// <summary>
    /// Estimates the widest value-axis number. A stack can reach the sum of its positive or of its
    /// negative values, side-by-side bars their largest and smallest value, and each extent
    /// includes zero. DefaultIfEmpty makes an empty list give 0 rather than throw.
    /// </summary>
    private static double NumbersPx(CategoricalChartSpec spec, bool stacked)
    {
        var magnitudes = spec.Slices.Select(slice => slice.Value).ToList();
        double plus = stacked
            ? magnitudes.Where(value => value > 0).Sum()
            : Math.Max(0, magnitudes.DefaultIfEmpty().Max());
        double minus = stacked
            ? magnitudes.Where(value => value < 0).Sum()
            : Math.Min(0, magnitudes.DefaultIfEmpty().Min());

        // A finite authored end replaces the data's own extent.
        if (spec.ValueMin is { } lower && double.IsFinite(lower)) { minus = lower; }

        if (spec.ValueMax is { } upper && double.IsFinite(upper)) { plus = upper; }

        // The wider end in characters at 7 px each: 12345.6 formats as "12,345", 6 + 1 slack = 7
        // characters or 49 px; -250 gives 3 + sign + slack = 5.
        return Math.Max(NumberChars(minus), NumberChars(plus)) * NameCharPx;
    }

    // Characters, not pixels: grouped the way ECharts writes them, with the sign
    // and one slack character included.
    private static int NumberChars(double end) =>
        Math.Floor(Math.Abs(end)).ToString("#,0", CultureInfo.InvariantCulture).Length +
        (end < 0 ? 1 : 0) + NumberSlackChars;

    /// <summary>
    /// Height media. At full height the axis labels and value readings show; below cards-1 the
    /// readings go and the grid top returns to header; below plate-1 the x-axis labels go as well.
    /// With header 28, bottom 0 and readings 18: plate = ceil(28 + 44) = 72 and cards = 90.
    /// </summary>
    private static object[] ShortRoom(double header, double readings, double bottom)
    {
        double plate = LabelledPx(header + bottom);
        double cards = plate + readings;

        var checks = new List<object>
        {
            new Dictionary<string, object>
            {
                ["query"] = new Dictionary<string, object> { ["minHeight"] = cards - 1 },
                ["option"] = ShortDrawing(header, readings, true, true),
            },
        };

        // Without a readings row the middle band would repeat the first, so it is left out.
        if (readings > 0)
        {
            checks.Add(new Dictionary<string, object>
            {
                ["query"] = new Dictionary<string, object> { ["maxHeight"] = cards - 1 },
                ["option"] = ShortDrawing(header, readings, false, true),
            });
        }

        checks.Add(new Dictionary<string, object>
        {
            ["query"] = new Dictionary<string, object> { ["maxHeight"] = plate - 1 },
            ["option"] = ShortDrawing(header, readings, false, false),
        });

        return [.. checks];
    }

    /// <summary>
    /// The grid top and series labels are written only when there is a readings row, so a chart
    /// without one keeps its own grid.
    /// </summary>
    private static Dictionary<string, object> ShortDrawing(
        double header, double readings, bool keepsReadings, bool keepsLabels)
    {
        var axis = new Dictionary<string, object>
        {
            ["xAxis"] = new Dictionary<string, object>
            {
                ["axisLabel"] = new Dictionary<string, object> { ["show"] = keepsLabels },
            },
        };

        if (readings > 0)
        {
            axis["grid"] = new Dictionary<string, object> { ["top"] = header + (keepsReadings ? readings : 0) };
            axis["series"] = new object[] { new Dictionary<string, object> { ["label"] = new Dictionary<string, object> { ["show"] = keepsReadings } } };
        }

        return axis;
    }

    /// <summary>
    /// Least card height that keeps the x-axis labels: the reserved space plus the axis line, the
    /// name gap and the 24 px of plot beneath the labels.
    /// </summary>
    private static double LabelledPx(double reserved) =>
        Math.Ceiling(reserved + AxisLinePx + NameGapPx + PlotLeastTallPx);

    /// <summary>
    /// For stacked bars with a list legend. Inside the width where the list replaces the row, hides
    /// the x-axis labels in each height band where a given number of rows shows but the plot is too
    /// short for labels. A band runs from the height where that many rows fit (no lower bound for
    /// two rows) up to the labelled height, capped below the height where one more row fits.
    /// </summary>
    private static object[] ListShortRoom(
        IReadOnlyList<string> names,
        Func<int, double> reserved)
    {
        double rows = NarrowerThanTheRow(names);

        var checks = new List<object>();
        int most = ListRows(names.Count);
        // The count starts at two because media never show fewer list rows.
        for (int shown = 2; shown <= most; shown++)
        {
            double? clears = shown > PagedRowsLeast ? ListFitsPx(reserved(shown)) : null;
            double measures = LabelledPx(reserved(shown)) - 1;
            if (shown < most)
            {
                measures = Math.Min(measures, ListFitsPx(reserved(shown + 1)) - 1);
            }

            // Comparing against a null clears is false, so the two-row band is never skipped; any
            // other band whose top lies below its bottom is.
            if (measures < clears)
            {
                continue;
            }

            Dictionary<string, object> narrower = NoWiderThan(rows);
            if (clears is { } clear)
            {
                narrower["minHeight"] = clear;
            }

            narrower["maxHeight"] = measures;
            checks.Add(new Dictionary<string, object>
            {
                ["query"] = narrower,
                ["option"] = ShortDrawing(0, 0, false, false),
            });
        }

        return [.. checks];
    }

    private static Dictionary<string, object> Pie(
        CategoricalChartSpec spec,
        PieChartComponentViewModel pie,
        Heading heading,
        bool dark)
    {
        var option = Frame(heading, spec.Legend, dark);

        bool half = pie.Ring == PieChartRing.HalfDoughnut;

        // Inside placement replaces the leader-line labels with text on the wedges.
        bool replaces = pie.LabelPlacement == PieLabelPlacement.Inside;

        // Labels written outside the ring need leader lines and edge room.
        bool outside = pie.WritesLabels && !replaces;

        // Inside labels get no colour, so ECharts chooses one.
        var text = new Dictionary<string, object>
        {
            ["show"] = pie.WritesLabels,
            ["position"] = replaces ? "inside" : "outside",
            ["color"] = replaces ? null : EChartsOptionBuilder.AxisTextInk(dark),
        };

        if (outside)
        {
            text["alignTo"] = "edge";
            text["edgeDistance"] = LabelEdgePx;
            text["distanceToLabelLine"] = LabelGapPx;
            text["overflow"] = "truncate";
            text["ellipsis"] = LabelEllipsis;
        }

        // The centre sits lower for a half ring.
        var series = new Dictionary<string, object>
        {
            ["type"] = "pie",
            ["radius"] = Radius(pie.Ring, outsideLabels: outside),
            ["center"] = new object[] { "50%", half ? "76%" : "54%" },
            ["avoidLabelOverlap"] = true,
            ["labelLine"] = outside
                ? new Dictionary<string, object>
                {
                    ["show"] = true,
                    ["length"] = LeaderPx,
                    ["length2"] = LeaderTailPx,
                }
                : new Dictionary<string, object> { ["show"] = false },
            ["label"] = text,
            ["data"] = spec.Slices.Select(
                slice => Wedge(slice, pie, dark)).ToList(),
        };

        // option_ is the same dictionary as series, so the placement keys below land on the pie
        // series.
        var option_ = series;

        // A bottom legend keeps its own band beneath the ring.
        if (spec.Legend == ChartLegendPlacement.Bottom)
        {
            // The same 36 px that RingAsAuthored gives a bottom legend.
            option_["bottom"] = 36d;
        }

        // RingTop is non-zero only when the toolbar stays above the chart, which pushes the ring
        // beneath it.
        if (heading.RingTop > 0)
        {
            option_["top"] = heading.RingTop;
        }

        // A half ring draws the upper arc only.
        if (half)
        {
            option_["startAngle"] = 180d;
            option_["endAngle"] = 360d;
        }

        option["series"] = new object[] { option_ };

        // Outside labels get media that trade the labels for a list; otherwise a legend, if any,
        // switches between a row and a list.
        if (outside)
        {
            option["media"] = LabelRoom(pie.Ring, spec.Legend, heading, spec.Slices.Count, dark);
        }
        else if (spec.Legend != ChartLegendPlacement.None && spec.Slices.Count > 0)
        {
            option["media"] = ListOverRow(
                [.. spec.Slices.Select(slice => slice.Label)],
                spec.Legend,
                heading,
                dark,
                clear: rows => Ring(box => RingClearOf(box, spec.Legend, heading, rows)),
                reserved: rows => ListReservedPx(spec.Legend, heading, rows),
                whole: Ring(box => RingAsAuthored(box, spec.Legend, heading)));
        }

        return option;
    }

    /// <summary>
    /// Media for a ring with outside labels. In cards up to the labelled threshold and no wider
    /// than tall, the labels go and a vertical list of up to five names shows; NameSteps then
    /// narrows the listed names, and shorter cards drop list rows down to two. The last entry has
    /// no query, which makes it ECharts' default, used when no query matches: the labelled ring
    /// with a row legend.
    /// </summary>
    private static object[] LabelRoom(
        PieChartRing ring,
        ChartLegendPlacement legend,
        Heading heading,
        int slices,
        bool dark)
    {
        // Below the narrowest width that still fits outside labels the ring
        // drops them and lists the names instead.
        double widest = NarrowestLabelledPx(ring);

        var arms = new List<object>
        {
            new Dictionary<string, object>
            {
                ["query"] = Narrower(widest),
                ["option"] = RingLayout(ring, legend, heading, slices, labelled: false, dark),
            },
        };

        NameSteps(arms, widest, Narrower);

        for (int most = ListRows(slices) - 1; most >= PagedRowsLeast; most--)
        {
            var narrower = Narrower(widest);

            // Each band ends just below the height where one more row would fit in two thirds of
            // the card.
            narrower["maxHeight"] = ListFitsPx(ListReservedPx(legend, heading, most + 1)) - 1;
            var drawing = new Dictionary<string, object>();
            var rows = new Dictionary<string, object>();
            ListRoom(drawing, rows, legend, heading, slices, most);
            arms.Add(new Dictionary<string, object> { ["query"] = narrower, ["option"] = new Dictionary<string, object> { ["series"] = new object[] { drawing }, ["legend"] = rows } });
        }

        arms.Add(new Dictionary<string, object> { ["option"] = RingLayout(ring, legend, heading, slices, labelled: true, dark) });
        return [.. arms];
    }

    /// <summary>
    /// maxAspectRatio 1 limits the query to cards no wider than tall.
    /// </summary>
    private static Dictionary<string, object> Narrower(double width) => new()
    {
        ["maxWidth"] = width,
        ["maxAspectRatio"] = 1d,
    };

    private static Dictionary<string, object> NoWiderThan(double width) => new()
    {
        ["maxWidth"] = width,
    };

    /// <summary>
    /// Starting at widest, each 10 px step adds a maxWidth entry that sets the legend text width to
    /// the step width minus the 29 px row frame, never below 24 px, and the walk stops at that
    /// floor. With widest 200: maxWidth 200 gives 171, 199 gives 161, and so on down.
    /// </summary>
    private static void NameSteps(
        List<object> media,
        double widest,
        Func<double, Dictionary<string, object>> cells)
    {
        // Each narrower step shrinks the listed names' width until they reach
        // their least width.
        double clears = widest + 1;
        double measures = Math.Floor((clears - 1) / NarrowStepPx) * NarrowStepPx;

        while (true)
        {
            double shrunk = Math.Max(measures - ListRowFramePx, NameLeastPx);
            media.Add(new Dictionary<string, object>
            {
                ["query"] = cells(clears - 1),
                ["option"] = Shrunk(shrunk),
            });

            if (shrunk <= NameLeastPx || measures <= 0)
            {
                break;
            }

            clears = measures;
            measures -= NarrowStepPx;
        }

        static Dictionary<string, object> Shrunk(double width) =>
            new() { ["legend"] = new Dictionary<string, object> { ["textStyle"] = new Dictionary<string, object> { ["width"] = width } } };
    }

    /// <summary>
    /// The formula takes 1 − upper as the share of width left outside the ring, which must hold 12
    /// + 5 + 48 + 4 = 69 px on each side. A full ring gives 138 / 0.42, rounded up to 329 px; a
    /// half ring gives 138 / 0.38, rounded up to 364 px.
    /// </summary>
    private static double NarrowestLabelledPx(PieChartRing ring)
    {
        double upper = OuterPercent(ring, outsideLabels: true) / 100d;
        const double Lift = FrameLeftPx + LabelGapPx + LabelLeastRoomPx + LabelEdgePx;
        return Math.Ceiling(2 * Lift / (1 - upper));
    }

    /// <summary>
    /// Labelled: authored radius and placement, with a row legend or none. Unlabelled: a list
    /// legend, with the ring pulled clear of the full list.
    /// </summary>
    private static Dictionary<string, object> RingLayout(
        PieChartRing ring,
        ChartLegendPlacement legend,
        Heading heading,
        int slices,
        bool labelled,
        bool dark)
    {
        var series = new Dictionary<string, object>
        {
            ["radius"] = Radius(ring, labelled),
            ["label"] = new Dictionary<string, object> { ["show"] = labelled },
            ["labelLine"] = new Dictionary<string, object> { ["show"] = labelled },
        };

        Dictionary<string, object> legend_;

        if (labelled)
        {
            RingAsAuthored(series, legend, heading);
            legend_ = legend == ChartLegendPlacement.None ? new Dictionary<string, object> { ["show"] = false } : RowLegend();
        }
        else
        {
            legend_ = ListLegend(legend, heading, dark);
            ListRoom(series, legend_, legend, heading, slices, ListRows(slices));
        }

        return new Dictionary<string, object>
        {
            ["series"] = new object[] { series },
            ["legend"] = legend_,
        };
    }

    /// <summary>
    /// Between one and five rows, e.g. 8 slices give 5 and 0 slices give 1.
    /// </summary>
    private static int ListRows(int slices) =>
        Math.Clamp(slices, 1, ListRowsMost);

    private static void ListRoom(
        Dictionary<string, object> series,
        Dictionary<string, object> list,
        ChartLegendPlacement legend,
        Heading heading,
        int slices,
        int rows)
    {
        RingClearOf(series, legend, heading, rows);
        list["height"] = ListHeight(slices, rows);
    }

    /// <summary>
    /// A top list pushes the ring's top down; any other placement keeps the title band at the top
    /// and lifts the ring's bottom above the list.
    /// </summary>
    private static void RingClearOf(
        Dictionary<string, object> series,
        ChartLegendPlacement legend,
        Heading heading,
        int rows)
    {
        if (legend == ChartLegendPlacement.Top)
        {
            series["top"] = ListReachPx(legend, heading, rows);
            return;
        }

        series["top"] = TitleBandPx(heading);
        series["bottom"] = ListReachPx(legend, heading, rows);
    }

    private static void RingAsAuthored(
        Dictionary<string, object> series,
        ChartLegendPlacement legend,
        Heading heading)
    {
        series["top"] = heading.RingTop;
        if (legend != ChartLegendPlacement.Top)
        {
            series["bottom"] = legend == ChartLegendPlacement.Bottom ? 36d : 0d;
        }
    }

    /// <summary>
    /// 24 + 4 = 28 px for a titled card, 48 when the toolbar stays above.
    /// </summary>
    private static double TitleBandPx(Heading heading)
    {
        if (!heading.Titled && !heading.Stays)
        {
            return 0d;
        }

        return heading.RowsEnd + 4d;
    }

    /// <summary>
    /// A null height when every name fits in the rows; otherwise the exact height of the rows, e.g.
    /// 3 rows give 3 × 20 − 6 = 54 px, and the scroll legend pages within it.
    /// </summary>
    private static object ListHeight(int names, int rows)
    {
        if (names <= rows)
        {
            return Cleared;
        }

        // The last row carries no gap below it.
        return rows * (ListSwatchPx + ListRowGapPx) - ListRowGapPx;
    }

    // How far from its own edge the listed names reach.
    private static double ListReachPx(
        ChartLegendPlacement legend,
        Heading heading,
        int rows)
    {
        // A bottom list reaches 16 px plus 20 per row from its edge, e.g. 3 rows give 76; a top
        // list starts at the legend top and adds 4 px.
        double listing = rows * (ListSwatchPx + ListRowGapPx);
        if (legend != ChartLegendPlacement.Top)
        {
            return FrameRightPx + listing;
        }

        return heading.LegendTop + listing + 4d;
    }

    /// <summary>
    /// Total height the list takes from the card; for a list that is not at the top, the title band
    /// at the top counts as well.
    /// </summary>
    private static double ListReservedPx(
        ChartLegendPlacement legend,
        Heading heading,
        int rows) =>
        ListReachPx(legend, heading, rows) + (legend == ChartLegendPlacement.Top ? 0d : TitleBandPx(heading));

    /// <summary>
    /// Least card height at which the reserved band is at most two thirds of it, about 1.5 times
    /// the band, e.g. 60 gives 90.
    /// </summary>
    private static double ListFitsPx(double reservedPx) =>
        Math.Ceiling(reservedPx / (1d - DrawingLeastShare));

    private static Dictionary<string, object> ListLegend(
        ChartLegendPlacement legend,
        Heading heading,
        bool dark)
    {
        // Any placement other than Top is drawn as a bottom list.
        var legend_ = Legend(legend == ChartLegendPlacement.Top ? ChartLegendPlacement.Top : ChartLegendPlacement.Bottom, heading, dark);
        legend_["orient"] = "vertical";

        legend_["itemWidth"] = ListSwatchPx;
        legend_["itemHeight"] = ListSwatchPx;

        legend_["itemGap"] = ListRowGapPx;

        legend_["padding"] = SwatchGapPx;

        legend_["pageIconSize"] = ListSwatchPx;
        legend_["pageButtonGap"] = 0.0d;

        legend_["textStyle"] = new Dictionary<string, object>
        {
            ["color"] = EChartsOptionBuilder.AxisTextInk(dark),
            ["width"] = Cleared,
            ["overflow"] = "truncate",
            ["ellipsis"] = LabelEllipsis,
        };

        // A truncated name is still readable in full from its tooltip.
        legend_["tooltip"] = new Dictionary<string, object> { ["show"] = true };
        return legend_;
    }

    /// <summary>
    /// The horizontal legend for full width. It resets the list-only text width, height and page
    /// gap to null and turns the name tooltip off, undoing what list entries set.
    /// </summary>
    private static Dictionary<string, object> RowLegend() => new()
    {
        ["orient"] = "horizontal",
        ["itemWidth"] = RowSwatchPx,
        ["itemHeight"] = ListSwatchPx,
        ["itemGap"] = RowItemGapPx,
        ["padding"] = SwatchGapPx,
        ["pageIconSize"] = RowPageIconPx,
        ["pageButtonGap"] = Cleared,
        ["height"] = Cleared,
        ["textStyle"] = new Dictionary<string, object> { ["width"] = Cleared },
        ["tooltip"] = new Dictionary<string, object> { ["show"] = false },
    };

    /// <summary>
    /// A pie has no hole; both doughnut kinds have a 45% hole.
    /// </summary>
    private static object[] Radius(PieChartRing ring, bool outsideLabels) => new object[]
    {
        ring == PieChartRing.Pie ? Percent(0) : Percent(RingHolePercent),
        Percent(OuterPercent(ring, outsideLabels)),
    };

    // Outside labels shrink the ring to leave room for the leaders and text.
    private static double OuterPercent(PieChartRing ring, bool outsideLabels) => ring == PieChartRing.HalfDoughnut
        ? outsideLabels ? HalfRingOuterPercentLabelled : HalfRingOuterPercent
        : outsideLabels
            ? RingOuterPercentLabelled
            : RingOuterPercent;

    /// <summary>
    /// Invariant culture keeps a dot decimal separator in the percentage string.
    /// </summary>
    private static string Percent(double share) =>
        share.ToString(CultureInfo.InvariantCulture) + "%";

    private static Dictionary<string, object> Wedge(
        CategoricalChartSlice slice,
        PieChartComponentViewModel pie,
        bool dark)
    {
        // Datum never prints a value here; the pie label formatter below carries it instead.
        var series = Datum(slice, false, null, dark);

        if (pie.WritesLabels)
        {
            series["label"] = new Dictionary<string, object>
            {
                ["formatter"] = WedgeLabel(slice, pie.Labels, outside: pie.LabelPlacement != PieLabelPlacement.Inside),
            };

            // A label carrying a share also carries the value and the share in its tooltip.
            if (pie.Labels is PieLabelContent.Percent or PieLabelContent.ValueAndPercent)
            {
                // Text and share are HTML-encoded because the tooltip formatter string is rendered
                // as markup; {b} is ECharts' placeholder for the data name.
                series["tooltip"] = new Dictionary<string, object>
                {
                    ["formatter"] = $"{{b}}: {System.Net.WebUtility.HtmlEncode(slice.Text)} ({(System.Net.WebUtility.HtmlEncode(slice.Share ?? "—"))})",
                };
            }
        }

        return series;
    }

    /// <summary>
    /// Outside labels put the caption on a second line, inside ones after a colon, and a missing
    /// share shows a dash. ValueAndPercent with text "12" and share "30%", placed outside, gives
    /// "{b}\n12 (30%)".
    /// </summary>
    private static string? WedgeLabel(CategoricalChartSlice slice, PieLabelContent content, bool outside)
    {
        string? caption = content switch
        {
            PieLabelContent.Value => slice.Text,
            PieLabelContent.Percent => slice.Share ?? "—",
            PieLabelContent.ValueAndPercent => $"{slice.Text} ({slice.Share ?? "—"})",
            _ => null,
        };

        return caption is null
            ? "{b}"
            : outside ? $"{{b}}\n{caption}" : $"{{b}}: {caption}";
    }

    // A single legend row while the names fit beside each other; below that a
    // vertical list, fewer rows as the card gets shorter.
    private static object[] ListOverRow(
        IReadOnlyList<string> names,
        ChartLegendPlacement legend,
        Heading heading,
        bool dark,
        Func<int, Dictionary<string, object>> clear,
        Func<int, double> reserved,
        Dictionary<string, object> whole)
    {
        // From the width where the single row fits, the whole layout with a row legend applies.
        // Below it the list layout with every row shows, NameSteps narrows the names from where a
        // list row holds the widest one, and shorter cards drop rows down to two.
        double widest = names.Max(name => NamePx(name));
        double narrower = NarrowerThanTheRow(names);

        whole["legend"] = RowLegend();
        int count = ListRows(names.Count);

        Dictionary<string, object> listed = clear(count);
        Dictionary<string, object> list = ListLegend(legend, heading, dark);
        list["height"] = ListHeight(names.Count, count);
        listed["legend"] = list;

        var arms = new List<object>
        {
            new Dictionary<string, object>
            {
                ["query"] = new Dictionary<string, object> { ["minWidth"] = narrower },
                ["option"] = whole,
            },
            new Dictionary<string, object>
            {
                ["query"] = NoWiderThan(narrower),
                ["option"] = listed,
            },
        };

        // Name narrowing starts at the width where the widest name plus the row frame fits.
        NameSteps(arms, Math.Ceiling(ListRowFramePx + widest) - 1, NoWiderThan);

        for (int rows = count - 1; rows >= PagedRowsLeast; rows--)
        {
            var narrower_ = NoWiderThan(narrower);

            // Each band ends just below the height where one more row would fit.
            narrower_["maxHeight"] = ListFitsPx(reserved(rows + 1)) - 1;

            Dictionary<string, object> coordinates = clear(rows);
            coordinates["legend"] = new Dictionary<string, object>
            {
                ["height"] = ListHeight(names.Count, rows),
            };

            arms.Add(new Dictionary<string, object>
            {
                ["query"] = narrower_,
                ["option"] = coordinates,
            });
        }

        return [.. arms];
    }

    /// <summary>
    /// E.g. "North" and "South" (37 px each): 10 + 2 × (25 + 5 + 37) + 8 = 152, so
    /// NarrowerThanTheRow gives 151.
    /// </summary>
    private static double RowPx(IReadOnlyList<string> names) =>
        NarrowStepPx + names.Sum(name => RowSwatchPx + SwatchGapPx + NamePx(name)) + (names.Count - 1) * RowItemGapPx;

    private static double NarrowerThanTheRow(IReadOnlyList<string> names) =>
        Math.Ceiling(RowPx(names)) - 1;

    /// <summary>
    /// Lets a layout helper fill one series entry and wraps it as the option's series array.
    /// </summary>
    private static Dictionary<string, object> Ring(Action<Dictionary<string, object>> lay)
    {
        var box = new Dictionary<string, object>();
        lay(box);
        return new Dictionary<string, object> { ["series"] = new object[] { box } };
    }

    private static Dictionary<string, object> PlotEdge(string edge, double px) =>
        new() { ["grid"] = new Dictionary<string, object> { [edge] = px } };

    /// <summary>
    /// Inside labels get no colour; every other position uses the axis text ink.
    /// </summary>
    private static Dictionary<string, object> Datum(
        CategoricalChartSlice slice,
        bool showValue,
        string? position,
        bool dark)
    {
        var datum = new Dictionary<string, object>
        {
            ["value"] = slice.Value,
            ["name"] = slice.Label,
            ["tooltip"] = new Dictionary<string, object>
            {
                ["formatter"] = $"{{b}}: {System.Net.WebUtility.HtmlEncode(slice.Text)}",
            },
        };

        // Without a tone or colour the slice keeps the palette's own colour.
        if (Ink(slice, dark) is { } inked)
        {
            datum["itemStyle"] = new Dictionary<string, object> { ["color"] = inked };
        }

        if (showValue)
        {
            datum["label"] = new Dictionary<string, object>
            {
                ["position"] = position!,
                ["formatter"] = slice.Text,
                ["color"] = position is "inside" ? null : EChartsOptionBuilder.AxisTextInk(dark),
            };
        }

        return datum;
    }

    /// <summary>
    /// A semantic tone wins over an explicit colour; null from both leaves the palette colour.
    /// </summary>
    private static string? Ink(CategoricalChartSlice slice, bool dark) =>
        SemanticToneInk.Hex(slice.Tone, dark) ?? slice.ColorHex;

    /// <summary>
    /// Animation is off, dark mode follows the flag, and tooltips fire per item and stay inside the
    /// chart.
    /// </summary>
    private static Dictionary<string, object> Frame(Heading heading, ChartLegendPlacement legend, bool dark)
    {
        var option = new Dictionary<string, object>
        {
            ["animation"] = false,
            ["darkMode"] = dark,
            ["tooltip"] = new Dictionary<string, object> { ["trigger"] = "item", ["confine"] = true },
        };

        if (heading.Titled)
        {
            option["title"] = new Dictionary<string, object>
            {
                ["text"] = heading.Title,
                ["left"] = "center",
                ["top"] = 4d,
                ["padding"] = 0.0d,
                ["textStyle"] = new Dictionary<string, object>
                {
                    ["color"] = EChartsOptionBuilder.TitleInk(dark),
                    ["fontSize"] = 13d,
                },
            };
        }

        if (legend != ChartLegendPlacement.None)
        {
            option["legend"] = Legend(legend, heading, dark);
        }

        return option;
    }

    /// <summary>
    /// A scroll legend. Bottom placement uses the shared bottom strip's second value; every other
    /// placement sits at the heading's legend top.
    /// </summary>
    private static Dictionary<string, object> Legend(ChartLegendPlacement legend, Heading heading, bool dark)
    {
        string inked = EChartsOptionBuilder.AxisTextInk(dark);
        var legend_ = new Dictionary<string, object>
        {
            ["show"] = true,
            ["type"] = "scroll",
            ["textStyle"] = new Dictionary<string, object> { ["color"] = inked },
            ["pageTextStyle"] = new Dictionary<string, object> { ["color"] = inked },
            ["pageIconColor"] = inked,
            ["pageIconInactiveColor"] = EChartsOptionBuilder.AxisLineInk(dark),
        };

        if (legend == ChartLegendPlacement.Bottom)
        {
            legend_["bottom"] = EChartsOptionBuilder.BottomStrip(legend, true, false, false).Item2;
        }
        else
        {
            legend_["top"] = heading.LegendTop;
        }

        return legend_;
    }

    /// <summary>
    /// E.g. a titled card with a top legend and vertical bars: 24 + 20 + 4 + 6 = 54; a titled card
    /// with no legend and no staying toolbar: 24 + 4 = 28.
    /// </summary>
    private static double GridTop(Heading heading, ChartLegendPlacement legend, bool horizontal)
    {
        bool onTop = legend == ChartLegendPlacement.Top;

        double band = onTop
            ? heading.LegendTop + (ListSwatchPx + ListRowGapPx)
            : heading.RowsEnd;

        double inset = (onTop || heading.Stays) && !horizontal
            ? ListRowGapPx
            : 0d;

        return band + 4d + inset;
    }

    private static Dictionary<string, object> Lined(string color) => new()
    {
        ["lineStyle"] = new Dictionary<string, object> { ["color"] = color },
    };

    /// <summary>
    /// A raw JavaScript null, placed where a media entry must reset a width or height to null
    /// instead of leaving an earlier value.
    /// </summary>
    private static readonly RawJs Cleared = new("null");

    /// <summary>
    /// The card's title and whether the toolbar sits above the chart and stays
    /// there on a touch setup.
    /// </summary>
    private readonly record struct Heading(
        string Title,
        bool Barred,
        bool Touch)
    {
        public bool Titled => !string.IsNullOrWhiteSpace(Title);

        /// <summary>
        /// The toolbar counts as staying above the chart only in the touch pass.
        /// </summary>
        public bool Stays => Touch && Barred;

        /// <summary>
        /// 44 px under a staying toolbar, 24 under a title or a toolbar, otherwise 4.
        /// </summary>
        public double LegendTop =>
            Stays ? UnderTheBar :
            Titled || Barred ? 24d : 4d;

        /// <summary>
        /// Unlike LegendTop, a toolbar alone does not move the plot rows down.
        /// </summary>
        public double RowsEnd =>
            Stays ? UnderTheBar : Titled ? 24d : 4d;

        /// <summary>Where the ring's own top edge has to sit.</summary>
        public double RingTop => !Stays ? 0 : UnderTheBar + 4d;

        /// <summary>
        /// Height taken by a toolbar that stays above the chart.
        /// </summary>
        private static double UnderTheBar => 44d;
    }
}
