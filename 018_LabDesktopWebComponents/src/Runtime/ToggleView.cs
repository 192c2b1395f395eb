/*
 * Renders a command as an on/off switch button, an optional label area and a feedback element
 * below. A click runs ToggleAsync, which checks the model's CanToggle again, awaits the model's
 * toggle and then re-renders, so the track and aria-checked show the new IsOn. When the model has
 * feedback, the label area shows the command's own label with a feedback element placed over those
 * words. A second feedback element is always rendered after the switch row.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// A command shown as an on/off switch with its label and feedback.
/// </summary>
public class ToggleView : ComponentViewBase<ToggleComponentViewModel>
{
    string CommandSize => DisplaySurface.StatedFamily(
        Model.UsesStatedSize,
        Model.StatedSizePoints);

    bool CanToggle => Model.CanToggle();

    /// <summary>
    /// Gives the switch an accessible name even without a label by falling back to the display
    /// name.
    /// </summary>
    string SwitchName => Model.HasLabel
        ? Model.Label
        : Model.DisplayName;

    string LabelClass => DisplaySurface.Text("label", Model.UsesStatedSize);

    string LabelStyle => DisplaySurface.Size(
        Model.UsesStatedSize,
        Model.StatedSizePoints,
        Model.TextReserve);

    async Task ToggleAsync()
    {
        // The button is already disabled when toggling is not allowed, but CanToggle is evaluated
        // again at click time and may differ from the value used at render.
        if (!CanToggle)
        {
            return;
        }

        await Model.ToggleAsync();
        // Re-renders after the awaited toggle so the track class and aria-checked show the model's
        // new state.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-command");
        __builder.AddAttribute(2, "style", CommandSize);
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "toggle-switch");
        __builder.OpenElement(5, "button");
        // A null string concatenates as empty, giving "track on" or "track ".
        __builder.AddAttribute(6, "class", "track " + (Model.IsOn ? "on" : null));
        __builder.AddAttribute(7, "disabled", !CanToggle);
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleAsync));
        __builder.AddAttribute(9, "role", "switch");
        __builder.AddAttribute(10, "aria-checked", Model.IsOn ? "true" : "false");
        __builder.AddAttribute(11, "aria-label", SwitchName);
        __builder.AddAttribute(12, "title", Model.AuthorizationReason);
        __builder.AddMarkupContent(13, "<span class=\"knob\"></span>");
        __builder.CloseElement();
        if (Model.HasFeedback)
        {
            __builder.OpenElement(14, "span");
            __builder.AddAttribute(15, "class", LabelClass);
            __builder.AddAttribute(16, "style", LabelStyle);
            // A null title makes Blazor omit the attribute.
            __builder.AddAttribute(17, "title", Model.HasLabel ? Model.Label : null);
            if (Model.HasLabel)
            {
                __builder.OpenElement(18, "span");
                __builder.AddAttribute(19, "class", "command-own");
                __builder.AddContent(20, Model.Label);
                __builder.CloseElement();
            }
            __builder.OpenComponent<CommandFeedback>(21);
            __builder.AddComponentParameter(22, "Model", (object)(Model));
            __builder.AddComponentParameter(23, "OverOwnWords", (object)(true));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (Model.HasLabel)
        {
            // Without feedback, a label alone gets a plain span; with neither feedback nor label,
            // no label element is rendered.
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "class", LabelClass);
            __builder.AddAttribute(26, "style", LabelStyle);
            __builder.AddAttribute(27, "title", Model.Label);
            __builder.AddContent(28, Model.Label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\r\n    ");
        __builder.OpenComponent<CommandFeedback>(30);
        __builder.AddComponentParameter(31, "Model", (object)(Model));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
