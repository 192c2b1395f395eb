/*
 * Keeps per-slot preview values that an inspector edits for a symbol's bindings, keyed by slot
 * index and binding name. Synchronize must run first with the current source key, artwork and
 * slots. It rebuilds the slot table, keeps modified values only while the source key stays the
 * same, and bumps SurfaceRevision when the source, the artwork or the slot structure differs.
 * Typed getters read a slot or fall back to a neutral default, while the Set methods change a slot
 * only when it exists with the expected control kind. Project passes the stored value to
 * SymbolBindingProjector, and Reset returns every slot to neutral.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Web.Components.Logic;

internal sealed class SymbolInspectorSession
{
    /// <summary>
    /// Holds only slots from the last Synchronize call, so getters and setters for any other slot
    /// fall back to defaults or do nothing.
    /// </summary>
    private readonly Dictionary<SymbolInspectorSlotKey, SlotState> _slots = [];
    /// <summary>
    /// Snapshot of the last slot list; the record type gives member-wise equality, so SequenceEqual
    /// in Synchronize detects any field change.
    /// </summary>
    private IReadOnlyList<SlotStructure> _structure = [];
    private string _artwork = string.Empty;
    private string? _sourceKey;

    /// <summary>
    /// False when the table is empty; true as soon as one slot holds a value differing from its
    /// neutral value.
    /// </summary>
    public bool HasAppliedValues => _slots.Values.Any(slot => slot.IsModified);
    public long SurfaceRevision { get; private set; }

    /// <summary>
    /// Kinds not listed map to Unsupported; such slots still get a state with an empty-string
    /// value, but no Set method accepts them.
    /// </summary>
    public static SymbolInspectorControlKind ControlFor(SymbolBindKind kind) => kind switch
    {
        SymbolBindKind.Rotate or SymbolBindKind.Opacity or SymbolBindKind.Translate or SymbolBindKind.Scale
            or SymbolBindKind.Spin or SymbolBindKind.StrokeWidth or SymbolBindKind.Fill or SymbolBindKind.Stroke
                => SymbolInspectorControlKind.Number,
        SymbolBindKind.Visible or SymbolBindKind.SpinEnabled
                => SymbolInspectorControlKind.Toggle,
        SymbolBindKind.Text => SymbolInspectorControlKind.Text,
        SymbolBindKind.FillColor or SymbolBindKind.StrokeColor => SymbolInspectorControlKind.Color,
        _ => SymbolInspectorControlKind.Unsupported
    };

    public void Synchronize(
        string sourceKey,
        string artwork,
        IEnumerable<(int Index, SymbolBinding Binding)> slots)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        ArgumentNullException.ThrowIfNull(artwork);
        ArgumentNullException.ThrowIfNull(slots);

        // Materialised once because the slots are walked twice, for the structure snapshot and for
        // the rebuild loop.
        var descriptors = slots.ToList();
        var sourceChanged = !string.Equals(_sourceKey, sourceKey, StringComparison.Ordinal);
        // Null bindings are included here as placeholders, so adding or removing one still counts
        // as a structural change even though it gets no state.
        var structure = descriptors.Select(slot => SlotStructure.Of(slot.Index, slot.Binding)).ToList();
        // Example: with the same source and artwork, a slot whose InMax moves from 10 to 20 gives
        // a different structure and increments the revision, while identical input leaves it
        // unchanged.
        if (sourceChanged || !string.Equals(_artwork, artwork, StringComparison.Ordinal) || !_structure.SequenceEqual(structure)) SurfaceRevision++;
        _sourceKey = sourceKey;
        _artwork = artwork;
        _structure = structure;
        // A fresh table means slots missing from the new list are dropped rather than kept.
        var rebuilt = new Dictionary<SymbolInspectorSlotKey, SlotState>();
        foreach (var (index, source) in descriptors)
        {
            if (source is null) continue;
            // Two descriptors with the same index and name share a key; the later one overwrites
            // the earlier.
            var key = Key(index, source);
            var control = ControlFor(source.Kind);
            // A value survives only for the same source key and an unchanged control and kind;
            // anything else starts at neutral.
            if (!sourceChanged && _slots.TryGetValue(key, out var existing)
                && existing.Control == control && existing.Kind == source.Kind)
            {
                // Recomputed from the new binding because its ranges or OnColor may have changed
                // since the last sync.
                var neutral = NeutralValue(source, control);
                if (existing.IsModified)
                {
                    // Example: a Rotate value of 15 with a new range of 0 to 10 is clamped to 10;
                    // against a neutral of 0 it stays modified, but if it equalled neutral the
                    // flag would clear.
                    var value = NormalizePreservedValue(existing.Value, source, control, neutral);
                    rebuilt[key] = existing with
                    {
                        Value = value,
                        NeutralValue = neutral,
                        IsModified = !Equals(value, neutral)
                    };
                }
                else
                    rebuilt[key] = new SlotState(control, source.Kind, neutral, neutral, false);
            }
            else
            {
                var value = NeutralValue(source, control);
                rebuilt[key] = new SlotState(control, source.Kind, value, value, false);
            }
        }
        // The field is readonly, so its contents are replaced in place.
        _slots.Clear();
        foreach (var (key, state) in rebuilt) _slots[key] = state;
    }

    public bool IsApplied(int index, SymbolBinding source)
        => TryGet(index, source, out _);

    public double NumberValue(int index, SymbolBinding source)
        => TryGet(index, source, out var state) && state.Value is double value
            ? value
            : NeutralNumber(source);

    /// <summary>
    /// A missing slot reads as false here, not as its neutral value, which is true for Visible.
    /// </summary>
    public bool ToggleValue(int index, SymbolBinding source)
        => TryGet(index, source, out var state) && state.Value is bool value && value;

    public string TextValue(int index, SymbolBinding source)
        => TryGet(index, source, out var state) ? state.Value as string ?? string.Empty : string.Empty;

    public string ColorValue(int index, SymbolBinding source)
        => TryGet(index, source, out var state) ? state.Value as string ?? NeutralColor(source) : NeutralColor(source);

    public string ColorPickerValue(int index, SymbolBinding source)
    {
        var value = ColorValue(index, source);
        // Any colour not in the form of a hash followed by six hex digits is replaced by the fixed
        // fallback colour for the picker.
        if (!IsSixDigitHex(value)) return "#2B99C3";
        return value.ToUpperInvariant();
    }

    public object? RawValue(int index, SymbolBinding source)
        => TryGet(index, source, out var state) ? state.Value : null;

    public AppliedSymbolBinding Project(
        int index,
        SymbolBinding source,
        SymbolBinding binding,
        ILocalizationService station)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(station);
        // Applied means only that a slot exists for this binding, not that it differs from
        // neutral; the same flag fills two projector arguments.
        var applied = IsApplied(index, source);
        return SymbolBindingProjector.Project(
            binding,
            RawValue(index, source),
            applied,
            station.FormatNumber,
            applied,
            station);
    }

    /// <summary>
    /// NaN and infinities are stored as the neutral number; unlike Synchronize, no clamping to the
    /// input range happens here.
    /// </summary>
    public void SetNumber(int index, SymbolBinding source, double value) =>
        Set(index, source, SymbolInspectorControlKind.Number, double.IsFinite(value) ? value : NeutralNumber(source));

    public void SetToggle(int index, SymbolBinding source, bool value) =>
        Set(index, source, SymbolInspectorControlKind.Toggle, value);

    public void SetText(int index, SymbolBinding source, string value) =>
        Set(index, source, SymbolInspectorControlKind.Text, value ?? string.Empty);

    /// <summary>
    /// Normalised so stored colours have the same projector-accepted form as the neutral colour
    /// they are compared with.
    /// </summary>
    public void SetColor(int index, SymbolBinding source, string value) =>
        Set(index, source, SymbolInspectorControlKind.Color, NormalizeColor(value));

    public void Reset()
    {
        // Enumerates a snapshot because assigning into the dictionary while enumerating it
        // directly would throw; neutral values themselves are left as they are.
        foreach (var (key, state) in _slots.ToArray())
            _slots[key] = state with { Value = state.NeutralValue, IsModified = false };
    }

    /// <summary>
    /// A null name becomes empty, so unnamed bindings at the same index share one key.
    /// </summary>
    private static SymbolInspectorSlotKey Key(int index, SymbolBinding source)
        => new(index, source.Name ?? string.Empty);

    private bool TryGet(int index, SymbolBinding source, out SlotState state)
        => _slots.TryGetValue(Key(index, source), out state!);

    private void Set(int index, SymbolBinding source, SymbolInspectorControlKind expected, object value)
    {
        var key = Key(index, source);
        // Silently ignores unknown slots and mismatched setters, for example SetText on a Number
        // slot.
        if (!_slots.TryGetValue(key, out var state) || state.Control != expected) return;
        // object.Equals compares boxed doubles, bools and strings by value, so setting a slot back
        // to its neutral value clears the flag.
        _slots[key] = state with { Value = value, IsModified = !Equals(value, state.NeutralValue) };
    }

    /// <summary>
    /// The toggle default is true only for Visible, so SpinEnabled starts off; Unsupported slots
    /// default to an empty string.
    /// </summary>
    private static object NeutralValue(SymbolBinding source, SymbolInspectorControlKind control)
        => control switch
        {
            SymbolInspectorControlKind.Number => NeutralNumber(source),
            SymbolInspectorControlKind.Toggle => source.Kind is SymbolBindKind.Visible,
            SymbolInspectorControlKind.Text => string.Empty,
            SymbolInspectorControlKind.Color => NeutralColor(source),
            _ => string.Empty
        };

    /// <summary>
    /// A value of the wrong type falls back to neutral. A number is also reset to neutral when
    /// either input bound is not finite. Min and Max let a reversed range such as 10 to 0 clamp to
    /// 0 to 10.
    /// </summary>
    private static object NormalizePreservedValue(
        object value,
        SymbolBinding source,
        SymbolInspectorControlKind control,
        object neutral)
        => control switch
        {
            SymbolInspectorControlKind.Number when value is double number && double.IsFinite(source.InMin) && double.IsFinite(source.InMax)
                => Math.Clamp(number, Math.Min(source.InMin, source.InMax), Math.Max(source.InMin, source.InMax)),
            SymbolInspectorControlKind.Color when value is string color => NormalizeColor(color),
            SymbolInspectorControlKind.Toggle when value is bool => value,
            SymbolInspectorControlKind.Text when value is string => value,
            _ => neutral
        };

    /// <summary>
    /// OnColor goes through the same normalisation, so a null or rejected OnColor yields the
    /// fallback colour.
    /// </summary>
    private static string NeutralColor(SymbolBinding source) => NormalizeColor(source.OnColor);

    /// <summary>
    /// Colours are checked by projecting them through a throwaway FillColor binding; anything the
    /// projector rejects becomes the fallback colour, so stored colour values are always
    /// projector-accepted strings.
    /// </summary>
    private static string NormalizeColor(string value)
    {
        // Null becomes an empty string before projection, and surrounding whitespace is removed.
        var candidate = value?.Trim() ?? string.Empty;
        var applied = SymbolBindingProjector.Project(
            new SymbolBinding { Name = "previewColor", ElementId = "preview-color", Kind = SymbolBindKind.FillColor },
            candidate,
            true,
            null,
            true,
            null);
        return applied.Good ? applied.Value : "#2B99C3";
    }

    private static bool IsSixDigitHex(string value)
        => value.Length == 7 && value[0] == '#' && value[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// Stroke width defaults to OutMin when that is a valid width, else 0.5; opacity defaults
    /// to a finite non-zero InMax, so a preview starts fully opaque (opacity); other numbers default to a
    /// finite InMin, else 0.
    /// </summary>
    private static double NeutralNumber(SymbolBinding source)
        => source.Kind is SymbolBindKind.StrokeWidth
            ? SymbolStrokeWidth.IsValid(source.OutMin) ? source.OutMin : 0.5
        : source.Kind is SymbolBindKind.Opacity && double.IsFinite(source.InMax) && source.InMax != 0
            ? source.InMax
            : double.IsFinite(source.InMin) ? source.InMin : 0;

    /// <summary>
    /// Each slot holds its control, kind, current value and neutral value; updates use
    /// with-expressions, replacing the record rather than mutating it.
    /// </summary>
    private sealed record SlotState(
        SymbolInspectorControlKind Control,
        SymbolBindKind Kind,
        object Value,
        object NeutralValue,
        bool IsModified);

    /// <summary>
    /// Binding fields compared between syncs; any difference in one of them bumps SurfaceRevision.
    /// </summary>
    private sealed record SlotStructure(
        int Index,
        string Name,
        string ElementId,
        string Address,
        SymbolBindKind? Kind,
        double InMin,
        double InMax,
        double OutMin,
        double OutMax,
        double? OutMinSecondary,
        double? OutMaxSecondary,
        string OnColor,
        string OffColor)
    {
        /// <summary>
        /// A null binding maps to a placeholder with a null Kind, which never equals a structure
        /// built from a real binding.
        /// </summary>
        public static SlotStructure Of(int index, SymbolBinding? source) => source is null
            ? new SlotStructure(index, string.Empty, string.Empty, string.Empty, null, 0, 0, 0, 0, null, null, string.Empty, string.Empty)
            : new SlotStructure(
                index,
                source.Name ?? string.Empty,
                source.ElementId ?? string.Empty,
                source.Address ?? string.Empty,
                source.Kind,
                source.InMin,
                source.InMax,
                source.OutMin,
                source.OutMax,
                source.OutMinSecondary,
                source.OutMaxSecondary,
                source.OnColor ?? string.Empty,
                source.OffColor ?? string.Empty);
    }
}
