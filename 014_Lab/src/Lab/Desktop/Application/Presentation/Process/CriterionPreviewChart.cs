/*
 * Feeds the criterion row editor's chart. SetSource stores the process model and criterion and
 * raises ChartChanged, so a listener can rebuild from BuildChartSpec. The spec combines the window
 * from CriterionWindowShape with the value bands from CriterionBandShape, and labels the axes and
 * markers with channel names looked up in the model. Without a criterion it yields an empty spec.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// The row editor's chart.
/// </summary>
public sealed class CriterionPreviewChart : IChartSource
{
    private readonly IStringLocalizer _text;

    /// <summary>
    /// Both fields are replaced together only through SetSource. The model may be null, in which
    /// case channel names are simply absent.
    /// </summary>
    private ProcessModel? _model;
    private EvaluationCriterion? _criterion;

    public CriterionPreviewChart(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _text = text;
    }

    public event EventHandler? ChartChanged;

    /// <summary>The reason the chart is empty, or <c>null</c> when it is drawing.</summary>
    public string? Notice => _criterion is { } criterion ? CriterionBandShape.Of(criterion, _text).Undrawable : null;

    public void SetSource(ProcessModel? model, EvaluationCriterion? criterion)
    {
        _model = model;
        _criterion = criterion;
        RaiseChanged();
    }

    public void RaiseChanged() => ChartChanged?.Invoke(this, EventArgs.Empty);

    public ChartSpec BuildChartSpec()
    {
        // With no criterion selected, an empty spec is returned.
        if (_criterion is not { } criterion)
        {
            return new ChartSpec();
        }

        var window = CriterionWindowShape.Of(criterion);
        var band = CriterionBandShape.Of(criterion, _text);
        // The lookups tolerate a missing model or an unknown channel id, leaving the labels to
        // fall back.
        var channel = _model?.FindChannel(criterion.ChannelId);
        var reference = criterion.ReferenceChannelId is { } id ? _model?.FindChannel(id) : null;

        // Approved first, then what it is not.
        var bands = new List<ChartBandSpec>(band.Rejected.Count + 1);
        if (band.Approved is { } approved)
        {
            bands.Add(approved);
        }

        bands.AddRange(band.Rejected);

        return new ChartSpec
        {
            XAxis = new ChartXAxisSpec
            {
                Mode = window.Counted,
                Label = (string)(window.AxisLabelSegment is { } segment
                    ? _text[window.AxisLabelKey, segment]
                    : _text[window.AxisLabelKey]),
                EngineeringUnit = window.AxisUnit,
                SplitCount = window.AxisUnit == "%" ? 2 : 0,
                Limits = (0, window.FrameEnd),
            },
            PrimaryYAxis = new ChartYAxisSpec
            {
                Label = ValueAxisLabel(band, channel, reference, _text),
                EngineeringUnit = channel?.EngineeringUnit,
                Min = band.AxisMin,
                Max = band.AxisMax,
            },
            Zoom = ChartZoomMode.None,
            Legend = ChartLegendPlacement.Hidden,
            Bands = bands,
            Markers = Marks(window, band, reference, _text),
        };
    }

    /// <summary>
    /// The Y axis label: the channel's name, or the deviation from the reference for a relative window.
    /// </summary>
    private static string? ValueAxisLabel(
        CriterionBandShape band,
        ProcessChannel? channel,
        ProcessChannel? reference,
        IStringLocalizer text)
    {
        // An absolute criterion is plotted in the channel's own values, so the channel's name
        // labels the axis.
        if (!band.Relative)
        {
            return channel?.Name;
        }

        // A relative criterion plots the deviation from the reference channel; without one, a
        // localized fallback name stands in.
        return (string)text["Criterion_AxisDeviationFrom", reference?.Name ?? (string)text["Criterion_AxisReferenceFallback"]!]!;
    }

    private static IReadOnlyList<ChartMarkerSpec> Marks(
        CriterionWindowShape window,
        CriterionBandShape band,
        ProcessChannel? reference,
        IStringLocalizer text)
    {
        // There is room for the usual marks; the list grows if an impossible relative band adds
        // both bound lines.
        var marks = new List<ChartMarkerSpec>(4);

        // A marker at the frame's own edge is a line pressed against the axis.
        if (window.Opens is { } opens && opens > 0 && opens < window.FrameEnd)
        {
            marks.Add(new ChartMarkerSpec { X = opens, Label = (string)text["Criterion_MarkOpens"] });
        }

        // The closing mark reads as the point of judgement when the window decides there.
        if (window.Closes is { } closes && closes > 0 && closes < window.FrameEnd)
        {
            marks.Add(new ChartMarkerSpec
            {
                X = closes,
                Label = (string)(window.DecidedAtClose ? text["Criterion_MarkJudgedHere"] : text["Criterion_MarkCloses"]),
            });
        }

        // A deviation without a reference draws no band at all (band.Undrawable names why).
        if (band.Relative && band.Drawable)
        {
            // The reference line sits at a deviation of zero, carries only a Y value, and has its
            // caption at the start.
            marks.Add(new ChartMarkerSpec
            {
                X = double.NaN,
                Y = 0,
                Label = reference?.Name ?? text["Criterion_MarkReference"],
                CaptionAtStart = true,
            });
        }

        // An impossible band draws no passing band, so its two bounds are shown as marked lines
        // instead, letting the user see that they cross.
        if (band.Impossible)
        {
            if (band.LowerBound is { } floor)
            {
                marks.Add(new ChartMarkerSpec { X = double.NaN, Y = floor, Label = (string)text["Criterion_MarkMin"], CaptionAtStart = true });
            }

            if (band.UpperBound is { } ceiling)
            {
                marks.Add(new ChartMarkerSpec { X = double.NaN, Y = ceiling, Label = (string)text["Criterion_MarkMax"], CaptionAtStart = true });
            }
        }

        return marks;
    }
}
