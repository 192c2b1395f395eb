using System;
using System.Globalization;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The model of a value cell: it reads one Logic PLC point and shows the reading in its declared
/// representation and unit, with a good/bad indicator and the tone of the colour band the
/// reading falls in.
/// </summary>
/// <remarks>
/// Read-only. An unbound, unresolved, bad or unformattable reading shows the gap; only a bound
/// address with a missing or bad reading reports a bad reading.
/// </remarks>
public sealed class ValueComponentViewModel : ComponentViewModel, IDisplaySizeEditing
{
    private ValueProperties _properties;
    private string _displayValue = "—";
    private LogicAddress? _parsedAddress;
    private string? _formatNotice;
    private int? _readingPlaces;
    private SemanticTone _tone;
    private string? _stateName;
    private bool _answersInWords;
    private bool _isGood;

    internal ValueComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor, ValueProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        // The rows persist through PersistBands, so an edit to the bands is saved like any
        // authored field.
        Bands = new ScaleBandRows(properties.Bands, PersistBands);
    }

    /// <summary>The element's declared colour thresholds as rows the HMI may insert, remove and reorder.</summary>
    /// <remarks>
    /// Changes to the rows are saved through the same property persistence as the authored fields.
    /// </remarks>
    public ScaleBandRows Bands { get; }

    /// <summary>
    /// The address of the Logic PLC point to show; a blank or malformed address is a gap.
    /// </summary>
    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value)
            {
                return;
            }

            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);
            // A representation chosen for the previous address may answer none of the new
            // one's values.
            AnswersInWords = false;
            // Cleared with the representation so the overflow check does not use places measured
            // on the previous point's reading.
            _readingPlaces = null;
            // announce false: a change of address clears the display without marking a bad reading
            // until the next refresh judges the new point.
            ShowGap(announce: false);
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Optional word for the reading's engineering unit.</summary>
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

    /// <summary>The stated places as the text the Decimals field shows, blank when the rule applies.</summary>
    public string DecimalsText
    {
        get => _properties.Decimals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // Decimals are taken within 0 to 15; an entry that cannot be read raises the change
            // again so the field shows the stored text back.
            if (!NumericField.TryTakeOptional(value, 0, 15, out int? places, out bool clamped))
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            // A clamped entry is kept at the limit and notes the range and the value taken; an
            // unclamped entry clears the notice.
            Formatted(clamped ? Say("Value_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(places!.Value)) : null);

            // The notification still fires on an unchanged value, so a field showing e.g. "020" is
            // rewritten to "20".
            if (_properties.Decimals == places) { OnPropertyChanged(nameof(DecimalsText)); return; }
            _properties = _properties with { Decimals = places };
            OnPropertyChanged(nameof(DecimalsText));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>What the field did to the last value the operator typed, or null.</summary>
    /// <remarks>
    /// Reports why an entry was clamped rather than changing it in silence; an entry taken as
    /// typed clears it.
    /// </remarks>
    public string? FormatNotice => _formatNotice;

    private void Formatted(string? notice)
    {
        if (_formatNotice == notice)
        {
            return;
        }

        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    /// <summary>The representation the reading is shown in.</summary>
    public ScalarDisplayFormat Format
    {
        get => _properties.Format;
        set
        {
            if (_properties.Format == value)
            {
                return;
            }

            _properties = _properties with { Format = value };
            OnPropertyChanged();
            // The width measure depends on whether the representation is text.
            OnPropertyChanged(nameof(ReadsText));
            OnPropertyChanged(nameof(Digits));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The unit a duration reading is shown in.</summary>
    public DurationUnit DurationUnit
    {
        get => _properties.DurationUnit;
        set
        {
            if (_properties.DurationUnit == value)
            {
                return;
            }

            _properties = _properties with { DurationUnit = value };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>True when an engineering unit is shown, so the element reserves room beside the reading.</summary>
    public bool HasUnit => EngineeringUnit.Length > 0;

    /// <summary>The stated width as the text the Digits field shows, blank when the element reserves its default width.</summary>
    /// <remarks>
    /// Characters under the text representation, digits otherwise.
    /// </remarks>
    public string DigitsText
    {
        get => _properties.Digits?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // The text representation allows 40 characters, numbers 20 digits; a limit taken under
            // one format is not checked again if Format changes later.
            var maximum = ReadsText ? 40 : 20;
            if (!NumericField.TryTakeOptional(value, 1, maximum, out int? digits, out bool clamped))
            {
                OnPropertyChanged(nameof(DigitsText));
                return;
            }

            Formatted(clamped ? Say(ReadsText ? "Value_ReserveCharactersTaken" : "Value_ReservePlacesTaken", NumericField.Write(1), NumericField.Write(maximum), NumericField.Write(digits!.Value)) : null);

            if (_properties.Digits == digits) { OnPropertyChanged(nameof(DigitsText)); return; }
            _properties = _properties with { Digits = digits };
            OnPropertyChanged(nameof(DigitsText));
            OnPropertyChanged(nameof(Digits));
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The stated width, falling back to the representation's default.</summary>
    public int Digits => ReadsText
        ? Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve.Digits(_properties.Digits, 12, 40)
        : Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve.Digits(_properties.Digits, 5);

    /// <summary>The element's text size mode: the widget either tracks the cell or holds the stated size.</summary>
    public DisplaySizeMode SizeMode
    {
        get => _properties.SizeMode;
        set
        {
            if (_properties.SizeMode == value) { return; }
            _properties = _properties with { SizeMode = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(UsesStatedSize));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>True when the element is set to hold its stated text size.</summary>
    public bool UsesStatedSize => _properties.SizeMode == DisplaySizeMode.Fixed;

    /// <summary>The stated size in points as the widget holds it, clamped to the presented range.</summary>
    /// <remarks>Clamped here rather than in the stored property, so a declaration already written outside the range is drawn within it.</remarks>
    public int StatedSizePoints => Math.Clamp(_properties.FontSizePoints, 9, 144);

    /// <summary>The text size in points as the text the Font field shows.</summary>
    public string FontSizeText
    {
        get => _properties.FontSizePoints.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 9, 144, out int points, out bool clamped))
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            Formatted(clamped ? Say("Value_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(points)) : null);

            if (_properties.FontSizePoints == points) { OnPropertyChanged(nameof(FontSizeText)); return; }
            _properties = _properties with { FontSizePoints = points };
            OnPropertyChanged(nameof(FontSizeText));
            OnPropertyChanged(nameof(StatedSizePoints));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>True when the representation is words, which the character field sizes.</summary>
    public bool ReadsText => _properties.Format == ScalarDisplayFormat.Text;

    /// <summary>
    /// The advisory width along the ruled axis for the display the element holds now:
    /// characters under Text, digits plus engineering unit otherwise.
    /// </summary>
    public double DisplayReserve => ReadsText
        ? Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve.ForCharacters(Digits, _properties.EngineeringUnit)
        : Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve.ForReading(_properties.Format, Digits, WrittenDecimals(_properties.Decimals), _properties.EngineeringUnit);

    /// <summary>True when the number shown would not fit what the element reserves for it.</summary>
    /// <remarks>
    /// Recomputed when either the number or the reserve changes.
    /// </remarks>
    public bool DisplayOverflows => !ReadsText && !AnswersInWords
        && Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve.NumberOverflows(DisplayValue, Digits, WrittenDecimals(_readingPlaces));

    /// <summary>Recomputes the reserve and the reading's grow check from the values they read from.</summary>
    private void NotifyDisplay()
    {
        OnPropertyChanged(nameof(DisplayReserve));
        OnPropertyChanged(nameof(DisplayOverflows));
    }

    /// <summary>The colour tone the colour thresholds gave the reading.</summary>
    public SemanticTone Tone { get => _tone; private set => SetField(ref _tone, value); }

    /// <summary>The name of the band the reading placed it in, null without one.</summary>
    public string? StateName { get => _stateName; private set => SetField(ref _stateName, value); }

    /// <summary>True when the element declares names, so it gives the state room of its own.</summary>
    public bool NamesStates => ScaleBands.Names(_properties.Bands);

    /// <summary>
    /// The reading as it displays, in its representation and unit.
    /// </summary>
    public string DisplayValue
    {
        get => _displayValue;
        // The overflow check reads DisplayValue, so it is raised again whenever the text actually
        // changes.
        private set { if (SetField(ref _displayValue, value)) OnPropertyChanged(nameof(DisplayOverflows)); }
    }

    /// <summary>True when the displayed reading stands in words rather than as a number.</summary>
    public bool AnswersInWords
    {
        get => _answersInWords;
        private set { if (SetField(ref _answersInWords, value)) OnPropertyChanged(nameof(DisplayOverflows)); }
    }

    /// <summary>True while the readback is good, so the colour tones carry.</summary>
    public bool IsGood { get => _isGood; private set => SetField(ref _isGood, value); }

    /// <summary>Follows the bound point's committed reading.</summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        // An unparsed address and one that resolves to nothing both show the gap, announced only
        // when bound.
        if (_parsedAddress is not { } address || addressSpace.Resolve(address) is not { } point)
        {
            ShowGap(announce: true);
            return;
        }

        point.Refresh();
        if (!point.Good())
        {
            ShowGap(announce: true);
            return;
        }

        var reading = PointPicture.Reading(point, Vocabulary);
        if (Reading(reading) is not { } text)
        {
            // A good reading that cannot be formatted shows the gap without marking the reading
            // bad.
            ShowGap(announce: false);
            return;
        }

        // Set before DisplayValue so the overflow check it triggers sees the current
        // representation and places.
        AnswersInWords = !Lab.Desktop.Application.Shell.ValueReadout.IsNumber(reading);
        _readingPlaces = Lab.Desktop.Application.Shell.ValueReadout.Places(reading, _properties.Decimals);
        DisplayValue = text;
        IsGood = true;
        ReportBadReading(false);
        // Placed against the authored bands and toned by the one the reading fell in.
        var placed = Placeable(reading);
        Tone = ScaleBands.Tone(placed, _properties.Bands);
        StateName = ScaleBands.Name(placed, _properties.Bands);
    }

    /// <summary>Shows the gap for a point with no usable reading.</summary>
    private void ShowGap(bool announce)
    {
        DisplayValue = "—";
        IsGood = false;
        // A gap always drops the band tone and name so a stale colour never outlives its reading.
        Tone = SemanticTone.Neutral;
        StateName = null;
        // Only a bound address marks a bad reading; an empty address is deliberately gapped.
        ReportBadReading(announce && IsBound(_properties.Address));
    }

    /// <summary>
    /// The reading in its representation and unit, with the element's Decimals declaration.
    /// </summary>
    private string Reading(object? value) => Lab.Desktop.Application.Shell.ValueReadout.Formatted(value, _properties.Format, _properties.DurationUnit, _properties.Decimals, Localization);

    /// <summary>
    /// The number the band comparison may judge, or null when the reading has no finite number.
    /// </summary>
    private static double? Placeable(object? value)
        => ValueConversion.ToReal(value) is { } reading && double.IsFinite(reading) ? reading : null;

    private void PersistBands(IReadOnlyList<ScaleBand> bands)
    {
        // Replaces the whole list in the record, so the saved properties hold the rows as the
        // editor last left them.
        _properties = _properties with { Bands = bands };
        OnPropertyChanged(nameof(Bands));
        OnPropertyChanged(nameof(NamesStates));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

}

/// <summary>The designer-authored properties of a value widget.</summary>
public sealed record ValueProperties
{
    /// <summary>The address of the point to show.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Optional word for the reading's engineering unit, rendered beside it.</summary>
    public string EngineeringUnit { get; init; } = string.Empty;

    /// <summary>How many places to show after the decimal point; null lets the element place them.</summary>
    public int? Decimals { get; init; }

    /// <summary>How many characters to reserve for the reading; null lets the element use its default width.</summary>
    public int? Digits { get; init; }

    /// <summary>The text-size mode.</summary>
    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>The stated size in points, used when SizeMode is Fixed.</summary>
    public int FontSizePoints { get; init; } = 12;

    /// <summary>How the reading is represented.</summary>
    public ScalarDisplayFormat Format { get; init; }

    /// <summary>The unit a duration reading is shown in.</summary>
    public DurationUnit DurationUnit { get; init; }

    /// <summary>The declared colour thresholds.</summary>
    /// <remarks>Empty means no colour thresholds.</remarks>
    public IReadOnlyList<ScaleBand> Bands { get; init; } = Array.Empty<ScaleBand>();
}
