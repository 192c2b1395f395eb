/*
 * Turns one evaluation criterion into chart bands: the passing range from EvaluationBandBuilder,
 * red rejected bands below and above it, and Y-axis limits padded around the bounds. When no
 * finite bound exists, the shape carries only a localized reason in Undrawable. When the lower
 * bound exceeds the upper, the whole frame is rejected and no passing band is drawn.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Draws a criterion's legal band, by the rule the engine enforces, in the unit the criterion is stated in.
/// </summary>
public sealed record CriterionBandShape
{
    public const string RejectedInk = "#D13438";

    public ChartBandSpec? Approved { get; init; }

    public IReadOnlyList<ChartBandSpec> Rejected { get; init; } = Array.Empty<ChartBandSpec>();

    public double? AxisMin { get; init; }

    public double? AxisMax { get; init; }

    public double? LowerBound { get; init; }

    public double? UpperBound { get; init; }

    public bool Relative { get; init; }

    public bool Impossible { get; init; }

    public string? Undrawable { get; init; }

    public bool Drawable => Undrawable is null;

    public static CriterionBandShape Of(EvaluationCriterion criterion, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(criterion);
        ArgumentNullException.ThrowIfNull(text);

        var relative = criterion.LimitKind == CriterionLimitKind.RelativeToSetpoint;

        // The builder is handed this single criterion. An empty result means it yields no band,
        // which for a relative criterion is reported as needing a reference.
        var approved = EvaluationBandBuilder.Build(new[] { criterion }, _ => 0).FirstOrDefault();
        if (approved is null)
        {
            return new CriterionBandShape
            {
                Relative = relative,
                Undrawable = text[relative ? "Criterion_BandPickReference" : "Criterion_BandNoLimit"],
            };
        }

        // Infinite or NaN limits count as absent, so an open-ended side has no bound.
        var lower = Finite(approved.MinY);
        var upper = Finite(approved.MaxY);
        if (lower is null && upper is null)
        {
            return new CriterionBandShape
            {
                Relative = relative,
                Undrawable = text["Criterion_BandNoLimit"],
            };
        }

        var frame = Frame(lower, upper);
        // For example, lower 20 and upper 10 make the band impossible; Frame still sorts them,
        // which gives an axis of 4 to 26.
        var impossible = lower is { } bottom && upper is { } top && bottom > top;

        var rejected = new List<ChartBandSpec>(2);
        if (impossible)
        {
            // A band with no depth has nothing to open at. Rejecting everything stops the trace reaching it.
            rejected.Add(Fails(frame.Low, frame.High, text));
        }
        else
        {
            // Rejected bands run from the frame edge to the bound, so lower 10 and upper 20 in a
            // frame of 4 to 26 give 4–10 and 20–26.
            if (lower is { } floor && floor > frame.Low)
            {
                rejected.Add(Fails(frame.Low, floor, text));
            }

            if (upper is { } ceiling && ceiling < frame.High)
            {
                rejected.Add(Fails(ceiling, frame.High, text));
            }
        }

        var approvedLabelled = impossible ? null : approved with { Label = text["Criterion_BandPasses"] };

        return new CriterionBandShape
        {
            Approved = approvedLabelled,
            Rejected = rejected,
            AxisMin = frame.Low,
            AxisMax = frame.High,
            LowerBound = lower,
            UpperBound = upper,
            Relative = relative,
            Impossible = impossible,
        };
    }

    /// <summary>
    /// The band the engine does not pass. The colour overrides the approved band's theme.
    /// </summary>
    private static ChartBandSpec Fails(double from, double to, IStringLocalizer text) => new()
    {
        MinY = from,
        MaxY = to,
        Label = text["Criterion_BandFails"],
        ColorHex = RejectedInk,
    };

    /// <summary>
    /// Pads the axis around the bounds. With both bounds, 10 and 20 span 10, so the slack is 6 and
    /// the frame is 4 to 26. With a lower bound only, 10 gives a slack of 5 and a frame of 5 to 25,
    /// leaving three slacks of room on the passing side.
    /// </summary>
    private static (double Low, double High) Frame(double? lower, double? upper)
    {
        if (lower is { } low && upper is { } high)
        {
            var bottom = Math.Min(low, high);
            var top = Math.Max(low, high);
            var slack = Slack(top - bottom, bottom, top);
            return (bottom - slack, top + slack);
        }

        if (lower is { } onlyLow)
        {
            var slack = Slack(0, onlyLow, onlyLow);
            return (onlyLow - slack, onlyLow + 3 * slack);
        }

        // Reached only with upper set, since Of returns early when both bounds are missing.
        var onlyHigh = upper!.Value;
        var below = Slack(0, onlyHigh, onlyHigh);
        return (onlyHigh - 3 * below, onlyHigh + below);
    }

    private static double Slack(double span, double low, double high)
    {
        if (span > 0)
        {
            return span * 0.6;
        }

        // Magnitude is at least 1, so a zero-width or near-zero band still gets a slack of at
        // least 0.5.
        var magnitude = Math.Max(Math.Max(Math.Abs(low), Math.Abs(high)), 1);
        return magnitude * 0.5;
    }

    private static double? Finite(double? value) =>
        value is { } number && double.IsFinite(number) ? number : null;
}
