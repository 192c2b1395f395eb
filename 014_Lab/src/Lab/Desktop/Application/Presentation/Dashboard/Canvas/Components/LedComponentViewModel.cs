using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// One LED's behaviour: it reads its address - a tag or an attribute path - and shows the state the
/// reading falls in: the on or off side where the reading is a boolean, or one of the declared
/// states where there are any (M3.6.18). A reading no state claims shows the unclaimed colour.
/// </summary>
/// <remarks>
/// The discrete colour set comes from FluentIconsProvider (M4.50).
/// </remarks>
public sealed class LedComponentViewModel : ComponentViewModel, IStatedSizeEditing
{
  // The values presented to the design. They are convention only: classification is range based and
  // matches any number.
  private const double OnValue = 1d;
  private const double OffValue = 0d;

  // The colour of an unclaimed reading, and of a state whose colour is empty.
  private const string UnclaimedColor = "Gray";

  private LedProperties? _properties;
  private LogicAddress? _parsedAddress;

  // The two sides derived from the component's own words and colours: on and off.
  private LedState _onSide;
  private LedState _offSide;

  // The placeable number last read, for the states' placement test; null where the read is
  // boolean, absent, or not usable. And what it was, rendered - also when it was not a number, so
  // the operator sees the shape of what there is to look at.
  private double? _code;
  private string? _unclaimed;

  // The pill's own advance beside its words.
  private const double PillSides = 1.1;

  private bool _isOn;
  private bool _isGood;
  private LedState? _state;
  private string _currentColor;
  private bool _isBlinking;

  /// <inheritdoc/>
  internal LedComponentViewModel(
    DashboardComponent component, ComponentDescriptor descriptor, LedProperties properties
  ) : base(component, descriptor)
  {
    _properties = properties;
    _parsedAddress = LogicAddress.TryParse(properties.Address);
    // Edits to the rows come back through PersistStates, the one place that stores them.
    States = new LedStateRows(properties.States, this.PersistStates);
    this.ReadSides();
    // Until the first live update the pill shows the off colour, although no reading has been
    // taken.
    this._currentColor = properties.OffColor;
  }

  /// <summary>The discrete colour set - FluentIconsProvider, not free text.</summary>
  public IReadOnlyList<string> Colors => LedComponentViewModel.PaletteColors;

  /// <summary>States beyond the two sides, for values that are not boolean (M3.6.18).</summary>
  public LedStateRows States { get; }

  /// <summary><see langword="true"/> where there are states beyond those derived.</summary>
  public bool HasStates => this.States.Any;

  /// <inheritdoc/>
  public void DeclareStates()
  {
    // Seeds the state rows from the current on and off sides, so a first declared set starts from
    // what the LED already shows.
    this.States.Declare([this._onSide, this._offSide]);
  }

