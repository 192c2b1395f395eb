/*
 * Shows the grid's selected point as a read-only panel built only from `Page` properties: glyph
 * and name in the header, the address, the value, quality and timestamp, and a hint line. It keeps
 * no state of its own and handles no events, so it shows new values only when it is rendered
 * again. The value box draws a `PictureMark` when the page supplies a picture, and falls back to
 * the plain value text otherwise.
 */
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The point selected in the grid, shown as the editor's Point panel: its name and address,
/// its live value with its quality and when it was last updated, and a hint about what the
/// address means. The field classes are the shared <c>ui-input</c>/<c>mono</c> recipes.
/// </summary>
public class PointPanel : ComponentBase
{
    /// <summary>
    /// All labels and the hint text are localized `LogicStrings` keys.
    /// </summary>
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>The page whose selected point this shows.</summary>
    [Parameter, EditorRequired] public Pages.Logic Page { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lg-panel lg-point");

        builder.OpenComponent<PanelHeader>(2);
        // The header's glyph and title come from the selected point, while the subtitle is a fixed
        // localized text.
        builder.AddComponentParameter(3, "Glyph", Page.PointGlyph);
        builder.AddComponentParameter(4, "Title", Page.PointName);
        builder.AddComponentParameter(5, "Sub", (string)L["Point_Sub"]);
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(7);
        builder.AddComponentParameter(8, "Label", (string)L["Grid_Address"]);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildAddressInput);
        builder.CloseComponent();

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "input-label");
        builder.AddContent(19, (string)L["Grid_Value"]);
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "lg-point-value-box");
        // Read once into a local, so the null test and the picture passed on use the same value
        // within this render.
        var shown = Page.PointShown;
        if (shown != null)
        {
            // No `Compact` flag is passed, so the mark draws at its full point-panel size.
            builder.OpenComponent<PictureMark>(23);
            builder.AddComponentParameter(24, "Picture", shown);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "lg-point-value");
            builder.AddContent(27, Page.PointValue);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "lg-two-col");

        // Quality and last-updated sit side by side inside the `lg-two-col` box. Their content
        // lambdas read `Page` when the field renders, so they show the values current at that
        // render.
        builder.OpenComponent<LabelledField>(31);
        builder.AddComponentParameter(32, "Label", (string)L["Point_QualityLabel"]);
        builder.AddComponentParameter(33, "Class", "ui-field-stack");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(35, "div");
            content.AddContent(36, Page.PointQuality);
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(38);
        builder.AddComponentParameter(39, "Label", (string)L["Point_UpdatedLabel"]);
        builder.AddComponentParameter(40, "Class", "ui-field-stack");
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(42, "div");
            content.AddContent(43, Page.PointTimestamp);
            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "field-description lg-hint lg-mt5");
        builder.AddContent(47, (string)L["Point_AddressHint"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The address is shown one way only: there is no change handler, and `readonly` stops typing,
    /// so nothing is written back to the page.
    /// </summary>
    private void BuildAddressInput(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "text");
        builder.AddAttribute(12, "class", "ui-input mono");
        // Added with no value, so the attribute is present as a bare boolean `readonly`.
        builder.AddAttribute(13, "readonly");
        // The input carries its own accessible name, the same text as the field label around it.
        builder.AddAttribute(14, "aria-label", (string)L["Grid_Address"]);
        builder.AddAttribute(15, "value", Page.PointAddress);
        builder.CloseElement();
    }
}
