using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A bar chart's own face: an orientation and a stacking mode on top of the
/// shared categorical chart, plus an optional low/high pair for the value axis.
///
/// <para>The orientation decides which axis crosses which; the value range
/// governs whichever axis shows the values. <see cref="NamesTheBarsInTheLegend"/>
/// follows <see cref="Stacked"/> and changes what the legend has to say.</para>
/// </summary>
public sealed class BarChartComponentViewModel : CategoricalChartComponentViewModel
{
    private BarChartProperties _properties;

    internal BarChartComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        BarChartProperties properties)
        : base(component, descriptor, properties.Categorical)
    {
        _properties = properties;
    }

    public bool Horizontal
    {
        get => _properties.Horizontal;
        set => Write(_properties with { Horizontal = value });
    }

    public bool Stacked
    {
        get => _properties.Stacked;
        set
        {
            Write(_properties with { Stacked = value });
            // Raised after Write even when the value did not change, because the legend flag
            // derives from Stacked and has no setter of its own.
            OnPropertyChanged(nameof(NamesTheBarsInTheLegend));
        }
    }

    public bool ShowValues
    {
        get => _properties.ShowValues;
        set => Write(_properties with { ShowValues = value });
    }

    public string ValueMinText
    {
        get => NumericField.Bound(_properties.ValueMin);
        // Text that does not parse keeps the current bound, so a half-typed number leaves the
        // range as it was; NumericField decides whether blank text clears it to null.
        set => Write(_properties with { ValueMin = Bound(value, _properties.ValueMin) });
    }

    public string ValueMaxText
    {
        get => NumericField.Bound(_properties.ValueMax);
        set => Write(_properties with { ValueMax = Bound(value, _properties.ValueMax) });
    }

    /// <summary>
    /// Whether the legend names the bars' parts. It does so when the bars are
    /// stacked: a stack's legend is about which part each colour is.
    /// </summary>
    public bool NamesTheBarsInTheLegend => _properties.Stacked;

    protected override double? ValueAxisMin => _properties.ValueMin;
    protected override double? ValueAxisMax => _properties.ValueMax;

    /// <summary>
    /// Only the bar-specific flags make up this key; the value range is handed over through the
    /// axis overrides instead.
    /// </summary>
    protected override string DrawingKey =>
        string.Join(
            '|',
            _properties.Horizontal,
            _properties.Stacked,
            _properties.ShowValues);

    private static double? Bound(string text, double? current) =>
        NumericField.TryTakeOptional(text, out var value) ? value : current;

    /// <summary>
    /// Categorical edits from the base class are folded into the bar record first, so the saved
    /// form always carries both parts together.
    /// </summary>
    protected override void PersistCategorical(CategoricalChartProperties categorical)
    {
        _properties = _properties with { Categorical = categorical };
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    /// <summary>
    /// Every property change goes through here: an unchanged record raises nothing and saves
    /// nothing, and a changed one is notified under the caller's property name and then persisted
    /// whole.
    /// </summary>
    private void Write(
        BarChartProperties properties,
        [CallerMemberName] string? name = null)
    {
        if (_properties == properties)
        {
            return;
        }

        _properties = properties;
        OnPropertyChanged(name);
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }
}
