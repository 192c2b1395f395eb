namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// What a static text is: the words and their size, alignment, weight and colour.
/// </summary>
public sealed record LabelProperties
{
  /// <summary>
  /// Colours are kept as hex strings; one stands for light mode and one for dark, so both are
  /// needed for the label to read on either background.
  /// </summary>
  public const string DefaultColorLight = "#1A1A1A";
  public const string DefaultColorDark = "#F3F3F3";
  /// <summary>
  /// The words a new label starts with, shared by the Text default so a reset and a fresh label
  /// agree.
  /// </summary>
  public const string DefaultText = "Label";

  /// <summary>
  /// The words to show. The authored default is “Label”.
  /// </summary>
  public string Text { get; init; } = DefaultText;

  /// <summary>How to size the composed display (M4.49).</summary>
  public DisplaySizeMode SizeMode { get; init; } = DisplaySizeMode.Fixed;

  /// <summary>The point size in points; an intended size, capped by the render to the span bound.</summary>
  public int FontSizePoints { get; init; } = 12;

  /// <inheritdoc cref="LabelHorizontalAlignment"/>
  public LabelHorizontalAlignment HorizontalAlignment { get; init; } = LabelHorizontalAlignment.Left;

  /// <inheritdoc cref="LabelVerticalAlignment"/>
  public LabelVerticalAlignment VerticalAlignment { get; init; } = LabelVerticalAlignment.Middle;

  /// <summary>
  /// Off by default; weight and slant are independent, so bold and italic may both be set.
  /// </summary>
  public bool Bold { get; init; }

  public bool Italic { get; init; }

  /// <summary>Where the label’s colour comes from (M4.33).</summary>
  public LabelInkSource InkSource { get; init; } = LabelInkSource.Theme;

  /// <summary>The light-mode colour.</summary>
  public string ColorLight { get; init; } = DefaultColorLight;

  /// <summary>The dark-mode colour.</summary>
  public string ColorDark { get; init; } = DefaultColorDark;
}
