using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>Reads back, over MCP, the samples a run recorded, both while it is still running and after it has
/// ended. This class writes nothing.</summary>
[McpServerToolType]
public sealed class ProcessSampleTools {
    /// <summary>The largest number of points a stretch is returned as. A longer stretch is summarised into this
    /// many slices.</summary>
    internal const int MaxPoints = 500;

    private readonly IProcessService _procedures;

    /// <summary>Takes the process read model that holds the runs.</summary>
    public ProcessSampleTools(IProcessService procedures) { _procedures = procedures; }

    /// <summary>Reads a run's recorded samples.</summary>
    /// <param name="runId">The run — its sessions' id, as <c>process_runs</c> reports it.</param>
    /// <param name="fromUtc">Optional first instant of the stretch, inclusive, as an ISO 8601 timestamp.</param>
    /// <param name="toUtc">Optional last instant of the stretch, inclusive, as an ISO 8601 timestamp; a running
    /// run ends at the newest sample it holds.</param>
    /// <param name="channels">Optional names — recorded names or their aliases — of the only channels to read.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>
    /// A success object with these members:
    /// <c>run</c> — id, name, state and isActive.
    /// <c>channels</c> — the channels read, in recorded order, each with <c>name</c>, <c>alias</c> and
    /// <c>engineeringUnit</c>.
    /// <c>recorded</c> — the whole run's sample count and time range.
    /// <c>stretch</c> — the bounds that were read and how many samples they hold.
    /// <c>mode</c> — <c>"raw"</c> when the stretch holds at most <see cref="MaxPoints"/> samples, each returned as
    /// recorded; <c>"summary"</c> when it holds more, cut into <see cref="MaxPoints"/> equal slices.
    /// <c>samples</c> — in raw mode, a <c>timestamp</c> and <c>values</c> (one per read channel, <c>null</c> where
    /// no reading exists); in summary mode, each slice's <c>from</c>, <c>to</c>, <c>samples</c> and its <c>min</c>,
    /// <c>max</c> and <c>mean</c> arrays (null in a slice that no sample reached).
    /// A summary also adds <c>level</c> (slice count, milliseconds per slice and average samples per slice) and a
    /// <c>note</c>.
    /// An error object is returned instead for a malformed or inverted stretch, an id that no run carries, a run
    /// with no channel layout, or a channel name that was never recorded.</returns>
    /// <example><code>process_samples { "runId": "&lt;SampleFileId from process_runs&gt;", "channels": [ "Counter" ] }</code></example>
    [McpServerTool(Name = "process_samples", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Reads the samples a run recorded (its datalog) by run id (from process_runs), while the run is recording or after it ended. When the stretch holds at most 500 samples they come as recorded (mode 'raw': one point per sample with its instant and one value per channel, null where the reading was unavailable). A longer stretch comes summarized (mode 'summary'): its duration is divided into 500 equal slices and each slice carries, per channel, the minimum, maximum and mean of the samples inside it, so a peak survives in the maximum. The answer always states the mode and, summarized, the level: how long each slice lasts and how many samples it joins. Pass fromUtc/toUtc to read a narrower stretch (one of at most 500 samples comes back raw) and channels to read only some columns. Every values/min/max/mean array is aligned with the answer's 'channels' list; 'recorded' gives the whole run's sample count and time range.")]
    public async Task<object> ProcessSamples(
        [Description("Run (session) id, as returned by process_runs.")] Guid runId,
        [Description("Start of the stretch, inclusive, as an ISO 8601 timestamp. Omit to start at the run's first sample.")] string? fromUtc = null,
        [Description("End of the stretch, inclusive, as an ISO 8601 timestamp. Omit to end at the newest sample (on a running run, the one recorded last).")] string? toUtc = null,
        [Description("Channel names to read (the recorded name or its alias, case-insensitive). Omit for every recorded channel.")] string[]? channels = null,
        CancellationToken cancellationToken = default) {
        // 1 — The stretch, parsed before the run is looked up so a malformed instant never waits on the driver.
        if (!McpToolSupport.TryParseUtc(fromUtc, "fromUtc", out var requestedFrom, out var refusal)) {
            // The refusal object is set whenever parsing fails.
            return refusal!;
        }
        if (!McpToolSupport.TryParseUtc(toUtc, "toUtc", out var requestedTo, out refusal)) {
            return refusal!;
        }
        // Bounds that are equal are allowed; such a stretch reads only the samples at that one
        // instant.
        if (requestedFrom is { } lowerBound && requestedTo is { } upperBound && lowerBound > upperBound) {
            return McpToolSupport.Error("'fromUtc' must be earlier than or equal to 'toUtc'.",
                "Pass an inclusive ISO 8601 stretch, or omit either bound.");
        }

        // 2 — The run, its channel layout, and its channels picked by name.
        var session = await _procedures.FindSessionAsync(runId, cancellationToken).ConfigureAwait(false);
        if (session is null) {
            return McpToolSupport.Error($"No run with id {runId}.", "Call process_runs to list the run ids.");
        }

        var history = await _procedures.GetHistoryAsync(session, cancellationToken).ConfigureAwait(false);
        if (history is null) {
            return McpToolSupport.Error($"Run {runId} holds no channel layout, so its samples cannot be named.",
                "Read process_run for what the run file does hold.");
        }

        // The channels are sorted by ChannelIndex, so "recorded order" means index order whatever
        // order the history lists them in.
        if (!TrySelectChannels(
                [.. history.Channels.OrderBy(c => c.ChannelIndex)], channels, out var selected, out refusal)) {
            return refusal!;
        }

        // 3 — The samples the run holds in the stretch.
        var acquisitions = await _procedures.GetAcquisitionsAsync(session, cancellationToken).ConfigureAwait(false);
        DateTimeOffset? first = null;
        DateTimeOffset? last = null;
        if (acquisitions.Count > 0) {
            // The stretch is clamped to the recorded range, so a bound outside the run is narrowed
            // to the first or newest sample. This relies on the acquisitions being in time order,
            // first to last.
            first = requestedFrom is { } from && from > acquisitions[0].Timestamp ? from : acquisitions[0].Timestamp;
            last = requestedTo is { } to && to < acquisitions[^1].Timestamp ? to : acquisitions[^1].Timestamp;
        }

        // When the requested stretch lies wholly outside the recorded range, the clamped start
        // falls after the clamped end and no row is taken.
        var rows = first is { } start && last is { } end && start <= end
            ? acquisitions.Where(row => row.Timestamp >= start && row.Timestamp <= end).ToList()
            : [];

        // 4 — How they are answered: as recorded when they fit one screenful, thinned into slices when they do not.
        var run = new {
            id = session.Id,
            name = session.Name,
            state = session.State.ToString(),
            isActive = session.IsActive,
        };
        var channelColumns = selected
            .Select(c => new {
                name = c.Name,
                alias = c.Alias,
                engineeringUnit = c.EngineeringUnit,
            })
            .ToArray();
        var range = new {
            samples = acquisitions.Count,
            first = acquisitions.Count > 0 ? acquisitions[0].Timestamp : (DateTimeOffset?)null,
            last = acquisitions.Count > 0 ? acquisitions[^1].Timestamp : (DateTimeOffset?)null,
        };
        // An empty stretch echoes the bounds as the caller asked for them, which may be null,
        // because there is no clamped range to report.
        var stretch = rows.Count == 0
            ? new { from = requestedFrom, to = requestedTo, samples = 0 }
            : new { from = first, to = last, samples = rows.Count };

        // At exactly MaxPoints rows the answer is still raw; summarising starts at MaxPoints + 1.
        if (rows.Count <= MaxPoints) {
            var samples = rows.Select(row => new {
                timestamp = row.Timestamp,
                values = selected.Select(c => McpToolSupport.JsonSafeValue(row.ValueAt(c.ChannelIndex))).ToArray(),
            }).ToArray();
            return new {
                run,
                channels = channelColumns,
                recorded = range,
                stretch,
                mode = "raw",
                samples,
            };
        }

        // Here rows is not empty, so first and last were both set in step 3.
        var summary = Summarize(rows, selected, first!.Value, last!.Value);
        return new {
            run,
            channels = channelColumns,
            recorded = range,
            stretch,
            mode = "summary",
            level = new {
                slices = summary.Count,
                sliceMilliseconds = Math.Round((last!.Value - first.Value).Ticks / (double)summary.Count / TimeSpan.TicksPerMillisecond, 3),
                averageSamples = Math.Round(rows.Count / (double)summary.Count, 1),
            },
            samples = summary,
            note = $"Each slice holds the minimum, maximum and mean of the samples inside it; a slice with no sample " +
                $"carries only its bounds. Narrow fromUtc/toUtc to a stretch of at most {MaxPoints} samples to read " +
                "them as recorded.",
        };
    }

    /// <summary>Cuts a stretch into <see cref="MaxPoints"/> equal slices and gives, per channel, the minimum,
    /// maximum and mean of the samples inside each slice. A stretch with no duration becomes a single slice.</summary>
    private static IReadOnlyList<object> Summarize(
        IReadOnlyList<DaqAcquisition> rows,
        IReadOnlyList<DaqChannelSnapshot> channels,
        DateTimeOffset start,
        DateTimeOffset end) {
        // A span of zero ticks means every row shares one instant. It then becomes one slice,
        // which also avoids dividing by zero below.
        var spanTicks = (end - start).Ticks;
        var sliceCount = spanTicks > 0 ? MaxPoints : 1;
        var samples = new int[sliceCount];
        var width = channels.Count;
        var min = new double[sliceCount, width];
        var max = new double[sliceCount, width];
        var sum = new double[sliceCount, width];
        var taken = new int[sliceCount, width];

        foreach (var row in rows) {
            // The slice index is offset × sliceCount / span, worked in Int128 so that a long span
            // times 500 cannot overflow a long. For example, with a 1,000-tick span, a row 999
            // ticks in lands in slice 499. A row exactly at the end would compute 500, and
            // Math.Min folds it into the last slice.
            var slice = spanTicks > 0 ? (int)Math.Min(sliceCount - 1, (long)((row.Timestamp - start).Ticks * (Int128)sliceCount / spanTicks)) : 0;
            samples[slice]++;
            for (var c = 0; c < width; c++) {
                var value = ValueConversion.ToReal(row.ValueAt(channels[c].ChannelIndex));
                // A missing or non-finite reading still counts toward the slice's sample total,
                // but it never touches min, max or mean. A channel whose readings are all like
                // this in a slice reports null there.
                if (value is null || !double.IsFinite(value.Value)) {
                    continue;
                }
                var v = value.Value;
                // The first value taken in a slice seeds min and max, so the zeroed arrays never
                // stand in for a real reading.
                if (taken[slice, c] == 0 || v < min[slice, c]) {
                    min[slice, c] = v;
                }
                if (taken[slice, c] == 0 || v > max[slice, c]) {
                    max[slice, c] = v;
                }
                sum[slice, c] += v;
                taken[slice, c]++;
            }
        }

        double?[] ChannelFigures(int slice, Func<int, double> figure) =>
            [.. Enumerable.Range(0, width).Select(c => taken[slice, c] > 0 ? figure(c) : (double?)null)];

        // The bounds are computed from the whole span rather than by adding a fixed width each
        // time, so rounding never drifts. For example, a 1,001-tick span gives slice starts at 0,
        // 2, 4, … ticks, and the last slice ends exactly at end.
        DateTimeOffset SliceStart(int index) =>
            start.AddTicks((long)((Int128)spanTicks * index / sliceCount));

        object BuildSlice(int slice) => new
        {
            from = SliceStart(slice),
            to = spanTicks > 0 ? SliceStart(slice + 1) : end,
            samples = samples[slice],
            min = samples[slice] == 0 ? null : ChannelFigures(slice, c => min[slice, c]),
            max = samples[slice] == 0 ? null : ChannelFigures(slice, c => max[slice, c]),
            mean = samples[slice] == 0 ? null : ChannelFigures(slice, c => sum[slice, c] / taken[slice, c]),
        };

        var summary = new List<object>();
        summary.AddRange(Enumerable.Range(0, sliceCount).Select(BuildSlice));
        return summary;
    }

    /// <summary>Matches the names a caller asked for against the channels the run recorded; if no names are given,
    /// all channels are selected. A name that matches no recorded channel is refused, and the refusal lists the
    /// recorded channels.</summary>
    private static bool TrySelectChannels(
        IReadOnlyList<DaqChannelSnapshot> recorded,
        string[]? names,
        out IReadOnlyList<DaqChannelSnapshot> selected,
        out object? error) {
        if (names is null || names.Length == 0) {
            selected = recorded;
            error = null;
            return true;
        }

        // A set, so a name asked for twice, or a name and its alias together, yields the channel
        // once.
        var chosen = new HashSet<DaqChannelSnapshot>();
        foreach (var name in names) {
            // A null or blank name is treated as an empty query. It matches only a channel whose
            // name or alias is empty; otherwise the request is refused.
            var query = name?.Trim() ?? string.Empty;
            // A match on the recorded name wins over a match on an alias, even when the alias
            // belongs to an earlier channel.
            var channel = recorded.FirstOrDefault(
                c => string.Equals(c.Name, query, StringComparison.OrdinalIgnoreCase))
                ?? recorded.FirstOrDefault(
                    c => string.Equals(c.Alias, query, StringComparison.OrdinalIgnoreCase));
            if (channel is null) {
                selected = Array.Empty<DaqChannelSnapshot>();
                var known = recorded.Select(c => string.IsNullOrWhiteSpace(c.Alias)
                    ? $"'{c.Name}'" : $"'{c.Name}' ({c.Alias})").ToArray();
                error = McpToolSupport.Error($"The run recorded no channel named '{query}'.",
                    known.Length == 0 ? "The run recorded no channels." : $"Recorded channels: {string.Join(", ", known)}.");
                return false;
            }
            chosen.Add(channel);
        }

        var ordered = new List<DaqChannelSnapshot>();
        // The answer keeps the recorded channel order, not the order the names were asked in. The
        // values arrays line up with this list.
        ordered.AddRange(recorded.Where(chosen.Contains));
        selected = ordered;
        error = null;
        return true;
    }
}
