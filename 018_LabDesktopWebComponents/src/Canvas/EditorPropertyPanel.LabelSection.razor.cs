/*
 * Builds the property panel's text field for a label component: a localized caption wrapping a
 * text input that shows the view model's Text and writes each edit back to it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel
{
    private RenderFragment LabelSection(LabelComponentViewModel v) => __builder =>
    {
        __builder.OpenElement(0, "label");
        __builder.AddAttribute(1, "class", "edit-field");
        __builder.AddContent(2, (string)L["Prop_Text"]);
        __builder.OpenComponent<TextField>(3);
        __builder.AddComponentParameter(4, "Value", v.Text);
        // The panel is passed as the callback's receiver, so it is the component notified after
        // each edit is written into v.Text.
        __builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, text => v.Text = text));
        __builder.CloseComponent();
        __builder.CloseElement();
    };
}
