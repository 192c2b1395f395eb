/*
 * Builds a panel head with an icon, a title line with optional pills, a subtitle and an optional
 * action area. Without a cascaded MasterDetailLayout, the head renders in place followed by a
 * divider. With one, it is sent as SectionContent to the layout's DetailHeadSection id, and no
 * divider is drawn. When that layout reports DetailLocked, the head carries the same inert
 * attributes that EngineeringReadOnlySurface uses.
 */
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

public class PanelHeader : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public string Glyph { get; set; } = string.Empty;

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string? Sub { get; set; }

    [Parameter]
    public RenderFragment? Pills { get; set; }

    [Parameter]
    public RenderFragment? Action { get; set; }

    [CascadingParameter]
    public MasterDetailLayout? Scaffold { get; set; }

    /// <summary>
    /// Comparing with true treats both a missing layout and DetailLocked false as unlocked.
    /// </summary>
    private IReadOnlyDictionary<string, object>? LockAttributes =>
        Scaffold?.DetailLocked == true ? EngineeringReadOnlySurface.InertAttributes : null;

    /// <summary>
    /// Built as a fragment so the same markup serves both the inline path and the section path; its
    /// sequence numbers belong to the fragment's own region of the builder.
    /// </summary>
    private RenderFragment Head =>
        head =>
        {
            head.OpenElement(6, "div");
            head.AddAttribute(7, "class", "ui-panel-head");
            head.AddMultipleAttributes(8, LockAttributes);

            head.OpenElement(9, "div");
            head.AddAttribute(10, "class", "ui-panel-head-icon");
            head.OpenComponent<Icon>(11);
            head.AddComponentParameter(12, "Glyph", Glyph);
            head.AddComponentParameter(13, "Size", 23);
            head.CloseComponent();
            head.CloseElement();
            head.AddMarkupContent(14, "\n");

            head.OpenElement(15, "div");
            head.AddAttribute(16, "class", "ui-panel-head-text");
            head.OpenElement(17, "div");
            head.AddAttribute(18, "class", "ui-panel-titleline");
            head.OpenElement(19, "span");
            head.AddAttribute(20, "class", "ui-panel-title");
            head.AddContent(21, Title);
            head.CloseElement();
            head.AddMarkupContent(22, "\n");
            head.AddContent(23, Pills);
            head.CloseElement();
            head.AddMarkupContent(24, "\n");
            // The subtitle div is rendered even when Sub is null, leaving an empty element.
            head.OpenElement(25, "div");
            head.AddAttribute(26, "class", "ui-panel-sub");
            head.AddContent(27, Sub);
            head.CloseElement();
            head.CloseElement();

            if (Action != null)
            {
                head.OpenElement(28, "div");
                head.AddAttribute(29, "class", "ui-panel-head-action");
                head.AddContent(30, Action);
                head.CloseElement();
            }

            head.CloseElement();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a layout there is no section to target, so the head is drawn here.
        if (Scaffold == null)
        {
            builder.AddContent(0, Head);
            builder.AddMarkupContent(1, "<hr class=\"divider ui-panel-divider\">");

            return;
        }

        builder.OpenComponent<SectionContent>(2);
        builder.AddComponentParameter(3, "SectionId", Scaffold.DetailHeadSection);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(section => section.AddContent(5, Head)));
        builder.CloseComponent();
    }
}