  /// <inheritdoc cref="LedProperties.Address"/>
  public string Address
  {
    get => this._properties!.Address;
    set
    {
      if (this._properties!.Address == value)
      {
        return;
      }

      // Records are replaced rather than changed; the new address must be parsed here, or live
      // reads would keep the old one.
      this._properties = this._properties with { Address = value };
      this._parsedAddress = LogicAddress.TryParse(value);
      this.OnPropertyChanged(nameof(Address));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc cref="LedProperties.OnColor"/>
  public string OnColor
  {
    get => this._properties!.OnColor;
    set
    {
      if (this._properties!.OnColor == value)
      {
        return;
      }

      // The colour is part of the state's meaning (M3.6.18): reread the sides it sits on
      this._properties = this._properties with { OnColor = value };
      // The sides hold copies of the colour and words, so they must be rebuilt after each edit or
      // the pill keeps the old ones.
      this.ReadSides();
      this.OnPropertyChanged(nameof(OnColor));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc cref="LedProperties.OffColor"/>
  public string OffColor
  {
    get => this._properties!.OffColor;
    set
    {
      if (this._properties!.OffColor == value)
      {
        return;
      }

      this._properties = this._properties with { OffColor = value };
      this.ReadSides();
      this.OnPropertyChanged(nameof(OffColor));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc cref="LedProperties.Presentation"/>
  public LedPresentation Presentation
  {
    get => this._properties!.Presentation;
    set
    {
      if (this._properties!.Presentation == value)
      {
        return;
      }

      this._properties = this._properties with { Presentation = value };
      this.OnPropertyChanged(nameof(Presentation));
      // WritesState is derived from Presentation and must be raised with it.
      this.OnPropertyChanged(nameof(WritesState));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc cref="LedProperties.OnText"/>
  public string OnText
  {
    get => this._properties!.OnText;
    set
    {
      if (this._properties!.OnText == value)
      {
        return;
      }

      // The words are part of the state's meaning (M3.6.18): reread the sides they sit on
      this._properties = this._properties with { OnText = value ?? string.Empty };
      this.ReadSides();
      this.OnPropertyChanged(nameof(OnText));
      this.OnPropertyChanged(nameof(StateText));
      this.OnPropertyChanged(nameof(TextReserve));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc cref="LedProperties.OffText"/>
  public string OffText
  {
    get => this._properties!.OffText;
    set
    {
      if (this._properties!.OffText == value)
      {
        return;
      }

      this._properties = this._properties with { OffText = value ?? string.Empty };
      this.ReadSides();
      this.OnPropertyChanged(nameof(OffText));
      this.OnPropertyChanged(nameof(StateText));
      this.OnPropertyChanged(nameof(TextReserve));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <summary>Whether the LED writes its state in words beside the pill (M3.6.27).</summary>
  public bool WritesState => this._properties!.Presentation == LedPresentation.Label;

  /// <summary>
  /// The end advance this component’s words need (M3.6.27): the longest word among those the
  /// component can ever show - its declared states where there are any (M3.6.18), else its two
  /// sides - plus the pill’s sides. Declared rather than live, so what the span contains
  /// does not shift when a text renders.
  /// </summary>
  public double TextReserve
  {
    get
    {
      string longest = string.Empty;
      double widest = 0d;
      foreach (string word in this.DeclaredWords())
      {
        double advance = TextAdvance.Em(word);
        if (advance > widest)
        {
          widest = advance;
          longest = word;
        }
      }

      // Sized from declared words, not the live text, so the span does not jump as states change;
      // for "On" and "Off" the wider of the two decides.
      return DisplayReserve.ForText(longest) + LedComponentViewModel.PillSides;
    }
  }

  /// <summary>The component’s words, as declared.</summary>
  private IEnumerable<string> DeclaredWords()
  {
    // Declared states replace the two sides entirely, so their words alone bound the reserve.
    var declared = this._properties!.States;
    if (declared is { Count: > 0 })
    {
      foreach (var state in declared)
      {
        yield return state.Text;
      }
    }
    else
    {
      yield return this._properties.OnText;
      yield return this._properties.OffText;
    }
  }

  /// <summary>The state as words (M3.5.4)</summary>
  public string StateText
  {
    get
    {
      if (!this.IsGood)
      {
        // A bad reading shows a dash rather than stale words.
        return "—";
      }

      // Unclaimed renders the number the way a numeric display would, where the number is
      // displayable; where it is not, its own presentation.
      return this._state == null ? this.Unclaimed() : this._state.Text;
    }
  }

  /// <summary>A number no state claims, in the words of the numeric display (M4.36).</summary>
  private string Unclaimed()
  {
    // A finite number is rendered as the numeric display would; otherwise the raw text, or a dash
    // where there is none.
    return this._code is double code
      ? ScalarReadout.Number(code, null, this.Localization)
      : this._unclaimed ?? "—";
  }

  /// <summary>
  /// The reading’s words on its own (M3.5.4). <c>null</c> where
  /// the reading cannot be had, so a peer row shows nothing rather than guessing.
  /// </summary>
  public string? StateTitle =>
    this.IsGood && StateText is { Length: > 0 } text ? text : null;

  /// <summary>The reading’s words for a screen reader ALWAYS, where <see cref="StateTitle"/> is the sighted one and says nothing the component does not show (M3.6.3): NoReading is its own reading, not nothing to read.</summary>
  public string StateAloud => this.StateTitle ?? this.Say("Led_NotReading");

  /// <summary>
  ///   <see langword="true"/> where the address gives a good reading that converts to true.
  /// </summary>
  public bool IsOn
  {
    get => this._isOn;
    private set
    {
      if (this.SetField(ref this._isOn, value))
      {
        this.OnPropertyChanged(nameof(StateText));
      }
    }
  }

  /// <summary>
  /// <see langword="true"/> where the last reading can be shown: a good reading where there are
  /// declared states, else a good reading that converts to a boolean.
  /// </summary>
  public bool IsGood
  {
    get => this._isGood;
    private set
    {
      if (this.SetField(ref this._isGood, value))
      {
        this.OnPropertyChanged(nameof(StateText));
        this.OnPropertyChanged(nameof(StateTitle));
        this.OnPropertyChanged(nameof(StateAloud));
      }
    }
  }

  /// <summary>
  ///   <see langword="true"/> where a state claims the reading (M3.6.18).
  /// </summary>
  public bool HasState => this._state != null;

  /// <summary>The <see cref="FluentIconsProvider"/> colour to render right now.</summary>
  public string CurrentColor
  {
    get => this._currentColor;
    private set => this.SetField(ref this._currentColor, value);
  }

  /// <summary>
  /// The state's glyph (M3.6.17), or the empty string where there is none - the absence the design
  /// demands, so the off state or a glyph no catalogue holds renders as a plain pill.
  /// </summary>
  public string CurrentGlyph
  {
    get => this._currentGlyph;
    private set => this.SetField(ref this._currentGlyph, value);
  }
  private string _currentGlyph = string.Empty;

  /// <summary>
  /// <see langword="true"/> where the last reading is good and its target is an alarm that is not
  /// yet acknowledged.
  /// </summary>
  public bool IsBlinking
  {
    get => this._isBlinking;
    private set => this.SetField(ref this._isBlinking, value);
  }

  /// <inheritdoc/>
  public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
  {
    object? value = null;
    bool good = false;
    bool blink = false;

    // An unparsable address or one the space cannot resolve leaves the reading bad and unblinking.
    if (this._parsedAddress is { } parsed && addressSpace.Resolve(parsed) is { } handle)
    {
      // Re-read the value before it is sampled (M3.6.20).
      handle.Refresh();
      good = handle.Good();
      value = good ? handle.ReadValue() : null;

      // The fused P&ID (M4.46): blink while the alarm is unacknowledged
      blink = handle.Target is AlarmDefinition { IsAcked: false };
    }

    // A bad or absent reading never counts as on, and a value that does not convert to a boolean
    // counts as off.
    this.IsOn = good && (ValueConversion.ToBool(value) ?? false);

    // States (M3.6.18): where there are any, the reading is interpreted across declared
    // ranges, claimed or unclaimed. A boolean rests on the two sides it comes
    // from, a numeric reading on a band, so the same rule serves both.
    if (this._properties!.States is { Count: > 0 } declared)
    {
      this.IsGood = good;
      // Good but not a finite number leaves _code null, which makes Unclaimed fall back to the
      // reading's trimmed text.
      this._code = good ? LedComponentViewModel.Placeable(value) : null;

      // What it was, for an operator to read: a boolean by the names it passes for one, a
      // number as a number, a text as text, anything else by what it reads back as.
      this._unclaimed = good && this._code == null
        ? ValueConversion.ToText(value)?.Trim()
        : null;

      // With declared states only the finite number is matched; a boolean, text or non-finite
      // reading passes null and so falls to the unclaimed colour and words.
      this.ShowState(LedStates.Match(this._code, declared));
    }
    else
    {
      bool? read = good ? ValueConversion.ToBool(value) : null;
      this._code = null;
      this.IsGood = read != null;
      // Without declared states the reading is good only where it converts to a boolean, so a
      // number with no boolean meaning shows as no reading rather than as off.
      this.ShowState(this.IsGood ? (this.IsOn ? this._onSide : this._offSide) : null);
    }

    this.ReportBadReading(
      ComponentViewModel.IsBound(this._properties.Address) && !good
    );

    // Blinking needs a showable reading as well as an unacknowledged alarm, so a bad read stops
    // the blink.
    this.IsBlinking = this.IsGood && blink;
  }

  // Show the reigning state: its words (the StateText binding), its colour and its glyph,
  // notified together - colour and glyph together are the legibility claim (M3.6.17).
  private void ShowState(LedState? state)
  {
    // Only the words are notified where a good reading stays unclaimed, and nothing where the
    // state is the same object as before; ReadSides builds new sides, so an edited colour or word
    // still counts as a change on the next update.
    if (!this.SetField(ref this._state, state, nameof(HasState)))
    {
      if (state == null && this.IsGood)
      {
        this.OnPropertyChanged(nameof(StateText));
        this.OnPropertyChanged(nameof(StateTitle));
        this.OnPropertyChanged(nameof(StateAloud));
      }
      return;
    }

    string? color = state?.Color;
    // A state with no colour, or no state at all, shows gray, so an unclaimed reading never keeps
    // the last state's colour.
    this.CurrentColor = color is { Length: > 0 } ? color : LedComponentViewModel.UnclaimedColor;
    // Looked up on every change, so a state with no icon clears the previous glyph.
    this.CurrentGlyph = FluentIconCatalog.FindGlyph(state?.Icon);
    this.OnPropertyChanged(nameof(StateText));
    this.OnPropertyChanged(nameof(StateTitle));
    this.OnPropertyChanged(nameof(StateAloud));
  }

  /// <summary>Derive the two sides from the component’s own words and colours (M3.6.18).</summary>
  [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_onSide), nameof(_offSide))]
  private void ReadSides()
  {
    this._onSide = new LedState
    {
      Value = LedComponentViewModel.OnValue,
      Text = this._properties!.OnText,
      Color = this._properties.OnColor,
    };
    this._offSide = new LedState
    {
      Value = LedComponentViewModel.OffValue,
      Text = this._properties.OffText,
      Color = this._properties.OffColor,
    };
  }

  /// <summary>Take the edited states, notify, then hand them to the one property write site.</summary>
  private void PersistStates(IReadOnlyList<LedState> states)
  {
    // Notify first, then persist, so bindings see the new rows before they are written.
    this._properties = this._properties! with { States = states };
    this.OnPropertyChanged(nameof(States));
    this.OnPropertyChanged(nameof(HasStates));
    this.OnPropertyChanged(nameof(TextReserve));
    this.PersistProperties(ComponentCatalog.Serialize(this._properties));
  }

  /// <summary>
  /// The value as a finite number, or <c>null</c> where it is not one (M4.34); a value that is not
  /// placeable leaves the reading unclaimed.
  /// </summary>
  private static double? Placeable(object? value)
  {
    double? number = ValueConversion.ToReal(value);

    // NaN and infinities are not placeable, so they can never fall in a declared range.
    return number is { } placeable && double.IsFinite(placeable) ? placeable : null;
  }

  /// <inheritdoc/>
  public DisplaySizeMode SizeMode
  {
    get => this._properties!.SizeMode;
    set
    {
      if (this._properties!.SizeMode == value)
      {
        return;
      }

      this._properties = this._properties with { SizeMode = value };
      this.OnPropertyChanged(nameof(SizeMode));
      this.OnPropertyChanged(nameof(UsesStatedSize));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc/>
  public bool UsesStatedSize => this._properties!.SizeMode == DisplaySizeMode.Fixed;

  /// <inheritdoc/>
  public int StatedSizePoints => StatedSize.Clamp(this._properties!.FontSizePoints);

  /// <inheritdoc/>
  public string FontSizeText
  {
    get => this._properties!.FontSizePoints.ToString(CultureInfo.InvariantCulture);
    set
    {
      // Only whole numbers from 9 to 144 are kept; text that is not one number restores the held
      // value.
      if (!NumericField.TryTake(value, 9, 144, out int typed, out bool taken))
      {
        // Not one whole number: show the value the model held.
        this.OnPropertyChanged(nameof(FontSizeText));
        return;
      }

      // A notice is set only where the typed value was taken into the range, naming the bounds and
      // the number; otherwise it is cleared.
      this.Sized(
        taken
          ? this.Say(
              "Led_SizeTaken",
              NumericField.Write(9),
              NumericField.Write(144),
              NumericField.Write(typed)
            )
          : null
      );

      // Where the size is unchanged, still show the model's value.
      if (this._properties!.FontSizePoints == typed)
      {
        // Raised even without a change so the field drops what was typed, such as a clamped value.
        this.OnPropertyChanged(nameof(FontSizeText));
        return;
      }

      this._properties = this._properties with { FontSizePoints = typed };
      this.OnPropertyChanged(nameof(FontSizeText));
      this.OnPropertyChanged(nameof(StatedSizePoints));
      this.PersistProperties(ComponentCatalog.Serialize(this._properties));
    }
  }

  /// <inheritdoc/>
  public string? SizeNotice => this._sizeNotice;

  // The notice on the last typed size, or null where there is none.
  private string? _sizeNotice;

  /// <summary>The note, raising only on a change (M3.3.86).</summary>
  private void Sized(string? notice)
  {
    // Raising only on a change keeps the notice from flickering on repeated equal input.
    if (this._sizeNotice == notice)
    {
      return;
    }

    this._sizeNotice = notice;
    this.OnPropertyChanged(nameof(SizeNotice));
  }

  /// <summary>The discrete colour set - FluentIconsProvider, not free text.</summary>
  public static readonly IReadOnlyList<string> PaletteColors =
    [
      "Green", "Red", "Yellow", "Orange", "Blue", "Gray",
    ];

  /// <summary>Where the <see cref="Presentation"/> kinds may be fixed.</summary>
  public static IReadOnlyList<LedPresentation> Presentations { get; } = Enum.GetValues<LedPresentation>();
}
