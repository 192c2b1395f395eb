/*
 * Renders a page header with a title heading, a description paragraph only when one is given, and
 * a divider after it.
 */
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Layout;

// A parameter-only header. No service, no JS, no state, so nothing to
// IAsyncDispose.
public class PageHeader : ComponentBase
{
    [Parameter, EditorRequired] public string PageTitle { get; set; } = string.Empty;
    [Parameter] public string? PageDescription { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "ui-ph");
        __builder.OpenElement(2, "h1");
        __builder.AddAttribute(3, "class", "page-title");
        __builder.AddContent(4, PageTitle);
        __builder.CloseElement();
        // A null, empty or whitespace description renders no paragraph at all.
        if (!string.IsNullOrWhiteSpace(PageDescription))
        {
        __builder.OpenElement(5, "p");

        __builder.AddAttribute(6, "class", "page-description");
        __builder.AddContent(7, PageDescription);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        // Added after the header closes, so the divider is its sibling rather than its child.
        __builder.AddMarkupContent(8, "\r\n<hr class=\"divider ui-ph-divider\">");
    }
}
