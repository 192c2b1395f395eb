/*
 * A choice of terminal type: the types that may be selected and the one used when no valid
 * selection exists.
 */
using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public sealed record SymbolTypeConfigurationDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<string> AllowedTypes { get; init; }
    public required string DefaultType { get; init; }
}
