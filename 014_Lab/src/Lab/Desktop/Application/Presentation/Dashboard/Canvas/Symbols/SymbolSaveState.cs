/*
 * Unsaved means the editor is open and either a new symbol is being created or the draft holds an
 * error.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public static class SymbolSaveState
{
    public static bool IsUnsaved(bool editorOpen, bool creating, string? draftError)
    {
        return editorOpen && (creating || draftError is not null);
    }
}
