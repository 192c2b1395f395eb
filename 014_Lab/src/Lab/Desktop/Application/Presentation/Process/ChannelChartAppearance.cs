using Admission;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
///     How the engineer's chart of the model's channels is made up from the channels — which are drawn, whose
///     line is which <b>ink</b>, and which band each sits on — aside from how the chart is <em>shown</em>, which is its
///     own <see cref="ChartPresentation" />.
///     <para>
///         Every reading channel on <em>a chart of the whole model</em> looks one way, so the live chart and the
///         <see cref="ChannelChartSample" /> agree without that being agreed anywhere: the inks are derived from the
///         channels rather than stored.
///     </para>
/// </summary>
public static class ChannelChartAppearance
{
    /// <summary>
    ///     The turns a channel's ink is taken from in the absence of its own. Only the model's reading channels take a
    ///     turn, because a channel that is not a reading is not drawn.
    /// </summary>
    private static readonly string[] PaletteTurns =
    [
        "#5470C6", "#91CC75", "#FAC858", "#EE6666", "#73C0DE",
        "#3BA272", "#FC8452", "#9A60B4", "#EA7CCC"
    ];

    /// <summary>
    ///     The channels a chart of this model plots, in declaration order: the readable ones, and only those.
    ///     <para>
    ///         <see cref="ProcessChannel.IsReadable" /> is the whole criterion. A chart of the model shows what was
    ///         <em>read</em>; a constant, a recipe value or a command is not, so it is not listed.
    ///     </para>
    /// </summary>
    public static IReadOnlyList<ProcessChannel> Readable(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Filtered in place rather than sorted, so the result keeps the model's declaration order,
        // which the palette turns and the band order both depend on.
        return [.. model.OrderedChannels.Where(channel => channel.Role.IsReadable())];
    }

    /// <summary>
    ///     <see cref="Readable" />, with each channel's ink <em>fixed</em>: a declared colour wins, and a channel that
    ///     declared none is given the next turn <em>of the readable channels</em> — not the next turn of the model's
    ///     channels, which would give a line a different colour the moment somebody added a command.
    /// </summary>
    public static IReadOnlyList<(ProcessChannel Channel, string Ink)> ReadableInk(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        List<(ProcessChannel Channel, string Ink)> readable = [];
        int turn = 0;
        foreach (ProcessChannel channel in model.OrderedChannels)
        {
            if (!channel.Role.IsReadable())
            {
                continue;
            }

            // The turn counts only readable channels, so a declared colour still uses up a turn:
            // the channel after it takes the next colour, not the one it skipped. The tenth
            // readable channel wraps back to the first colour, because 9 % 9 is 0.
            readable.Add((channel, Declared(channel) ?? PaletteTurns[turn % PaletteTurns.Length]));
            turn++;
        }

        return readable;
    }

    /// <summary>
    ///     The bands of these channels, in the order they first appear; one unnamed band when there are no channels at
    ///     all.
    /// </summary>
    public static IReadOnlyList<string> Bands(IEnumerable<ProcessChannel> readable)
    {
        ArgumentNullException.ThrowIfNull(readable);

        List<string> bands = [];
        foreach (ProcessChannel channel in readable)
        {
            string group = GroupOf(channel);
            if (!bands.Contains(group, StringComparer.Ordinal))
            {
                bands.Add(group);
            }
        }

        // Chart reads bands[0] as its primary axis, so the list is never empty; with no channels
        // that one band is the unnamed one.
        return bands.Count == 0 ? [string.Empty] : bands;
    }

    /// <summary>The plot this channel is drawn on, or <c>0</c> (the first) for a band it does not name.</summary>
    public static int PlotOf(ProcessChannel channel, IReadOnlyList<string> bands)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(bands);

        string group = GroupOf(channel);
        for (int i = 0; i < bands.Count; i++)
        {
            if (string.Equals(bands[i], group, StringComparison.Ordinal))
            {
                return i;
            }
        }

