namespace Lab.Desktop.Web.Components.Logic;

/// <summary>The input the symbol inspector offers for a binding's trial value.</summary>
public enum SymbolInspectorControlKind
{
    /// <summary>A binding the inspector cannot try out.</summary>
    Unsupported,
    Number,
    Toggle,
    Text,
    Color
}
