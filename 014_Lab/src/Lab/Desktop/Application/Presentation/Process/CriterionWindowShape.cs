using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// What a criterion's judgement span looks like as a picture, FOR ANY STATE.
/// </summary>
/// <remarks>
/// Times are controller-relative SECONDS: the axis a criterion judges (milliseconds /
/// 1000). Fractions are OF THE FRAME, not of the run.
/// </remarks>
public sealed record CriterionWindowShape
{
    /// <summary>Unit of axis bounds the editor plot reports, and that the band draws around.</summary>
    public const string Seconds = "s";

    /// <summary>Unit of the whole-run span and of a step's whole span.</summary>
    public const string Proportion = "%";

    /// <summary>Loc key of the row label; when AxisLabelSegment is set it takes {0}.</summary>
    public required string AxisLabelKey { get; init; }

    /// <summary>The step printed into AxisLabelKey, for the report; null when there is no step.</summary>
    public int? AxisLabelSegment { get; init; }

    /// <summary>Unit of the numbers below.</summary>
    public required string AxisUnit { get; init; }

    /// <summary>Which axis the count above the band is counted on.</summary>
    public required ChartXAxisMode Counted { get; init; }

    /// <summary>The frame's right edge, in AxisUnit.</summary>
    public required double FrameEnd { get; init; }

    /// <summary>The span's left edge in AxisUnit.</summary>
    public double? Opens { get; init; }

    /// <summary>The span's right edge in AxisUnit; null when the span has no closing bound.</summary>
    public double? Closes { get; init; }

    /// <summary>The span has no closing bound: it judges until the run or the step ends.</summary>
    public bool OpenEnded { get; init; }

    /// <summary>The check is decided by the run ending.</summary>
    public bool DecidedAtClose { get; init; }

    /// <summary>
    /// The step the span sits inside; null for a run-anchored span.
    /// </summary>
    public int? SegmentOfRun { get; init; }

    /// <summary>The span collects nothing even on a completed run -- the band says so.</summary>
    public bool Empty { get; init; }

    /// <summary>The span's left edge as a fraction of the frame (zero when it has none).</summary>
    public double OpensAt => Fraction(Opens ?? 0);

    /// <summary>The span's right edge as a fraction of the frame (one when it has none).</summary>
    public double ClosesAt => Closes is { } closes ? Fraction(closes) : 1;

    public static CriterionWindowShape Of(EvaluationCriterion criterion)
    {
        ArgumentNullException.ThrowIfNull(criterion);
        // Only a window criterion is decided by the run ending; a point criterion leaves it false.
        var decidedAtClose = criterion.Mode == CriterionMode.Window;

        switch (criterion.Anchor)
        {
            case EvaluationAnchorKind.TimeWindow:
            {
                // Negative starts clamp to zero; 2500 ms becomes 2.5 s.
                var start = Math.Max(0, criterion.WindowStartMs) / 1000d;
                // An end of zero or less means open-ended, never a window ending at zero.
                double? end = criterion.WindowEndMs > 0 ? criterion.WindowEndMs / 1000d : null;
                // A run-anchored check with no window bound at all: the run's own
                // whole, under the same label as the whole run.
                if (start <= 0 && end is null)
                    return Whole("Criterion_AxisRunWhole", labelSegment: null,
                        decidedAtClose, segmentOfRun: null);
                // An end at or before the start is still drawn, flagged Empty, framed after the
                // start.
                return new CriterionWindowShape
                {
                    AxisLabelKey = "Criterion_AxisFromRunStart",
                    AxisUnit = Seconds,
                    Counted = ChartXAxisMode.RelativeTime,
                    FrameEnd = end is { } e && e > start ? FrameAround(e) : FrameAfter(start),
                    Opens = start,
                    Closes = end,
                    OpenEnded = end is null,
                    DecidedAtClose = decidedAtClose,
                    Empty = end is { } empty && empty <= start,
                };
            }

            case EvaluationAnchorKind.Segment:
            {
                // Negative delays clamp to zero and so fall to the whole-step picture.
                var stabilization = Math.Max(0, criterion.StabilizationMs) / 1000d;
                // Without a stabilization delay the whole step is judged.
                if (stabilization <= 0)
                    return Whole("Criterion_AxisSegmentWhole", criterion.SegmentIndex,
                        decidedAtClose, criterion.SegmentIndex);
                return new CriterionWindowShape
                {
                    // A stabilized step judges from the stabilization delay after the step's
                    // own start, in seconds.
                    AxisLabelKey = "Criterion_AxisFromSegmentStart",
                    AxisLabelSegment = criterion.SegmentIndex,
                    AxisUnit = Seconds,
                    Counted = ChartXAxisMode.RelativeTime,
                    FrameEnd = FrameAfter(stabilization),
                    Opens = stabilization,
                    OpenEnded = true,
                    DecidedAtClose = decidedAtClose,
                    SegmentOfRun = criterion.SegmentIndex,
                };
            }

            default:
                // Any other anchor is drawn as the whole run.
                return Whole("Criterion_AxisRunWhole", null, decidedAtClose, null);
        }
    }

    /// <summary>
    /// Whole spans are percentages on a 0 to 100 frame, counted in samples rather than seconds, and
    /// never open-ended or empty.
    /// </summary>
    private static CriterionWindowShape Whole(
        string labelKey, int? labelSegment, bool decidedAtClose, int? segmentOfRun) => new()
    {
        AxisLabelKey = labelKey,
        AxisLabelSegment = labelSegment,
        AxisUnit = Proportion,
        Counted = ChartXAxisMode.SampleCount,
        FrameEnd = 100,
        Opens = 0,
        Closes = 100,
        DecidedAtClose = decidedAtClose,
        SegmentOfRun = segmentOfRun,
    };

    /// <summary>A window with a closing edge: frame a little past that edge.</summary>
    private static double FrameAround(double last) => last > 0 ? last * 1.2 : 1;

    /// <summary>A window without a usable closing edge: frame well past where it opens.</summary>
    private static double FrameAfter(double opens) => opens > 0 ? opens * 2.5 : 1;

    /// <summary>
    /// A non-positive frame yields zero, and values outside the frame clamp into 0 to 1.
    /// </summary>
    private double Fraction(double value) =>
        FrameEnd > 0 ? Math.Clamp(value / FrameEnd, 0, 1) : 0;
}
