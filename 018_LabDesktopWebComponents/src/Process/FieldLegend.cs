using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The legend under a field: what the field is (<see cref="Text"/>) and, when there is one, what
/// its current value does (<see cref="Effect"/>).
/// </summary>
public sealed class FieldLegend : ComponentBase
{
    /// <summary>What the field is.</summary>
    [Parameter] public string Text { get; set; } = string.Empty;

    /// <summary>The effect of the field's current value; nothing is shown when empty.</summary>
    [Parameter] public string? Effect { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field-description field-legend");
        builder.OpenElement(2, "span");
        builder.AddContent(3, Text);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Effect))
        {
            builder.AddMarkupContent(4, " ");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "field-legend-effect");
            builder.AddContent(7, Effect);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
