/*
 * Turns a composed ChartSpec into an ECharts option dictionary and its JSON, along with two
 * smaller payloads: a series-only data patch and a navigator strip. Build assembles the series,
 * axes, grids, tooltip, legend, zoom and marker and band overlays. It measures pixel insets from
 * the layout constants below and adds double-underscore keys that carry those layout figures
 * beside the ECharts settings. The navigator path hashes the current trace into a key and compares
 * it with the held shipment the caller passes in, then ships the strip whole, as a tail patch, or
 * not at all. Colours depend only on the dark flag; number and date text follow the ChartLocale.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Web.Charting;

/// <summary>
/// Pure translation layer: composed ChartSpec → ECharts option tree.
///  - Time-valued X points are sent as epoch ms; numeric X / Y as plain numbers.
///  - Stacked plots get one grid and one X axis each, with linked pointers.
///  - Theme-aware axis text/lines + split lines; optional min/max.
///  - Markers, threshold bands, zoom and the navigator strip ride the same option.
/// </summary>
public static class EChartsOptionBuilder
{
    /// <summary>
    /// Most points a navigator line may lose from its held tail while still qualifying for a tail
    /// patch; losing more forces a whole strip.
    /// </summary>
    private const int PointsPerSlice = 2;
    /// <summary>
    /// Starting value of the shipment key hash that NavigatorShipment folds every painted input
    /// into via Mix.
    /// </summary>
    private const ulong Fnv = 14695981039346656037UL;
    internal const double BandTopPx = 4d;
    internal const double TitleFontPx = 13d;
    internal const double TitleRowPx = 20d;
    private const double StateMarkOffsetPx = 6d;
    private const double StateMarkWidthPx = 132d;
    private const double StateMarkGapPx = 8d;
    /// <summary>
    /// Horizontal room reserved for the state mark beside the title: 6 + 132 + 8 = 146 px.
    /// </summary>
    internal const double StateMarkRoomPx = StateMarkOffsetPx + StateMarkWidthPx + StateMarkGapPx;
    internal const double ToolbarTopPx = 1d;
    internal const double ToolbarEdgePx = 8d;
    internal const double ToolbarButtonPx = 26d;
    internal const double ToolbarButtonGapPx = 2d;
    private const double ToolbarClearancePx = 8d;
    internal const double ToolbarTouchButtonPx = 44d;
    internal const double ToolbarTouchButtonGapPx = 6d;
    internal const double LegendRowPx = 20d;
    internal const double LegendSwatchPx = 25d;
    internal const double LegendSwatchHeightPx = 14d;
    internal const double LegendSwatchGapPx = 5d;
    internal const double LegendItemGapPx = 10d;
    internal const double LegendPaddingPx = 5d;
    internal const double LegendPageIconPx = 15d;
    internal const double LegendPageIconGapPx = 5d;
    internal const double LegendSwatchStrokePx = 2d;
    internal const double LegendLeastNamePx = 24d;
    private const double LegendFontPx = 12d;
    internal const double BandGapPx = 4d;
    private const double FooterGapPx = 8d;
    internal const double StackedAxisLabelRowPx = 28d;
    internal const double ContainedAxisLabelRowPx = 8d;
    private const double AxisTitleRowPx = 20d;
    internal const double OutsideLegendRowPx = 36d;
    private const double NavigatorFloorPx = 4d;
    private const double NavigatorBarPx = 20d;
    internal const double NavigatorGripPx = 7d;
    private const double NavigatorRowPx = 39d;
    private const double AxisNameGapPx = 42d;
    private const double AxisNameRowPx = 14d;
    private const double ValueAxisInsetPx = 56d;
    private const double BareEdgeInsetPx = 18d;
    /// <summary>
    /// JavaScript formatter that swaps the first '.' for ',' in numbers, prints '-' for null and
    /// maps over arrays, so tuple values are formatted element by element.
    /// </summary>
    private const string DecimalMarkJs = "function(v){var w=function(x){return typeof x==='number'?(''+x).replace('.',','):(x==null?'-':''+x);};return Array.isArray(v)?v.map(w):w(v);}";
    internal const double MinPlotWidthPx = 64d;
    private const double TickLabelRoomPx = 35d;
    internal const double TickLabelHalfPx = 6d;
    private const double PlotBreathePx = 12d;
    private const double PlotGapPx = 24d;
    private const double MinPlotPx = 24d;
    /// <summary>
    /// These keys are not ECharts options; they ride in the same dictionary to hand layout figures
    /// (stack, title room, legend, header, navigator, markers) to whatever renders the option.
    /// </summary>
    internal const string StackKey = "__stack";
    internal const string TitleRoomKey = "__title";
    internal const string LegendKey = "__legend";
    internal const string HeaderKey = "__header";
    internal const string NavigatorKey = "__navigator";
    internal const string MarkersKey = "__markers";
    internal const string MarksHostId = "__marks";

    /// <summary>
    /// Shared serializer settings for every payload here; RawJsConverter handles the RawJs values
    /// that carry JavaScript function text instead of plain strings.
    /// </summary>
    internal static readonly JsonSerializerOptions OptionJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new RawJsConverter() },
    };

    // Trailing-edge headroom: the axis max follows the newest data plus 4 % of the span.
    private static readonly string FollowedMaxJs =
        "function(v){var s=v.max-v.min;return isFinite(s)&&s>0?v.max+s*" +
        0.04.ToString(CultureInfo.InvariantCulture) + ":v.max;}";

    /// <summary>
    /// Convenience wrapper: builds the option tree with Build and serializes it with OptionJson, so
    /// both entry points produce the same structure.
    /// </summary>
    public static string BuildOptionJson(ChartSpec spec, bool dark, ChartLocale? locale = null,
        bool stateMark = false, ChartNavigatorShipment? held = null, ChartTool toolbar = ChartTool.None)
    {
        var options = Build(spec, dark, locale, stateMark, held, toolbar);
        var json = JsonSerializer.Serialize(options, OptionJson);
        return json;
    }

    /// <summary>
    /// Order matters below: visible series come first, then the marks host series, then axes,
    /// insets, the grid measurement and finally the optional sections, several of which reuse the
    /// insets, headroom and bottom strip computed earlier.
    /// </summary>
    public static Dictionary<string, object?> Build(ChartSpec spec, bool dark, ChartLocale? locale = null, bool stateMark = false,
        ChartNavigatorShipment? held = null, ChartTool toolbar = ChartTool.None)
    {
        // A null locale falls back to ChartLocale.Invariant, so every formatter below always has a
        // locale to read.
        var loc = locale ?? ChartLocale.Invariant;
        var textColor = AxisTextInk(dark);
        var lineColor = AxisLineInk(dark);
        var splitCol = SplitLineInk(dark);

        // In absolute-time mode every X value, limit and marker position is converted from an OLE
        // Automation date to epoch milliseconds before it is sent.
        var absolute = spec.XAxis.Mode == ChartXAxisMode.AbsoluteTime;
        var plotCount = spec.PlotCount;
        // Plot 0 owns the primary axis and, when present, the secondary one;
        // each lower plot's axis follows them in index order.
        var twin = spec.SecondaryYAxis == null ? 1 : 2;
        // Hidden series are dropped entirely rather than sent with a visibility flag, so the
        // series list contains only visible ones plus the marks host.
        var series = new List<object?>();
        foreach (var s in spec.Series)
        {
            if (!s.Visible) continue;
            // An out-of-range plot index is pulled into 0..plotCount-1, so a series naming a
            // missing lower plot lands on the nearest existing one.
            var plot = Math.Clamp(s.Plot, 0, plotCount - 1);
            // yAxisIndex follows the yAxes order built later: plot 0 uses index 0, or 1 for a
            // right-side series; lower plot p uses twin + p - 1. With a secondary axis (twin = 2),
            // plot 1 maps to 2 and plot 2 to 3; without one, plot 1 maps to 1.
            var entry = new Dictionary<string, object?>
            {
                ["id"] = s.Identity,
                ["type"] = s.Type == ChartSeriesType.Bar ? "bar" : "line",
                ["name"] = s.Label,
                ["connectNulls"] = s.ConnectNulls,
                ["yAxisIndex"] = plot == 0 ? (s.YAxis == ChartYAxisSide.Right ? 1 : 0) : twin + plot - 1,
                ["data"] = SeriesData(s, absolute),
            };
            // Only stacked charts set xAxisIndex, because a single plot has one X axis and sends
            // it as an object rather than a list.
            if (plotCount > 1) entry["xAxisIndex"] = (double)plot;
            switch (s.Type)
            {
                case ChartSeriesType.Area:
                    entry["areaStyle"] = new Dictionary<string, object?> { ["opacity"] = 0.2 };
                    break;
                case ChartSeriesType.Step:
                    entry["step"] = "end";
                    break;
            }
            // Bars have no symbol setting, so showSymbol is written for line-like types only, the
            // same rule BuildSeriesPatchJson applies.
            if (s.Type != ChartSeriesType.Bar) entry["showSymbol"] = s.ShowMarkers;
            if (s.ColorHex is { } hex)
            {
                entry["itemStyle"] = new Dictionary<string, object?> { ["color"] = hex };
                if (s.Type != ChartSeriesType.Bar)
                    entry["lineStyle"] = new Dictionary<string, object?> { ["color"] = hex };
            }
            // A per-series decimal count overrides the tooltip's shared locale decimals for that
            // series only, using the same ReadingJs rule.
            if (s.Decimals is { } d)
            {
                entry["tooltip"] = new Dictionary<string, object?> { ["valueFormatter"] = new RawJs(ReadingJs(loc, d)) };
            }
            series.Add(entry);
        }

        // Markers and bands ride an empty host series of their own, so a
        // series-only patch never touches them.
        var (marks, markLevels) = ChartMarkerLabelPlacer.Place(spec);
        // The host has an empty data list so it draws nothing itself; its id MarksHostId is also
        // handed to the marker layout below.
        series.Add(new Dictionary<string, object?>
        {
            ["id"] = MarksHostId,
            ["type"] = "line",
            ["data"] = new List<object?>(),
            ["markLine"] = BuildMarkerLine(marks, spec.Markers, absolute),
            ["markArea"] = BuildMarkArea(spec.Bands, TitleInk(dark)),
        });

        // Only the bottom plot's X axis is labelled (plot == plotCount - 1); a single plot passes
        // a null grid index so no gridIndex key is written.
        var xAxes = new List<object?>(plotCount);
        for (var plot = 0; plot < plotCount; plot++)
            xAxes.Add(BuildXAxis(spec, textColor, lineColor, loc, absolute, plot == plotCount - 1, plotCount == 1 ? null : plot));

        // An axis without a declared side defaults to the left for the primary and to the right
        // for the secondary.
        var primarySide = spec.PrimaryYAxis.Side ?? ChartAxisSide.Left;
        ChartAxisSide? secondarySide = null;
        // A stacked chart places plot 0's axes in grid 0 explicitly.
        int? primaryGrid = plotCount == 1 ? null : 0;
        var yAxes = new List<object?>
        {
            BuildYAxis(spec.PrimaryYAxis, textColor, lineColor, splitCol, loc, primarySide, gridIndex: primaryGrid),
        };
        // secondarySide stays null when there is no secondary axis, which later makes NarrowFrames
        // return null and StackEdgeInset count one ruler.
        if (spec.SecondaryYAxis is { } secondary)
        {
            var side = secondary.Side ?? ChartAxisSide.Right;
            secondarySide = side;
            // A secondary axis sharing the primary's side is offset by one value-axis gutter.
            yAxes.Add(BuildYAxis(secondary, textColor, lineColor, splitCol, loc, side, side == primarySide, primaryGrid));
        }
        // Lower plots' Y axes are appended after plot 0's one or two, matching the yAxisIndex
        // arithmetic used for the series; lower plot i goes into grid i + 1.
        for (var lower = 0; lower < spec.LowerPlots.Count; lower++)
        {
            var lowerAxis = spec.LowerPlots[lower].YAxis;
            yAxes.Add(BuildYAxis(lowerAxis, textColor, lineColor, splitCol, loc, lowerAxis.Side ?? ChartAxisSide.Left, false, lower + 1));
        }

        // Rulers feed EdgeInset and NarrowFrames: each entry records its side, whether it carries
        // a name label, and whether it claims tick-label room (always true in the wide layout).
        var rulers = new List<(ChartAxisSide Side, bool Labelled, bool Wants)>
        {
            (primarySide, spec.PrimaryYAxis.ComposedLabel != null, true),
        };
        if (secondarySide is { } twinSide)
            rulers.Add((twinSide, spec.SecondaryYAxis?.ComposedLabel != null, true));

        // A single plot measures insets from its rulers and labels; a stack gives one 56 px gutter
        // per ruler on an edge and widens each edge to fit every lower plot's own ruler.
        double left, right;
        if (plotCount == 1)
        {
            left = EdgeInset(ChartAxisSide.Left, rulers);
            right = EdgeInset(ChartAxisSide.Right, rulers);
        }
        else
        {
            // Example: primary left and secondary right give left 56 and right 56; a lower plot on
            // the left keeps left at max(56, 56) = 56.
            left = StackEdgeInset(ChartAxisSide.Left, primarySide, secondarySide);
            right = StackEdgeInset(ChartAxisSide.Right, primarySide, secondarySide);
            foreach (var lower in spec.LowerPlots)
            {
                // A lower plot's own ruler takes one value-axis slot on its side.
                var side = lower.YAxis.Side ?? ChartAxisSide.Left;
                left = Math.Max(left, StackEdgeInset(ChartAxisSide.Left, side, null));
                right = Math.Max(right, StackEdgeInset(ChartAxisSide.Right, side, null));
            }
        }

        // ── measure the plot ──
        var toolbarRoom = ToolbarRoomPx(toolbar);
        // Something is drawn over the header row when a state mark is shown or any toolbar button
        // is present; this shifts the inside legend and the grid top.
        var drawn = stateMark || toolbarRoom > 0;
        // Headroom includes one row per marker label level; the marker layout below is instead
        // given the top for zero levels, the base the rows stack on.
        var headroom = GridTop(spec, drawn, markLevels);

        // Item1 is the grid's bottom reserve and Item2 the outside legend's bottom offset; the
        // navigator row is reserved only in Influence zoom mode.
        var gridBottomStrip = BottomStrip(spec.Legend, gridContainsLabels: plotCount == 1,
            axisTitle: spec.XAxis.ComposedLabel != null,
            navigator: spec.Zoom == ChartZoomMode.Influence);

        // The grid and xAxis are sent as single objects for one plot and as lists for a stack;
        // yAxis is always a list.
        var option = new Dictionary<string, object?>
        {
            ["animation"] = spec.Animate,
            ["darkMode"] = dark,
            ["grid"] = plotCount == 1 ? Grid(left, right, headroom, gridBottomStrip.Item1) : (object)BuildGrids(plotCount, left, right),
            ["tooltip"] = Tooltip(spec, loc, absolute),
            ["xAxis"] = plotCount == 1 ? xAxes[0] : xAxes,
            ["yAxis"] = yAxes,
            ["series"] = series,
        };

        // Width-dependent media frames are built only for a single plot, and only when a secondary
        // axis exists.
        if (plotCount == 1)
        {
            var media = NarrowFrames(spec, rulers, primarySide, secondarySide, left, right);
            if (media != null) option["media"] = media;
        }

        if (plotCount > 1)
        {
            // The crosshair reads every plot's X together.
            option["axisPointer"] = new Dictionary<string, object?> { ["link"] = new List<object?> { new Dictionary<string, object?> { ["xAxisIndex"] = "all" } } };
            // Stacked grids carry no vertical placement of their own; StackLayout supplies the
            // top, bottom, gap, minimum height and shares from which plot heights are derived.
            option[StackKey] = StackLayout(spec, headroom, gridBottomStrip.Item1);
        }

        // Marker label layout is sent only when the placer produced at least one placement.
        if (marks.Count > 0)
            option[MarkersKey] = ChartMarkerLabelPlacer.Layout(marks, markLevels, MarksHostId, GridTop(spec, drawn, 0));

        // TouchLift is non-zero only when touch toolbar buttons are present; with an untitled
        // chart whose legend sits in the top band it is 4 + 20 - 4 = 20 px.
        var touch = TouchLift(spec, toolbar, drawn);
        if (touch > 0)
            option[HeaderKey] = new Dictionary<string, object?> { ["touch"] = touch };

        // Whitespace-only titles count as absent, matching the check InsideLegendTop uses for
        // placing the legend.
        if (!string.IsNullOrWhiteSpace(spec.Title))
        {
            option["title"] = new Dictionary<string, object?>
            {
                ["text"] = spec.Title,
                ["left"] = "center",
                ["top"] = BandTopPx,
                ["padding"] = 0,
                ["textStyle"] = new Dictionary<string, object?> { ["color"] = TitleInk(dark), ["fontSize"] = TitleFontPx },
            };
            // The title room lists only positive widths, so an untitled chart with no mark or
            // toolbar gets no title room key at all.
            option[TitleRoomKey] = TitleRoom(stateMark ? StateMarkRoomPx : 0, toolbarRoom, ToolbarTouchRoomPx(toolbar));
        }

        // The legend is a scrolling row centred horizontally; outside legends sit at the bottom
        // offset from BottomStrip, inside ones at the top InsideLegendTop gives.
        if (spec.Legend != ChartLegendPlacement.Hidden)
        {
            var legend = new Dictionary<string, object?>
            {
                ["show"] = true,
                ["type"] = "scroll",
                ["left"] = "center",
                ["width"] = null,
                ["itemWidth"] = LegendSwatchPx,
                ["itemHeight"] = LegendSwatchHeightPx,
                ["itemGap"] = LegendItemGapPx,
                ["padding"] = LegendPaddingPx,
                ["pageIconSize"] = LegendPageIconPx,
                ["pageButtonItemGap"] = LegendPageIconGapPx,
                ["pageButtonGap"] = null,
                ["textStyle"] = new Dictionary<string, object?> { ["color"] = textColor, ["width"] = null, ["overflow"] = null },
                ["tooltip"] = new Dictionary<string, object?> { ["show"] = false },
                ["pageTextStyle"] = new Dictionary<string, object?> { ["color"] = textColor },
                ["pageIconColor"] = textColor,
                ["pageIconInactiveColor"] = lineColor,
            };
            // Item2 of the bottom strip places the outside legend above the navigator row when one
            // is reserved: 39 + 8 = 47 px, otherwise 8 px.
            if (spec.Legend == ChartLegendPlacement.Outside)
                legend["bottom"] = gridBottomStrip.Item2;
            else
                legend["top"] = InsideLegendTop(spec, drawn);

            option["legend"] = legend;
            // The legend metrics repeat the constants used above and add the touch toolbar width
            // when the touch bar would overlap an inside legend row.
            option[LegendKey] = LegendRow(LegendTouchRoom(spec, toolbar, drawn));
        }

        // Zoom and toolbox settings are added after the rest, since they need the plot count to
        // address every X axis.
        ApplyInteractivity(option, spec.Zoom, plotCount);

        // The navigator key is added only when something must change on the page: a new, patched
        // or cleared strip.
        var navigator = Navigator(spec, dark, held);
        if (navigator != null)
            option[NavigatorKey] = navigator;
        return option;
    }

    // ── navigator shipping ──
    // A whole strip ships only when it changed, a small tail patch while the
    // walk keeps its shape, and nothing while the key is unchanged.

    /// <summary>
    /// The walked trace in content space. Null when the strip has no walk to
    /// show: no height is reserved and nothing is drawn.
    /// </summary>
    public static ChartNavigatorShipment? NavigatorShipment(ChartSpec spec, bool dark)
    {
        // A null spec throws here rather than failing later on property access.
        ArgumentNullException.ThrowIfNull(spec);
        // Only Influence zoom with at least one trace line has a strip; any other case returns
        // null, which Navigator treats as no strip.
        if (spec.Zoom != ChartZoomMode.Influence || spec.NavigatorTrace.Count == 0) return null;
        // The extent is part of the key, so a changed range alters the key even when the lines are
        // the same.
        var (from, to) = BarExtent(spec);
        var ink = AxisTextInk(dark);
        // FNV over everything that can change the paint.
        var key = Mix(Mix(Mix(Fnv, ink), from), to);
        // Each line folds in its series, colour, usable point count and every X and Y bit pattern,
        // so any change to a single point gives a different key.
        foreach (var walk in spec.NavigatorTrace)
        {
            // Lines with unequal X and Y lengths use only the shorter length, here and wherever
            // points are read.
            var count = Math.Min(walk.Xs.Count, walk.Ys.Count);
            key = Mix(Mix(Mix(key, walk.Series), walk.ColorHex), (ulong)count);
            for (var point = 0; point < count; point++)
                key = Mix(Mix(key, walk.Xs[point]), walk.Ys[point]);
        }
        // The key is the hash in invariant digits; Lines keeps the spec's own trace list, which
        // Tail later compares point by point.
        return new ChartNavigatorShipment
        {
            Key = key.ToString(CultureInfo.InvariantCulture),
            Ink = ink,
            From = from,
            To = to,
            Lines = spec.NavigatorTrace,
        };
    }

    // now → the strip this paint owns (null = leave it alone); held → what
    // is on the page. A removal ships an empty strip.
    private static Dictionary<string, object?>? Navigator(ChartSpec spec, bool dark, ChartNavigatorShipment? held)
    {
        // Cases: no strip now and none held → leave alone; none now but one held → ship an empty
        // strip; one now and none held → ship whole; same key → nothing; otherwise try a tail
        // patch, falling back to a whole strip.
        var now = NavigatorShipment(spec, dark);
        // Clearing sends the empty key and no lines.
        if (now is null)
            return held is null ? null : Cleared(dark);
        if (held is null) return Whole(now);
        if (held.Key == now.Key) return null;   // same walk: nothing to move
        return Tail(held, now) ?? Whole(now);
    }

    /// <summary>
    /// A whole strip sends every line's points from index 0, each normalised to 0..1 shares of the
    /// strip width and of the line's own Y range.
    /// </summary>
    private static Dictionary<string, object?> Whole(ChartNavigatorShipment now)
    {
        var lines = new List<object?>(now.Lines.Count);
        foreach (var line in now.Lines)
        {
            var count = Math.Min(line.Xs.Count, line.Ys.Count);
            // Swing returns lowest and highest; highest minus lowest is the Y height that Points
            // divides by.
            var (lowest, swing) = Swing(line, count);
            lines.Add(new Dictionary<string, object?>
            {
                ["id"] = line.Series,
                ["color"] = line.ColorHex,
                ["points"] = Points(line, 0, count, now, lowest, swing - lowest),
            });
        }
        // Strip also fixes the bar's bottom and height, the same 11 and 20 px that
        // ApplyInteractivity gives the slider.
        return Strip(now.Key, now.Ink, lines);
    }

    /// <summary>
    /// An empty key marks the cleared state; it never equals a key from NavigatorShipment, which is
    /// always a digit string.
    /// </summary>
    private static Dictionary<string, object?> Cleared(bool dark)
        => Strip(string.Empty, AxisTextInk(dark), []);

    /// <summary>
    /// Bottom 11 px and height NavigatorBarPx match the slider dataZoom, so the strip overlays the
    /// slider's track.
    /// </summary>
    private static Dictionary<string, object?> Strip(string key, string ink, List<object?> lines) => new()
    {
        ["key"] = key,
        ["bottom"] = 11d,
        ["height"] = NavigatorBarPx,
        ["ink"] = ink,
        ["lines"] = lines,
    };

    // null means ship whole: the walk no longer extends the held one, or
    // something the tail relies on did not survive.
    private static Dictionary<string, object?>? Tail(ChartNavigatorShipment held, ChartNavigatorShipment now)
    {
        // Both the held and the new strip must have a finite, positive width, because Rebase
        // divides by the new span.
        var was = held.To - held.From;
        var span = now.To - now.From;
        // Any change of ink or line count, or a degenerate extent, ships the whole strip.
        if (held.Ink != now.Ink || held.Lines.Count != now.Lines.Count
            || !double.IsFinite(was) || was <= 0 || !double.IsFinite(span) || span <= 0) return null;
        var lines = new List<object?>(now.Lines.Count);
        for (var at = 0; at < now.Lines.Count; at++)
        {
            var before = held.Lines[at];
            var line = now.Lines[at];
            if (before.Series != line.Series || before.ColorHex != line.ColorHex) return null;
            // count is the held line's usable length, after the new one's; only the agreeing
            // prefix is reused.
            var count = Math.Min(before.Xs.Count, before.Ys.Count);
            var after = Math.Min(line.Xs.Count, line.Ys.Count);
            // Example: a held line of 10 points agreeing with the new line on its first 9 keeps 9,
            // drops 1 (≤ 2) and ships only points from index 9 onward.
            var keep = Prefix(before, line, Math.Min(count, after));
            // A line sharing no leading point, or losing more than PointsPerSlice held points past
            // the agreed prefix, cannot be patched.
            if (keep == 0 || count - keep > PointsPerSlice) return null;
            var (lowestWas, swingWas) = Swing(before, count);
            var (lowest, swing) = Swing(line, after);
            // rise and fall are the held and new Y heights (highest minus lowest).
            var rise = swingWas - lowestWas;
            var fall = swing - lowest;
            // A flat line is drawn at level 0.5, so moving between flat and non-flat cannot be
            // expressed by rescaling kept points.
            if (rise > 0 != fall > 0) return null;   // the line turned flat or un-flat
            var entry = new Dictionary<string, object?>
            {
                ["id"] = line.Series,
                ["keep"] = keep,
                ["points"] = Points(line, keep, after, now, lowest, fall),
            };
            // up rescales the kept points' Y levels when the line's Y range moved; it is omitted
            // when the range is unchanged.
            if (Rebase(lowestWas, rise, lowest, fall) is { } up) entry["up"] = up;
            lines.Add(entry);
        }
        // base names the held key the patch extends, key the strip the result becomes.
        var tail = new Dictionary<string, object?> { ["key"] = now.Key, ["base"] = held.Key, ["lines"] = lines };
        // across rescales kept X fractions when the strip extent changed. Example: held 0..100,
        // now 10..110 gives [1, -0.1], so a kept fraction 0.25 becomes 0.25 × 1 - 0.1 = 0.15, the
        // same X in the new extent.
        if (Rebase(held.From, was, now.From, span) is { } across) tail["across"] = across;
        return tail;
    }

    // Leading points the two shipments agree on.
    private static int Prefix(ChartNavigatorLine before, ChartNavigatorLine line, int count)
    {
        // Comparison uses Equals, so two NaN values count as equal and a NaN position does not end
        // the prefix.
        var same = 0;
        while (same < count
            && before.Xs[same].Equals(line.Xs[same])
            && before.Ys[same].Equals(line.Ys[same])) same++;
        return same;
    }

    // [ratio, offset] mapping a (was, wasSpan) box onto (now, span), or null
    // when the box is unchanged or the new span is empty.
    private static double[]? Rebase(double was, double wasSpan, double now, double span)
        => span > 0 && (!was.Equals(now) || !wasSpan.Equals(span))
            ? [wasSpan / span, (was - now) / span]
            : null;

    /// <summary>
    /// Points covers indices from..to-1 of one line and emits [xShare, yShare] pairs, with null for
    /// anything that cannot be placed.
    /// </summary>
    private static List<object[]> Points(ChartNavigatorLine line, int from, int to, ChartNavigatorShipment strip,
        double lowest, double swing)
    {
        // Widths come from the strip, not the line, so every line shares one X scale.
        var width = strip.To - strip.From;
        var points = new List<object[]>(Math.Max(0, to - from));
        for (var at = from; at < to; at++)
        {
            var x = line.Xs[at];
            var y = line.Ys[at];
            // X outside the strip extent, non-finite, or on a zero-width strip becomes null rather
            // than clamped. Example: extent 0..100 and x = 25 give 0.25.
            var fraction = double.IsFinite(x) && width > 0 && x >= strip.From && x <= strip.To
                ? Share((x - strip.From) / width)
                : double.NaN;
            // Y is normalised against the line's own range: lowest 2, height 8 and y = 6 give 0.5;
            // a flat line (height 0) sits at 0.5.
            var level = double.IsFinite(y) ? Share(swing > 0 ? (y - lowest) / swing : 0.5) : double.NaN;
            // Each pair is an object array so null can stand in for a missing share.
            points.Add(
            [
                double.IsNaN(fraction) ? null : fraction,
                double.IsNaN(level) ? null : level,
            ]);
        }
        return points;
    }

    // The strip's own X extent: the finite extent of the lines, passed through
    // the axis's trailing-edge policy, then overridden by the declared limits.
    private static (double From, double To) BarExtent(ChartSpec spec)
    {
        // Starting from +∞ and -∞ means a trace with no finite X still yields that inverted range,
        // which Followed receives unchanged.
        var from = double.PositiveInfinity;
        var to = double.NegativeInfinity;
        foreach (var line in spec.NavigatorTrace)
            foreach (var x in line.Xs)
                if (double.IsFinite(x)) { from = Math.Min(from, x); to = Math.Max(to, x); }
        (from, to) = spec.XAxis.Followed(from, to);
        // Declared finite limits replace the measured ends one at a time; a non-finite limit keeps
        // the computed end.
        if (spec.XAxis.Limits is { } limits)
        {
            from = double.IsFinite(limits.Item1) ? limits.Item1 : from;
            to = double.IsFinite(limits.Item2) ? limits.Item2 : to;
        }
        return (from, to);
    }

    /// <summary>
    /// Non-finite Y values are skipped; if none are finite, lowest stays +∞ and highest -∞, so the
    /// height is never positive.
    /// </summary>
    private static (double Lowest, double Highest) Swing(ChartNavigatorLine line, int count)
    {
        var lowest = double.PositiveInfinity;
        var highest = double.NegativeInfinity;
        for (var at = 0; at < count; at++)
        {
            var y = line.Ys[at];
            if (!double.IsFinite(y)) continue;
            lowest = Math.Min(lowest, y);
            highest = Math.Max(highest, y);
        }
        return (lowest, highest);
    }

    // A 0..1 share of the strip, rounded to 4 decimals to keep the option small.
    private static double Share(double value)
        => Math.Round(Math.Clamp(value, 0, 1), 4);

    // FNV-1a over exactly what the shipment key must cover.
    private static ulong Mix(ulong hash, ulong value) => (hash ^ value) * 1099511628211UL;
    /// <summary>
    /// A double is mixed through its exact bit pattern, so -0.0 and 0.0, or different NaN payloads,
    /// hash differently.
    /// </summary>
    private static ulong Mix(ulong hash, double value) => Mix(hash, (ulong)BitConverter.DoubleToInt64Bits(value));
    /// <summary>
    /// Strings are mixed as their length followed by each UTF-16 code unit; null and empty both mix
    /// a zero length and no characters.
    /// </summary>
    private static ulong Mix(ulong hash, string? value)
    {
        // Folding in the length first keeps concatenations apart, so ("ab","c") and ("a","bc") mix
        // differently in sequence.
        hash = Mix(hash, (ulong)(value?.Length ?? 0));
        var text = value ?? string.Empty;
        for (var at = 0; at < text.Length; at++) hash = Mix(hash, text[at]);
        return hash;
    }

    /// <summary>
    /// Series-only patch addressed by id: carries each series' data (and its
    /// marker visibility), leaving every other option intact on merge.
    /// </summary>
    public static string BuildSeriesPatchJson(IReadOnlyList<ChartSeriesSpec> series, bool absolute)
    {
        // absolute must match the X mode the full option was built with, since it decides whether
        // X is sent as epoch milliseconds or as raw numbers.
        var list = new List<object?>(series.Count);
        foreach (var s in series)
        {
            // Entries carry only id, data and showSymbol, so merging by id leaves styles, axes and
            // the marks host series as they are.
            var entry = new Dictionary<string, object?> { ["id"] = s.Identity, ["data"] = SeriesData(s, absolute) };
            if (s.Type != ChartSeriesType.Bar) entry["showSymbol"] = s.ShowMarkers;
            list.Add(entry);
        }
        return JsonSerializer.Serialize(new Dictionary<string, object?> { ["series"] = list }, OptionJson);
    }

    // [x, y] pairs; non-finite values travel as null.
    private static List<object[]> SeriesData(ChartSeriesSpec s, bool absolute)
    {
        // The shorter of the X and Y lists sets the point count, so trailing unpaired values are
        // ignored.
        var count = Math.Min(s.Xs.Count, s.Ys.Count);
        var data = new List<object[]>(count);
        for (var i = 0; i < count; i++)
        {
            var y = s.Ys[i];
            var rawX = s.Xs[i];
            // Non-finite X or Y is sent as null in its slot, which ECharts treats as a missing
            // value, bridged only where connectNulls is set.
            object? x = double.IsFinite(rawX) ? (absolute ? OaDateToEpochMs(rawX) : rawX) : null;
            data.Add(new object[] { x, double.IsFinite(y) ? y : null });
        }
        return data;
    }

    /// <summary>
    /// Zero or negative widths leave their key out, so the dictionary may be empty.
    /// </summary>
    internal static Dictionary<string, object?> TitleRoom(double mark, double bar, double touch)
    {
        var room = new Dictionary<string, object?>();
        if (mark > 0) room["left"] = mark;
        if (bar > 0) room["bar"] = bar;
        if (touch > 0) room["touch"] = touch;
        return room;
    }

    /// <summary>
    /// Example: three shown tools give 8 + 3 × 26 + 2 × 2 + 8 = 98 px; the touch variant gives 8 +
    /// 132 + 12 + 8 = 160 px.
    /// </summary>
    internal static double ToolbarRoomPx(ChartTool toolbar) => BarRoom(toolbar, ToolbarButtonPx, ToolbarButtonGapPx);
    internal static double ToolbarTouchRoomPx(ChartTool toolbar) => BarRoom(toolbar, ToolbarTouchButtonPx, ToolbarTouchButtonGapPx);

    // The toolbar row: edge, the shown buttons with their gaps, edge.
    private static double BarRoom(ChartTool toolbar, double button, double gap)
    {
        // Counts the ordered tools that the flags include; a tool missing from
        // ChartToolset.Ordered takes no room.
        var shown = ChartToolset.Ordered.Count(tool => ChartToolset.Has(toolbar, tool));
        // No shown tools means no toolbar and zero room, not just the two edges.
        return shown == 0 ? 0 : ToolbarEdgePx + shown * button + (shown - 1) * gap + ToolbarEdgePx;
    }

    // An inside legend whose row the touch toolbar would overlap reserves the toolbar's width.
    private static double LegendTouchRoom(ChartSpec spec, ChartTool toolbar, bool drawnOver)
        => spec.Legend == ChartLegendPlacement.Inside
            && ToolbarTopPx + ToolbarTouchButtonPx > InsideLegendTop(spec, drawnOver) + LegendPaddingPx
            ? ToolbarTouchRoomPx(toolbar)
            : 0;

    // With a touch toolbar the header is lifted by the remainder of the title lane.
    private static double TouchLift(ChartSpec spec, ChartTool toolbar, bool drawnOver)
        => ToolbarTouchRoomPx(toolbar) > 0
            ? BandTopPx + TitleRowPx - InsideLegendTop(spec, drawnOver)
            : 0;

    // ---- derived chrome ink ----
    internal static string AxisTextInk(bool dark) => dark ? "#a0a0a0" : "#6b6b6b";
    /// <summary>
    /// Structural ink for axis lines and the inactive legend page icon.
    /// </summary>
    internal static string AxisLineInk(bool dark) => dark ? "#3a3a3a" : "#dcdcdc";
    internal static string SplitLineInk(bool dark) => dark ? "rgba(255,255,255,0.06)" : "rgba(0,0,0,0.06)";
    internal static string TitleInk(bool dark) => dark ? "#f3f3f3" : "#1a1a1a";

    /// <summary>
    /// Axis rule: onZero=false so the axis line stays at the plot edge,
    /// drawn in the structural ink.
    /// </summary>
    private static Dictionary<string, object?> Rule(string ink) => new()
    {
        ["show"] = true,
        ["onZero"] = false,
        ["lineStyle"] = new Dictionary<string, object?> { ["color"] = ink },
    };

    /// <summary>No ruler on an edge → the bare inset; one → a value-axis gutter if labelled; more → wider.</summary>
    private static double EdgeInset(ChartAxisSide edge, List<(ChartAxisSide Side, bool Labelled, bool Wants)> rulers)
    {
        // claimed counts rulers on this edge that are labelled or want tick room; labelled ends up
        // reflecting the last such ruler seen.
        var claimed = 0;
        var labelled = false;
        foreach (var ruler in rulers)
        {
            // A ruler with neither a name label nor a wish for tick room does not occupy its edge;
            // only narrow frames produce such rulers.
            if (ruler.Side != edge || (!ruler.Labelled && !ruler.Wants)) continue;
            claimed++;
            labelled = ruler.Labelled;
        }
        // Example: one labelled ruler gives 56 px, one unlabelled gives 18, two with the last
        // labelled give 112, two with the last unlabelled give 56.
        return claimed switch
        {
            0 => BareEdgeInsetPx,
            1 => labelled ? ValueAxisInsetPx : BareEdgeInsetPx,
            _ => ValueAxisInsetPx + (labelled ? ValueAxisInsetPx : 0),
        };
    }

    // In a stack each ruler on an edge takes one value-axis gutter; a bare
    // edge keeps the short inset.
    private static double StackEdgeInset(ChartAxisSide edge, ChartAxisSide primary, ChartAxisSide? secondary)
    {
        // Example: primary and secondary both on the left give left 112 and right 18.
        var claimed = (primary == edge ? 1 : 0) + (secondary == edge ? 1 : 0);
        return claimed > 0 ? claimed * ValueAxisInsetPx : BareEdgeInsetPx;
    }

    // With a secondary axis, narrow containers hide the secondary's numbers
    // and shrink the gutters; the unqueried frame restores the wide layout.
    private static List<object?>? NarrowFrames(ChartSpec spec, List<(ChartAxisSide Side, bool Labelled, bool Wants)> rulers,
        ChartAxisSide primarySide, ChartAxisSide? secondarySide, double left, double right)
    {
        // Without a secondary axis there is nothing to hide, so no media frames are emitted.
        if (secondarySide is not ChartAxisSide side) return null;
        var secondaryLabelled = spec.SecondaryYAxis?.ComposedLabel != null;
        // A shared side offsets the secondary axis past the primary.
        var shared = side == primarySide;
        // The narrow layout keeps the primary ruler unchanged but lets the secondary claim its
        // edge only if it has a name label, since its numbers are hidden.
        var narrowRulers = new List<(ChartAxisSide Side, bool Labelled, bool Wants)>
        {
            rulers[0],
            (side, secondaryLabelled, false),
        };

        // Two frames: a maxWidth query for narrow containers and an unqueried frame that restores
        // the wide layout.
        var frames = new List<object?>(2);
        // Example: insets 56 and 56 with two rulers wanting tick room give 56 + 56 + 2 × 35 + 64 =
        // 246 px as the narrow threshold.
        var floor = FrameWidth(left, right, rulers);
        var narrowLeft = EdgeInset(ChartAxisSide.Left, narrowRulers);
        var narrowRight = EdgeInset(ChartAxisSide.Right, narrowRulers);
        // A secondary sharing the primary's side keeps a 56 px offset in the narrow frame only
        // while it still has a name label; otherwise it collapses onto the primary.
        frames.Add(NarrowQuery(floor, NarrowFrame(narrowLeft, narrowRight, false,
            shared ? secondaryLabelled ? ValueAxisInsetPx : 0 : null)));
        // The wide frame restores numbered labels, the full insets and, for a shared side, the 56
        // px offset.
        frames.Add(new Dictionary<string, object?>
        {
            ["option"] = NarrowFrame(left, right, true, shared ? ValueAxisInsetPx : null),
        });
        return frames;
    }

    // The width below which the narrow frame applies.
    private static double FrameWidth(double left, double right, List<(ChartAxisSide Side, bool Labelled, bool Wants)> rulers)
        => left + right + rulers.Count(ruler => ruler.Wants) * TickLabelRoomPx + MinPlotWidthPx;

    /// <summary>
    /// maxWidth makes the frame apply only when the chart container is at most that wide.
    /// </summary>
    private static Dictionary<string, object?> NarrowQuery(double width, Dictionary<string, object?> frame)
        => new() { ["query"] = new Dictionary<string, object?> { ["maxWidth"] = width }, ["option"] = frame };

    // The primary y axis is left untouched; the secondary's labels and offset follow the frame.
    private static Dictionary<string, object?> NarrowFrame(double left, double right, bool numbered, double? offset)
    {
        // Only the secondary y axis gets settings; the empty first entry leaves the primary as
        // built.
        var secondary = new Dictionary<string, object?>
        {
            ["axisLabel"] = new Dictionary<string, object?> { ["show"] = numbered },
        };
        // A null offset writes no offset key, leaving the axis offset as set in the base option.
        if (offset is { } arm) secondary["offset"] = arm;
        return new()
        {
            ["grid"] = new Dictionary<string, object?> { ["left"] = left, ["right"] = right },
            ["yAxis"] = new List<object?> { new Dictionary<string, object?>(), secondary },
        };
    }

    /// <summary>
    /// A single plot lets ECharts fit axis labels inside the grid, which is why BottomStrip
    /// reserves only 8 px for them in that case.
    /// </summary>
    private static Dictionary<string, object?> Grid(double left, double right, double top, double bottom) => new()
    {
        ["left"] = left,
        ["right"] = right,
        ["top"] = top,
        ["bottom"] = bottom,
        ["containLabel"] = true,
    };

    // Stacked grids share the horizontal insets; their vertical placement
    // comes from the stack layout.
    private static List<object?> BuildGrids(int plots, double left, double right)
    {
        // Stacked grids set containLabel false, so label room comes from the insets and the 28 px
        // stacked label row.
        var list = new List<object?>(plots);
        for (var plot = 0; plot < plots; plot++)
            list.Add(new Dictionary<string, object?>
            {
                ["left"] = left,
                ["right"] = right,
                ["containLabel"] = false,
            });
        return list;
    }

    // Shares per plot (plot 0 at 1), the gap, the minimum plot height and,
    // per y axis, the band whose name it carries (-1 when unnamed).
    private static Dictionary<string, object?> StackLayout(ChartSpec spec, double top, double bottom)
    {
        // Plot 0's share is fixed at 1; each lower plot contributes its own Share relative to it.
        var shares = new List<object?>(spec.PlotCount) { 1d };
        foreach (var lower in spec.LowerPlots) shares.Add(lower.Share);
        // names has one entry per Y axis, in yAxes order: the primary, the secondary if present,
        // then each lower plot.
        var names = new List<object?>(spec.PlotCount + 1) { LabelBand(spec.PrimaryYAxis, 0) };
        if (spec.SecondaryYAxis is { } twin) names.Add(LabelBand(twin, 0));
        for (var lower = 0; lower < spec.LowerPlots.Count; lower++) names.Add(LabelBand(spec.LowerPlots[lower].YAxis, lower + 1));
        return new Dictionary<string, object?>
        {
            ["top"] = top,
            ["bottom"] = bottom,
            ["gap"] = PlotGapPx,
            ["min"] = MinPlotPx,
            ["shares"] = shares,
            ["names"] = names,
        };
    }

    /// <summary>
    /// The band is boxed as a double, matching the other numbers in the option; -1 means the axis
    /// has no name label.
    /// </summary>
    internal static object LabelBand(ChartYAxisSpec? axis, int band)
        => (double)(axis?.ComposedLabel == null ? -1 : band);

    private static Dictionary<string, object?> Tooltip(ChartSpec spec, ChartLocale loc, bool absolute)
    {
        // The tooltip box itself is not shown; its axis trigger and formatters still configure the
        // axis pointer.
        var tooltip = new Dictionary<string, object?>
        {
            ["show"] = false,
            ["trigger"] = "axis",
            ["confine"] = true,
            ["valueFormatter"] = new RawJs(ReadingJs(loc, loc.DecimalPlaces)),   // one rule, shared with BuildYAxis
        };
        // Plain numeric X axes get no custom pointer label and keep ECharts' default.
        if (PointerLabel(spec, loc, absolute) is RawJs pointer)
            tooltip["axisPointer"] = new Dictionary<string, object?>
            {
                ["label"] = new Dictionary<string, object?> { ["formatter"] = pointer },
            };
        return tooltip;
    }

    // The axis-pointer label: DateTime formats the instant in the user's
    // date/time order, Duration appends " s", plain numeric axes keep the default.
    private static RawJs? PointerLabel(ChartSpec spec, ChartLocale loc, bool absolute)
    {
        // instant is the JavaScript expression for the X-side pointer text; it uses
        // echarts.format.formatTime when that exists and falls back to the raw value.
        string instant;
        if (absolute)
            instant = "(e&&e.format?e.format.formatTime('" + PointerTimeFormat(loc, spec.XAxis.AbsoluteFormat) + "',v)" +
                ":''+v)";
        else if (spec.XAxis.Mode == ChartXAxisMode.RelativeTime)
            instant = Localized(loc, "v") + "+' s'";
        else return null;
        // Example of the rounding: 12.34567 becomes 12.346 (three decimals at 1 or above),
        // 0.000123456 becomes 0.0001235 (four significant digits).
        return new RawJs("function(p){var e=window.echarts;var v=p.value;" +
            // Trim the float noise of the pixel-to-value conversion.
            "if(typeof v==='number'){v=Math.abs(v)>=1?Math.round(v*1000)/1000:Number(v.toPrecision(4));}" +
            "return p.axisDimension==='y'?" + Localized(loc, "v") + ":(" + instant + ");}");
    }

    // Numeric text in the locale's decimal mark.
    private static string Localized(ChartLocale loc, string value) => loc.CommaDecimal
        ? "(" + DecimalMarkJs + ")(" + value + ")"
        : "(" + value + "==null?'-':''+" + value + ")";

    /// <summary>
    /// The pointer's instant in the user's own date order and clock.
    /// </summary>
    private static string PointerTimeFormat(ChartLocale loc, ChartAbsoluteTimeFormat format)
    {
        // Twelve-hour clocks add the meridiem token {A}; both clocks include seconds.
        var clock = loc.TimeFormat == TimeFormat.TwelveHour ? "{hh}:{mm}:{ss} {A}" : "{HH}:{mm}:{ss}";
        if (format == ChartAbsoluteTimeFormat.TimeOnly) return clock;
        // Date order follows the locale; any order other than month-first or year-first falls to
        // day/month/year.
        var date = loc.DateFormat switch
        {
            DateFormat.MonthDayYear => "{MM}/{dd}/{yyyy}",
            DateFormat.YearMonthDay => "{yyyy}-{MM}-{dd}",
            _ => "{dd}/{MM}/{yyyy}",
        };
        return date + " " + clock;
    }

    /// <summary>
    /// Point-decimal locales get no Y label formatter, so ECharts' default number text stays.
    /// </summary>
    private static RawJs? DecimalMark(ChartLocale loc)
        => loc.CommaDecimal ? new RawJs(DecimalMarkJs) : null;

    // The reading rule shared by tooltip and per-series formatters.
    private static string ReadingJs(ChartLocale loc, int decimals)
    {
        // Decimals are clamped to 0..15 before reaching toFixed; example: 2 decimals with a comma
        // locale turn 3.14159 into "3,14".
        var digits = Math.Clamp(decimals, 0, 15).ToString(CultureInfo.InvariantCulture);
        var replace = loc.CommaDecimal ? ".replace('.',',')" : string.Empty;
        // Non-finite numbers are not passed to toFixed; null prints '-', other values print as
        // text, and arrays are formatted element by element.
        return "function(v){var w=function(x){return typeof x==='number'&&isFinite(x)?x.toFixed(" + digits + ")" + replace +
            ":(x==null?'-':''+x);};return Array.isArray(v)?v.map(w):w(v);}";
    }

    /// <summary>
    /// Sends the legend metrics in use so layout code sizing the legend row works from the same
    /// numbers.
    /// </summary>
    private static Dictionary<string, object?> LegendRow(double touchBar)
    {
        var row = new Dictionary<string, object?>
        {
            ["swatch"] = LegendSwatchPx, ["stroke"] = LegendSwatchStrokePx, ["swatchGap"] = LegendSwatchGapPx,
            ["gap"] = LegendItemGapPx, ["pad"] = LegendPaddingPx, ["icon"] = LegendPageIconPx,
            ["iconGap"] = LegendPageIconGapPx, ["least"] = LegendLeastNamePx, ["size"] = LegendFontPx,
        };
        // bar appears only when a touch toolbar overlaps an inside legend row.
        if (touchBar > 0) row["bar"] = touchBar;
        return row;
    }

    // An untitled chart keeps the legend at the top band unless an inside
    // legend shares the row with something drawn; otherwise it sits below the title row.
    private static double InsideLegendTop(ChartSpec spec, bool drawnOver)
        => string.IsNullOrWhiteSpace(spec.Title) && (!drawnOver || spec.Legend != ChartLegendPlacement.Inside)
            ? BandTopPx
            : BandTopPx + TitleRowPx;

    /// <summary>
    /// The grid's top: the legend row plus clearance, and one row per marker
    /// label level.
    /// </summary>
    private static double GridTop(ChartSpec spec, bool drawnOver, int markerRows)
    {
        // Example: an untitled chart with nothing drawn over the header gives 4 + 20 + 4 + 6 = 34
        // px.
        var top = InsideLegendTop(spec, drawnOver) + LegendRowPx + BandGapPx + TickLabelHalfPx;
        // Marker rows add 18 px each plus one extra gap: two levels give 34 + 36 + 4 = 74 px.
        return markerRows == 0 ? top : top + markerRows * BareEdgeInsetPx + BandGapPx;
    }

    // Bottom reserve for axis labels, axis title, outside legend and navigator;
    // the second value is the outside legend's bottom offset.
    internal static (double GridTop, double Legend) BottomStrip(ChartLegendPlacement legend, bool gridContainsLabels,
        bool axisTitle = false, bool navigator = false)
    {
        // The navigator row (39 px) sits at the very bottom and everything else stacks above it.
        var strip = navigator ? NavigatorRowPx : 0;
        var outside = legend == ChartLegendPlacement.Outside ? OutsideLegendRowPx : 0;
        var title = axisTitle ? AxisTitleRowPx : 0;
        // Example: single plot, X title, outside legend and navigator give 8 + 20 + 36 + 39 = 103
        // px of reserve and a legend offset of 47 px.
        return ((gridContainsLabels ? ContainedAxisLabelRowPx : StackedAxisLabelRowPx) + title + outside + strip, strip + FooterGapPx);
    }

    // ---- zoom / rescale ----
    // Stacked plots list every x axis, so one pan slides all plots together.
    private static void ApplyInteractivity(Dictionary<string, object?> options, ChartZoomMode zoom, int plots)
    {
        // One plot addresses X axis 0 directly; a stack lists every index as a double so zoom and
        // pan move all plots together.
        var indices = plots == 1 ? (object)0d : (object)new List<object?>(Enumerable.Range(0, plots).Select(i => (object?)(double)i));
        // filterMode none keeps data outside the window in place, so lines run to the plot edge
        // instead of being cut at the last visible point.
        if (zoom != ChartZoomMode.None)
        {
            var zooms = new List<object?>
            {
                new Dictionary<string, object?>
                {
                    ["type"] = "inside",
                    ["xAxisIndex"] = indices,
                    ["filterMode"] = "none",
                    ["zoomOnMouseWheel"] = true,
                    ["moveOnMouseMove"] = true,
                    ["moveOnMouseWheel"] = false,
                },
            };
            // Only Influence mode adds the slider, placed exactly where the navigator strip is
            // drawn.
            if (zoom == ChartZoomMode.Influence)
                zooms.Add(new Dictionary<string, object?>
                {
                    ["type"] = "slider",
                    ["xAxisIndex"] = indices,
                    ["filterMode"] = "none",
                    ["showDataShadow"] = false,
                    ["bottom"] = 11d,
                    ["height"] = NavigatorBarPx,
                });
            options["dataZoom"] = zooms;
        }
        // The restore feature resets zoom on X only; in a stack it names every X axis.
        var features = new Dictionary<string, object?>();
        if (zoom != ChartZoomMode.None)
        {
            var restore = new Dictionary<string, object?> { ["yAxisIndex"] = "none" };
            if (plots > 1) restore["xAxisIndex"] = indices;
            features["dataZoom"] = restore;
        }
        // The toolbox is kept off-screen with zero-size icons: only its features are used.
        options["toolbox"] = new Dictionary<string, object?>
        {
            ["show"] = features.Count > 0,
            ["left"] = -9999d,
            ["top"] = -9999d,
            ["itemSize"] = 0d,
            ["showTitle"] = false,
            ["feature"] = features,
        };
    }

    /// <summary>
    /// Vertical markers come from the placer's placements; horizontal lines come from the spec's
    /// markers that carry a Y value.
    /// </summary>
    private static Dictionary<string, object?> BuildMarkerLine(
        IReadOnlyList<ChartMarkerLabelPlacer.Placement> labels, IReadOnlyList<ChartMarkerSpec> marks, bool absolute)
    {
        // Capacity covers only the vertical markers; horizontal lines are appended after them.
        var entries = new List<object?>(labels.Count);
        foreach (var marker in labels)
        {
            var label = new Dictionary<string, object?>
            {
                ["show"] = marker.ShowLabel,
                ["formatter"] = marker.Text,
                ["position"] = "end",
                ["distance"] = ChartMarkerLabelPlacer.RowDistancePx(0),
                ["align"] = marker.Align,
                ["fontSize"] = 12d,
            };
            if (marker.WidthPx is { } width)
            {
                label["width"] = width;
                label["overflow"] = "truncate";
                label["ellipsis"] = "…";
            }
            // Markers whose range is not Inside draw dotted, the others dashed.
            var once = marker.Range != ChartMarkerLabelPlacer.MarkerRange.Inside;
            // Absolute-time charts convert the marker X like series X, so markers line up with the
            // data.
            var data = new Dictionary<string, object?>
            {
                ["xAxis"] = absolute ? OaDateToEpochMs(marker.PlottedX) : marker.PlottedX,
                ["label"] = label,
                ["lineStyle"] = new Dictionary<string, object?>
                {
                    ["type"] = once ? "dotted" : "dashed",
                    ["color"] = marker.Marker.ColorHex ?? "#888888",
                },
            };
            entries.Add(data);
        }
        // Horizontal marker lines at a Y value; non-finite or missing values are skipped.
        foreach (var band in marks)
        {
            // Markers without a finite Y add no horizontal line; their vertical placement, if any,
            // was handled above.
            if (band.Y is not { } threshold || !double.IsFinite(threshold)) continue;
            var cap = new Dictionary<string, object?>
            {
                ["show"] = !string.IsNullOrWhiteSpace(band.Label),
                ["formatter"] = band.Label,
                ["position"] = band.CaptionAtStart ? "insideStartTop" : "insideEndTop",
                ["fontSize"] = 12d,
            };
            // Long captions are truncated to the placer's width cap with an ellipsis; short ones
            // get no width setting.
            if (ChartMarkerLabelPlacer.WidthCap(band.Label) is { } capWidth)
            {
                cap["width"] = capWidth;
                cap["overflow"] = "truncate";
                cap["ellipsis"] = "…";
            }
            entries.Add(new Dictionary<string, object?>
            {
                ["yAxis"] = threshold,
                ["label"] = cap,
                ["lineStyle"] = new Dictionary<string, object?>
                {
                    ["type"] = "dashed",
                    ["color"] = band.ColorHex ?? "#888888",
                },
            });
        }
        return new Dictionary<string, object?>
        {
            ["silent"] = true,
            ["symbol"] = "none",
            ["data"] = entries,
        };
    }

    /// <summary>
    /// Each band becomes a [from, to] pair; a missing MinY or MaxY leaves that end open, so the
    /// area runs to the plot edge on that side.
    /// </summary>
    private static Dictionary<string, object?> BuildMarkArea(IReadOnlyList<ChartBandSpec> bands, string textInk)
    {
        var areas = new List<object?>(bands.Count);
        foreach (var band in bands)
        {
            // Non-finite thresholds are skipped, never clamped.
            if (band.MinY is { } min && !double.IsFinite(min)) continue;
            // A band with either bound non-finite is dropped entirely.
            if (band.MaxY is { } max && !double.IsFinite(max)) continue;
            var from = new Dictionary<string, object?>
            {
                ["itemStyle"] = new Dictionary<string, object?> { ["color"] = band.ColorHex ?? "#22C55E", ["opacity"] = 0.12 },
            };
            // The label is set on the from end, where ECharts reads a mark area's name.
            if (band.MinY is { } lower) from["yAxis"] = lower;
            if (!string.IsNullOrWhiteSpace(band.Label)) from["name"] = band.Label;
            // to stays empty when no MaxY is declared, which leaves the top end open.
            var to = new Dictionary<string, object?>();
            if (band.MaxY is { } upper) to["yAxis"] = upper;
            // Bands share one silent markArea with a common label style in the title ink.
            areas.Add(new object?[] { from, to });
        }
        return new Dictionary<string, object?>
        {
            ["silent"] = true,
            ["label"] = new Dictionary<string, object?> { ["position"] = "insideTopRight", ["color"] = textInk, ["opacity"] = 1 },
            ["data"] = areas,
        };
    }

    /// <summary>
    /// labelled is true only for the bottom plot; gridIndex is null for a single plot.
    /// </summary>
    private static Dictionary<string, object?> BuildXAxis(ChartSpec spec, string axisText, string axisLine, ChartLocale loc,
        bool absolute, bool labelled, int? gridIndex)
    {
        var axis = new Dictionary<string, object?>
        {
            ["type"] = absolute ? "time" : "value",
            ["axisLine"] = Rule(axisLine),
            ["axisLabel"] = new Dictionary<string, object?> { ["color"] = axisText, ["hideOverlap"] = true },
            ["splitLine"] = new Dictionary<string, object?> { ["show"] = false },
        };
        // lbl aliases the axisLabel dictionary above, so the formatter and max-label settings
        // below edit the axis in place.
        var lbl = (Dictionary<string, object?>)axis["axisLabel"]!;
        // The X name label is placed only on the labelled axis, 24 px below its ticks.
        if (labelled && spec.XAxis.ComposedLabel is { } numberedLabel)
        {
            axis["name"] = numberedLabel;
            axis["nameLocation"] = "middle";
            axis["nameGap"] = 24d;
            axis["nameTextStyle"] = new Dictionary<string, object?> { ["color"] = axisText };
        }

        // Zero or negative split counts leave ECharts' own tick count.
        if (spec.XAxis.SplitCount > 0)
            axis["splitNumber"] = (double)spec.XAxis.SplitCount;

        // Plain numeric X keeps the default label formatter; relative time uses a simple template
        // unless the locale needs a comma.
        if (!absolute)
        {
            // Duration: plain number with a trailing ' s' unit.
            if (spec.XAxis.Mode == ChartXAxisMode.RelativeTime)
                lbl["formatter"] = loc.CommaDecimal ? new RawJs("function(v){return " + Localized(loc, "v") + "+' s';}") : "{value} s";
        }
        else
        {
            // Absolute: a per-interval template in the user's date order and clock.
            lbl["formatter"] = new RawJs(AbsoluteTimeFormatter(loc, spec.XAxis.AbsoluteFormat));
        }

        // Only finite limits reach the axis; the other side stays computed.
        if (spec.XAxis.Limits is { } limits)
        {
            // Limits are given in the axis's own units, so absolute limits are converted to epoch
            // milliseconds like the data.
            var (min, max) = limits;
            if (double.IsFinite(min))
                axis["min"] = absolute ? OaDateToEpochMs(min) : min;
            if (double.IsFinite(max))
            {
                axis["max"] = absolute ? OaDateToEpochMs(max) : max;
                // Headroom past the reading has no value to print.
                if (spec.XAxis.MaxIsHeadroom)
                    lbl["showMaxLabel"] = false;
            }
        }
        // Trailing-edge headroom applies only when no finite max is declared.
        if (spec.XAxis.FollowsWithHeadroom && (spec.XAxis.Limits is not { } bounds
            || !double.IsFinite(bounds.Item2)))
        {
            // This overrides any computed max with the JavaScript headroom rule: min 10 and max 60
            // give a span of 50 and a max of 62.
            axis["max"] = new RawJs(FollowedMaxJs);
            lbl["showMaxLabel"] = false;
        }

        // Upper plots in a stack hide their tick labels and pointer bubble, leaving the bottom
        // axis to show X.
        if (!labelled)
        {
            lbl["show"] = false;
            // Unlabelled axes show no pointer bubble of their own.
            axis["axisPointer"] = new Dictionary<string, object?> { ["label"] = new Dictionary<string, object?> { ["show"] = false } };
        }
        // gridIndex ties a stacked axis to its own grid.
        if (gridIndex is { } plot) axis["gridIndex"] = (double)plot;
        return axis;
    }

    // `stepped`: an axis sharing its side with another is offset by one value-axis gutter.
    private static Dictionary<string, object?> BuildYAxis(
        ChartYAxisSpec? spec, string axisText, string axisLine, string splitLine, ChartLocale loc, ChartAxisSide side,
        bool stepped = false, int? gridIndex = null)
    {
        // The label dictionary is kept so the comma formatter can be added at the end.
        var label = new Dictionary<string, object?>
        {
            ["color"] = axisText,
            ["hideOverlap"] = true,
        };

        // scale true lets the value range follow the data instead of always including zero.
        var right = side == ChartAxisSide.Right;
        var axis = new Dictionary<string, object?>
        {
            ["type"] = "value",
            ["position"] = right ? "right" : "left",
            ["nameTextStyle"] = new Dictionary<string, object?> { ["color"] = axisText },
            ["scale"] = true,
            ["axisLine"] = Rule(axisLine),
            ["axisLabel"] = label,
            ["splitLine"] = new Dictionary<string, object?>
            {
                ["lineStyle"] = new Dictionary<string, object?> { ["color"] = splitLine },
            },
        };
        // stepped pushes the axis one 56 px gutter outward so it does not draw over a same-side
        // axis.
        if (stepped)
            axis["offset"] = ValueAxisInsetPx;
        if (gridIndex is { } plot) axis["gridIndex"] = (double)plot;

        // Name text sits at the middle of the axis, 42 px out, rotated so both sides read from the
        // bottom upward.
        if (spec?.ComposedLabel is { } numberedLabel)
        {
            axis["name"] = numberedLabel;
            axis["nameLocation"] = "middle";
            // Both sides read foot-first past the axis.
            axis["nameRotate"] = right ? -90 : 90;
            // The gap clears the tick labels between the axis line and its name.
            axis["nameGap"] = AxisNameGapPx;
            // Axes placed in an explicit grid truncate their name.
            if (gridIndex is not null)
                axis["nameTruncate"] = new Dictionary<string, object?>
                    { ["ellipsis"] = "…", ["placeholder"] = string.Empty };
        }
        // A null spec or zero split count leaves ECharts' own split number.
        if (spec is { SplitCount: > 0 } splits)
            axis["splitNumber"] = (double)splits.SplitCount;

        // Only finite bounds are sent; a missing or non-finite one leaves that end computed from
        // the data.
        if (spec?.Min is { } min && double.IsFinite(min))
            axis["min"] = min;
        if (spec?.Max is { } max && double.IsFinite(max))
            axis["max"] = max;

        // Comma locales reuse DecimalMarkJs, which swaps the decimal mark without fixing a digit
        // count.
        if (DecimalMark(loc) is { } mark) label["formatter"] = mark;
        return axis;
    }

    // Per-interval label templates for a time axis: TimeOnly shows the clock
    // at every level; otherwise year, month and day levels carry dates.
    private static string AbsoluteTimeFormatter(ChartLocale loc, ChartAbsoluteTimeFormat format)
    {
        // Builds one template per ECharts time level; the finer levels show the clock with minutes
        // or seconds, the coarser ones dates.
        var twelveHour = loc.TimeFormat == TimeFormat.TwelveHour;
        var hours = twelveHour ? "{hh}" : "{HH}";
        var meridiem = twelveHour ? " {A}" : "";
        var minutes = hours + ":{mm}" + meridiem;
        var seconds = hours + ":{mm}:{ss}" + meridiem;
        // Time-only axes show minutes down to the hour level and seconds below it, never a date.
        if (format == ChartAbsoluteTimeFormat.TimeOnly)
            return "{year:'" + minutes + "',month:'" + minutes + "',day:'" + minutes + "',hour:'" + minutes +
                "',minute:'" + minutes + "',second:'" + seconds + "',millisecond:'" + seconds + "',none:'" + seconds + "'}";
        // The day level drops the year; with year-first order it prints month-day.
        var day = loc.DateFormat switch
        {
            DateFormat.MonthDayYear => "{MM}/{dd}",
            DateFormat.YearMonthDay => "{MM}-{dd}",
            _ => "{dd}/{MM}",
        };
        // The month level includes the year: year-month for year-first order, month/year
        // otherwise.
        var month = loc.DateFormat == DateFormat.YearMonthDay ? "{yyyy}-{MM}" : "{MM}/{yyyy}";
        return "{year:'{yyyy}',month:'" + month + "',day:'" + day + "',hour:'" + minutes +
            "',minute:'" + minutes + "',second:'" + seconds + "',millisecond:'" + seconds + "',none:'" + seconds + "'}";
    }

    // OLE Automation date (local time) → Unix epoch milliseconds.
    private static double OaDateToEpochMs(double oaDate)
        => new DateTimeOffset(DateTime.SpecifyKind(DateTime.FromOADate(oaDate), DateTimeKind.Local)).ToUnixTimeMilliseconds();
}
