using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// A round status-bar action: a glyph on the hover disc.
/// </summary>
/// <remarks>
/// The glyphs render through <see cref="Lab.Desktop.Web.Components.Shared.DataDisplay.Icon"/>.
/// </remarks>
public class IconButton : ComponentBase
{
    [Parameter, EditorRequired] public string Glyph { get; set; } = string.Empty;
    [Parameter] public string? Tooltip { get; set; }
    [Parameter] public bool Danger { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }

    /// <summary>Extra classes applied to the button element — positioning belongs to the owning component, not the shared button's own sheet.</summary>
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A false Danger or a null Class leaves extra spaces in the class string, which the
        // browser ignores.
        builder.AddAttribute(2, "class", "ui-icon-btn " + (Danger ? "danger" : null) + " " + Class);
        // With a false value Blazor leaves the disabled attribute off entirely.
        builder.AddAttribute(3, "disabled", Disabled);
        builder.AddAttribute(4, "title", Tooltip);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // Stopping the click here keeps it from also firing handlers on the rows or bars that
        // contain the button.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Glyph", Glyph);
        builder.AddComponentParameter(9, "Size", 16);
        // Critical color is used only while the button is enabled; a disabled danger button passes
        // no color.
        builder.AddComponentParameter(10, "Color", Danger && !Disabled ? "var(--color-critical)" : null);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
