namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A component binding authored on an expandable widget. It is an immutable value.
/// </summary>
public sealed record SymbolBinding
{
    /// <summary>id the asset's artwork names.</summary>
    public string ElementId { get; init; } = string.Empty;
    /// <summary>Human label shown in the asset editor.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>The protocol address.</summary>
    public string Address { get; init; } = string.Empty;
    public SymbolBindKind Kind { get; init; }
    // The first axis maps source InMin..InMax to OutMin..OutMax. Scale/Translate
    // may carry a second axis.
    public double InMin { get; init; }
    /// <summary>
    /// Defaults map 0..100 onto 0..360, so a plain percentage becomes a full turn of rotation.
    /// </summary>
    public double InMax { get; init; } = 100d;
    public double OutMin { get; init; }
    public double OutMax { get; init; } = 360d;
    /// <summary>
    /// When both secondary bounds are set, the second axis maps the same input range onto them; if
    /// either is null, that axis falls back.
    /// </summary>
    public double? OutMinSecondary { get; init; }
    public double? OutMaxSecondary { get; init; }
    /// <summary>Below half of InMin..InMax the off colour applies.</summary>
    public string OnColor { get; init; } = "var(--color-success)";
    /// <summary>
    /// Colours are emitted as given, so CSS variables such as these pass straight into the style.
    /// </summary>
    public string OffColor { get; init; } = "var(--color-symbol-off)";
}
