using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// How far <b>every</b> criterion misses, for every run.
/// </summary>
public static class CriterionEvidenceFormatter
{
    public const int WorstPlaces = 3;

    public static string Summary(RunCriterionResult result, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(text);

        return (string)text["Criterion_EvidenceCounters",
            result.SamplesEvaluated,
            result.SamplesOut,
            result.SamplesUnavailable,
            result.SamplesInvalid];
    }

    public static string AffectedChannels(RunCriterionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.AffectedChannelNames.Count == 0 ? "—" : string.Join(", ", result.AffectedChannelNames);
    }

    /// <summary>
    /// The signed verdict number at maker precision; <see cref="string.Empty"/> on a run nothing stood
    /// out in, which is the honest answer rather than a zero that reads as one.
    /// </summary>
    public static string Worst(RunCriterionResult result, ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.WorstExcursion is { } value ? Deviation(value, localization) : string.Empty;
    }

    /// <summary>
    /// One signed figure written the way the readout writes it, rather than a bare <c>F3</c>.
    /// </summary>
    /// <remarks>
    /// Extra precision is applied only while the figure shows no digit at all.
    /// </remarks>
    public static string Deviation(double deviation, ILocalizationService localization)
    {
        const int extra = 2;

        var written = ScalarReadout.Number(deviation, WorstPlaces, localization);
        // Zero, NaN and infinities are returned as written; the logarithm below is undefined or
        // meaningless for them.
        if (deviation == 0 || !double.IsFinite(deviation) || ShowsADigit(written))
        {
            return written;
        }

        // At least one place beyond the default: 0.00004 gives floor(4.4) = 4 places, then up to 6
        // if still all zeros.
        var magnitude = Math.Max(WorstPlaces + 1,
            (int)Math.Floor(-Math.Log10(Math.Abs(deviation))));

        var style = StationDecimal.Of(localization);
        // Stops at the first width that shows a nonzero digit, so the shortest readable form wins.
        for (var places = magnitude; places <= magnitude + extra && !ShowsADigit(written); places++)
        {
            written = StationDecimal.Write(deviation, $"F{places}", style);
        }

        return written;
    }

    /// <summary>
    /// Counts only 1 to 9, so "-0.000" reads as no digit.
    /// </summary>
    private static bool ShowsADigit(string written) => written.Any(character => character is >= '1' and <= '9');
}
