/*
 * Renders a section header as two sibling blocks: a title line and, below it, a note. A command
 * area is added to the title line only when an Add handler is bound or Actions content is given.
 * The add button takes its label, disabled state and tooltip from the parameters and forwards
 * clicks to Add.
 */
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Process;

public class DefinitionSectionHead : ComponentBase
{
    /// <summary>
    /// Converted once per type from a fixed code point and passed to the add button as its Glyph.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE10D);

    [Parameter, EditorRequired] public string Title { get; set; } = null!;
    [Parameter, EditorRequired] public string Line { get; set; } = null!;
    [Parameter] public EventCallback Add { get; set; }
    [Parameter] public bool AddDisabled { get; set; }
    [Parameter] public string? AddBlockReason { get; set; }
    [Parameter] public string AddLabel { get; set; } = string.Empty;
    [Parameter] public RenderFragment? Actions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "as-section-head-line");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "section-title as-definition-head-title");
        builder.AddContent(4, Title);
        builder.CloseElement();

        // HasDelegate is false when the parent binds no handler, so no add button appears. The
        // commands div still renders if only Actions is supplied.
        var hasAdd = Add.HasDelegate;
        if (hasAdd || Actions != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "as-section-head-commands");
            if (hasAdd)
            {
                builder.OpenComponent<ToolbarButton>(7);
                builder.AddComponentParameter(8, "Glyph", AddGlyph);
                builder.AddComponentParameter(9, "Label", AddLabel);
                builder.AddComponentParameter(10, "Disabled", AddDisabled);
                builder.AddComponentParameter(11, "Tooltip", AddBlockReason);
                // Using this component as the receiver makes the header re-render after the click,
                // while InvokeAsync runs the parent's handler.
                builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create(this, () => Add.InvokeAsync()));
                builder.CloseComponent();
            }
            builder.AddContent(13, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
        // Adds a line break as raw markup between the head line and the note, outside both divs.
        builder.AddMarkupContent(14, "\r\n");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "field-description as-definition-head-note");
        builder.AddContent(17, Line);
        builder.CloseElement();
    }
}
