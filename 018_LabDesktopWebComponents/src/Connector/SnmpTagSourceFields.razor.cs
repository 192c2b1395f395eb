/*
 * Shows the read-only SNMP identity of a tag and renders nothing at all when the tag has no
 * numeric identifier. When there is one, it shows the symbolic name or a localized placeholder,
 * object facts when Tag.SnmpObject is set, and the numeric form. When SnmpObject is null, a vendor
 * note is added below the fields in place of the facts.
 */
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Connector;
public class SnmpTagSourceFields : ComponentBase
{
    [Parameter, EditorRequired] public Lab.Desktop.Web.Components.Pages.Connector Page { get; set; } = default!;
    [Parameter, EditorRequired] public ChannelNode Tag { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = default!;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // An empty SnmpNumeric hides the whole block. Length is read without a check, so
        // SnmpNumeric must not be null here.
        if (Tag.SnmpNumeric.Length > 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "cn-stage-fields");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "ui-field-stack");
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "cn-field-label");
            __builder.AddContent(6, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["TagPanel_SnmpNameLabel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(7, "\r\n            ");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "field-value cn-readout");
            // SnmpName may be null. The ?? falls back to the localized no-name text, and .Value is
            // taken so that both sides of ?? are strings.
            __builder.AddContent(10, Tag.SnmpName ?? ((Microsoft.Extensions.Localization.IStringLocalizer)L)["TagPanel_SnmpNoName"].Value);
            __builder.CloseElement();
            if (Tag.SnmpObject is not null)
            {
                __builder.OpenElement(11, "span");
                __builder.AddAttribute(12, "class", "field-description");
                // The facts are formatted by the tag itself with the application-layer localizer.
                // They and the vendor note below are exclusive, since both depend on whether
                // SnmpObject is null.
                __builder.AddContent(13, Tag.SnmpObjectFacts((IStringLocalizer)LayerText));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n        ");
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "ui-field-stack");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "cn-field-label");
            __builder.AddContent(19, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["TagPanel_SnmpNumberLabel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\r\n            ");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "field-value cn-readout");
            __builder.AddContent(23, Tag.SnmpNumeric);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Shown only when no object description is attached to the tag. It sits after the
            // field grid has closed, so it is not part of either field stack.
            if (Tag.SnmpObject is null)
            {
                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                __builder.AddContent(26, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["TagPanel_SnmpVendorNote"]);
                __builder.CloseElement();
            }
        }
    }
}
