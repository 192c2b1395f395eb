/*
 * Compass directions for a terminal, same names as contract direction values.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public enum SymbolTerminalDirection
{
    North,
    East,
    South,
    West
}
