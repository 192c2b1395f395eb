/*
 * Renders an on/off switch as a checkbox inside a label, followed by a track span and optional
 * visible text. A change event first sets the component's own Value and then passes the new state
 * to ValueChanged. The screen-reader name is chosen in order: AriaLabel, then Label, then the
 * string cascaded under the name SettingRowLabel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// An on/off switch: a checkbox in the switch role that reports every flip through
/// <see cref="ValueChanged"/>. Its screen-reader name is <see cref="AriaLabel"/>, else the label of
/// the setting row it sits in.
/// </summary>
public class Switch : ComponentBase
{
    [Parameter] public bool Value { get; set; }

    [Parameter] public EventCallback<bool> ValueChanged { get; set; }

    /// <summary>The words drawn beside the switch; none when null.</summary>
    [Parameter] public string? Label { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public string? AriaLabel { get; set; }

    [CascadingParameter(Name = "SettingRowLabel")]
    private string? RowLabel { get; set; }

    /// <summary>
    /// Blank or whitespace-only AriaLabel and Label are skipped; if both are blank, RowLabel is
    /// used as it stands, even when it is null.
    /// </summary>
    private string? AccessibleName =>
        !string.IsNullOrWhiteSpace(AriaLabel) ? AriaLabel : !string.IsNullOrWhiteSpace(Label) ? Label : RowLabel;

    private Task OnChangeAsync(ChangeEventArgs change)
    {
        // ChangeEventArgs.Value may arrive as a bool or as text; "True" in any letter case reads
        // as on, while "on", other text or null read as off.
        var on = change.Value is bool flag ? flag : string.Equals(change.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        // Setting Value here lets this component's next render keep the box in the state just
        // chosen.
        Value = on;
        return ValueChanged.InvokeAsync(on);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", Disabled ? "ui-switch disabled" : "ui-switch");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "role", "switch");
        builder.AddAttribute(5, "checked", Value);
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "aria-label", AccessibleName);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChangeAsync));
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "ui-switch-track");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Label))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "ui-switch-label");
            builder.AddContent(13, Label);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
