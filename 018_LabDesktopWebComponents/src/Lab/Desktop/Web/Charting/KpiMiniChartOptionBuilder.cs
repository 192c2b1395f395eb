/*
 * Builds the ECharts option JSON for a KPI box's mini chart from its view model. BuildOptionJson
 * picks Histogram or Line according to DrawsHistogram, then adds shared settings (no animation, a
 * 2-pixel grid margin) to the dictionary either one returns. It serializes the result with
 * EChartsOptionBuilder.OptionJson. Both charts hide their axes and draw in the model's accent ink,
 * or in a fixed theme color when the model has none.
 */
using System.Text.Json;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Web.Charting;

/// <summary>
/// The ECharts option of a KPI box's mini chart: the window's trace as a bare line (time on the
/// Unix-seconds timeline, no axes), or the window's histogram as bars whose tooltip names the range
/// a bar covers and how many readings fell in it.
/// </summary>
public static class KpiMiniChartOptionBuilder
{
    /// <summary>
    /// Throws ArgumentNullException for a null model or formatter. counted turns a bin's reading
    /// count into the text shown after the range in that bar's tooltip.
    /// </summary>
    public static string BuildOptionJson(KpiComponentViewModel model, bool dark, Func<int, string> counted)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(counted);
        // Falls back to a light blue on dark themes and a deeper blue on light themes when
        // AccentInk returns null.
        var ink = model.AccentInk(dark) ?? (dark ? "#38BDF8" : "#0369A1");
        var option = model.DrawsHistogram ? Histogram(model, ink, counted) : Line(model, ink);
        // These keys are set after the chart builder runs, so they apply to both chart types.
        option["animation"] = false;
        option["grid"] = new Dictionary<string, object?> { ["left"] = 2d, ["right"] = 2d, ["top"] = 2d, ["bottom"] = 2d };
        return JsonSerializer.Serialize(option, EChartsOptionBuilder.OptionJson);
    }

    private static Dictionary<string, object?> Line(KpiComponentViewModel model, string ink)
    {
        var window = model.Window;
        var points = new List<double[]>(window.Count);
        // The loop stops at whichever is shorter, Count or Xs.Count, so a short x list cannot push
        // the index past its end.
        for (var i = 0; i < window.Count && i < window.Xs.Count; i++)
        {
            // A gap stays a gap: ECharts leaves out a point whose value is not a number.
            if (!double.IsFinite(window.Ys[i])) continue;
            // Times are stored in seconds and the time axis takes milliseconds, so an x of 120
            // becomes 120000.
            points.Add([window.Xs[i] * 1000d, window.Ys[i]]);
        }
        // Pins the axis to the whole window instead of the data's span: with an end of 600 s and a
        // window of 300 s, the axis runs from 300000 to 600000 ms. A trace covering only part of
        // the window therefore stays where it belongs in time.
        var end = model.WindowEndSeconds * 1000d;
        return new Dictionary<string, object?>
        {
            ["xAxis"] = new Dictionary<string, object?>
            {
                ["type"] = "time", ["show"] = false,
                ["min"] = end - model.WindowSeconds * 1000d, ["max"] = end,
            },
            ["yAxis"] = new Dictionary<string, object?> { ["type"] = "value", ["show"] = false, ["scale"] = true },
            ["series"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    // Markers are hidden, so the line is bare, and the area below it is filled
                    // with the same ink at 12% opacity.
                    ["type"] = "line", ["data"] = points, ["showSymbol"] = false,
                    ["lineStyle"] = new Dictionary<string, object?> { ["color"] = ink, ["width"] = 1.5d },
                    ["areaStyle"] = new Dictionary<string, object?> { ["color"] = ink, ["opacity"] = 0.12d },
                },
            },
        };
    }

    /// <summary>
    /// One bar per bin, with missing labels treated as empty. With label "10–20" and count 3, a
    /// bar's name is "10–20: " followed by counted(3), and the {b} tooltip shows exactly that name.
    /// </summary>
    private static Dictionary<string, object?> Histogram(KpiComponentViewModel model, string ink, Func<int, string> counted)
    {
        var histogram = model.Histogram;
        var labels = model.HistogramLabels;
        var bars = new List<Dictionary<string, object?>>(histogram.Bins);
        for (var i = 0; i < histogram.Bins; i++)
        {
            var count = histogram.Counts[i];
            bars.Add(new Dictionary<string, object?>
            {
                ["value"] = count,
                ["name"] = (i < labels.Count ? labels[i] : string.Empty) + ": " + counted(count),
            });
        }
        return new Dictionary<string, object?>
        {
            ["tooltip"] = new Dictionary<string, object?> { ["trigger"] = "item", ["formatter"] = "{b}" },
            ["xAxis"] = new Dictionary<string, object?>
            {
                ["type"] = "category", ["show"] = false,
                ["data"] = Enumerable.Range(0, histogram.Bins).Select(i => i < labels.Count ? labels[i] : string.Empty).ToList(),
            },
            ["yAxis"] = new Dictionary<string, object?> { ["type"] = "value", ["show"] = false, ["min"] = 0d },
            ["series"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    // The y axis starts at zero, so bar heights are proportional to counts. The 8%
                    // category gap keeps the bars nearly touching.
                    ["type"] = "bar", ["data"] = bars, ["barCategoryGap"] = "8%",
                    ["itemStyle"] = new Dictionary<string, object?> { ["color"] = ink },
                },
            },
        };
    }
}
