/*
 * Renders a div with the base card class plus any caller class, and passes every unmatched
 * attribute onto it, so a caller can set id, style or handlers directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

public class Card : ComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? Extra { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class leaves a trailing space, giving "ui-card ".
        builder.AddAttribute(1, "class", "ui-card " + Class);
        builder.AddMultipleAttributes(2, Extra);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
