/*
 * Renders one HTML button. The browser click always reaches ClickAsync, which forwards it to the
 * owner's OnClick only while Disabled is false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

// Single click action. Applies the themed button styling and a tooltip; a
// disabled button does not invoke its action.
public class Button : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Accent { get; set; }
    [Parameter] public string? Tooltip { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }

    // When not permitted the button renders nothing.
    [Parameter] public bool Permitted { get; set; } = true;

    private Task ClickAsync() => Disabled ? Task.CompletedTask : OnClick.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!Permitted) return;
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        // The class list is the base class, then one variant, then the caller's Class. A null
        // Class leaves a trailing space: Accent with no Class gives "ui-btn ui-btn-accent ".
        __builder.AddAttribute(2, "class", "ui-btn " + (Accent ? "ui-btn-accent" : "ui-btn-default") + " " + Class);
        // Blazor leaves a false boolean attribute out of the markup, so disabled appears only when
        // Disabled is true.
        __builder.AddAttribute(3, "disabled", Disabled);
        __builder.AddAttribute(4, "title", Tooltip);
        __builder.AddAttribute<MouseEventArgs>(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        __builder.AddContent(6, ChildContent);
        __builder.CloseElement();
    }
}
