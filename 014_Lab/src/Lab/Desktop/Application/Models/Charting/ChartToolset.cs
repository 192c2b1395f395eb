namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The complete instrumentation mount a chart may carry, and the rule that chooses which of it a given surface
/// honours. The old one-command chart could answer exactly one question; this names every move the three chart
/// flavours now make, so they cannot drift apart.
/// </summary>
public static class ChartToolset
{
    /// <summary>
    /// The full instrument of a chart drawn against wall time — the trend, which varies along real time.
    ///
    /// <para>
    /// <see cref="ChartTool.WindowStatistics"/> belongs here and nowhere else: a time series has an honest answer
    /// for "the minimum and the average over the span you are looking at", and <see cref="Categorical"/> drawings
    /// refuse for exactly the reason they refuse to zoom — a category does not vary along a sample index. The chip
    /// is accordingly withheld from <see cref="Categorical"/> (operations property
    /// <c>On_Screen_Chart_Carries_Window_Statistics_Exactly_On_Time_Series</c>), not merely unselected: handing it
    /// a number it cannot compute would be the same falsehood <see cref="ChartZoom.SupportedBy"/> exists to refuse.
    /// </para>
    /// </summary>
    public const ChartTool Temporal = ChartTool.Detach | ChartTool.AreaZoom | ChartTool.ResetZoom
        | ChartTool.ManualScale | ChartTool.SavePng | ChartTool.CopyPng | ChartTool.SeriesVisibility
        | ChartTool.Tooltip | ChartTool.Fullscreen | ChartTool.WindowStatistics | ChartTool.ReferenceLines;

    /// <summary>
    /// The on-screen half of <see cref="Temporal"/>: everything a kept chart can answer for itself, and none of
    /// what opening a separate window was for.
    ///
    /// <para>
    /// The <i>bounds</i> are the part that has to be here. A kept chart is re-read from its archive as live values
    /// arrive, with its drawn bounds left set — so a bound the reader does not draw is the last one it did, frozen
    /// at the moment it was applied.
    /// </para>
    /// </summary>
    public const ChartTool TemporalOnScreen = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale
        | ChartTool.SavePng | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip
        | ChartTool.Fullscreen | ChartTool.WindowStatistics | ChartTool.ReferenceLines;

    /// <summary>
    /// A chart a value draws nothing along: no window to step through, nothing to freeze, nothing to zoom into.
    /// </summary>
    public const ChartTool Categorical = ChartTool.SavePng | ChartTool.CopyPng | ChartTool.Fullscreen;

    /// <summary>
    /// A reading laid against finite, already-measured context — comparative lines, a station instrument's window.
    ///
    /// <para>
    /// Like <see cref="Temporal"/> this carries <see cref="ChartTool.AreaZoom"/>, and it has to: nothing else
    /// on the list reaches the bounds the opened surface re-applies over its own. It has to be <i>drawn</i>, not
    /// merely owned — the fullscreen surface offers the box only where something else already paints one, and
    /// <see cref="ChartTool.Fullscreen"/> is honoured by every flavour.
    /// </para>
    /// </summary>
    public const ChartTool Standard = ChartTool.Detach | ChartTool.AreaZoom | ChartTool.ResetZoom
        | ChartTool.SavePng | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip
        | ChartTool.Fullscreen;

    /// <summary>
    /// The on-screen half of <see cref="Standard"/> — the chart an operator happens to be reading — shorn of what
    /// only a separate window can answer: detaching.
    /// </summary>
    public const ChartTool StandardOnScreen = ChartTool.AreaZoom | ChartTool.ResetZoom
        | ChartTool.SavePng | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip
        | ChartTool.Fullscreen;

    /// <summary>Every tool in the order the menu lists them, so it never reshuffles between menus or locales.</summary>
    public static IReadOnlyList<ChartTool> Ordered => Fixed;

    /// <summary>
    /// Held <i>ordered and indexed once</i> — <see cref="Ordered"/> is read per chart per frame, so the eleven
    /// flags are not materialised anew on every read. The <i>order</i> is the contract — the menu reads through
    /// it — not the literal array.
    /// </summary>
    private static readonly IReadOnlyList<ChartTool> Fixed =
    [
        ChartTool.Detach, ChartTool.AreaZoom, ChartTool.ResetZoom, ChartTool.ManualScale,
        ChartTool.WindowStatistics, ChartTool.ReferenceLines,
        ChartTool.SavePng, ChartTool.CopyPng, ChartTool.SeriesVisibility, ChartTool.Tooltip, ChartTool.Fullscreen,
    ];

    /// <summary>Whether <paramref name="set"/> carries <paramref name="tool"/>. A surface asks before offering its chip.</summary>
    public static bool Has(ChartTool set, ChartTool tool) => (set & tool) == tool && (uint)tool != 0;

    /// <summary>
    /// A set with <paramref name="tool"/> on it if <paramref name="carried"/>, off it otherwise. The mapping from
    /// a surface's capabilities to the set a chart report carries lives in the renderer, where both are in scope;
    /// this is only the arithmetic.
    /// </summary>
    public static ChartTool With(ChartTool set, ChartTool tool, bool carried) => carried ? set | tool : set & ~tool;
}
