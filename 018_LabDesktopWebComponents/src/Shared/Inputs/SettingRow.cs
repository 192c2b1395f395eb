using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// One setting of a settings card: its label and description on the left, its control on the
/// right. The label is cascaded as <c>SettingRowLabel</c>, so the control inside takes it as its
/// screen-reader name.
/// </summary>
public class SettingRow : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>A plain description; <see cref="Description"/> takes its place when given.</summary>
    [Parameter] public string? DescriptionText { get; set; }

    /// <summary>A description with markup of its own.</summary>
    [Parameter] public RenderFragment? Description { get; set; }

    /// <summary>The control.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>An extra class on the row.</summary>
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "ui-setting-row" : "ui-setting-row " + Class);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-setting-row-text");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ui-setting-row-label");
        builder.AddContent(6, Label);
        builder.CloseElement();
        if (Description is not null || !string.IsNullOrEmpty(DescriptionText))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ui-setting-row-description");
            if (Description is not null)
            {
                builder.AddContent(9, Description);
            }
            else
            {
                builder.AddContent(10, DescriptionText);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<CascadingValue<string>>(11);
        builder.AddComponentParameter(12, "Name", "SettingRowLabel");
        builder.AddComponentParameter(13, "Value", Label);
        builder.AddComponentParameter(14, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
