using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// The sample-budget arithmetic, in samples rather than bytes.
/// </summary>
public static class LiveSeriesBudget
{
    /// <summary>Below this a series holds no trend worth drawing.</summary>
    public const int MinSamplesPerSeries = 2;

    /// <summary>At 100 ms cadence this is about 33 minutes.</summary>
    public const int MaxSamplesPerSeries = 20_000;

    /// <summary>No component retains more than this, whatever its number of
    /// series.</summary>
    public const int MaxSamplesPerComponent = 60_000;

    /// <summary>The station-wide statement of the same rule.</summary>
    public const int MaxSamplesPerStation = 200_000;

    /// <summary>Two doubles, time and value, per sample.</summary>
    public const int BytesPerSample = 16;

    /// <summary>No series samples faster than this.</summary>
    public const int MinCadenceMs = 100;

    /// <summary>No series samples slower than this (one hour).</summary>
    public const int MaxCadenceMs = 3_600_000;

    /// <summary>
    /// The grace a non-standing series keeps its grant after its last
    /// declaration leaves: opening chart settings and cancelling keeps
    /// history, while genuine removal releases the budget within this window.
    /// </summary>
    public static readonly TimeSpan TransientGrace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The samples one declaration asks for. A sample budget, a duration or
    /// the component's window all end here as a budget: a duration is ceiled
    /// to whole samples (never downscaled at the asker's expense).
    /// </summary>
    public static int Demand(SampleRetention? retention, int windowSeconds, int cadenceMs)
    {
        var cadence = Cadence(cadenceMs);
        var mode = retention?.Mode ?? SampleRetentionMode.Window;
        if (mode == SampleRetentionMode.Samples)
        {
            // A sample-count retention is taken as given apart from the minimum; the per-series
            // cap is applied later by the grant.
            return Math.Max(retention?.Samples ?? 0, MinSamplesPerSeries);
        }

        // A duration retention without seconds falls back to 5, the low end of the clamp below.
        var seconds = mode == SampleRetentionMode.Duration
            ? retention?.Seconds ?? 5
            : windowSeconds;
        // Seconds are held to 5 s to one week, and the +1 counts both ends of the span; e.g. 60 s
        // at 1000 ms gives 61 samples. The long keeps 604800 s at 100 ms (6 048 001) from
        // wrapping.
        return (int)Math.Clamp(
            (long)Math.Ceiling(
                Math.Clamp(seconds, 5, 604_800)
                    * 1000d / cadence)
            + 1,
            MinSamplesPerSeries,
            int.MaxValue);
    }

    /// <summary>
    /// Clamps a cadence to the supported range.
    /// </summary>
    public static int Cadence(int cadenceMs)
    {
        return Math.Clamp(cadenceMs, MinCadenceMs, MaxCadenceMs);
    }

    /// <summary>The time a <paramref name="samples"/>-sample series at this
    /// cadence spans.</summary>
    public static TimeSpan Span(int samples, int cadenceMs)
    {
        // A single sample or none spans zero time; n samples span n-1 cadences.
        return TimeSpan.FromMilliseconds((double)Math.Max(samples - 1, 0) * Cadence(cadenceMs));
    }

    /// <summary>A sample count stated together with the time it spans.</summary>
    public static string Describe(int samples, int cadenceMs, IStringLocalizer? text)
    {
        var span = Span(samples, cadenceMs);
        // Units switch below 90 s and 90 min, so a span reads as at most 90 of its unit, e.g. 7200
        // s reads as 2 hours.
        var stretch = span.TotalSeconds < 90
            ? Text(text, "Series_StretchSeconds", Format(span.TotalSeconds))
            : span.TotalSeconds < 5400
                ? Text(text, "Series_StretchMinutes", Format(span.TotalMinutes))
                : Text(text, "Series_StretchHours", Format(span.TotalHours));
        return Text(
            text,
            "Series_Samples",
            samples.ToString("N0", CultureInfo.InvariantCulture),
            stretch);
    }

    private static string Format(double value)
    {
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>A resource's text, or the key itself — a missing string is
    /// never a crash.</summary>
    private static string Text(IStringLocalizer? text, string key, params object[] arguments)
    {
        // With no localizer the raw key is shown; the arguments are then dropped.
        return text?[key, arguments].Value ?? key;
    }
}
