/*
 * Renders a collapsible details block with the title in its summary, a localized status badge
 * there when HasError is set, and the child content in a body div below.
 */
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertySection : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "details");
        // With Class "wide" and HasError true the class is "editor-property-section wide
        // has-issue". With Class null and no error, the null parts become empty text, leaving the
        // base name followed by spaces.
        __builder.AddAttribute(
            1,
            "class",
            "editor-property-section " + Class + " " + (HasError
                ? "has-issue"
                : null));
        // True renders the bare open attribute and false omits it. The renderer rewrites the
        // attribute only when the parameter's value changes, so a user's own toggling survives
        // re-renders.
        __builder.AddAttribute(2, "open", InitiallyOpen);
        __builder.OpenElement(3, "summary");
        __builder.AddAttribute(4, "class", "editor-property-section-summary");
        __builder.OpenElement(5, "span");
        __builder.AddContent(6, Title);
        __builder.CloseElement();
        if (HasError)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "editor-section-status");
            __builder.AddAttribute(9, "role", "status");
            __builder.AddContent(10, (string)L["Section_NeedsAttention"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "editor-property-section-body");
        __builder.AddContent(14, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public bool InitiallyOpen { get; set; } = true;

    [Parameter]
    public bool HasError { get; set; }
}
