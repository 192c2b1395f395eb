using System.Globalization;

using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// How a chart had to reduce what it drew - sampled or drawn raw, and at what
/// cost - stated where it can be seen. Kept off <see cref="ChartSpec"/> so
/// comparing the specs of equal charts stays a pure value comparison.
/// </summary>
public sealed record ChartReduction
{
    public required ChartSpec Spec { get; init; }

    public required ChartVisibleRange Range { get; init; }

    public int VisiblePoints { get; init; }

    public int Threshold { get; init; }

    /// <summary>
    /// Mode is shown only when this is true.
    /// </summary>
    public bool Sampled { get; init; }

    public ChartSamplingMode Mode { get; init; }

    public bool Markers { get; init; }

    /// <summary>Short readable state, sampled or not.</summary>
    public string State(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Names the mode only when sampling happened; a raw chart reads the same whatever Mode
        // holds.
        return Sampled
            ? text["Reduction_Sampled", ChartSamplingModes.Name(Mode, text)]
            : text["Reduction_EverySample"];
    }

    /// <summary>The state with the numbers behind it, for the tooltip.</summary>
    public string StateDetail(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Formatted with the invariant culture, so 12345 always reads "12,345" whatever the
        // localizer's culture is; only the surrounding sentence is localised.
        var visible = VisiblePoints.ToString("N0", CultureInfo.InvariantCulture);
        var threshold = Threshold.ToString("N0", CultureInfo.InvariantCulture);
        return Sampled
            ? text["Reduction_SampledDetail", visible, threshold, ChartSamplingModes.Detail(Mode, text)]
            : text["Reduction_FullDetail", visible, threshold];
    }
}
