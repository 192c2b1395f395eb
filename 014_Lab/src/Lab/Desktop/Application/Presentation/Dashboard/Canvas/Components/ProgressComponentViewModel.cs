using System.Globalization;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Reserve = Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>A scalar read as where it lies on a scale declared by its bands. The configured scale is authoritative, the point's own units and declared span are not — exactly as a chart band in ST-AOI-9.2 is.</summary>
public sealed class ProgressComponentViewModel : ComponentViewModel, IDisplaySizeEditing
{
    public static IReadOnlyList<ProgressPresentation> Presentations { get; } = Enum.GetValues<ProgressPresentation>();
    public static IReadOnlyList<ProgressOrientation> Orientations { get; } = Enum.GetValues<ProgressOrientation>();
    public static IReadOnlyList<AccentSource> AccentSources { get; } = Enum.GetValues<AccentSource>();

    private ProgressProperties _properties;
    private LogicAddress? _parsedAddress;
    private string? _accentReading;
    private int? _readingPlaces;
    private string _displayValue = "—";
    private string? _formatNotice;
    private string? _editNotice;
    private bool _isGood;
    private double? _currentValue;
    private bool _answersInWords;

    private int? _pointPlaces;
    private SemanticTone _tone;
    private string? _stateName;
    private double? _fraction;
    private double? _targetValue;
    private double? _targetFraction;

    internal ProgressComponentViewModel(Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardComponent component, ComponentDescriptor descriptor, ProgressProperties properties)
        : base(component, descriptor)
    {
        // The stored format is passed through ScalarReadout.Numeric before it is held, so every
        // later read works with the result of that call, not the raw stored value.
        _properties = properties with { Format = ScalarReadout.Numeric(properties.Format) };
        // The address is parsed once here and again only when it changes; a null result means
        // UpdateLive skips resolving the point altogether.
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        Bands = new ScaleBandRows(properties.Bands, PersistBands);
        Target = new ScaleTargetField(properties.Target, PersistTarget);
    }

    public ScaleBandRows Bands { get; }
    public ScaleTargetField Target { get; }

