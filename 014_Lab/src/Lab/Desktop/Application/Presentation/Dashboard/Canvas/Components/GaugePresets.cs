namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// What each <see cref="GaugePreset"/> writes over a gauge's properties: the angles,
/// the split count, the pointer and which parts of the scale are drawn. The label,
/// unit, address and accent are left as they are.
/// </summary>
public static class GaugePresets
{
    /// <summary>Every shape a gauge can be stated as, in the order the designer offers them.</summary>
    public static IReadOnlyList<GaugePreset> All { get; } = Enum.GetValues<GaugePreset>();

    /// <summary>
    /// Applies <paramref name="preset"/> to <paramref name="properties"/>. Anything other
    /// than a semicircle or a ring is written as the default dial.
    /// </summary>
    public static GaugeProperties Apply(GaugePreset preset, GaugeProperties properties)
    {
        // A null record throws rather than passing through to the with expression.
        ArgumentNullException.ThrowIfNull(properties);

        // Only angles, split count, pointer and drawing flags are written; everything else in the
        // record is copied through.
        return preset switch
        {
            GaugePreset.Semicircle => properties with
            {
                StartAngle = 180,
                EndAngle = 0,
                Clockwise = true,
                SplitCount = 5,
                Pointer = GaugePointer.Needle,
                ShowProgress = true,
                ShowTicks = true,
                ShowScaleLabels = true,
            },

            GaugePreset.Ring => properties with
            {
                StartAngle = 90,
                EndAngle = -270,
                Clockwise = true,
                SplitCount = 10,
                Pointer = GaugePointer.None,
                ShowProgress = true,

                // A ring shows its value by the filled track alone, without ticks or figures.
                ShowTicks = false,
                ShowScaleLabels = false,
            },

            _ => properties with
            {
                StartAngle = 225,
                EndAngle = -45,
                Clockwise = true,
                SplitCount = 10,
                Pointer = GaugePointer.Needle,
                ShowProgress = true,
                ShowTicks = true,
                ShowScaleLabels = true,
            },
        };
    }
}
