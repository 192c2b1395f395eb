/*
 * Renders a card with an optional head and a body holding the child content. The head appears only
 * if a Header fragment, a non-blank Title or a non-blank Description is supplied. A Header then
 * replaces both the title and the description.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

public class PanelCard : ComponentBase
{
    [Parameter]
    public string? Title { get; set; }

    [Parameter]
    public string? Description { get; set; }

    [Parameter]
    public RenderFragment? Header { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended after the fixed classes; a null Class leaves a trailing space.
        builder.AddAttribute(1, "class", "ui-card ui-panel-card " + Class);

        // Whitespace-only text counts as absent, so Title "  " with no other input gives a card
        // with only the body.
        if (!string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Description) || Header != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ui-panel-card-head");

            if (Header != null)
            {
                builder.AddContent(4, Header);
            }
            else
            {
                // Title and Description render independently: Title "Flow" with a null Description
                // gives a head with only the section header.
                if (!string.IsNullOrWhiteSpace(Title))
                {
                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "section-header");
                    builder.AddContent(7, Title);
                    builder.CloseElement();
                }

                if (!string.IsNullOrWhiteSpace(Description))
                {
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "field-description");
                    builder.AddContent(10, Description);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ui-panel-card-body");
        builder.AddContent(13, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
