using System.Globalization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// One slot row of the symbol asset form: the slot's fields as the operator edits them, the
/// numbers as typed text in the station's decimal style. Every edit tells the form, which checks
/// the draft again; <see cref="ToSlot"/> gives the slot back.
/// </summary>
public sealed class SymbolSlotRowViewModel
{
    private readonly SymbolBinding _source;
    private readonly Action _changed;
    private readonly DecimalSeparatorStyle _separator;
    private string _name;
    private string _elementId;
    private SymbolBindKind _kind;
    private string _inMinText, _inMaxText, _outMinText, _outMaxText, _outMinSecondaryText, _outMaxSecondaryText;
    private string _onColor, _offColor;

    public SymbolSlotRowViewModel(SymbolBinding slot, Action changed, DecimalSeparatorStyle separator)
    {
        _source = slot ?? throw new ArgumentNullException(nameof(slot));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _separator = separator;
        _name = slot.Name;
        _elementId = slot.ElementId;
        _kind = slot.Kind;
        _inMinText = Show(slot.InMin);
        _inMaxText = Show(slot.InMax);
        _outMinText = Show(slot.OutMin);
        _outMaxText = Show(slot.OutMax);
        _outMinSecondaryText = slot.OutMinSecondary is { } low ? Show(low) : string.Empty;
        _outMaxSecondaryText = slot.OutMaxSecondary is { } high ? Show(high) : string.Empty;
        _onColor = slot.OnColor;
        _offColor = slot.OffColor;
    }

    /// <summary>The kinds this slot's picker offers.</summary>
    public IReadOnlyList<SymbolBindKind> Kinds => SymbolComponentViewModel.BindKinds;

    public string Name { get => _name; set => Set(ref _name, value ?? string.Empty); }
    public string ElementId { get => _elementId; set => Set(ref _elementId, value ?? string.Empty); }
    public SymbolBindKind Kind { get => _kind; set => Set(ref _kind, value); }
    public string InMinText { get => _inMinText; set => Set(ref _inMinText, value ?? string.Empty); }
    public string InMaxText { get => _inMaxText; set => Set(ref _inMaxText, value ?? string.Empty); }
    public string OutMinText { get => _outMinText; set => Set(ref _outMinText, value ?? string.Empty); }
    public string OutMaxText { get => _outMaxText; set => Set(ref _outMaxText, value ?? string.Empty); }
    public string OutMinSecondaryText { get => _outMinSecondaryText; set => Set(ref _outMinSecondaryText, value ?? string.Empty); }
    public string OutMaxSecondaryText { get => _outMaxSecondaryText; set => Set(ref _outMaxSecondaryText, value ?? string.Empty); }
    public string OnColor { get => _onColor; set => Set(ref _onColor, value ?? string.Empty); }
    public string OffColor { get => _offColor; set => Set(ref _offColor, value ?? string.Empty); }

    /// <summary>
    /// The slot as edited. A number that does not read keeps the slot's earlier value; a blank
    /// second-axis bound clears it.
    /// </summary>
    public SymbolBinding ToSlot() => _source with
    {
        Name = _name.Trim(),
        ElementId = _elementId.Trim(),
        Kind = _kind,
        InMin = Read(_inMinText, _source.InMin),
        InMax = Read(_inMaxText, _source.InMax),
        OutMin = Read(_outMinText, _source.OutMin),
        OutMax = Read(_outMaxText, _source.OutMax),
        OutMinSecondary = ReadOptional(_outMinSecondaryText, _source.OutMinSecondary),
        OutMaxSecondary = ReadOptional(_outMaxSecondaryText, _source.OutMaxSecondary),
        OnColor = _onColor.Trim(),
        OffColor = _offColor.Trim(),
    };

    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        _changed();
    }

    private string Show(double value) =>
        StationDecimal.Show(value.ToString("R", CultureInfo.InvariantCulture), _separator);

    private double Read(string text, double earlier) =>
        StationDecimal.TryRead(text, _separator, out var value) && double.IsFinite(value) ? value : earlier;

    private double? ReadOptional(string text, double? earlier) =>
        string.IsNullOrWhiteSpace(text) ? null : StationDecimal.TryRead(text, _separator, out var value) && double.IsFinite(value) ? value : earlier;
}
