using Lab.Desktop.Application.Services.Process;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Operator-facing wording for an evaluation episode's lifecycle and timings.
///
/// <para>The stored status is a snapshot taken when the run ended, and duration getters may answer
/// <see langword="null"/> while an announcement is incomplete. These texts keep both facts legible
/// without turning an unknown duration into zero.</para>
/// </summary>
public static class OccurrenceEpisodePresentation
{
    /// <summary>Lifecycle wording that knows a shut-down active episode is only the last observation.</summary>
    public static string StatusText(OccurrenceEpisodeStatus status, IStringLocalizer text)
        => status switch
        {
            OccurrenceEpisodeStatus.Cleared => Word(text, "Episode_Cleared"),
            OccurrenceEpisodeStatus.Active => Word(text, "Episode_ActiveLive"),
            OccurrenceEpisodeStatus.ActiveAtRunEnd => Word(text, "Episode_ActiveAtRunEnd"),
            OccurrenceEpisodeStatus.Interrupted => Word(text, "Episode_Interrupted"),
            OccurrenceEpisodeStatus.Incomplete => Word(text, "Episode_Incomplete"),
            OccurrenceEpisodeStatus.Inconsistent => Word(text, "Episode_Inconsistent"),
            _ => status.ToString(),
        };

    /// <summary>How long a unit has evaluated true. A live active episode is computed against the supplied
    /// current time when one is given; otherwise the episode's recorded active duration is used.</summary>
    public static string ActiveDurationText(OccurrenceEpisode episode,
                                            IStringLocalizer text,
                                            DateTimeOffset? now = null)
    {
        // The localizer is not checked here; Word tolerates a null one by returning the key.
        ArgumentNullException.ThrowIfNull(episode);

        // Only a live active episode with both a start and a supplied now is recomputed; otherwise
        // the stored duration stands, even when it is null.
        TimeSpan? duration = episode.Status == OccurrenceEpisodeStatus.Active
                             && episode.StartedAt is { } started
                             && now is { } current
            ? ClampNonNegative(current - started)
            : episode.ActiveDuration;
        // An unknown duration is shown as unknown, never as 00:00:00.
        if (duration is not { } value)
            return Word(text, "Episode_Unknown");

        string clock = Clock(value);
        // Live and run-end active durations are tagged so an operator can tell a ticking clock
        // from a last observation.
        return episode.Status switch
        {
            OccurrenceEpisodeStatus.Active => Word(text, "Episode_ClockLive", clock),
            OccurrenceEpisodeStatus.ActiveAtRunEnd => Word(text, "Episode_ClockObserved", clock),
            _ => clock,
        };
    }

    /// <summary>Known item loss or known incomplete coverage; clean absence of unavailability is none.</summary>
    public static string UnavailableDurationText(OccurrenceEpisode episode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(episode);
        // No recorded signal loss means no unavailability at all, whatever the duration fields
        // hold.
        if (!episode.HadSignalLoss)
            return Word(text, "Episode_None");

        // The loss is known but its length is not; still-unavailable is worded as live so the
        // operator knows it may grow.
        if (episode.UnavailableDuration is not { } value)
            return episode.IsCurrentlyUnavailable
                ? Word(text, "Episode_UnknownLivePartial")
                : Word(text, "Episode_UnknownPartial");

        string clock = Clock(value);
        // Currently unavailable takes precedence over incomplete coverage when both hold.
        if (episode.IsCurrentlyUnavailable)
            return Word(text, "Episode_ClockLive", clock);
        if (episode.HasIncompleteSignalCoverage)
            return Word(text, "Episode_ClockPartial", clock);
        return clock;
    }

    /// <summary>Compacts hours and days without rounding away the seconds an investigation needs.</summary>
    public static string Clock(TimeSpan duration)
    {
        duration = ClampNonNegative(duration);
        // The day part appears only from one day on, for example 1 day 2 h 3 min 4 s gives
        // 1.02:03:04 and 2 min 5 s gives 00:02:05; seconds are always kept.
        return duration.ToString(duration.TotalDays >= 1 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss");
    }

    /// <summary>A future observation is a bad clock, not a negative passage of time.</summary>
    private static TimeSpan ClampNonNegative(TimeSpan duration)
        => duration < TimeSpan.Zero ? TimeSpan.Zero : duration;

    /// <summary>
    /// Arguments fill the resource's placeholders, for example the clock string in
    /// Episode_ClockLive.
    /// </summary>
    private static string Word(IStringLocalizer text, string key, params object[] arguments)
        // Never throw from the view over a missing annotation: show the key as provisional English.
        => text?[key, arguments].Value ?? key;
}
