/*
 * Computes where marker labels go on a chart. Place takes the x-domain from valid axis limits, or
 * else from visible series data. It sorts the finite markers by x, marks any outside the domain
 * with an arrow, and pins their plotted x to the nearest edge. Layout then bundles those edges
 * with the sizing constants.
 */
using Lab.Desktop.Application.Models.Charting;

namespace Lab.Desktop.Web.Charting;

/// <summary>Places marker label text against the plotted x-domain, pinning out-of-range markers to an edge.</summary>
internal static class ChartMarkerLabelPlacer
{
    internal const double RowHeightPx = 18, StripPaddingPx = 4, FontSizePx = 12, MaxLabelWidthPx = 260; internal const int MaxRows = 3; internal const double GapPx = 10;
    internal const string BeforeStartMark = "← ", BeyondEndMark = "→ "; private const double CharWidthPx = 6.6;
    internal enum MarkerRange { Inside, BeforeStart, BeyondEnd }
    internal sealed record Placement(ChartMarkerSpec Marker, string Text, double PlottedX, MarkerRange Range) {
        /// <summary>
        /// A marker outside the domain anchors its label to that edge; a marker inside is centred.
        /// </summary>
        public string? Edge => Range == MarkerRange.BeforeStart ? "left" : Range == MarkerRange.BeyondEnd ? "right" : null; public string Align => Edge ?? "center";
        /// <summary>
        /// 6.6 px per character: 40 characters come to 264 px and are capped at 260, while 39 come
        /// to 257.4 px, which gives null (no cap).
        /// </summary>
        public bool ShowLabel => Text.Length > 0; public double? WidthPx => WidthCap(Text);
    }
    internal static (IReadOnlyList<Placement> Labels, int ReservedRows) Place(ChartSpec spec) { var m = spec.Markers; if (m.Count == 0) return ([], 0);
        // Non-finite x values are dropped. With no domain, every marker stays Inside and
        // unclamped. At most one row is reserved, and only if some label has text.
        var domain = XDomain(spec); var p = new List<Placement>(m.Count); foreach (var marker in m.Where(marker => double.IsFinite(marker.X)).OrderBy(marker => marker.X)) { var r = Classify(marker.X, domain); p.Add(new(marker, Decorate(marker.Label, r), domain is {} d ? Math.Clamp(marker.X,d.Item1,d.Item2) : marker.X, r)); } return (p, p.Any(p => p.ShowLabel) ? 1 : 0); }
    /// <summary>
    /// Row 2 sits 4 + 2 × 18 = 40 px away.
    /// </summary>
    internal static double RowDistancePx(int row) => StripPaddingPx + row * RowHeightPx;
    internal static Dictionary<string, object?> Layout(IReadOnlyList<Placement> labels, int reserved, string host, double top) => new() { ["series"]=host, ["edges"]=labels.Select(label=>label.Edge).ToList(), ["top"]=top, ["reserved"]=(double)reserved, ["row"]=RowHeightPx, ["pad"]=StripPaddingPx, ["gap"]=GapPx, ["rows"]=(double)MaxRows, ["font"]=FontSizePx, ["width"]=MaxLabelWidthPx };
    internal static double? WidthCap(string? text) => (text?.Length ?? 0) * CharWidthPx > MaxLabelWidthPx ? MaxLabelWidthPx : null;
    private static MarkerRange Classify(double x, (double Start,double End)? domain) => domain is {} d && x < d.Start ? MarkerRange.BeforeStart : domain is {} e && x > e.End ? MarkerRange.BeyondEnd : MarkerRange.Inside;
    /// <summary>
    /// A null label inside the domain becomes empty, which hides it.
    /// </summary>
    private static string Decorate(string label, MarkerRange range) => range == MarkerRange.BeforeStart ? BeforeStartMark + label : range == MarkerRange.BeyondEnd ? BeyondEndMark + label : (label ?? string.Empty);
    /// <summary>
    /// Limits are used only when both are finite and End is greater than Start.
    /// </summary>
    private static (double Start,double End)? XDomain(ChartSpec spec) { if (spec.XAxis.Limits is { } limits && double.IsFinite(limits.Item1) && double.IsFinite(limits.Item2) && limits.Item2 > limits.Item1) return limits;
        double min=double.PositiveInfinity,max=double.NegativeInfinity; foreach(var x in spec.Series.Where(s=>s.Visible).SelectMany(s=>s.Xs)) if (double.IsFinite(x)) { min=Math.Min(min,x); max=Math.Max(max,x); }
        // Null when the data has fewer than two distinct finite x values.
        return max>min?spec.XAxis.Followed(min,max):null; }
}