    public IReadOnlyList<ScaleBand> DeclaredBands => ScaleBands.Ordered(_properties.Bands);
    public IReadOnlyList<ScaleBandSpan> BandSpans => ScaleBands.Spans(_properties.Bands, _properties.Min, _properties.Max);

    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value) return;
            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);
            // The reading the configuration learnt described the point that was named before.
            AnswersInWords = false;
            _pointPlaces = null;
            // NotifyScale runs straight after _pointPlaces is cleared, so the scale ends and the
            // tick are redrawn with the page's decimals alone.
            NotifyScale();
            _readingPlaces = null;
            DisplayValue = "—";
            IsGood = false;
            CurrentValue = null;
            Fraction = null;
            Tone = SemanticTone.Neutral;
            StateName = null;
            // Clears any bad-reading report left by the previous address until the next update
            // checks the new one.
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
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The room the label needs once drawn — see <see cref="DisplayReserve"/>.</summary>
    public double TextReserve => Reserve.ForText(_properties.Label);

    public string EngineeringUnit
    {
        get => _properties.EngineeringUnit;
        set
        {
            if (_properties.EngineeringUnit == value) return;
            _properties = _properties with { EngineeringUnit = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasUnit));
            OnPropertyChanged(nameof(DisplayReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string DecimalsText
    {
        get => _properties.Decimals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // When the text cannot be taken, the editor is told to re-read and shows the stored
            // value again. A blank entry is read as "no decimals set", which lets the point's own
            // places apply.
            if (!NumericField.TryTakeOptional(value, 0, 15, out var decimals, out var clamped))
            {
                OnPropertyChanged();
                return;
            }
            // The notice is set or cleared before the equality check, so typing a value that
            // clamps to the stored one still tells the user it was held to 0..15.
            Formatted(clamped ? Say("Progress_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(decimals!.Value)) : null);
            if (_properties.Decimals == decimals) { OnPropertyChanged(); return; }
            _properties = _properties with { Decimals = decimals };
            OnPropertyChanged();
            NotifyDisplay();
            // The decimals feed the scale-end and target text through Write, so those are redrawn
            // along with the reserve.
            NotifyScale();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>How many figures the reading may run to once placed — authored where it is shown, as on the diagnostic counter (ST-AOI-10.1) and the gauge it shares a reading with (ST-AOI-10.11).</summary>
    public string DigitsText
    {
        get => _properties.Digits?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            if (!NumericField.TryTakeOptional(value, 1, 20, out var digits, out var clamped))
            {
                OnPropertyChanged();
                return;
            }
            Formatted(clamped ? Say("Progress_ReserveTaken", NumericField.Write(1), NumericField.Write(20), NumericField.Write(digits!.Value)) : null);
            if (_properties.Digits == digits) { OnPropertyChanged(); return; }
            _properties = _properties with { Digits = digits };
            OnPropertyChanged();
            // Digits can fall back to the width the span implies, so it must be raised whenever
            // the authored count changes.
            OnPropertyChanged(nameof(Digits));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The figures actually reserved, whether the page authored them or the span implies them (ST-AOI-10.11).</summary>
    public int Digits => Reserve.Digits(_properties.Digits, Reserve.DigitsForRange(_properties.Min, _properties.Max));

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

    /// <summary>Whether the size is stated. Display only, under its own name.</summary>
    public bool UsesStatedSize => _properties.SizeMode == DisplaySizeMode.Fixed;

    /// <summary>What the figures start from when their size is stated (ST-AOI-10.10).</summary>
    public int StatedSizePoints => Math.Clamp(_properties.FontSizePoints, 9, 144);

    /// <summary>The figures' size in points, authored once and read everywhere (ST-AOI-10.9).</summary>
    public string FontSizeText
    {
        get => _properties.FontSizePoints.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 9, 144, out var points, out var clamped))
            {
                OnPropertyChanged();
                return;
            }
            Formatted(clamped ? Say("Progress_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(points)) : null);
            if (_properties.FontSizePoints == points) { OnPropertyChanged(); return; }
            _properties = _properties with { FontSizePoints = points };
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatedSizePoints));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The width every reading here can reach, in local device units (ST-AOI-10.9).</summary>
    public double DisplayReserve => Reserve.ForReading(_properties.Format, Digits, WrittenDecimals(_properties.Decimals), _properties.EngineeringUnit);

    /// <summary>Whether the written reading, plus the unit under it, overflows the room ST-AOI-10.9 reserved for it — which it may well do, since this counter shows existing signal values with no configured display resolution (ST-AOI-10.9 §3.1). ST-ML-2.163.</summary>
    public bool DisplayOverflows => !AnswersInWords
        && Reserve.NumberOverflows(DisplayValue, Digits, WrittenDecimals(_readingPlaces));

    private void NotifyDisplay()
    {
        OnPropertyChanged(nameof(DisplayReserve));
        OnPropertyChanged(nameof(DisplayOverflows));
    }

    /// <summary>The clamp notice over the adjusting editors — composed here, where the writing belongs (ST-RC-2.10).</summary>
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
            NotifyScale();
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
            NotifyScale();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    // The scale's ends are numbers typed as numbers, so what the gauge reads
    // from — Text — also draws the page as authored.
    public string MinText
    {
        get => _properties.Min.ToString(CultureInfo.InvariantCulture);
        // The scale must strictly ascend; an edit that would make Min ≥ Max is refused, the notice
        // is shown, and the editor re-reads the old bound. Text that is not finite, or that leaves
        // Min unchanged, only triggers a re-read.
        set { if (TryReadBound(value, out var min) && min != _properties.Min) { if (!Ascends(min, _properties.Max)) { Formatted(BackwardsScale); OnPropertyChanged(); return; } Formatted(null); _properties = _properties with { Min = min }; OnPropertyChanged(); OnPropertyChanged(nameof(Min)); OnPropertyChanged(nameof(ScaleStartText)); OnPropertyChanged(nameof(ScaleEndText)); OnPropertyChanged(nameof(BandSpans)); OnPropertyChanged(nameof(Digits)); NotifyDisplay(); PersistProperties(ComponentCatalog.Serialize(_properties)); } else OnPropertyChanged(); }
    }

    public string MaxText
    {
        get => _properties.Max.ToString(CultureInfo.InvariantCulture);
        // Mirrors MinText: the edited Max must stay above Min. Digits is raised because the width
        // the span implies depends on both ends of the scale.
        set { if (TryReadBound(value, out var max) && max != _properties.Max) { if (!Ascends(_properties.Min, max)) { Formatted(BackwardsScale); OnPropertyChanged(); return; } Formatted(null); _properties = _properties with { Max = max }; OnPropertyChanged(); OnPropertyChanged(nameof(Max)); OnPropertyChanged(nameof(ScaleStartText)); OnPropertyChanged(nameof(ScaleEndText)); OnPropertyChanged(nameof(BandSpans)); OnPropertyChanged(nameof(Digits)); NotifyDisplay(); PersistProperties(ComponentCatalog.Serialize(_properties)); } else OnPropertyChanged(); }
    }

    public double Min => _properties.Min;
    public double Max => _properties.Max;

    /// <summary>
    /// Equal ends are refused as well, since a zero span would leave Place with nothing to divide
    /// by.
    /// </summary>
    private static bool Ascends(double min, double max) => max > min;

    private string BackwardsScale => Say("Progress_BackwardsScale");

    public ProgressPresentation Presentation
    {
        get => _properties.Presentation;
        set
        {
            if (_properties.Presentation == value) return;
            _properties = _properties with { Presentation = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSegmented));
            OnPropertyChanged(nameof(DrawsFill));
            OnPropertyChanged(nameof(DrawsBandedTrack));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public ProgressOrientation Orientation
    {
        get => _properties.Orientation;
        set
        {
            if (_properties.Orientation == value) return;
            _properties = _properties with { Orientation = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsVertical));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string SegmentCountText
    {
        get => _properties.SegmentCount.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 2, 50, out var count, out var clamped))
            {
                OnPropertyChanged();
                return;
            }
            // Segment clamping reports through EditNotice instead of FormatNotice, so it has its
            // own notice, separate from the format editors.
            Clamped(clamped ? Say("Progress_SegmentsTaken", NumericField.Write(2), NumericField.Write(50), NumericField.Write(count)) : null);
            if (count == _properties.SegmentCount) { OnPropertyChanged(); return; }
            _properties = _properties with { SegmentCount = count };
            OnPropertyChanged();
            OnPropertyChanged(nameof(SegmentCount));
            OnPropertyChanged(nameof(LitSegments));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public int SegmentCount => _properties.SegmentCount;

    /// <summary>Set when the authored count was held to the range above.</summary>
    public string? EditNotice => _editNotice;
    public bool HasEditNotice => _editNotice is not null;

    private void Clamped(string? notice)
    {
        if (_editNotice == notice) return;
        _editNotice = notice;
        OnPropertyChanged(nameof(EditNotice));
        OnPropertyChanged(nameof(HasEditNotice));
    }

    /// <summary>Asked for as "Show value" by the inspector.</summary>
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

    public bool ShowScale
    {
        get => _properties.ShowScale;
        set
        {
            if (_properties.ShowScale == value) return;
            _properties = _properties with { ShowScale = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool Reverse
    {
        get => _properties.Reverse;
        set
        {
            if (_properties.Reverse == value) return;
            _properties = _properties with { Reverse = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(ScaleStartText));
            OnPropertyChanged(nameof(ScaleEndText));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool IsVertical => _properties.Orientation == ProgressOrientation.Vertical;
    public bool IsSegmented => _properties.Presentation == ProgressPresentation.Segmented;
    public bool DrawsFill => _properties.Presentation != ProgressPresentation.Range;
    public bool DrawsBandedTrack => _properties.Presentation == ProgressPresentation.Range;

    /// <summary>Where the bar gets its colour — its band, a stated ink, or a point's value (ST-RC-2.24).</summary>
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

    public bool HasAccentColor => Accent == AccentSource.Color;
    public bool HasAccentAddress => Accent == AccentSource.Address;

    /// <summary>The two stated inks (ST-RC-2.24), read through <see cref="AccentInk"/> wherever the bar is drawn; a value that is not a colour is not taken.</summary>
    public string AccentColorLight
    {
        get => _properties.AccentColorLight;
        // Text that does not read as a colour is dropped without a re-read, so the editor keeps
        // what was typed while the stored colour stays as it was.
        set { if (TryReadColor(value, out var color) && _properties.AccentColorLight != color) { _properties = _properties with { AccentColorLight = color }; OnPropertyChanged(); PersistProperties(ComponentCatalog.Serialize(_properties)); } }
    }

    public string AccentColorDark
    {
        get => _properties.AccentColorDark;
        set { if (TryReadColor(value, out var color) && _properties.AccentColorDark != color) { _properties = _properties with { AccentColorDark = color }; OnPropertyChanged(); PersistProperties(ComponentCatalog.Serialize(_properties)); } }
    }

    public string AccentAddress
    {
        get => _properties.AccentAddress;
        // Unlike the main address, this is not parsed here; it is read by AccentInks on each
        // update.
        set { if (_properties.AccentAddress == value) return; _properties = _properties with { AccentAddress = value }; OnPropertyChanged(); PersistProperties(ComponentCatalog.Serialize(_properties)); }
    }

    /// <summary>The ink the bar is drawn with under the shell's chrome — the stated colour or the named point's reading — or <c>null</c> when neither is chosen (ST-RC-2.24).</summary>
    public string? AccentInk(bool dark) => _properties.AccentSource switch
    {
        AccentSource.Color => dark ? _properties.AccentColorDark : _properties.AccentColorLight,
        AccentSource.Address => _accentReading,
        _ => null
    };

    public bool HasLabel => Label.Length > 0;
    public bool HasUnit => EngineeringUnit.Length > 0;

    public bool IsGood { get => _isGood; private set => SetField(ref _isGood, value); }

    public double? CurrentValue { get => _currentValue; private set => SetField(ref _currentValue, value); }

    public string DisplayValue
    {
        get => _displayValue;
        private set { if (SetField(ref _displayValue, value)) OnPropertyChanged(nameof(DisplayOverflows)); }
    }

    /// <summary>Whether the bound tag carried a bool, string, or timestamp rather than a number — measured against <see cref="IsGood"/>, so an address that names no point, refuses its requests, or has no reading yet does not answer "in words" it never heard. ST-ML-2.163.</summary>
    public bool AnswersInWords
    {
        get => _answersInWords;
        private set { if (SetField(ref _answersInWords, value)) OnPropertyChanged(nameof(DisplayOverflows)); }
    }

    public SemanticTone Tone { get => _tone; private set => SetField(ref _tone, value); }

    public string? StateName { get => _stateName; private set => SetField(ref _stateName, value); }

    /// <summary>Whether the walls name a state — only then does the chrome word the value by it (ST-ML-2.165).</summary>
    public bool NamesStates => ScaleBands.Names(_properties.Bands);

    public double? Fraction { get => _fraction; private set { if (SetField(ref _fraction, value)) OnPropertyChanged(nameof(LitSegments)); } }

    public double? TargetValue { get => _targetValue; private set { if (SetField(ref _targetValue, value)) OnPropertyChanged(nameof(TargetText)); } }

    public double? TargetFraction { get => _targetFraction; private set => SetField(ref _targetFraction, value); }

    /// <summary>The tick's number, or <c>—</c> while the point it follows has nothing to show yet (ST-RC-2.25).</summary>
    public string TargetText => TargetValue is { } value ? Write(value) : ScalarReadout.Gap;

    public int LitSegments
    {
        get
        {
            if (Fraction is not { } fraction) return 0;
            // Ceiling lights a segment as soon as any part of it is reached: with 10 segments, a
            // fraction of 0.31 lights 4, and 0 lights none. The clamp keeps the result within
            // 0..SegmentCount even if Fraction were ever set without clamping.
            return Math.Clamp((int)Math.Ceiling(fraction * SegmentCount), 0, SegmentCount);
        }
    }

    /// <summary>The number the scale's start is drawn with, in the point's own text (ST-AOI-10.3).</summary>
    public string ScaleStartText => Write(_properties.Reverse ? _properties.Max : _properties.Min);

    /// <summary>The number the scale's end is drawn with, in the point's own text (ST-AOI-10.3).</summary>
    public string ScaleEndText => Write(_properties.Reverse ? _properties.Min : _properties.Max);

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(addressSpace);

        object? reading = null;
        var badReading = true;
        if (_parsedAddress is not null)
        {
            var handle = addressSpace.Resolve(_parsedAddress);
            if (handle is not null)
            {
                handle.Refresh();
                badReading = !handle.Good();
                reading = badReading ? null : PointPicture.Reading(handle, Vocabulary);
            }
        }

        // Text and placement are worked out separately; a reading can be written (a bool, a string
        // or a timestamp) and still not be a finite number, so IsGood can be true while
        // CurrentValue and Fraction stay null.
        var written = Written(reading);
        var placed = Placeable(reading);
        IsGood = written is not null;
        // A blank address is not reported as a bad reading, even though badReading starts true;
        // only a bound address that cannot be resolved, or reads as not good, raises the report.
        ReportBadReading(IsBound(_properties.Address) && badReading);
        CurrentValue = placed;
        // The point's own decimal places are learnt only from a reading that could be written, so
        // a bad or missing reading never clears what the scale text was drawn with.
        if (written is not null) Learn(reading);
        // Before the first readable one, the points places shown are the ones this page fixed — what the valve's state text already does.
        _readingPlaces = ValueReadout.Places(reading, _properties.Decimals);
        DisplayValue = written ?? ScalarReadout.Gap;
        Tone = ScaleBands.Tone(placed, _properties.Bands);
        StateName = ScaleBands.Name(placed, _properties.Bands);
        Fraction = Place(placed);
        // The target is resolved again on each update, because it may follow a live point rather
        // than a fixed number.
        TargetValue = ScaleTargets.Resolve(_properties.Target, addressSpace);
        // Unclamped, so a tick authored off the scale is not drawn on the bar's end.
        TargetFraction = Place(TargetValue, false);
        // The accent ink is read last and is not raised as a property change; whoever draws it
        // reads AccentInk again after the update.
        _accentReading = AccentInks.Read(_properties.AccentSource, _properties.AccentAddress, addressSpace);
    }

    /// <summary>
    /// Maps a value to its position on [Min, Max] as a fraction; null when the value is missing,
    /// NaN or infinite, or when the span is not a positive finite number. With Min 20 and Max 120,
    /// a reading of 70 gives (70 − 20) / 100 = 0.5.
    /// </summary>
    private double? Place(double? value, bool clamp = true)
    {
        if (value is not { } number || !double.IsFinite(number)) return null;
        var span = _properties.Max - _properties.Min;
        // Min and Max are each finite, but their difference can still overflow to infinity (for
        // example −1e308 to 1e308), and a scale loaded from storage may not ascend; both cases
        // place nothing rather than divide by a bad span.
        if (!double.IsFinite(span) || span <= 0.0) return null;
        var fraction = (number - _properties.Min) / span;
        // Clamped, a reading below Min sits at 0 and one above Max at 1, so the fill pins to the
        // bar's end instead of spilling past it.
        if (clamp) return Math.Clamp(fraction, 0.0, 1.0);
        // Unclamped, anything off the scale becomes null rather than an edge value, so 1.2 yields
        // no tick.
        return fraction is >= 0.0 and <= 1.0 ? fraction : null;
    }

    /// <summary>
    /// Decimals set on this page take precedence; when none are set, the places learnt from the
    /// point are used, and before any reading has arrived both are null.
    /// </summary>
    private string Write(double value) => ScalarReadout.Text(value, _properties.Format, _properties.DurationUnit, _properties.Decimals ?? _pointPlaces, Localization);

    /// <summary>
    /// Records whether the point answers in words and which decimal places it carries, and redraws
    /// the scale numbers only when those places actually change.
    /// </summary>
    private void Learn(object? reading)
    {
        // This is called only with a reading that was written, so a point that is unreachable or
        // has no reading yet never switches the overflow check off.
        AnswersInWords = !ValueReadout.IsNumber(reading);
        var places = ValueReadout.Places(reading, null);
        if (places == _pointPlaces) return;
        _pointPlaces = places;
        NotifyScale();
    }

    private void NotifyScale()
    {
        OnPropertyChanged(nameof(ScaleStartText));
        OnPropertyChanged(nameof(ScaleEndText));
        OnPropertyChanged(nameof(TargetText));
    }

    private string? Written(object? reading)
        => ValueReadout.Formatted(reading, _properties.Format, _properties.DurationUnit, _properties.Decimals, Localization);

    private static double? Placeable(object? reading)
        => ValueConversion.ToReal(reading) is { } number && double.IsFinite(number) ? number : null;

    private static bool TryReadBound(string text, out double bound)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out bound) && double.IsFinite(bound);

    /// <summary>
    /// Band edits come back through this callback from ScaleBandRows, so the bands are stored and
    /// persisted in the same way as every other property.
    /// </summary>
    private void PersistBands(IReadOnlyList<ScaleBand> bands)
    {
        _properties = _properties with { Bands = bands };
        OnPropertyChanged(nameof(Bands));
        OnPropertyChanged(nameof(DeclaredBands));
        OnPropertyChanged(nameof(BandSpans));
        OnPropertyChanged(nameof(NamesStates));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    private void PersistTarget(ScaleTarget target)
    {
        _properties = _properties with { Target = target };
        OnPropertyChanged(nameof(Target));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }
}
