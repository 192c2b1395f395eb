using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// One scene of a <see cref="ScrollPage"/>: a section heading plus the body it
/// presents. It carries no layout of its own; a page with no
/// <see cref="ScrollPageLayout"/> renders this exactly as a plain section. With one,
/// and only then, the section reports itself so the first section of a group can
/// show the group's eyebrow.
/// </summary>
/// <remarks>
/// There is deliberately no scroll tracking here. Which section is current is
/// answered by scroll position downstream, not by component state.
///
/// The group is supplied exactly once, here on the section, and is rendered before
/// the heading as an eyebrow when this section starts its group.
/// </remarks>
public class ScrollSection : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "id", SectionId);
        // When ShowEyebrow is false the concatenation leaves a trailing space ("ui-scroll-section
        // "), which browsers ignore; the group-start class appears only on a section that started
        // its group.
        __builder.AddAttribute(2, "class", "ui-scroll-section " + (ShowEyebrow ? "is-group-start" : null));
        __builder.AddAttribute(3, "data-section", Identity);
        // A section that starts its group but has a blank Group gets the group-start class and no
        // eyebrow element.
        if (ShowEyebrow && !string.IsNullOrWhiteSpace(Group))
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "eyebrow ui-section-eyebrow");
            __builder.AddContent(6, Group);
            __builder.CloseElement();
        }
        __builder.OpenElement(7, "h2");
        __builder.AddAttribute(8, "class", "section-title");
        // A null Title falls back to Name, but an empty Title is rendered as an empty heading.
        __builder.AddContent(9, Title ?? Name);
        __builder.CloseElement();
        // The literal whitespace keeps the rendered markup identical to the razor source; sequence
        // numbers must stay fixed for diffing.
        __builder.AddMarkupContent(10, "\r\n    ");
        __builder.AddContent(11, ChildContent);
        __builder.CloseElement();
    }

    /// <summary>
    /// The section's page label, used as its heading when no <see cref="Title"/> is given.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The section's identity, by which the navigation list addresses it. A
    /// non-empty key takes precedence over <see cref="Name"/>; the
    /// page builder supplies the key.
    /// </summary>
    [Parameter]
    public string? Key { get; set; }

    /// <summary>
    /// The section's display title. For saved-page content the authored item title is
    /// supplied here when present; older narrative pages omit it and keep using
    /// <see cref="Name"/> as the title.
    /// </summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// The section's eyebrow — its place in the deck's own order. A page that supplies
    /// no Group sees none rendered.
    /// </summary>
    [Parameter]
    public string? Group { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Supplied as a cascading value by the <see cref="ScrollPage"/> that wraps this
    /// section, and by nothing else — an ungrouped section always renders unchanged.
    /// </summary>
    [CascadingParameter]
    public ScrollPageLayout? Layout { get; set; }

    /// <summary>The identity both the rendered <c>id</c> and the eyebrow decision use.</summary>
    private string Identity => string.IsNullOrWhiteSpace(Key) ? Name : Key;

    /// <summary>The anchor the navigation list reads from the page and scrolls to.</summary>
    public string SectionId => "sec-" + Identity.Replace(' ', '-').ToLowerInvariant();

    /// <summary>
    /// Whether the eyebrow renders: decided, and its group reported, on
    /// initialization only.
    /// </summary>
    public bool ShowEyebrow { get; private set; }

    /// <summary>
    /// Registration happens once per component instance, so a later change to Key or Group does not
    /// re-report the section or recompute the eyebrow.
    /// </summary>
    protected override void OnInitialized()
    {
        // Without a cascading layout the section never shows an eyebrow, matching a plain section.
        ShowEyebrow = Layout?.Register(this) ?? false;
    }
}
