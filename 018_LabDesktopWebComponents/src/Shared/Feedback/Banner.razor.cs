using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Feedback;

/// <summary>
/// An inline, non-modal content banner: an optional title, an explanatory text and an
/// optional action on the right. Its colour follows <see cref="Severity"/>, and
/// <see cref="Loud"/> adds the alarm fill.
/// </summary>
public class Banner : ComponentBase
{
    public enum BannerSeverity
    {
        Info,
        Caution,
        Critical,
        Success
    }

    /// <summary>Picks the banner's colour class, one per severity.</summary>
    [Parameter] public BannerSeverity Severity { get; set; }

    /// <summary>
    /// Draws the banner with the alarm fill. When false, the class string carries no
    /// alarm class.
    /// </summary>
    [Parameter] public bool Loud { get; set; }

    /// <summary>The banner's heading line. Omit for a banner whose content is already the message.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>The banner's explanatory content, drawn in a <c>.field-description</c> block.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The right-hand action, normally a single <c>&lt;ActionButton&gt;</c>. Omit for a banner the user only reads.</summary>
    [Parameter] public RenderFragment? Action { get; set; }

    /// <summary>Caller-specific utilities to append (layout and spacing only). Colour belongs to <see cref="Severity"/>.</summary>
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The class string is assembled by concatenation. For Severity Caution with Loud off and
        // no Class, it is "ui-banner ui-banner-caution" followed by two spaces. The CSS class
        // names must therefore match the lowercased enum names.
        builder.AddAttribute(1, "class", "ui-banner ui-banner-" + Severity.ToString().ToLowerInvariant() + " " + (Loud ? "ui-banner-alarm" : null) + " " + Class);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-banner-text");

        // A blank or whitespace title is treated as no title, so no empty heading row is drawn.
        if (!string.IsNullOrWhiteSpace(Title))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ui-banner-title");
            builder.AddContent(6, Title);
            builder.CloseElement();
        }

        // The description block is always emitted, even when ChildContent is null.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "field-description");
        builder.AddContent(9, ChildContent);
        builder.CloseElement();

        builder.CloseElement();

        if (Action is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "ui-banner-action");
            builder.AddContent(12, Action);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
