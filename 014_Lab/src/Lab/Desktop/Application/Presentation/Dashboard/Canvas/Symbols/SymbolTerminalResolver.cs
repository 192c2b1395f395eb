/*
 * Turns a symbol's terminal definitions into dashboard connection facts: finding a terminal by
 * anchor id, picking its effective type, mapping its role, and computing the direction it faces
 * after the symbol is flipped and rotated. Lookups use ordinal string comparison and take the
 * first match, so duplicate ids resolve to the earliest entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public static class SymbolTerminalResolver
{
    public static SymbolTerminalDefinition? FindTerminal(
        IReadOnlyList<SymbolTerminalDefinition> terminals,
        string anchorId)
    {
        return terminals.FirstOrDefault(terminal =>
            string.Equals(terminal.AnchorId, anchorId, StringComparison.Ordinal));
    }

    /// <summary>
    /// A fixed Type wins over TypeConfiguration; when both are null the result is null.
    /// </summary>
    public static string? ResolveType(
        SymbolTerminalDefinition terminal,
        IReadOnlyList<SymbolTypeConfigurationDefinition> typeConfigurations,
        IReadOnlyDictionary<string, string>? typeSelections)
    {
        if (terminal.Type is not null)
        {
            return terminal.Type;
        }

        return terminal.TypeConfiguration is null
            ? null
            : ResolveConfiguration(terminal.TypeConfiguration, typeConfigurations, typeSelections);
    }

    public static string? ResolveConfiguration(
        string configurationId,
        IReadOnlyList<SymbolTypeConfigurationDefinition> typeConfigurations,
        IReadOnlyDictionary<string, string>? typeSelections)
    {
        var configuration = typeConfigurations.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, configurationId, StringComparison.Ordinal));
        if (configuration is null)
        {
            return null;
        }

        // A selection is used only if it is one of the configuration's allowed types; otherwise,
        // or when there are no selections, the default type applies.
        if (typeSelections is not null &&
            typeSelections.TryGetValue(configuration.Id, out var selectedType) &&
            configuration.AllowedTypes.Contains(selectedType, StringComparer.Ordinal))
        {
            return selectedType;
        }

        return configuration.DefaultType;
    }

    public static DashboardConnectionRole ResolveRole(SymbolTerminalRole role)
    {
        return role switch
        {
            SymbolTerminalRole.Input => DashboardConnectionRole.Input,
            SymbolTerminalRole.Output => DashboardConnectionRole.Output,
            _ => DashboardConnectionRole.Bidirectional
        };
    }

    public static DashboardConnectionDirection ResolveDirection(
        SymbolTerminalDefinition terminal,
        int rotationDegrees,
        bool flipHorizontal,
        bool flipVertical)
    {
        // Directions become indices 0 to 3 in the order North, East, South, West; any other enum
        // value is treated as West.
        var index = terminal.Direction switch
        {
            SymbolTerminalDirection.North => 0,
            SymbolTerminalDirection.East => 1,
            SymbolTerminalDirection.South => 2,
            _ => 3
        };

        // Flips are applied before rotation: a horizontal flip swaps East and West, and a vertical
        // flip swaps North and South.
        if (flipHorizontal && index is 1 or 3)
        {
            index = index == 1 ? 3 : 1;
        }

        if (flipVertical && index is 0 or 2)
        {
            index = index == 0 ? 2 : 0;
        }

        // Normalizes negative angles and counts whole 90-degree steps: -90 gives ((-90 % 360) +
        // 360) % 360 = 270, and 270 / 90 = 3, so East (1) becomes (1 + 3) % 4 = 0, North. Angles
        // that are not a multiple of 90 round down.
        var quarterTurns = ((rotationDegrees % 360) + 360) % 360 / 90;
        index = (index + quarterTurns) % 4;
        return index switch
        {
            0 => DashboardConnectionDirection.North,
            1 => DashboardConnectionDirection.East,
            2 => DashboardConnectionDirection.South,
            _ => DashboardConnectionDirection.West
        };
    }
}
