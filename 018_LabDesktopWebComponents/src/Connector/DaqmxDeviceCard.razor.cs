/*
 * Renders a DAQmx device card with an editable device name and a read-only product type. A name
 * edit goes through Set, which asks the page whether configuration edits are refused, writes the
 * new name onto the shared Device node, then hands that node back to the page to commit. The fault
 * notice and the product readout are read from Device and the page's workspace on every render, so
 * they show whatever state the page holds at that moment.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// A DAQmx Device card (D-213): the editable device name with its fault
/// notice, and the product type read from the device.
/// </summary>
public class DaqmxDeviceCard : ComponentBase
{
    /// <summary>
    /// Application-layer strings, used only to turn the device's fault into text; the web-layer
    /// strings below cover every other label on the card.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = null!;

    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = null!;

    /// <summary>
    /// Evaluated on each render rather than stored; null means no product type is available and the
    /// readout falls back to Daqmx_ProductNotRead.
    /// </summary>
    private string? ProductType => Page.ConnectorWorkspace.DaqmxProductType(Device);

    /// <summary>
    /// The refusal check runs before mutate, so a refused edit leaves Device unchanged and nothing
    /// is committed; the commit runs after mutate so it sees the new value.
    /// </summary>
    private void Set(Action mutate)
    {
        if (Page.ConfigureEditRefused()) return;
        mutate();
        Page.CommitDeviceEdit(Device);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cn-card");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "cn-card-title");
        __builder.AddContent(4, L["Daqmx_DeviceTitle"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\r\n    ");

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "cn-wrap cn-connection-fields");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "ui-field-stack");
        __builder.AddAttribute(10, "style", "min-width:240px;flex:2 1 240px");
        __builder.OpenComponent<LabelledField>(11);
        __builder.AddComponentParameter(12, "Label", L["Daqmx_DeviceNameLabel"].Value);
        __builder.AddComponentParameter(13, "LabelClass", "cn-field-label");
        __builder.AddAttribute(14, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<TextField>(15);
            field.AddComponentParameter(16, "Class", "w-200");
            field.AddComponentParameter(17, "Mono", true);
            field.AddComponentParameter(18, "CommitOnBlur", true);
            // A null device name is shown as an empty field.
            field.AddComponentParameter(19, "Value", Device.DaqmxDeviceName ?? string.Empty);
            field.AddComponentParameter(20, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string v) => Set(() => Device.DaqmxDeviceName = v)));
            field.CloseComponent();
        }));
        __builder.CloseComponent();
        // The caution note appears only while the device reports a fault other than None; role
        // alert draws assistive technology to it.
        if (Device.DaqmxDeviceFault != DaqmxDeviceFault.None)
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "ui-note-caution");
            __builder.AddAttribute(23, "role", "alert");
            __builder.AddContent(24, Device.DaqmxDeviceFaultText(LayerText));
            __builder.CloseElement();
        }
        __builder.OpenElement(25, "span");
        __builder.AddAttribute(26, "class", "field-description");
        __builder.AddContent(27, L["Daqmx_DeviceNameNote"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n        ");

        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "ui-field-stack");
        __builder.AddAttribute(31, "style", "min-width:200px;flex:1 1 200px");
        __builder.OpenElement(32, "span");
        __builder.AddAttribute(33, "class", "cn-field-label");
        __builder.AddContent(34, L["Daqmx_ProductLabel"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n            ");
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "field-value cn-readout");
        // If the product type is missing, the localized not-read text is shown in the same readout
        // slot.
        __builder.AddContent(38, ProductType ?? L["Daqmx_ProductNotRead"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n            ");
        __builder.OpenElement(40, "span");
        __builder.AddAttribute(41, "class", "field-description");
        __builder.AddContent(42, L["Daqmx_ProductNote"].Value);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
