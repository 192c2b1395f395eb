using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// Draws a caption over its content and cascades the caption as SettingRowLabel, which the fields
/// use as their screen-reader name when no AriaLabel is given.
/// </summary>
public class LabelledField : ComponentBase
{
    /// <summary>
    /// The one label-over-content rendering path both designs share; <see cref="Class" /> restyles around the same
    /// markup (a wrapping div) rather than duplicating it. The label is cascaded as <c>SettingRowLabel</c> to the
    /// fields inside.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.CascadingValue<string>>(0);
        __builder.AddComponentParameter(1, "Name", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("SettingRowLabel"));
        // Label is cascaded even when empty; the fields treat only a whitespace AriaLabel as
        // absent, so an empty row label becomes an empty name.
        __builder.AddComponentParameter(2, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Label));
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        // Null Class leaves the span and content as siblings in the parent; an empty string still
        // wraps them in a div.
        if (Class == null) {
        __builder2.OpenElement(4, "span");
        __builder2.AddAttribute(5, "class", LabelClass);
        __builder2.AddContent(6, Label);
        __builder2.CloseElement();
        __builder2.AddContent(7, ChildContent);
    }
else {
        __builder2.OpenElement(8, "div");
        __builder2.AddAttribute(9, "class", Class);
        __builder2.OpenElement(10, "span");
        __builder2.AddAttribute(11, "class", LabelClass);
        __builder2.AddContent(12, Label);
        __builder2.CloseElement();
        // Keeps the whitespace between caption and content, so inline layouts show a gap.
        __builder2.AddMarkupContent(13, "\r\n            ");
        __builder2.AddContent(14, ChildContent);
        __builder2.CloseElement();
    }

}
));
        __builder.CloseComponent();
    }
    /// <summary>
    /// The caption, rendered as a plain <c>&lt;span&gt;</c>, <em>not</em> a <c>&lt;label&gt;</c> element: it is a
    /// static caption for its input, so no <c>for</c> is wired to the input beside it.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>The class the caption's span carries.</summary>
    [Parameter]
    public string? LabelClass { get; set; } = "input-label";

    /// <summary>
    /// When set, the label and its content are wrapped together in a div carrying this class rather than left
    /// sitting one above the other.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }
}
