/*
 * Holds the outcome of checking a locally selected symbol asset: its SVG text, any artwork error,
 * sanitization warnings, element ids and per-slot results, plus two derived flags.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Pure validation result for the locally selected symbol asset.</summary>
public sealed record SymbolAssetDraftInspection
{
    public string Svg { get; init; } = string.Empty;
    public string? ArtworkError { get; init; }
    public IReadOnlyList<string> SanitizationWarnings { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> ElementIds { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<SymbolSlotDraftInspection> Slots { get; init; } = System.Array.Empty<SymbolSlotDraftInspection>();
    public bool CanRender => ArtworkError is null && !string.IsNullOrWhiteSpace(Svg);
    /// <summary>
    /// Saving requires that the asset can render and that every slot is valid; an empty Slots list
    /// passes All, so an asset with no slots can be saved once it renders.
    /// </summary>
    public bool CanSave => CanRender && Slots.All(slot => slot.IsValid);
}