        // A band missing from the list falls on the primary plot instead of an index beyond the
        // plots that were built.
        return 0;
    }

    /// <summary>
    ///     The plot arrangement of a chart of these channels: a plot per band, the first as the primary axis, each
    ///     labelled with its band, and with <em>its</em> unit when every channel in the band that names one agrees upon
    ///     it.
    /// </summary>
    public static ChartPresentation Chart(IReadOnlyList<ProcessChannel> readable)
    {
        ArgumentNullException.ThrowIfNull(readable);

        IReadOnlyList<string> bands = Bands(readable);

        return new ChartPresentation
        {
            PrimaryYAxis = Axis(bands[0], readable),
            LowerPlots = [.. bands.Skip(1).Select(band => new ChartPlotPresentation { YAxis = Axis(band, readable) })]
        };
    }

    /// <summary>
    ///     A channel as a line: its name, the ink it is drawn in, and the plot of its band.
    /// </summary>
    /// <param name="authored">
    ///     What is declared for <em>this</em> line, or <c>null</c>. Its name and its colour, where set, win over the
    ///     label and the channel's ink; the plot is always the one of the channel's band.
    /// </param>
    /// <param name="ink">
    ///     The ink to fall back to when nothing has been authored. Left unset it falls back to the channel's own
    ///     <see cref="Ink" />.
    /// </param>
    public static ChartSeriesPresentation Series(
        ProcessModel model,
        ProcessChannel channel,
        string label,
        IReadOnlyList<string> bands,
        ChartSeriesPresentation? authored = null,
        string? ink = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(channel);

        ChartSeriesPresentation series = authored ?? new ChartSeriesPresentation();

        return series with
        {
            Name = string.IsNullOrWhiteSpace(series.Name) ? label : series.Name,
            ColorHex = string.IsNullOrWhiteSpace(series.ColorHex) ? ink ?? Ink(model, channel) : series.ColorHex!,
            Plot = PlotOf(channel, bands)
        };
    }

    /// <summary>
    ///     The engineer's line graph of what a model reads at a unit.
    /// </summary>
    /// <param name="model">The model whose channels it reads.</param>
    /// <param name="unit">The unit the lines' addresses are found under.</param>
    public static LineChartProperties UnitChart(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);

        IReadOnlyList<(ProcessChannel Channel, string Ink)> readable = ReadableInk(model);
        // Bands and Chart are built from the same channels, in the same order, as the series, so
        // each series' plot index matches a plot that exists.
        IReadOnlyList<ProcessChannel> channels = [.. readable.Select(series => series.Channel)];
        IReadOnlyList<string> bands = Bands(channels);

        return new LineChartProperties
        {
            Series = [.. readable.Select(series => new LineChartSeries
            {
                Address = ProcessTagAddresses.UnitChannelAddress(model, unit, series.Channel),
                Presentation = Series(model, series.Channel, model.DisplayName(series.Channel, unit), bands, ink: series.Ink)
            })],
            Chart = Chart(channels),
            Toolbox = ChartTool.AreaZoom
                      | ChartTool.ResetZoom
                      | ChartTool.ManualScale
                      | ChartTool.SavePng
                      | ChartTool.CopyPng
                      | ChartTool.SeriesVisibility
                      | ChartTool.Tooltip
                      | ChartTool.Fullscreen
                      | ChartTool.WindowStatistics
                      | ChartTool.ReferenceLines
        };
    }

    /// <summary>
    ///     The key of what <see cref="UnitChart" /> draws for these channels at this unit, and nothing else: each line's
    ///     channel name, display name, ink, band and unit, in declaration order.
    ///     <para>
    ///         A channel that was added, a band changed, or a colour that was changed, is not the same key.
    ///     </para>
    /// </summary>
    public static string UnitChartSignature(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);

        // Fields are joined by tabs and lines by newlines, so any change to a name, ink, band or
        // unit gives a different string.
        return string.Join('\n', ReadableInk(model)
            .Select(series => string.Join('\t',
                series.Channel.Name,
                model.DisplayName(series.Channel, unit),
                series.Ink,
                GroupOf(series.Channel),
                series.Channel.EngineeringUnit)));
    }

    /// <summary>
    ///     The ink a channel is drawn in: the colour it declared, or — failing that — the turn of the palette its
    ///     position among the model's <em>readable</em> channels picks (see <see cref="ReadableInk" />, which is where
    ///     the two agree).
    /// </summary>
    public static string Ink(ProcessModel model, ProcessChannel channel)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(channel);

        // This has to give the same colour as ReadableInk does for the same channel; Turn counts
        // in the same way so the two agree.
        return Declared(channel) ?? PaletteTurns[Turn(model, channel) % PaletteTurns.Length];
    }

    /// <summary>Whether the channel declares an ink of its own. <seealso cref="ReadableInk" /></summary>
    public static bool DeclaresInk(ProcessChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        return Declared(channel) is not null;
    }

    /// <summary>
    ///     The channel's band — <see cref="ProcessChannel.ChartGroup" />, trimmed, or empty when it names none.
    /// </summary>
    public static string GroupOf(ProcessChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        return string.IsNullOrWhiteSpace(channel.ChartGroup) ? string.Empty : channel.ChartGroup.Trim();
    }

    /// <summary>
    ///     The named bands of the model's channels, in declaration order. Empty when it declares none.
    /// </summary>
    public static IReadOnlyList<string> DeclaredGroups(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Only named bands are kept; the empty band of ungrouped channels is left out, unlike in
        // Bands.
        return [.. model.OrderedChannels.Select(GroupOf).Where(group => group.Length > 0).Distinct(StringComparer.Ordinal)];
    }

    private static string? Declared(ProcessChannel channel)
    {
        return HexColor.Normalize(channel.ColorHex);
    }

    private static int Turn(ProcessModel model, ProcessChannel channel)
    {
        // Only the channels the chart plots take a turn, so the palette runs on in declaration order over the
        // reading channels, as it does in ReadableInk.
        int index = 0;
        foreach (ProcessChannel current in model.OrderedChannels)
        {
            // Channels are matched by Id. A channel not in the model is never found, so its turn
            // becomes the count of all readable channels.
            if (current.Id == channel.Id)
            {
                break;
            }

            if (current.Role.IsReadable())
            {
                index++;
            }
        }

        return index;
    }

    private static ChartAxisPresentation Axis(string band, IEnumerable<ProcessChannel> readable)
    {
        // Units are trimmed and blanks are dropped before they are compared, so "bar" and " bar"
        // count as one unit. An empty band is given no label.
        List<string> units = readable
            .Where(channel => string.Equals(GroupOf(channel), band, StringComparison.Ordinal))
            .Select(channel => channel.EngineeringUnit)
            .Where(unit => !string.IsNullOrWhiteSpace(unit))
            .Select(unit => unit.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return new ChartAxisPresentation
        {
            Label = band.Length == 0 ? null : band,
            EngineeringUnit = units.Count == 1 ? units[0] : null
        };
    }
}
