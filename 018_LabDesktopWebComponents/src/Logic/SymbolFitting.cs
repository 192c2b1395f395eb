using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>The cell size a symbol suggests when neither its definition nor its catalog entry names one: a new definition's own.</summary>
internal static class SymbolFitting
{
    private static readonly SymbolAssetDefinition Fresh = new();

    public static int DefaultSuggestedWidth => Fresh.SuggestedWidth;

    public static int DefaultSuggestedHeight => Fresh.SuggestedHeight;
}
