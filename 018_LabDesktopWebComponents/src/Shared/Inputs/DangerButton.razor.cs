using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// The button for an action that alters or removes something, painted in the danger colours. <see cref="Subtle"/>
/// picks the lighter paint. The button is not drawn at all unless <see cref="Permitted"/>, and a click is ignored
/// while <see cref="Disabled"/>.
/// </summary>
public class DangerButton : ComponentBase
{
    /// <summary>
    /// Nothing at all is drawn unless Permitted, so a hidden button takes no space and cannot be
    /// clicked; Disabled only greys it.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    if (Permitted) {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        // Class is appended last, after a space, so a null Class adds only a trailing space and
        // the danger paint stays.
        __builder.AddAttribute(2, "class", "ui-btn " + (Subtle ? "ui-btn-danger-subtle" : "ui-btn-danger") + " " + Class);
        __builder.AddAttribute(3, "disabled", Disabled);
        __builder.AddAttribute(4, "title", Tooltip);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ClickAsync)));
        __builder.AddContent(6, ChildContent);
        __builder.CloseElement();
    }

}
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public bool Subtle { get; set; }

    [Parameter]
    public string? Tooltip { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public EventCallback OnClick { get; set; }

    private Task ClickAsync()
    {
        // The disabled attribute already blocks clicks in the browser; this check also covers a
        // click that arrived before the button was redrawn disabled.
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        return OnClick.InvokeAsync();
    }
    [Parameter]
    public string? Class { get; set; }
    
    [Parameter]
    public bool Permitted { get; set; } = true;
}
