/*
 * Renders an engineering value as a readout element and, when the value names states, a separate
 * state element. The readout holds the display value, plus its unit only when a unit exists and
 * the quality is good. Class, style and title come from the model through DisplaySurface helpers:
 * text and numeric readouts get different classes, the style joins sizing with the tone's ink, and
 * the tooltip carries a full form of the value.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// An engineering value field. When the value names states, a word element
/// shows its current state.
/// </summary>
public class ValueView : ComponentViewBase<ValueComponentViewModel>
{
    /// <summary>
    /// Numeric readouts also pass the overflow flag to choose their class; text readouts do not.
    /// </summary>
    string ReadoutClass => Model.ReadsText
        ? DisplaySurface.Text("readout", Model.UsesStatedSize)
        : DisplaySurface.Number(
            "readout",
            Model.UsesStatedSize,
            Model.DisplayOverflows);

    string ReadoutStyle
    {
        get
        {
            // When the tone yields no ink, the style is the size alone; otherwise the two are
            // joined with a semicolon.
            var ink = SemanticToneInk.Style(Model.Tone);
            return ink is null
                ? ReadoutSize
                : ReadoutSize + ";" + ink;
        }
    }

    /// <summary>
    /// The reserve combines the model's display reserve with one derived from the engineering unit.
    /// </summary>
    string ReadoutSize => DisplaySurface.Size(
        Model.UsesStatedSize,
        Model.StatedSizePoints,
        Model.DisplayReserve,
        DisplayReserve.ForUnit(Model.EngineeringUnit));

    string ReadoutTitle
    {
        get
        {
            // A display text is a complete readable value, not a number
            // clipped for lack of horizontal room. Never truncate it.
            if (Model.ReadsText || (Model.AnswersInWords && Model.IsGood))
            {
                return DisplaySurface.WholeText(
                    Model.DisplayValue,
                    ReadoutUnit);
            }

            return DisplaySurface.WholeReading(
                Model.DisplayOverflows,
                Model.UsesStatedSize,
                Model.DisplayValue,
                ReadoutUnit);
        }
    }

    /// <summary>
    /// Null when there is no unit or the quality is not good, so a bad value has no unit in its
    /// tooltip, matching the unit span below.
    /// </summary>
    string? ReadoutUnit => Model.HasUnit && Model.IsGood
        ? Model.EngineeringUnit
        : null;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-value");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", ReadoutClass);
        __builder.AddAttribute(4, "style", ReadoutStyle);
        __builder.AddAttribute(5, "title", ReadoutTitle);
        // The attribute is present, as "bad", only for values whose quality is not good; null
        // omits it.
        __builder.AddAttribute(6, "data-fentatia-quality", Model.IsGood ? null : "bad");
        __builder.AddContent(7, Model.DisplayValue);
        if (Model.HasUnit && Model.IsGood)
        {
            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "unit");
            __builder.AddContent(10, Model.EngineeringUnit);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (Model.NamesStates)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "state");
            __builder.AddAttribute(13, "title", Model.StateName);
            __builder.AddAttribute(14, "style", Lab.Desktop.Web.Components.Shared.DataDisplay.SemanticToneInk.Style(Model.Tone));
            __builder.AddContent(15, Model.StateName);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
