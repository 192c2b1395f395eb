using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Models.Charting;

/// <summary>
/// The three named drawing settings, and the order in which they are presented.
/// </summary>
public static class ChartDrawingPresets
{
    /// <summary>The costliest of the three: a high peak-preserving sampling threshold, markers, drawing out of view and the state indicator.</summary>
    public static ChartDrawing MaximumFidelity
    {
        get
        {
            return maximumFidelity;
        }
    }

    /// <summary>The default drawing settings.</summary>
    public static ChartDrawing Balanced
    {
        get
        {
            return balanced;
        }
    }

    /// <summary>The cheapest of the three: a low averaging sampling threshold, no markers, nothing drawn out of view and no state indicator.</summary>
    public static ChartDrawing MaximumPerformance
    {
        get
        {
            return maximumPerformance;
        }
    }

    /// <summary>The presets as the selector lists them: from everything drawn down to the least drawn, then Custom.</summary>
    public static IReadOnlyList<ChartDrawingPreset> Ordered
    {
        get
        {
            return ordered;
        }
    }

    /// <summary>Every nameable drawing setting, in presentation order, without <see cref="ChartDrawingPreset.Custom"/>.</summary>
    public static IReadOnlyList<ChartDrawingPreset> Named
    {
        get
        {
            return named;
        }
    }

    /// <summary>The drawing setting a preset stands for; <see cref="ChartDrawingPreset.Custom"/>, and an unnamed number, are <c>null</c>.</summary>
    public static ChartDrawing? Settings(ChartDrawingPreset preset)
    {
        ChartDrawing? result;
        switch (preset)
        {
            case ChartDrawingPreset.MaximumFidelity:
                result = MaximumFidelity;
                break;
            case ChartDrawingPreset.Balanced:
                result = Balanced;
                break;
            case ChartDrawingPreset.MaximumPerformance:
                result = MaximumPerformance;
                break;
            default:
                result = null;
                break;
        }

        return result;
    }

    /// <summary>Which named drawing setting these are, or <see cref="ChartDrawingPreset.Custom"/> for any combination nobody put a name to.</summary>
    public static ChartDrawingPreset Of(ChartDrawing drawing)
    {
        // Settings are compared with ==, which for a record compares every property, so a drawing
        // is only named when each field matches a preset exactly.
        ArgumentNullException.ThrowIfNull(drawing);
        // Named is walked in presentation order, so if two presets ever held equal settings the
        // earlier one would win.
        foreach (ChartDrawingPreset preset in Named)
        {
            if (Settings(preset) == drawing)
            {
                return preset;
            }
        }

        return ChartDrawingPreset.Custom;
    }

    /// <summary>What a preset is called on screen (<c>Drawing_*</c>).</summary>
    public static string Name(ChartDrawingPreset preset, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The key is built from KeyOf, so Custom and any unnamed number both read the
        // Drawing_Custom text.
        return (string)text[string.Concat("Drawing_", KeyOf(preset))];
    }

    /// <summary>What a preset buys, in the words of its <c>Drawing_*Detail</c> text.</summary>
    public static string Detail(ChartDrawingPreset preset, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return (string)text[string.Concat("Drawing_", KeyOf(preset), "Detail")];
    }

    /// <summary>
    /// Maps each preset to the fragment of its resource key; the fragments must match the resource
    /// names exactly, or the lookup finds nothing.
    /// </summary>
    private static string KeyOf(ChartDrawingPreset preset)
    {
        string key;
        switch (preset)
        {
            case ChartDrawingPreset.MaximumFidelity:
                key = "MaximumFidelity";
                break;
            case ChartDrawingPreset.MaximumPerformance:
                key = "MaximumPerformance";
                break;
            case ChartDrawingPreset.Balanced:
                key = "Balanced";
                break;
            default:
                key = "Custom";
                break;
        }

        return key;
    }

    /// <summary>
    /// Markers are drawn up to a thousand points and nothing out of view is skipped, which is what
    /// makes this the costliest setting.
    /// </summary>
    private static readonly ChartDrawing maximumFidelity = new ChartDrawing()
    {
        SamplingThreshold = 100000,
        Sampling = ChartSamplingMode.PreservePeaks,
        MarkerThreshold = 1000,
        DrawOutOfView = true,
        Animate = false,
        ShowStateIndicator = true
    };

    /// <summary>
    /// Balanced takes every ChartDrawing default, so changing a default changes this preset and
    /// whatever Of calls Balanced.
    /// </summary>
    private static readonly ChartDrawing balanced = new ChartDrawing();

    /// <summary>
    /// A marker threshold of zero never shows markers.
    /// </summary>
    private static readonly ChartDrawing maximumPerformance = new ChartDrawing()
    {
        SamplingThreshold = 400,
        Sampling = ChartSamplingMode.Average,
        MarkerThreshold = 0,
        DrawOutOfView = false,
        Animate = false,
        ShowStateIndicator = false
    };

    /// <summary>
    /// Custom comes last so the selector lists the named presets first; it has no settings of its
    /// own.
    /// </summary>
    private static readonly IReadOnlyList<ChartDrawingPreset> ordered =
    [
        ChartDrawingPreset.MaximumFidelity,
        ChartDrawingPreset.Balanced,
        ChartDrawingPreset.MaximumPerformance,
        ChartDrawingPreset.Custom
    ];

    /// <summary>
    /// Kept apart from the ordered list so that Of never matches Custom.
    /// </summary>
    private static readonly IReadOnlyList<ChartDrawingPreset> named =
    [
        ChartDrawingPreset.MaximumFidelity,
        ChartDrawingPreset.Balanced,
        ChartDrawingPreset.MaximumPerformance
    ];
}
