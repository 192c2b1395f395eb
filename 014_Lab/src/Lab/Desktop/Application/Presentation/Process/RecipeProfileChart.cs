/*
 * The chart holds one model and recipe pair, set by SetSource and cleared by ClearSource, and each
 * change raises ChartChanged so a listener can call BuildChartSpec again. BuildChartSpec finds the
 * channels targeted in the recipe's ordered segments and keeps only the ones the model declares as
 * Integer or Real. For each of those, BuildChannelProfile walks the segments and returns the
 * points in seconds since T0. If the pair is unset or the recipe has no segments, an empty
 * relative-time spec comes back.
 */
using System.Globalization;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Profiles every numeric channel that has values in the selected model's recipe against time.</summary>
public sealed class RecipeProfileChart : IChartSource
{
    private Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel? _model;
    private Lab.Desktop.Domain.Features.Process.Definitions.Recipe? _recipe;

    public event EventHandler? ChartChanged;

    public void SetSource(
        Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model,
        Lab.Desktop.Domain.Features.Process.Definitions.Recipe recipe)
    {
        _model = model;
        _recipe = recipe;
        RaiseChanged();
    }

    public void ClearSource()
    {
        _model = null;
        _recipe = null;
        RaiseChanged();
    }

    public void RaiseChanged() => ChartChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Builds the chart from the model's declared channels and the recipe's segments.</summary>
    public ChartSpec BuildChartSpec()
    {
        // X axis is relative time (seconds since T0).
        var baseSpec = new ChartSpec
        {
            XAxis = new ChartXAxisSpec { Mode = ChartXAxisMode.RelativeTime }
        };
        // The fields are read once into locals, so the null check and the later use see the same
        // pair.
        var model = _model;
        var recipe = _recipe;
        if (model is null || recipe is null)
        {
            return baseSpec;
        }

        var segments = recipe.OrderedSegments;
        if (segments.Count == 0)
        {
            return baseSpec;
        }

        // Distinct keeps the order in which each channel is first met across the segments, and the
        // series follow that order.
        var channelIds = segments
            .SelectMany(s => s.Targets.Select(t => t.ChannelId))
            .Distinct();

        var series = new List<ChartSeriesSpec>();
        foreach (var channelId in channelIds)
        {
            var channel = model.FindChannel(channelId);
            if (channel is null || !IsNumeric(channel.DataType))
            {
                continue;
            }

            var (xs, ys) = BuildChannelProfile(segments, channelId);
            // A channel whose every target fails to parse yields no points and so no series.
            if (xs.Count == 0)
            {
                continue;
            }

            series.Add(new ChartSeriesSpec
            {
                Label = string.IsNullOrWhiteSpace(channel.EngineeringUnit)
                    ? channel.Name
                    : $"{channel.Name} [{channel.EngineeringUnit}]",
                Xs = xs,
                Ys = ys
            });
        }

        return baseSpec with { Series = series };
    }

    /// <summary>Walks the segments in order and builds the channel's X/Y polyline in
    /// seconds since T0. A ramp runs from the held value to its target, any other segment
    /// holds its target across its duration, and a segment without a parseable value keeps
    /// holding the last one.</summary>
    private static (List<double> Xs, List<double> Ys) BuildChannelProfile(
        IReadOnlyList<RecipeSegment> segments,
        Guid channelId)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        double? current = null;
        var t = 0.0;

        foreach (var segment in segments)
        {
            // A negative duration counts as zero. For example, 1500 ms starting at t = 2 gives an
            // end of 3.5.
            var end = t + Math.Max(0, segment.DurationMs) / 1000.0;

            // A Step segment never supplies a target, so it holds the last value just as an
            // unparseable segment does.
            var target = segment.Kind == SegmentKind.Step
                ? null
                : segment.Targets.FirstOrDefault(x => x.ChannelId == channelId);
            // Parsing uses the invariant culture, so "1.5" is accepted and "1,5" is not.
            var parsed = target is not null
                && double.TryParse(target.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    ? (double?)v
                    : null;

            if (parsed is not null)
            {
                if (segment.Kind == SegmentKind.Ramp)
                {
                    xs.Add(t);
                    // A ramp with no earlier value starts flat at its own target.
                    ys.Add(current ?? parsed.Value);
                    xs.Add(end);
                    ys.Add(parsed.Value);
                }
                else
                {
                    // The point at t with the old value, followed by the point at t with the new
                    // one, draws a vertical jump. For example, holding 20 and then 30 from t = 5
                    // adds (5,20) and then (5,30).
                    if (current is not null)
                    {
                        xs.Add(t);
                        ys.Add(current.Value);
                    }

                    xs.Add(t);
                    ys.Add(parsed.Value);
                    xs.Add(end);
                    ys.Add(parsed.Value);
                }

                current = parsed.Value;
            }
            else if (current is not null)
            {
                // Until the first value parses, nothing is drawn, so the line starts at that
                // segment.
                xs.Add(t);
                ys.Add(current.Value);
                xs.Add(end);
                ys.Add(current.Value);
            }

            // Time moves on even when a segment adds no points, so later points keep their true
            // times.
            t = end;
        }

        return (xs, ys);
    }

    private static bool IsNumeric(ApplicationDataType type) => type is
        ApplicationDataType.Integer or
        ApplicationDataType.Real;
}
