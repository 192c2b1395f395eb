using System.Globalization;
using IStringLocalizer = Microsoft.Extensions.Localization.IStringLocalizer;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// How many points a window keeps and draws for its current drawing settings.
/// Drawn is what is in view, capped at the sampling threshold, plus the
/// out-of-view edges when those are drawn.
/// </summary>
public sealed record ChartLoadEstimate
{
    /// <summary>Drawn points above which a warning is given.</summary>
    public const int DrawnCeiling = 20000;

    private const int OutOfViewShare = 4;

    private const int MinimumPerSeries = 2;

    private const int MinimumOutOfViewPerSeries = 2;

    /// <summary>The samples kept across all series.</summary>
    public required int Kept { get; init; }

    /// <summary>The points drawn across all series.</summary>
    public required int Drawn { get; init; }

    /// <summary>The localized line that names the series, the kept and the drawn figures.</summary>
    public required string Summary { get; init; }

    /// <summary>Non-null when the drawn figure is past <see cref="DrawnCeiling"/>, or the kept figure past a positive kept ceiling.</summary>
    public string? Warning { get; init; }

    /// <summary>
    /// The estimate for a drawing setting at a window's series count, kept
    /// samples and samples in view per series, checked against
    /// <see cref="DrawnCeiling"/> and the given kept ceiling.
    /// </summary>
    public static ChartLoadEstimate For(ChartDrawing drawing, int seriesCount, int keptPerSeries, int framedPerSeries, int keptCeiling, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        int series = Math.Max(seriesCount, 0);
        int kept = series * Math.Max(keptPerSeries, 0);
        // In view can never be more than what is kept, whatever count the caller passes.
        int framed = Math.Min(series * Math.Max(framedPerSeries, 0), kept);
        int drawnInView = ((framed > drawing.SamplingThreshold) ? drawing.SamplingThreshold : framed);
        // The threshold shared out per series, with at least two points; for example 400 over 3
        // series is 133, and a quarter of that is 33 points per out-of-view edge.
        int perSeries = Math.Max(2, drawing.SamplingThreshold / Math.Max(series, 1));
        int outOfViewPerSeries = Math.Max(2, perSeries / 4);
        int outOfView = kept - framed;
        // Two edges per series, left and right of the view, each capped at the per-edge share, and
        // never more than what lies out of view.
        int drawnOutOfView = (drawing.DrawOutOfView ? Math.Min(outOfView, series * 2 * outOfViewPerSeries) : 0);
        int drawn = drawnInView + drawnOutOfView;
        // The summary shows the per-series figure as it was passed, not after negative values are
        // clamped.
        string summary = ((series == 0) ? Localize(text, "Load_ReadsNothing") : Localize(text, "Load_Summary", new object[4]
        {
            Figure(series),
            Figure(keptPerSeries),
            Figure(kept),
            Figure(drawn)
        }));
        return new ChartLoadEstimate()
        {
            Kept = kept,
            Drawn = drawn,
            Summary = summary,
            Warning = WarningFor(kept, drawn, keptCeiling, text)
        };
    }

    private static string? WarningFor(int kept, int drawn, int keptCeiling, IStringLocalizer text)
    {
        // The drawn warning is checked before the kept one, so only one warning is ever given.
        if (drawn > ChartLoadEstimate.DrawnCeiling)
        {
            return Localize(text, "Load_PastDrawnCeiling", Figure(drawn), Figure(ChartLoadEstimate.DrawnCeiling));
        }

        // A kept ceiling of zero or less turns the kept check off.
        if (keptCeiling <= 0 || kept <= keptCeiling)
        {
            return null;
        }

        return Localize(text, "Load_PastKeptCeiling", Figure(kept), Figure(keptCeiling));
    }

    /// <summary>One figure with group separators, in the invariant culture.</summary>
    private static string Figure(int value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static string Localize(IStringLocalizer text, string key, params object[] arguments)
    {
        // With no localizer, or no text for the key, the key itself is shown, so a missing
        // resource is still visible on screen.
        string? localized = (text?[key, arguments]?.Value);
        if (localized == null)
        {
            localized = key;
        }

        return localized;
    }
}
