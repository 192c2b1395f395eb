/*
 * Exposes a pie chart's ring, label content and label placement for binding, and keeps all three
 * in one immutable PieChartProperties record that each setter replaces with a modified copy. Every
 * setter goes through Write, which skips unchanged records, raises the change for the calling
 * property and persists the serialized record. The categorical part arrives from the base class
 * through PersistCategorical and is folded into the same record before saving. The static lists
 * hold every enum value for pickers.
 */
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed class PieChartComponentViewModel : CategoricalChartComponentViewModel
{
    public static IReadOnlyList<PieChartRing> Rings { get; } = Enum.GetValues<PieChartRing>();

    public static IReadOnlyList<PieLabelContent> LabelContents { get; } = Enum.GetValues<PieLabelContent>();

    public static IReadOnlyList<PieLabelPlacement> LabelPlacements { get; } = Enum.GetValues<PieLabelPlacement>();

    private PieChartProperties _properties;

    internal PieChartComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor, PieChartProperties properties)
        : base(component, descriptor, properties.Categorical)
    {
        _properties = properties;
    }

    public PieChartRing Ring
    {
        get
        {
            return _properties.Ring;
        }

        set
        {
            Write(_properties with { Ring = value });
        }
    }

    public PieLabelContent Labels
    {
        get
        {
            return _properties.Labels;
        }

        set
        {
            Write(_properties with { Labels = value });
            // WritesLabels depends on Labels, so its change is raised here, even when Write found
            // the record unchanged.
            OnPropertyChanged(nameof(WritesLabels));
        }
    }

    public PieLabelPlacement LabelPlacement
    {
        get
        {
            return _properties.LabelPlacement;
        }

        set
        {
            Write(_properties with { LabelPlacement = value });
        }
    }

    public bool WritesLabels
    {
        get
        {
            return _properties.Labels != PieLabelContent.None;
        }
    }

    protected override string DrawingKey
    {
        get
        {
            // Joins only the pie-specific settings with '|', so with Percent labels the key reads
            // as the ring value, "Percent" and the placement value, separated by bars.
            return string.Join('|', _properties.Ring, _properties.Labels, _properties.LabelPlacement);
        }
    }

    protected override void PersistCategorical(CategoricalChartProperties categorical)
    {
        // The record is updated before serializing, so the saved text carries the new categorical
        // part together with the current pie settings.
        _properties = _properties with { Categorical = categorical };
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    private void Write(PieChartProperties properties, [CallerMemberName] string? name = null)
    {
        // Record equality compares every property value, so a copy made with an unchanged value
        // stops here with no notification and no save.
        if (_properties == properties)
        {
            return;
        }

        _properties = properties;
        // CallerMemberName supplies the setter's property name, e.g. "Ring" when called from the
        // Ring setter.
        OnPropertyChanged(name);
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }
}
