namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The presentation values the consumer applies onto a <see cref="ChartSeriesSpec"/> once the runtime
/// has drawn it: the title, the palette colour, the axis side, the plot row, visibility, decimals and
/// gap handling. Kept apart from <see cref="ChartSeriesSpec"/> so the drawn spec can be rebuilt while
/// the operator's formatting is carried over.
/// </summary>
public sealed record ChartSeriesPresentation
{
    /// <summary>The title the operator gave the signal; blank keeps the drawn label.</summary>
    public string? Name { get; init; }

    /// <summary>The palette colour as <c>#rrggbb</c>; blank keeps the drawn palette colour.</summary>
    public string? ColorHex { get; init; }

    /// <summary>Which side the signal's amplitude reads against.</summary>
    public ChartYAxisSide Axis { get; init; }

    /// <summary>Which plot row the signal is drawn in — 0 is the one main area.</summary>
    public int Plot { get; init; }

    /// <summary>Whether the signal is drawn at all; a hidden signal stays selectable.</summary>
    public bool Visible { get; init; } = true;

    /// <summary>The number of digits shown after the decimal point; <c>null</c> keeps the chart's default format.</summary>
    public int? Decimals { get; init; }

    /// <summary>Whether a run of no-data values reads as a break or as a straight segment.</summary>
    public bool ConnectNulls { get; init; }

    /// <summary>
    /// Applies the presentation to a freshly drawn spec. The carried values win over what the
    /// rebuild left in place; a blank title or colour falls back to the drawn one.
    /// </summary>
    public ChartSeriesSpec ApplyTo(ChartSeriesSpec drawn)
    {
        // A null spec throws here rather than producing a partial copy, so the caller learns at
        // once that nothing was drawn.
        ArgumentNullException.ThrowIfNull(drawn);
        // The with-expression copies the drawn spec, so its Xs, Ys, Id, Type and ShowMarkers carry
        // over untouched while only the operator's formatting is overwritten.
        return drawn with
        {
            Label = string.IsNullOrWhiteSpace(Name) ? drawn.Label : Name,
            ColorHex = string.IsNullOrWhiteSpace(ColorHex) ? drawn.ColorHex : ColorHex,
            YAxis = Axis,
            Plot = Plot,
            Visible = Visible,
            Decimals = Decimals,
            ConnectNulls = ConnectNulls
        };
    }
}
