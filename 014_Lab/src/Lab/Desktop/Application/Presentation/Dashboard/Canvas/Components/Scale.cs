using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>A designed band's authoring row, held in the units the designer writes: the band's top
/// edge in the same units as its limits — so the two can be read against each other — its tone,
/// and its name. A band's bottom edge is not authored; it is above the one beneath it.</summary>
public sealed class ScaleBandRowViewModel : INotifyPropertyChanged
{
    private readonly Action _edited;
    private string _upperBoundText;
    private SemanticTone _tone;
    private string _label;

    internal ScaleBandRowViewModel(ScaleBand band, Action edited)
    {
        ArgumentNullException.ThrowIfNull(band);
        _edited = edited;
        // A limit that is not finite is shown as an empty field, so a band stored with no limit
        // reads back as an unwritten one.
        _upperBoundText = double.IsFinite(band.UpperBound)
            ? band.UpperBound.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        _tone = band.Tone;
        _label = band.Label;
    }

    public string UpperBoundText
    {
        get => _upperBoundText;
        // A null from the binding is taken as empty text, so the parse in ToBand never sees null.
        set => SetEdited(ref _upperBoundText, value ?? string.Empty);
    }

    public SemanticTone Tone { get => _tone; set => SetEdited(ref _tone, value); }

    public string Label { get => _label; set => SetEdited(ref _label, value ?? string.Empty); }

    /// <summary>Every tone a band can be shown in.</summary>
    public static IReadOnlyList<SemanticTone> Tones { get; } = Enum.GetValues<SemanticTone>();

    /// <summary>What the author has written, as the band a designer persists. A value that is not a
    /// finite number reads as a band with no limit, so an emptied row is honest rather than an error.</summary>
    public ScaleBand ToBand() => new()
    {
        UpperBound = double.TryParse(UpperBoundText, NumberStyles.Float, CultureInfo.InvariantCulture, out var limit)
                     && double.IsFinite(limit)
            ? limit
            : double.NaN,
        Tone = Tone,
        Label = Label.Trim()
    };

    /// <summary>Trade this band's meaning with another's, the row's own limit left where it stands: the
    /// designer's ↑/↓ moves a meaning past a threshold rather than past another's number.</summary>
    internal void SwapMeaning(ScaleBandRowViewModel other)
    {
        ArgumentNullException.ThrowIfNull(other);
        (_tone, other._tone) = (other._tone, _tone);
        (_label, other._label) = (other._label, _label);
        Notify(nameof(Tone));
        Notify(nameof(Label));
        // Both rows raise their own change events, since a bound view watches only the row it is
        // bound to.
        other.Notify(nameof(Tone));
        other.Notify(nameof(Label));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void SetEdited<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An unchanged value raises nothing and does not call back, so re-setting a field never
        // triggers a persist.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Notify(name ?? string.Empty);
        // The callback runs after the field is stored and the change raised, so whatever it reads
        // back through ToBand already sees the new value.
        _edited();
    }
}

/// <summary>
/// Reading a value against a walkway's bands — and the arithmetic a display needs twice over.
///
/// <see cref="Ordered"/> is the canonical ordering, lowest bound first, so the descriptor, its mark
/// renderer and the designer list a walkway in the one order.
/// </summary>
public static class ScaleBands
{
    /// <summary>Lowest bound first, bands without a finite bound left out: the one canonical
    /// ordering.</summary>
    public static IReadOnlyList<ScaleBand> Ordered(IReadOnlyList<ScaleBand>? bands)
    {
        if (bands is null || bands.Count == 0) return [];
        var ordered = new List<ScaleBand>();
        // Null bands and bands with a NaN or infinite limit are dropped before sorting, so the
        // comparer only meets finite numbers.
        ordered.AddRange(bands.Where(band => band is not null && double.IsFinite(band.UpperBound))
            .OrderBy(band => band.UpperBound));
        // A read-only copy is returned, so callers cannot reorder the caller's list or this one.
        return ordered.AsReadOnly();
    }

