/*
 * Describes one terminal of a symbol: its anchor, role, fixed type or type-configuration id,
 * facing direction and internal path. Equality is overridden so that the path list is compared
 * element by element instead of by reference, and the hash is kept in step with that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public sealed record SymbolTerminalDefinition
{
    public required string AnchorId { get; init; }
    public required SymbolTerminalRole Role { get; init; }
    public string? Type { get; init; }
    public string? TypeConfiguration { get; init; }
    public required SymbolTerminalDirection Direction { get; init; }
    public required IReadOnlyList<SymbolPathPoint> InternalPath { get; init; }

    public bool Equals(SymbolTerminalDefinition? other)
    {
        return other is not null &&
               AnchorId == other.AnchorId &&
               Role == other.Role &&
               Type == other.Type &&
               TypeConfiguration == other.TypeConfiguration &&
               Direction == other.Direction &&
               InternalPath.SequenceEqual(other.InternalPath);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(AnchorId, StringComparer.Ordinal);
        hash.Add(Role);
        hash.Add(Type);
        hash.Add(TypeConfiguration);
        hash.Add(Direction);
        // Each point is mixed in order, so paths that SequenceEqual treats as equal also give
        // equal hashes.
        foreach (var point in InternalPath)
        {
            hash.Add(point);
        }

        return hash.ToHashCode();
    }
}
