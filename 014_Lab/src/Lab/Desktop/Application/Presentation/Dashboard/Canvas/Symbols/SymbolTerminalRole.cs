/*
 * Terminal roles, same three names as the contract's lowercase role values.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public enum SymbolTerminalRole
{
    Input,
    Output,
    Bidirectional
}