    /// <summary>The band a value falls in. An unknown value falls in none.</summary>
    public static ScaleBand? Band(double? value, IReadOnlyList<ScaleBand>? bands)
    {
        // NaN and infinities count as unknown, like null.
        if (value is not { } known || !double.IsFinite(known)) return null;
        foreach (var band in Ordered(bands))
        {
            // The bound is inclusive and the bands are checked lowest first, so a value equal to a
            // limit belongs to the lower band. With limits 10 and 20, the value 10 falls in the
            // first band and 10.5 in the second.
            if (known <= band.UpperBound) return band;
        }

        // A value above every limit falls in no band and is shown Neutral.
        return null;
    }

    /// <summary>How a value is shown: the tone of the band it falls in, and Neutral when it falls in none.</summary>
    public static SemanticTone Tone(double? value, IReadOnlyList<ScaleBand>? bands) =>
        Band(value, bands)?.Tone ?? SemanticTone.Neutral;

    /// <summary>The authored name of the band a value falls in — the plain words, null when no band of
    /// this walkway names one.</summary>
    public static string? Name(double? value, IReadOnlyList<ScaleBand>? bands) =>
        Band(value, bands)?.Label is { Length: > 0 } name ? name : null;

    /// <summary>Whether a walkway's bands carry names at all: some band with a limit of its own and a
    /// name written onto it.</summary>
    public static bool Names(IReadOnlyList<ScaleBand>? bands) =>
        bands is not null && bands.Any(band => band is not null
                                               && double.IsFinite(band.UpperBound)
                                               && band.Label is { Length: > 0 });

    /// <summary>The walkway's named stretches, a span per band rather than a mark at its edge, each
    /// given as fractions of the length from <paramref name="min"/> to <paramref name="max"/>, in value
    /// order.</summary>
    public static IReadOnlyList<ScaleBandSpan> Spans(
        IReadOnlyList<ScaleBand>? bands, double min, double max)
    {
        var length = max - min;
        // An empty or inverted range, or one that overflows to infinity, yields no spans rather
        // than dividing by zero or by a negative length.
        if (!double.IsFinite(length) || length <= 0) return [];
        var spans = new List<ScaleBandSpan>();
        var edge = 0d;
        foreach (var band in Ordered(bands))
        {
            // Limits outside min..max are clamped onto the walkway. With min 0, max 50 and a limit
            // of 20, the band ends at 0.4.
            var limit = Math.Clamp((band.UpperBound - min) / length, 0, 1);
            // A band whose clamped limit does not pass the previous edge would have no width, so
            // it is skipped; every band below min ends up here.
            if (limit <= edge) continue;
            spans.Add(new ScaleBandSpan { Start = edge, End = limit, Tone = band.Tone, Label = band.Label });
            edge = limit;
            // Once a band reaches max, every later band would be clamped to 1 and have no width.
            if (edge >= 1) break;
        }

        return spans;
    }
}

/// <summary>One named stretch of a walkway: the distance the band reaches over, the tone it is held
/// in, and the name the band carries. What a walkway is read from when it carries names.</summary>
public sealed record ScaleBandSpan
{
    /// <summary>Where the stretch begins, as a fraction of the walkway's length.</summary>
    public required double Start { get; init; }

    /// <summary>Where it ends, as a fraction of the walkway's length.</summary>
    public required double End { get; init; }

    /// <summary>The tone the band is held in.</summary>
    public required SemanticTone Tone { get; init; }

    /// <summary>The name the band carries, or nothing to name it.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>The distance the band reaches over, as a fraction of the walkway's length.</summary>
    public double Length => End - Start;
}

/// <summary>
/// A designed gauge's set value: a mark on its walkway, either a figure held on the display or one
/// read from a plant address.
/// </summary>
public sealed record ScaleTarget
{
    /// <summary>Where the target comes from.</summary>
    public ScaleTargetSource Source { get; init; }

    /// <summary>The target: what it is worth when <see cref="Source"/> is
    /// <see cref="ScaleTargetSource.Constant"/>, and held over from a plant it could not reach when it
    /// is <see cref="ScaleTargetSource.Address"/>.</summary>
    public double Value { get; init; }

    /// <summary>The plant's variable, in the same address form a tile of this display reads.</summary>
    public string Address { get; init; } = string.Empty;
}

/// <summary>The set value's authoring row: where the target comes from, and both ways of writing it — a
/// finite figure and a plant address. The source chooses which is read.</summary>
public sealed class ScaleTargetField : INotifyPropertyChanged
{
    private readonly Action<ScaleTarget> _persist;
    private double _lastValue;
    private ScaleTargetSource _source;
    private string _valueText;
    private string _address;

