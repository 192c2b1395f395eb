using System.Text.Json.Serialization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>
/// A symbol package: the drawing with its view box, fit and footprint, and the slots,
/// type configurations, terminals and composition suggestions that go with it.
/// </summary>
public sealed record FentatiaSymbolPackage
{
    /// <summary>
    /// Serialized as "$schema", which is not a valid C# member name.
    /// </summary>
    [JsonPropertyName("$schema")]
    public required string Schema { get; init; }
    /// <summary>
    /// Every member is required, so initializing a package in code without all of them fails at
    /// compile time; with System.Text.Json, deserializing JSON that lacks one throws.
    /// </summary>
    public required string Format { get; init; }
    public required int Version { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// The drawing is carried as SVG markup text, together with its view box and fit strings.
    /// </summary>
    public required string Svg { get; init; }
    public required string ViewBox { get; init; }
    public required string Fit { get; init; }
    public required FentatiaSymbolFootprint Footprint { get; init; }
    public required IReadOnlyList<FentatiaSymbolSlot> Slots { get; init; }
    public required IReadOnlyList<SymbolTypeConfigurationDefinition> TypeConfigurations { get; init; }
    public required IReadOnlyList<SymbolTerminalDefinition> Terminals { get; init; }
    public required IReadOnlyList<SymbolCompositionSuggestion> Suggestions { get; init; }
}
