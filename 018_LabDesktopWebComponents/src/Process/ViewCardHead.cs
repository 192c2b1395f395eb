using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// A view-card's head: the bold "<see cref="Title"/>" name (the view's own) with an
/// optional muted subtitle below it, plus an optional right-aligned slot for a
/// power-user affordance (e.g. a Create-View button). All view cards share it,
/// so their heads follow the same shape.
/// </summary>
public sealed class ViewCardHead : ComponentBase
{
    /// <summary>Muted second line; when null or blank the head shows one line.</summary>
    [Parameter] public string? Sub { get; set; }

    /// <summary>Right-aligned slot — the power-user affordance. Null = none.</summary>
    [Parameter] public RenderFragment? Aside { get; set; }

    /// <summary>The card title — the view's own name (e.g. "Home", "Work Order View").</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed per position, not per emitted element, so the optional subtitle
    /// and aside keep stable numbers whether or not they render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-view-head");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "unit-view-head-name");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "as-card-title");
        builder.AddContent(6, Title);
        builder.CloseElement();
        // A whitespace-only Sub counts as absent, so the head stays a single line instead of
        // showing an empty muted row.
        if (!string.IsNullOrWhiteSpace(Sub))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "field-description");
            builder.AddContent(9, Sub);
            builder.CloseElement();
        }
        builder.CloseElement();

        // With no Aside fragment the right-aligned slot is left out of the markup entirely, not
        // rendered empty.
        if (Aside != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "unit-view-head-aside");
            builder.AddContent(12, Aside);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
