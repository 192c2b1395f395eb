using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// The live history of one acquired signal channel — the points its session has
/// accumulated since the operator enabled it, in the shape the process view's
/// charts read (<c>Lab.Desktop.Application.Models.Charting.ChartTileSpec.Channels</c>
/// take a sequence each of x and of y, so <see cref="Xs"/> and <see cref="Ys"/>
/// are separate). The session appends from its acquisition loop and the view
/// reads from the page's thread, so every access is under the same lock.
/// </summary>
public sealed class DaqChannelSeriesViewModel
{
    private readonly System.Threading.Lock _gate = new();
    private readonly List<double> _xs = [];
    private readonly List<double> _ys = [];
    private double[]? _xsSnapshot, _ysSnapshot;
    private System.DateTimeOffset? _firstTimestamp;

    public DaqChannelSeriesViewModel(
        int channelIndex,
        string label,
        string? color = null,
        int plot = 0)
    {
        ChannelIndex = channelIndex;
        Label = label;
        Color = color;
        Plot = plot;
    }

    /// <summary>Selects the acquired tag by its index in the process's source tag
    /// order; the index is what correlates a live channel to its tag.</summary>
    public int ChannelIndex { get; }

    public string Label { get; }

    /// <summary>The channel's accent color as #RRGGBB, or null when the process has
    /// given it none, which leaves the chart's default pen in its place.</summary>
    public string? Color { get; }

    /// <summary>Which stacked plot of the process's chart group draws the channel — a
    /// position within the group rather than a count. Defaults to plot zero.</summary>
    public int Plot { get; }

    /// <summary>
    /// The snapshot is built once per change and handed out as-is, so readers get a stable copy
    /// that later Add calls never mutate; repeated reads between appends share one array.
    /// </summary>
    public IReadOnlyList<double> Xs { get { lock (_gate) { return _xsSnapshot ??= [.. _xs]; } } }

    public IReadOnlyList<double> Ys { get { lock (_gate) { return _ysSnapshot ??= [.. _ys]; } } }

    public void Add(System.DateTimeOffset timestamp, double value)
    {
        lock (_gate)
        {
            // The first sample fixes time zero, so x values are seconds since that sample: a
            // reading 1.5 s after the first lands at x = 1.5, and the first itself at 0.
            _firstTimestamp ??= timestamp;
            _xs.Add((timestamp - _firstTimestamp.Value).TotalSeconds);
            _ys.Add(value);
            // Both caches are cleared together so Xs and Ys rebuilt afterwards always have the
            // same length.
            _xsSnapshot = null; _ysSnapshot = null;   // invalidate the cached snapshots
        }
    }
}
