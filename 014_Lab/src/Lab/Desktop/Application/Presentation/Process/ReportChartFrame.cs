using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>One chart's frame &#8212; the band of recorded time it draws, given as fractions of the run's recorded span. A
/// whole run is the whole span.</summary>
public sealed record ReportChartFrame
{
    /// <summary>The wall-clock start of the band; null when the frame is the whole run.</summary>
    public DateTimeOffset? From { get; private init; }

    /// <summary>The band's end, under the same rule as <see cref="From"/> &#8212; both set or both null.</summary>
    public DateTimeOffset? To { get; private init; }

    /// <summary>Where the band opens on the run's span, in 0&#8230;1.</summary>
    public double OpensAt { get; private init; }

    /// <summary>Where it closes, in 0&#8230;1.</summary>
    public double ClosesAt { get; private init; } = 1;

    /// <summary>True when the band is measured from the run's start rather than back from its end.</summary>
    public bool Opening { get; private init; }

    /// <summary>How many minutes of recorded time the frame shows, at least one.</summary>
    public int Minutes { get; private init; } = 1;

    /// <summary>True when the frame is the whole run.</summary>
    public bool IsWholeRun => From is null || To is null;

    /// <summary>A frame for a window against the run's span &#8212; the all-minutes window is the whole run, as is any window
    /// that covers every recorded minute; otherwise the band is measured from the run's start for the opening window and
    /// back from its end for any other.</summary>
    public static ReportChartFrame Of(ReportChartWindow window, int minutes, DateTimeOffset recordedFrom, DateTimeOffset recordedTo)
    {
        // Zero or negative minutes are raised to one, so a frame always spans at least a minute.
        var length = Math.Max(1, minutes);
        if (window == ReportChartWindow.WholeRun)
        {
            return new ReportChartFrame { Minutes = length };
        }

        var opening = window == ReportChartWindow.FirstMinutes;
        var recorded = TimeSpan.FromMinutes(length);
        var from = opening ? recordedFrom : recordedTo - recorded;
        var to = opening ? recordedFrom + recorded : recordedTo;
        // A window reaching past both ends of the recording is drawn as the whole run, leaving
        // From and To null.
        if (from <= recordedFrom && to >= recordedTo)
        {
            return new ReportChartFrame { Minutes = length, Opening = opening };
        }

        // With a 60-minute run and a 15-minute closing window, the band opens at 0.75 and closes
        // at 1.
        var span = recordedTo - recordedFrom;
        return new ReportChartFrame
        {
            From = from,
            To = to,
            OpensAt = Fraction(from - recordedFrom, span),
            ClosesAt = Fraction(to - recordedFrom, span),
            Opening = opening,
            Minutes = length
        };
    }

    private static double Fraction(TimeSpan at, TimeSpan recorded)
        => recorded <= TimeSpan.Zero ? 0d : Math.Clamp(at / recorded, 0d, 1d);
}