    internal ScaleTargetField(ScaleTarget? target, Action<ScaleTarget> persist)
    {
        ArgumentNullException.ThrowIfNull(persist);
        _persist = persist;
        var held = target ?? new ScaleTarget();
        _source = held.Source;
        // A non-finite stored value falls back to 0 as the held number, so ToTarget always
        // persists a finite value.
        _lastValue = double.IsFinite(held.Value) ? held.Value : 0;
        _valueText = double.IsFinite(held.Value) ? held.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        _address = held.Address;
    }

    /// <summary>Where the target comes from. Switching it keeps what each way holds, so the address
    /// written is still there when the author switches to a constant and back.</summary>
    public ScaleTargetSource Source
    {
        get => _source;
        set
        {
            // SetEdited reports whether anything changed, so the two visibility flags are raised
            // only on a real switch.
            if (!SetEdited(ref _source, value)) return;
            Notify(nameof(IsConstant));
            Notify(nameof(IsAddress));
        }
    }

    /// <summary>The constant the target is worth. While it holds no finite value, the last finite one
    /// is kept, so an emptied field is honest until the author writes a figure back.</summary>
    public string ValueText
    {
        get => _valueText;
        set => SetEdited(ref _valueText, value ?? string.Empty);
    }

    /// <summary>The plant's variable the target is read from when the plant sets the goalpost.</summary>
    public string Address
    {
        get => _address;
        set => SetEdited(ref _address, value ?? string.Empty);
    }

    /// <summary>Whether the target is a constant: the fields the author writes the figure in shown?</summary>
    public bool IsConstant => Source == ScaleTargetSource.Constant;

    /// <summary>Whether the target is an address: the field the author writes the plant's tag in shown?</summary>
    public bool IsAddress => Source == ScaleTargetSource.Address;

    /// <summary>The target the fields say. The last finite value stays until the author writes a figure
    /// of its own, so a project renders the same the next time it is opened.</summary>
    public ScaleTarget ToTarget()
    {
        // Unparsable or non-finite text keeps the previous finite value rather than writing NaN;
        // an emptied field therefore still persists the last figure.
        if (double.TryParse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value))
            _lastValue = value;
        return new ScaleTarget { Source = Source, Value = _lastValue, Address = Address.Trim() };
    }

    /// <summary>Every way a target's number can come from: the designer's, or one the plant reports.</summary>
    public static IReadOnlyList<ScaleTargetSource> Sources { get; } = Enum.GetValues<ScaleTargetSource>();

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool SetEdited<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name ?? string.Empty);
        // Every real edit persists the whole target at once, built from the fields as they now
        // stand.
        _persist(ToTarget());
        return true;
    }
}

/// <summary>A set value's number, whichever way it is held.</summary>
public static class ScaleTargets
{
    /// <summary>The number a target is worth this refresh: its figure, when the target is a constant,
    /// or what the plant reports at its address when it is an address tag. Nothing when the address
    /// resolves to nothing, is not connected, or reports no number — the caller holds on rather than
    /// invents.</summary>
    public static double? Resolve(ScaleTarget? target, ILogicAddressSpace? addressSpace)
    {
        if (target is null) return null;

        switch (target.Source)
        {
            case ScaleTargetSource.Constant:
                // A non-finite constant resolves to nothing, so the caller keeps its previous
                // mark.
                return double.IsFinite(target.Value) ? target.Value : null;

            case ScaleTargetSource.Address:
                if (addressSpace is null) return null;
                // An address that does not parse resolves to nothing, not to an error.
                if (LogicAddress.TryParse(target.Address) is not { } parsed) return null;
                var handle = addressSpace.Resolve(parsed);
                if (handle is null) return null;
                // The handle is refreshed before its quality is checked, so the read reflects this
                // refresh and not the previous one.
                handle.Refresh();
                // A reading of bad quality gives nothing rather than a stale number.
                if (!handle.Good()) return null;
                if (ValueConversion.ToReal(handle.ReadValue()) is not { } value
                    || !double.IsFinite(value))
                    return null;
                return value;

            default:
                return null;
        }
    }
}
