using System;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Launcher.Core;

/// <summary>Merges the page's beats into the host support log and judges the gaps.</summary>
/// <remarks>The page emits a beat every thirty seconds and reports what it measured itself; one
/// arriving ninety-five seconds or more after the previous one is logged with both the shell's view
/// of the gap and the page's, so the log shows which one stopped and for how long. Closing appends
/// one final outcome: alive, silent since a given time, or never beating at all. Ordinary beats are
/// not logged, so a healthy surface cannot grow the log.</remarks>
internal sealed class WebSurfaceHeartbeat
{
    internal const string ActionType = "surface-heartbeat";

    /// <summary>Support-log track for beat observations; support-clock timestamps stay in each entry.</summary>
    internal const string LogComponent = "Web surface";

    /// <summary>
    /// Only the first log line uses this value. The page keeps its own interval, and nothing here
    /// enforces it.
    /// </summary>
    private static readonly TimeSpan Cadence = TimeSpan.FromSeconds(30);

    /// <summary>The cadence plus a generous allowance for a slow or loaded host; short enough that a long
    /// absence of the page cannot pass unjudged.</summary>
    private static readonly TimeSpan LateAfter = TimeSpan.FromSeconds(95);

    private readonly object _gate = new();
    private DateTimeOffset? _lastBeat;
    private long _beats;

    /// <summary>Records the beat and logs what it proves about the silence since the previous one.</summary>
    public void Record(string payload)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        TimeSpan? gap;
        long beat;
        lock (_gate)
        {
            // The first beat has no previous one, so the gap is null. That beat logs the cadence
            // once and is never judged late.
            gap = _lastBeat is { } previous ? now - previous : null;
            _lastBeat = now;
            beat = ++_beats;
        }

        var log = AppLog.For(LogSource.App, LogComponent);
        if (gap is null)
        {
            log.Information("The web surface is beating every {Cadence:N0} s", Cadence.TotalSeconds);
            return;
        }

        // A 94 s gap passes silently and a 95 s gap is logged. Skipping beats that arrive on time
        // keeps a healthy page from adding anything to the log.
        if (gap.Value < LateAfter)
            return;

        // Subtracting the gap from now gives the previous beat's time, which is when the silence
        // began.
        log.Warning(
            "The web surface stopped beating after {Stopped} and came back {Gap:N0} s later (beat {Beat});"
            + " the page measured {PageGap:N0} s of its own across the hole",
            SupportClock(now - gap.Value), gap.Value.TotalSeconds, beat, PageMeasuredSeconds(payload));
    }

    /// <summary>Logs once, at close, whether the web surface was still beating, had been silent and for
    /// how long, or never beat at all.</summary>
    public void JournalPulseAtClose()
    {
        DateTimeOffset? last;
        long beats;
        lock (_gate)
        {
            last = _lastBeat;
            beats = _beats;
        }

        if (last is null)
        {
            AppLog.For(LogSource.App, LogComponent)
                .Information("The shell closed without a single beat from the web surface");
            return;
        }

        TimeSpan silence = DateTimeOffset.Now - last.Value;
        if (silence >= LateAfter)
            AppLog.For(LogSource.App, LogComponent).Warning(
                "The shell closed with the web surface silent since {Last} ({Age:N0} s, {Beats} beats in all)",
                SupportClock(last.Value), silence.TotalSeconds, beats);
        else
            AppLog.For(LogSource.App, LogComponent).Information(
                "The shell closed with the web surface alive, last beat {Last} ({Beats} beats in all)",
                SupportClock(last.Value), beats);
    }

    /// <summary>Every timestamp in these lines is the shell's, so they all read in the support clock.</summary>
    private static string SupportClock(DateTimeOffset value)
        => DateTimeReadout.Time(value, localization: null);

    /// <summary>Reads the page's own reading back out; unreadable becomes zero rather than a thrown log line.</summary>
    private static double PageMeasuredSeconds(string payload)
        => double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double ms)
            ? ms / 1000
            : 0;
}
