namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// A value or time drawn across a chart as an overlay. Never a series and
/// never a saved mark - it is held only while the view is open.
/// <para>
/// It is an amber line labelled with its own value, on its own overlay layer
/// drawn after the plot. It lands between charts as a single legible drawing
/// rule. A setpoint reads the same amber as a status tone means "attention",
/// which is exactly what a setpoint usually is.
/// </para>
/// </summary>
public sealed record ChartReferenceLine
{
    /// <summary>Amber - the setpoint ink. Pass another to draw it in another.</summary>
    public const string DefaultInk = "#F59E0B";

    /// <summary>
    /// Time places At on the x axis; any other axis places it on the value axis.
    /// </summary>
    public required ChartReferenceAxis Axis { get; init; }

    /// <summary>A value for a value line, a time for a time line.</summary>
    public required double At { get; init; }

    public string? Text { get; init; }

    /// <summary>
    /// Passed through verbatim to the marker and into the set's Key, so two spellings of one colour
    /// count as different lines.
    /// </summary>
    public string ColorHex { get; init; } = DefaultInk;
}
