namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// One state of an LED's switching variable: the component reads as this state exactly when the
/// reading equals <see cref="Value"/>. "Another Color" is a state whose reading matches no declared
/// state, not a configured entry.
/// </summary>
public sealed record LedState
{
    /// <summary>The reading this state answers to, exactly. Not-a-number when the survey never declared it.</summary>
    public double Value { get; init; } = double.NaN;

    /// <summary>
    /// The label shown for this state. It is empty when none is set.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// The colour a state gets when it is built without one, for example a newly added blank row.
    /// </summary>
    public string Color { get; init; } = "Gray";

    /// <summary>The displayed glyph and its small-thumbnail file base name; effectively required.</summary>
    public string Icon { get; init; } = string.Empty;
}
