/*
 * A menu-opening icon button with an add glyph. A click hands the caller a reference to the button
 * element, so the caller can anchor a menu to it.
 */
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

public class TreeCreateButton : ComponentBase
{
    /// <summary>Its name, shown as the button's title.</summary>
    [Parameter] public string Tooltip { get; set; } = "New…";

    [Parameter] public bool Disabled { get; set; }

    /// <summary>Handed back the button itself, for the menu to anchor on.</summary>
    [Parameter] public EventCallback<ElementReference> OnPress { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Filled by the element reference capture each time the button renders.
    /// </summary>
    ElementReference _self;

    /// <summary>
    /// The button has rendered by the time it can be clicked, so _self already points at it when
    /// this runs.
    /// </summary>
    private Task PressAsync() => OnPress.InvokeAsync(_self);

    static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // Attributes are added before the fixed ones. A caller's type, class, disabled, title,
        // aria-haspopup or onclick is replaced by the value set below.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "class", "ui-icon-btn");
        builder.AddAttribute(4, "disabled", Disabled);
        builder.AddAttribute(5, "title", Tooltip);
        builder.AddAttribute(6, "aria-haspopup", "menu");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PressAsync));
        builder.AddElementReferenceCapture(8, value => _self = value);
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Glyph", AddGlyph);
        builder.AddComponentParameter(11, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
