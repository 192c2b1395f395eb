using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>A value shown in a monospaced box — always read-only here.</summary>
public class MonoField : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// The words in the holding box. Always read-only here.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "input");
        __builder.AddAttribute(1, "type", "text");
        __builder.AddAttribute(2, "class", "ui-input mono " + Class);
        // A bare readonly attribute: the user can select and copy the value but not change it, and
        // no change handler exists.
        __builder.AddAttribute(3, "readonly");
        __builder.AddAttribute(4, "value", Value);
        __builder.AddAttribute(5, "aria-label", AccessibleName);
        __builder.CloseElement();
    }

    /// <summary>
    /// The words a screen reader gives this box. It is read-only but it is still a field.
    /// <see cref="AriaLabel" /> is asked first and wins outright, then the cascade behind a
    /// <see cref="LabelledField" />.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// The words a setting row's <see cref="LabelledField" /> cascades to the fields it carries.
    /// </summary>
    [Microsoft.AspNetCore.Components.CascadingParameter(Name = "SettingRowLabel")]
    private string? RowLabel { get; set; }

    /// <summary>
    /// A whitespace-only AriaLabel counts as unset, so the row label is used instead.
    /// </summary>
    private string? AccessibleName =>
        !string.IsNullOrWhiteSpace(AriaLabel) ? AriaLabel : RowLabel;

    [Parameter]
    public string? Class { get; set; }

    /// <summary>The value shown, not two-way bound — this field is read-only.</summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;
}
