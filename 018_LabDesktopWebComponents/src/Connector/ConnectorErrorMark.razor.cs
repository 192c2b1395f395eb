using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The error warning mark (D-055) — the warning glyph in `critical` colour
/// carrying `text` as its notice, for a Connector input field's validation
/// messages and for a tree node whose `ErrorSummary` is non-empty. An empty
/// or absent `text` renders nothing, leaving the element identical to an
/// error-free state. It never carries error red as its identifying cue — the
/// colour backs a glyph and an accessible name that stand alone.
/// </summary>
public class ConnectorErrorMark : ComponentBase
{
    /// <summary>
    /// Built once per type from its code point, so every mark passes the same glyph string to Icon.
    /// </summary>
    private static readonly string Glyph = char.ConvertFromUtf32(0xe86d);

    /// <summary>The notice to show; empty or absent renders nothing.</summary>
    [Parameter]
    public string? Text { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Null and empty both take this branch's skip, so no Icon is emitted at all rather than a
        // blank mark.
        if (!string.IsNullOrEmpty(Text))
        {
            __builder.OpenComponent<Lab.Desktop.Web.Components.Shared.DataDisplay.Icon>(0);
            __builder.AddComponentParameter(1, "Glyph", Glyph);
            __builder.AddComponentParameter(2, "Size", 16);
            __builder.AddComponentParameter(3, "Color", "var(--color-critical)");
            // The text doubles as the icon's title, giving the mark an accessible name without
            // relying on the critical colour.
            __builder.AddComponentParameter(4, "Title", Text);
            __builder.AddComponentParameter(5, "Class", "ui-tree-error cn-error-mark");
            __builder.CloseComponent();
        }
    }
}
