using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
///     A preview of the chart drawn from a <see cref="ProcessModel" />: every <em>reading</em> one of its channels as a
///     line, over a fixed history window, with no live data behind it.
///     <see cref="ChannelChartAppearance.Series(ProcessModel, ProcessChannel, string, IReadOnlyList{string}, ChartSeriesPresentation?, string?)" />
///     applies to each line, so the line in the
///     legend and the line on the chart are the same line.
/// </summary>
public sealed class ChannelChartSample : IChartSource
{
    /// <summary>How far back the sample runs, in seconds.</summary>
    private const int WindowSeconds = 300;

    /// <summary>How many points a channel's line is drawn from.</summary>
    private const int Points = 60;

    private readonly ProcessModel _model;

    /// <summary>
    ///     Creates the sample for a model.
    /// </summary>
    public ChannelChartSample(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        _model = model;
    }

    /// <inheritdoc />
    public event EventHandler? ChartChanged;

    /// <summary>
    ///     Whether the model declares any reading to draw.
    /// </summary>
    public bool HasChannels => ChannelChartAppearance.Readable(_model).Count > 0;

    /// <summary>Asks for the preview to be drawn again.</summary>
    public void Redraw()
    {
        ChartChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public ChartSpec BuildChartSpec()
    {
        IReadOnlyList<ProcessChannel> channels = ChannelChartAppearance.Readable(_model);
        IReadOnlyList<string> bands = ChannelChartAppearance.Bands(channels);

        List<ChartSeriesSpec> series = new(channels.Count);
        for (int i = 0; i < channels.Count; i++)
        {
            ProcessChannel channel = channels[i];
            (IReadOnlyList<double> xs, IReadOnlyList<double> ys) = Trace(i);

            // Series supplies the name, ink and plot, and ApplyTo puts them on the spec. The Id
            // here stays the channel name, which the live chart uses as well.
            series.Add(ChannelChartAppearance.Series(_model, channel, Label(channel), bands)
                .ApplyTo(new ChartSeriesSpec
                {
                    Id = channel.Name,
                    Label = channel.Name,
                    Xs = xs,
                    Ys = ys
                }));
        }

        // The sample runs over a fixed window of seconds up to time zero, in the model's own plot arrangement.
        return ChannelChartAppearance.Chart(channels).ApplyTo(new ChartSpec
        {
            XAxis = new ChartXAxisSpec { Mode = ChartXAxisMode.RelativeTime },
            Series = series
        });
    }

    /// <summary>The line's label on the chart and in its key: the channel's name, unit'd when it has one.</summary>
    private static string Label(ProcessChannel channel)
    {
        return string.IsNullOrWhiteSpace(channel.EngineeringUnit)
            ? channel.DisplayName
            : $"{channel.DisplayName} [{channel.EngineeringUnit}]";
    }

    /// <summary>
    ///     The sample traces of the channel at <paramref name="index" />: a gentle wave, each one differing from the
    ///     others, so that no two readings read as the same one.
    /// </summary>
    private static (IReadOnlyList<double> Xs, IReadOnlyList<double> Ys) Trace(int index)
    {
        double[] xs = new double[Points];
        double[] ys = new double[Points];

        // The phase and baseline grow with the index, so each line is set apart. Index 2, for
        // example, has phase 1.4 and baseline 66.
        double phase = index * 0.7;
        double baseline = 50 + index * 8;

        for (int i = 0; i < Points; i++)
        {
            // Dividing by Points - 1 makes the fraction run from 0 to 1 inclusive, so the x values
            // reach from -300 to exactly 0.
            double fraction = i / (double)(Points - 1);
            xs[i] = -WindowSeconds + (fraction * WindowSeconds);
            // The two sine terms add up to at most 11, so a line stays within baseline ± 11. The
            // result is rounded to 2 decimal places.
            ys[i] = Math.Round(baseline + 9 * Math.Sin(phase + (fraction * 5)) + (2 * Math.Sin(phase + (fraction * 17))),
                2);
        }

        return (xs, ys);
    }
}
