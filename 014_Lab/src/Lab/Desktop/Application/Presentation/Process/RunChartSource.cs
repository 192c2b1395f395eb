/*
 * Stores the latest series, annotations, comments, bands and run start, and raises ChartChanged
 * whenever Set or SetBands replaces them. This lets a listener rebuild the chart through
 * BuildChartSpec. That method turns each series into a series spec and turns annotations and
 * comments into markers on the time axis. Presentation then applies its settings to the finished
 * spec.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.History;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Holds the live DAQ chart data for the run-panel chart view and builds the chart spec.
/// </summary>
public sealed class RunChartSource : IChartSource
{
    private IReadOnlyList<DaqChannelSeriesViewModel> _series = [];
    private IReadOnlyList<RunAnnotation> _annotations = [];
    private IReadOnlyList<RunCommentRow> _comments = [];
    private IReadOnlyList<ChartBandSpec> _bands = [];
    private DateTimeOffset? _runStart;

    public ChartPresentation Presentation { get; set; } = new();

    public ChartDrawing Drawing { get; set; } = ChartDrawing.Default;

    public event EventHandler? ChartChanged;

    public void Set(
        IReadOnlyList<DaqChannelSeriesViewModel> series,
        IReadOnlyList<RunAnnotation> annotations,
        IReadOnlyList<RunCommentRow> comments,
        DateTimeOffset? runStart)
    {
        _series = series;
        _annotations = annotations;
        _comments = comments;
        _runStart = runStart;
        // All four fields are assigned before the event fires, so a ChartChanged handler reads the
        // new series and markers together.
        RaiseChanged();
    }

    public void SetBands(IReadOnlyList<ChartBandSpec> bands)
    {
        _bands = bands;
        RaiseChanged();
    }

    public void RaiseChanged() => ChartChanged?.Invoke(this, EventArgs.Empty);

    public ChartSpec BuildChartSpec()
    {
        ChartPresentation presentation = Presentation;

        // Each series id joins the channel index and label; for example, channel 3 labelled Temp
        // gives 3:Temp.
        ChartSpec spec = new()
        {
            Series =
            [
                .. _series.Select(s => new ChartSeriesSpec
                {
                    Id = $"{s.ChannelIndex}:{s.Label}",
                    Label = s.Label,
                    Xs = s.Xs,
                    Ys = s.Ys,
                    ColorHex = s.Color,
                    Plot = s.Plot,
                })
            ],
            Markers = [.. BuildMarkers()],
            Bands = _bands,
        };

        return presentation.ApplyTo(spec);
    }

    private IEnumerable<ChartMarkerSpec> BuildMarkers()
    {
        // Without a run start, no marker position can be computed, so no markers are produced at
        // all.
        if (_runStart is not { } start)
        {
            yield break;
        }

        foreach (RunAnnotation a in _annotations)
        {
            // Marker X is the number of seconds after the run start. An annotation made 90 seconds
            // in lands at X = 90, and one made before the start gets a negative X.
            yield return new ChartMarkerSpec { X = (a.At - start).TotalSeconds, Label = a.Text };
        }

        foreach (RunCommentRow c in _comments)
        {
            yield return new ChartMarkerSpec
            {
                X = (c.Comment.At - start).TotalSeconds,
                Label = c.Comment.Text,
                ColorHex = "#8B949E",
            };
        }
    }
}
