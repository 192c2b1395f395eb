namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// What an LED is: the address it reads and the colour of each boolean state (M3.6.18).
/// </summary>
public sealed record LedProperties
{
  public const string DefaultOnText = "On";
  public const string DefaultOffText = "Off";

  /// <summary>The logic address (tag or attribute path) the LED reads for its boolean state.</summary>
  public string Address { get; init; } = string.Empty;

  /// <summary>
  /// The FluentIconsProvider colour shown while the address reads its on state. A
  /// boolean value rests on its two sides (M3.6.18).
  /// </summary>
  public string OnColor { get; init; } = "Green";

  /// <summary>
  /// The FluentIconsProvider colour shown while the address reads its off state.
  /// </summary>
  public string OffColor { get; init; } = "Gray";

  /// <summary>
  /// How to tell what the LED is about (M3.5.12): a pill of colour alone, or with what it says.
  /// </summary>
  public LedPresentation Presentation { get; init; } = LedPresentation.Dot;

  /// <summary>
  /// What the LED says where the address reads its on state (M3.6.18): the words a label
  /// presentation shows beside the pill. Default "On".
  /// </summary>
  public string OnText { get; init; } = LedProperties.DefaultOnText;

  /// <summary>The words for the off state. Default "Off".</summary>
  public string OffText { get; init; } = LedProperties.DefaultOffText;

  /// <summary>
  /// Further states, for values that are not boolean at all: each with the range it claims and its
  /// words, colour and optional glyph (M3.6.18). Where none are declared the component reads only
  /// its <see cref="OnText"/> and <see cref="OffText"/> sides. Default empty.
  /// </summary>
  public IReadOnlyList<LedState> States { get; init; } = [];

  /// <summary>How to size the composed display (M4.49).</summary>
  public DisplaySizeMode SizeMode { get; init; } = DisplaySizeMode.Fixed;

  /// <summary>
  /// The point size in points (M3.5.1); the stated size <see cref="DisplaySizeMode.Fixed"/>
  /// uses, and the size the painting treats as the maximum either way.
  /// </summary>
  public int FontSizePoints { get; init; } = 12;
}
