using System.Collections.Generic;
using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using DisplayReserveRules = Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The <see cref="ComponentType.Gauge"/> component in memory: editable properties
/// plus the reading last asked of the runtime. Holds no connection of its own; the
/// logic runtime and communication pick it up on startup like any other component.
///
/// Typed figures outside their bounds are held at the bound rather than refused,
/// and a notice says so.
/// </summary>
public sealed class GaugeComponentViewModel : ComponentViewModel, IDisplaySizeEditing
{
    /// <summary>The lowest angle accepted: one full turn down.</summary>
    private const double MinAngle = -360;

    /// <summary>The highest angle accepted: one full turn up.</summary>
    private const double MaxAngle = 360;

    private const int MinSplitCount = 1;
    private const int MaxSplitCount = 50;

    private GaugeProperties _properties;
    private LogicAddress? _parsedAddress;
    private string _displayValue = "—";
    private int? _readingPlaces;
    private string? _formatNotice;
    private string? _editNotice;
    private SemanticTone _tone;
    private string? _stateName;
    private double? _targetValue;
    private string? _accentReading;
    private double? _currentValue;
    private bool _isGood;
    private bool _answersInWords;
    private int? _pointPlaces;

    internal GaugeComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        GaugeProperties properties)
        : base(component, descriptor)
    {
        // The stored format is passed through ScalarReadout.Numeric on load, so the in-memory
        // format may differ from the saved one until the next save writes it back.
        _properties = properties with { Format = ScalarReadout.Numeric(properties.Format) };
        // The address is parsed once here and again only when it changes, so each live update
        // reuses the parsed form; a text that does not parse leaves it null and the gauge reads
        // nothing.
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        // Bands and target edits come back through PersistBands and PersistTarget, which fold them
        // into _properties and save the whole record.
        Bands = new ScaleBandRows(properties.Bands, PersistBands);
        Target = new ScaleTargetField(properties.Target, PersistTarget);
    }

    /// <summary>The ranges to mark on the scale. Edited as rows — see <see cref="ScaleBandRows"/>.</summary>
    public ScaleBandRows Bands { get; }

    /// <summary>Where the target value is read from. Edited through <see cref="ScaleTargetField"/>.</summary>
    public ScaleTargetField Target { get; }

    public IReadOnlyList<ScaleBand> DeclaredBands => ScaleBands.Ordered(_properties.Bands);
    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value) return;
            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);
            // Changing the address forgets everything learned from the old point (words or number,
            // decimal places, last value, tone, state) so nothing from it leaks onto the new one
            // before the next update.
            AnswersInWords = false;
            _pointPlaces = null;
            _readingPlaces = null;
            DisplayValue = "—";
            IsGood = false;
            CurrentValue = null;
            Tone = SemanticTone.Neutral;
            StateName = null;
            // Any bad-reading report raised for the old address is cleared here, since it no
            // longer applies.
            ReportBadReading(false);
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string Label
    {
        get => _properties.Label;
        set
        {
            if (_properties.Label == value) return;
            _properties = _properties with { Label = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasLabel));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string EngineeringUnit
    {
        get => _properties.EngineeringUnit;
        set
        {
            if (_properties.EngineeringUnit == value) return;
            _properties = _properties with { EngineeringUnit = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasUnit));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Where the pointer starts.</summary>
    public double StartAngle => _properties.StartAngle;

    /// <summary>Where the pointer reaches the full scale.</summary>
    public double EndAngle => _properties.EndAngle;

    /// <summary>Whether the pointer sweeps clockwise from the start angle to the end angle.</summary>
    public bool Clockwise
    {
        get => _properties.Clockwise;
        set
        {
            if (_properties.Clockwise == value) return;
            _properties = _properties with { Clockwise = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// How many spaces the scale is carved into. The stored value stays whole between
    /// 1 and 50; anything else is held to it rather than refused, so the next read shows
    /// the number that is in force rather than the number that was typed.
    /// </summary>
    public int SplitCount => _properties.SplitCount;

    /// <summary>The lower bound as text, for a number box showing the value in force.</summary>
    public string MinText
    {
        get => _properties.Min.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Text that does not parse, reads as infinity, or equals the bound in force is
            // ignored, but the property is still announced so the box redraws the value in force
            // rather than what was typed.
            if (!TryReadBound(value, out double min) || min == _properties.Min)
            {
                OnPropertyChanged();
                return;
            }

            _properties = _properties with { Min = min };
            OnPropertyChanged();
            OnPropertyChanged(nameof(Min));
            // Digits falls back to a count derived from Min and Max, so a bound change can alter
            // it and the room reserved for the value.
            OnPropertyChanged(nameof(Digits));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string MaxText
    {
        get => _properties.Max.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!TryReadBound(value, out double max) || max == _properties.Max)
            {
                OnPropertyChanged();
                return;
            }

            _properties = _properties with { Max = max };
            OnPropertyChanged();
            OnPropertyChanged(nameof(Max));
            OnPropertyChanged(nameof(Digits));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// The digits after the decimal point, typed. Empty is the default: a number
    /// keeps the places it was written to. A figure outside 0 to 15 is held to it.
    /// </summary>
    public string DecimalsText
    {
        get => _properties.Decimals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // Empty text is taken as no figure; text that will not parse is refused and the box is
            // reset to the value in force.
            if (!NumericField.TryTakeOptional(value, 0, 15, out int? places, out bool heldToARange))
            {
                OnPropertyChanged();
                return;
            }

            // The notice is set or cleared before the equality check, so a typed figure that
            // clamps to the value already in force still reports that it was held.
            Formatted(heldToARange ? Say("Gauge_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(places!.Value)) : null);

            // Unchanged after clamping: announce anyway so the box shows the clamped figure
            // instead of the typed one, then stop without saving.
            if (_properties.Decimals == places) { OnPropertyChanged(); return; }
            _properties = _properties with { Decimals = places };
            OnPropertyChanged();
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// How many digits the reserve is cut for, typed. Empty leaves it to the range;
    /// a figure outside 1 to 20 is held to it.
    /// </summary>
    public string DigitsText
    {
        get => _properties.Digits?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            if (!NumericField.TryTakeOptional(value, 1, 20, out int? digits, out bool heldToARange))
            {
                OnPropertyChanged();
                return;
            }

            Formatted(heldToARange ? Say("Gauge_ReserveTaken", NumericField.Write(1), NumericField.Write(20), NumericField.Write(digits!.Value)) : null);

            if (_properties.Digits == digits) { OnPropertyChanged(); return; }
            _properties = _properties with { Digits = digits };
            OnPropertyChanged();
            OnPropertyChanged(nameof(Digits));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The digits the reserve is cut for: the typed count, or what the range asks for.</summary>
    public int Digits => DisplayReserveRules.Digits(_properties.Digits, DisplayReserveRules.DigitsForRange(_properties.Min, _properties.Max));

    /// <summary>
    /// The width reserved for the value: for a number, its digits and decimals; for
    /// words, a count of characters. A unit adds a space and its own width.
    /// </summary>
    public double DisplayReserve =>
        (AnswersInWords
            ? DisplayReserveRules.ForCharacters(Digits)
            : DisplayReserveRules.ForReading(Format, Digits, WrittenDecimals(_properties.Decimals ?? _pointPlaces)))
        + (HasUnit ? TextAdvance.Em(' ') + TextAdvance.Em(EngineeringUnit) : 0);

    /// <summary>
    /// Whether the component has been stated an exact size or is fitted to its box.
    /// </summary>
    public DisplaySizeMode SizeMode
    {
        get => _properties.SizeMode;
        set
        {
            if (_properties.SizeMode == value) return;
            _properties = _properties with { SizeMode = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(UsesStatedSize));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>True where the stated size is the one in force; a Fit gauge overrules it.</summary>
    public bool UsesStatedSize => _properties.SizeMode == DisplaySizeMode.Fixed;

    /// <summary>The stated size, for the number box, held between 9 and 144 points.</summary>
    public int StatedSizePoints => Math.Clamp(_properties.FontSizePoints, 9, 144);

    /// <summary>
    /// The size typed directly. A figure outside the bound is held to it and a
    /// notice says so. An unparseable entry falls back to the figure in force.
    /// </summary>
    public string FontSizeText
    {
        get => _properties.FontSizePoints.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 9, 144, out int points, out bool heldToARange))
            {
                OnPropertyChanged();
                return;
            }

            Formatted(heldToARange ? Say("Gauge_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(points)) : null);

            if (_properties.FontSizePoints == points) { OnPropertyChanged(); return; }
            _properties = _properties with { FontSizePoints = points };
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatedSizePoints));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// Whether what will be shown is wider than the room reserved for it. Words are
    /// not a number, so they never overflow the number's room.
    /// </summary>
    public bool DisplayOverflows =>
        !AnswersInWords && DisplayReserveRules.NumberOverflows(DisplayValue, Digits, WrittenDecimals(_readingPlaces));

    private void NotifyDisplay() => OnPropertyChanged(nameof(DisplayOverflows));

    /// <summary>
    /// Says which format figure was held to its bound, or <c>null</c> when the last
    /// edit was taken as typed.
    /// </summary>
    public string? FormatNotice => _formatNotice;

    private void Formatted(string? notice)
    {
        if (_formatNotice == notice) return;
        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    public ScalarDisplayFormat Format
    {
        get => _properties.Format;
        set
        {
            if (_properties.Format == value) return;
            _properties = _properties with { Format = value };
            OnPropertyChanged();
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public DurationUnit DurationUnit
    {
        get => _properties.DurationUnit;
        set
        {
            if (_properties.DurationUnit == value) return;
            _properties = _properties with { DurationUnit = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string StartAngleText
    {
        get => _properties.StartAngle.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!TryReadAngle(value, out double angle, out bool heldToARange))
            {
                OnPropertyChanged();
                return;
            }

            // Angles and split count report through EditNotice, while decimals, digits and size
            // report through FormatNotice, so a notice from one group does not clear the other.
            Clamped(heldToARange ? Say("Gauge_StartAngleTaken", Degrees(angle)) : null);

            if (angle == _properties.StartAngle)
            {
                OnPropertyChanged();
                return;
            }
            _properties = _properties with { StartAngle = angle };
            OnPropertyChanged();
            OnPropertyChanged(nameof(StartAngle));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string EndAngleText
    {
        get => _properties.EndAngle.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!TryReadAngle(value, out double angle, out bool heldToARange))
            {
                OnPropertyChanged();
                return;
            }

            Clamped(heldToARange ? Say("Gauge_EndAngleTaken", Degrees(angle)) : null);

            if (angle == _properties.EndAngle) { OnPropertyChanged(); return; }
            _properties = _properties with { EndAngle = angle };
            OnPropertyChanged();
            OnPropertyChanged(nameof(EndAngle));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The split count as text, held between 1 and 50.</summary>
    public string SplitCountText
    {
        get => _properties.SplitCount.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, MinSplitCount, MaxSplitCount, out int splits, out bool heldToARange))
            {
                OnPropertyChanged();
                return;
            }

            // As with the angles, a notice is set even when the clamped figure equals the one
            // already stored.
            Clamped(heldToARange ? Say("Gauge_SplitsTaken", NumericField.Write(MinSplitCount), NumericField.Write(MaxSplitCount), NumericField.Write(splits)) : null);

            if (splits == _properties.SplitCount) { OnPropertyChanged(); return; }
            _properties = _properties with { SplitCount = splits };
            OnPropertyChanged();
            OnPropertyChanged(nameof(SplitCount));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Says which angle or split count was held to its bound, or <c>null</c>.</summary>
    public string? EditNotice => _editNotice;

    public bool HasEditNotice => _editNotice is not null;

    private void Clamped(string? notice)
    {
        if (_editNotice == notice) return;
        _editNotice = notice;
        OnPropertyChanged(nameof(EditNotice));
        OnPropertyChanged(nameof(HasEditNotice));
    }

    /// <summary>What the value is drawn as.</summary>
    public GaugePointer Pointer
    {
        get => _properties.Pointer;
        set
        {
            if (_properties.Pointer == value) return;
            _properties = _properties with { Pointer = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// Whether the track is filled up to the value. Off leaves the track empty.
    /// </summary>
    public bool ShowProgress
    {
        get => _properties.ShowProgress;
        set
        {
            if (_properties.ShowProgress == value) return;
            _properties = _properties with { ShowProgress = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the track is split into spaces at all, start and end included.</summary>
    public bool ShowTicks
    {
        get => _properties.ShowTicks;
        set
        {
            if (_properties.ShowTicks == value) return;
            _properties = _properties with { ShowTicks = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the figures are printed, at the start, the end and each split between them.</summary>
    public bool ShowScaleLabels
    {
        get => _properties.ShowScaleLabels;
        set
        {
            if (_properties.ShowScaleLabels == value) return;
            _properties = _properties with { ShowScaleLabels = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the value is printed at all.</summary>
    public bool ShowValue
    {
        get => _properties.ShowValue;
        set
        {
            if (_properties.ShowValue == value) return;
            _properties = _properties with { ShowValue = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the label is printed at all — a dial stated with only its value.</summary>
    public bool ShowLabel
    {
        get => _properties.ShowLabel;
        set
        {
            if (_properties.ShowLabel == value) return;
            _properties = _properties with { ShowLabel = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// Rewrites the angles, spaces, pointer and what is drawn for what the preset names,
    /// and nothing else — a reading, a unit and an address survive. Persists once when
    /// anything changed, and announces every property.
    /// </summary>
    public void ApplyPreset(GaugePreset preset)
    {
        GaugeProperties next = GaugePresets.Apply(preset, _properties);
        // A preset that changes nothing neither announces nor saves.
        if (next == _properties) return;

        _properties = next;
        // An empty name invalidates every property at once, which is cheaper to state
        // than the handful that happened to move and not worth the risk of missing one.
        OnPropertyChanged(string.Empty);
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    public AccentSource Accent
    {
        get => _properties.AccentSource;
        set
        {
            if (_properties.AccentSource == value) return;
            _properties = _properties with { AccentSource = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasAccentColor));
            OnPropertyChanged(nameof(HasAccentAddress));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>True where the accent comes from the colours below rather than an address.</summary>
    public bool HasAccentColor => Accent == AccentSource.Color;

    /// <summary>True where the accent is read from an address.</summary>
    public bool HasAccentAddress => Accent == AccentSource.Address;
    public string AccentColorLight
    {
        get => _properties.AccentColorLight;
        set
        {
            // A colour that does not read is dropped silently, with no announcement, so the box
            // keeps the typed text until something else refreshes it.
            if (!TryReadColor(value, out string? colour) || _properties.AccentColorLight == colour) return;
            _properties = _properties with { AccentColorLight = colour! };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string AccentColorDark
    {
        get => _properties.AccentColorDark;
        set
        {
            if (!TryReadColor(value, out string? colour) || _properties.AccentColorDark == colour) return;
            _properties = _properties with { AccentColorDark = colour! };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string AccentAddress
    {
        get => _properties.AccentAddress;
        set
        {
            if (_properties.AccentAddress == value) return;
            _properties = _properties with { AccentAddress = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The ends of the scale.</summary>
    public double Min => _properties.Min;
    public double Max => _properties.Max;

    /// <summary>Whether there is a label to print.</summary>
    public bool HasLabel => Label.Length > 0;

    /// <summary>Whether there is a unit to print.</summary>
    public bool HasUnit => EngineeringUnit.Length > 0;

    /// <summary>
    /// The accent colour for the current theme: the dark colour on a dark theme, the
    /// light one on a light theme, or the colour read from the accent address.
    /// </summary>
    /// <returns>The ink to use, or <c>null</c> where the theme supplies it.</returns>
    public string? AccentInk(bool dark) => _properties.AccentSource switch
    {
        AccentSource.Color => dark ? _properties.AccentColorDark : _properties.AccentColorLight,
        AccentSource.Address => _accentReading,
        _ => null,
    };

    public SemanticTone Tone { get => _tone; private set => SetField(ref _tone, value); }

    public string? StateName { get => _stateName; private set => SetField(ref _stateName, value); }

    public bool NamesStates => ScaleBands.Names(_properties.Bands);

    public double? TargetValue { get => _targetValue; private set => SetField(ref _targetValue, value); }
    public double? CurrentValue { get => _currentValue; private set => SetField(ref _currentValue, value); }
    public bool IsGood { get => _isGood; private set => SetField(ref _isGood, value); }

    public string DisplayValue
    {
        get => _displayValue;
        private set
        {
            if (SetField(ref _displayValue, value)) OnPropertyChanged(nameof(DisplayOverflows));
        }
    }

    /// <summary>
    /// Whether what is shown is words rather than a number.
    /// </summary>
    public bool AnswersInWords
    {
        get => _answersInWords;
        private set
        {
            if (SetField(ref _answersInWords, value)) OnPropertyChanged(nameof(DisplayOverflows));
        }
    }

    /// <summary>
    /// A band or target boundary rendered to the places the display shows it in, so
    /// the figure on the scale reads the same as the reading beside it.
    /// </summary>
    public string ScaleText(double value) => ScalarReadout.Number(
        value,
        ReadoutPlaces.Of(value, WrittenDecimals(_properties.Decimals ?? _pointPlaces)),
        Localization);

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        // With no parsed address or an unresolved point, reading stays null and good false, so the
        // display falls back to the dash.
        object? reading = null;
        bool good = false;

        if (_parsedAddress is { } address)
        {
            LogicPointHandle? point = addressSpace.Resolve(address);
            if (point is not null)
            {
                point.Refresh();
                good = point.Good();
                // A point that is not good yields no reading, so a stale value is never shown as
                // current.
                reading = good ? PointPicture.Reading(point, Vocabulary) : null;
            }
        }

        string? written = Written(reading);
        double? placed = Placeable(reading);

        // Good here means a written value exists, which can differ from the point's own quality.
        IsGood = written is not null;
        // A bad reading is reported only for a bound address; an unbound gauge stays quiet.
        ReportBadReading(IsBound(_properties.Address) && !good);
        CurrentValue = placed;
        // What is learned from a reading, words or number and its places, is kept only while there
        // is something to show, so a gap in readings leaves it as it was.
        if (written is not null) Learn(reading);
        // Places are taken before DisplayValue is set, because setting it announces
        // DisplayOverflows, which reads them.
        _readingPlaces = ValueReadout.Places(reading, _properties.Decimals);
        DisplayValue = written ?? "—";
        // A reading with no finite number has a null position, and tone and state name are
        // resolved for null as well.
        Tone = ScaleBands.Tone(placed, _properties.Bands);
        StateName = ScaleBands.Name(placed, _properties.Bands);
        TargetValue = ScaleTargets.Resolve(_properties.Target, addressSpace);
        _accentReading = AccentInks.Read(_properties.AccentSource, _properties.AccentAddress, addressSpace);
    }

    private void Learn(object? reading)
    {
        AnswersInWords = !ValueReadout.IsNumber(reading);
        _pointPlaces = ValueReadout.Places(reading, null);
    }

    /// <summary>
    /// The reading written in the gauge's format, or <c>null</c> when there is none.
    /// </summary>
    private string? Written(object? reading) => ValueReadout.Formatted(
        reading, _properties.Format, _properties.DurationUnit, _properties.Decimals, Localization);

    /// <summary>
    /// The reading as a position on the scale, or <c>null</c> where it converts to
    /// no finite number.
    /// </summary>
    private static double? Placeable(object? reading)
    {
        if (ValueConversion.ToReal(reading) is not { } value) return null;

        // An infinite reading has no position a fraction of the scale can hold.
        return double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// A bound that reads as infinity is refused: the scale could not place a
    /// value between such bounds.
    /// </summary>
    private static bool TryReadBound(string? text, out double bound) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out bound) && double.IsFinite(bound);

    /// <summary>
    /// An angle between one full turn down and one full turn up, held at the edge
    /// it passed; <paramref name="atTheEdge"/> says whether it was held.
    /// </summary>
    private static bool TryReadAngle(string? text, out double angle, out bool atTheEdge)
    {
        if (!NumericField.TryTake(text, MinAngle, MaxAngle, out angle)) { atTheEdge = false; return false; }

        // TryTake does not say whether it clamped, so the text is parsed again and compared:
        // typing 400 gives 360 and reports that it was held.
        atTheEdge = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double typed) && typed != angle;
        return true;
    }

    /// <summary>The angle written for a notice.</summary>
    private static string? Degrees(double angle) => angle.ToString(CultureInfo.InvariantCulture);

    private void PersistBands(IReadOnlyList<ScaleBand> bands)
    {
        // Band rows call back with the whole list, so the record is replaced and every derived
        // view of the bands is announced.
        _properties = _properties with { Bands = bands };
        OnPropertyChanged(nameof(Bands));
        OnPropertyChanged(nameof(DeclaredBands));
        OnPropertyChanged(nameof(NamesStates));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    private void PersistTarget(ScaleTarget target)
    {
        _properties = _properties with { Target = target };
        OnPropertyChanged(nameof(Target));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    /// <summary>Every place an accent can come from, in the order the designer offers them.</summary>
    public static IReadOnlyList<AccentSource> AccentSources { get; } = Enum.GetValues<AccentSource>();
}
