/*
 * Renders one device node's NET-DAQ settings card inside the connector page. The card shows an
 * editable base channel, a scan speed chooser and a fault notice when the device reports a fault,
 * plus read-only model and firmware values looked up from the page's workspace. Every edit passes
 * through Set, which checks the page's edit gate, changes the DeviceNode in place and then commits
 * it through the page. Card text comes from L, while fault text and speed names come from
 * LayerText.
 */
using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ConnectorPage = Lab.Desktop.Web.Components.Pages.Connector;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The NET-DAQ instrument: the base channel it occupies and its scan speed,
/// with read-only model and firmware readouts when read from the card.
/// </summary>
public class NetDaqDeviceCard : ComponentBase
{
    /// <summary>
    /// Must be set before the first render, because Identity and Set dereference it without a null
    /// check. It supplies the workspace, the edit gate and the commit step.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public ConnectorPage Page { get; set; }

    /// <summary>
    /// The node whose fields the card reads on every render and whose fields the edit callbacks
    /// change in place.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public DeviceNode Device { get; set; }

    /// <summary>
    /// Application-layer strings, passed on to NetDaqFaultText and ConnectorOptionNames.For rather
    /// than read directly here.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; }

    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; }

    /// <summary>
    /// Expression-bodied, so the workspace lookup runs again on each access, twice per render. A
    /// null result makes both readouts show the not-read text.
    /// </summary>
    private DeviceIdentity Identity => Page.ConnectorWorkspace.DeviceIdentityOf(Device);

    private void Set(Action mutate)
    {
        // When the page refuses the edit, the mutation never runs and nothing is committed.
        // Because the callbacks target this component, Blazor re-renders it afterwards, so the
        // field shows Device's unchanged value again.
        if (Page.ConfigureEditRefused())
        {
            return;
        }

        // The change is applied before the commit so that CommitDeviceEdit sees the new value.
        mutate();
        Page.CommitDeviceEdit(Device);
    }

    /// <summary>
    /// The sequence numbers are literal constants that Blazor's diffing uses to match output
    /// between renders. A new element needs its own unused number, and numbers must not be computed
    /// at run time or shared between positions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cn-card");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "cn-card-title");
        __builder.AddContent(4, L["NetDaq_InstrumentTitle"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\r\n    ");

        // Base channel and scan speed.
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "cn-wrap cn-connection-fields");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "ui-field-stack");
        __builder.AddAttribute(10, "style", "min-width:180px;flex:1 1 180px");
        __builder.OpenComponent<LabelledField>(11);
        __builder.AddComponentParameter(12, "Label", L["NetDaq_BaseChannelLabel"].Value);
        __builder.AddComponentParameter(13, "LabelClass", "cn-field-label");
        __builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<NumberField<int?>>(15);
            inner.AddComponentParameter(16, "Class", "w-90");
            // The field is bound as int?, so clearing the input stores null in NetDaqBaseChannel
            // rather than zero.
            inner.AddComponentParameter(17, "Value", Device.NetDaqBaseChannel);
            // The entry range comes from DeviceNode's constants, passed as nullable doubles.
            inner.AddComponentParameter(18, "Min", (double?)DeviceNode.NetDaqMinimumBaseChannel);
            inner.AddComponentParameter(19, "Max", (double?)DeviceNode.NetDaqMaximumBaseChannel);
            inner.AddComponentParameter(20, "ValueChanged",
                EventCallback.Factory.Create<int?>(this, v => Set(() => Device.NetDaqBaseChannel = v)));
            inner.CloseComponent();
        }));
        __builder.CloseComponent();
        // The notice appears only when the fault differs from the enum's default value. Its role
        // of alert lets assistive technology announce it.
        if (Device.NetDaqFault != default(NetDaqDeviceFault))
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "ui-note-caution");
            __builder.AddAttribute(23, "role", "alert");
            // The device builds the fault message itself, using the application-layer strings.
            __builder.AddContent(24, Device.NetDaqFaultText(LayerText));
            __builder.CloseElement();
        }
        __builder.OpenElement(25, "span");
        __builder.AddAttribute(26, "class", "field-description");
        __builder.AddContent(27, L["NetDaq_BaseChannelNote"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n        ");

        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "ui-field-stack");
        __builder.AddAttribute(31, "style", "min-width:200px;flex:1 1 200px");
        __builder.OpenComponent<LabelledField>(32);
        __builder.AddComponentParameter(33, "Label", L["NetDaq_ScanSpeedLabel"].Value);
        __builder.AddComponentParameter(34, "LabelClass", "cn-field-label");
        __builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<ComboBox<NetDaqScanSpeed, NetDaqScanSpeed>>(36);
            // The list is DeviceNode's fixed speed set. The identity ValueSelector makes each
            // option's value the enum member itself, so Value and ValueChanged carry
            // NetDaqScanSpeed directly.
            inner.AddComponentParameter(37, "Items", DeviceNode.NetDaqScanSpeeds);
            inner.AddComponentParameter(38, "DisplaySelector",
                new Func<NetDaqScanSpeed, string>(speed => ConnectorOptionNames.For(speed, LayerText)));
            inner.AddComponentParameter(39, "ValueSelector",
                new Func<NetDaqScanSpeed, NetDaqScanSpeed>(speed => speed));
            inner.AddComponentParameter(40, "Value", Device.NetDaqScanSpeed);
            inner.AddComponentParameter(41, "ValueChanged",
                EventCallback.Factory.Create<NetDaqScanSpeed>(this, v => Set(() => Device.NetDaqScanSpeed = v)));
            inner.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(42, "\r\n            ");
        __builder.OpenElement(43, "span");
        __builder.AddAttribute(44, "class", "field-description");
        __builder.AddContent(45, L["NetDaq_ScanSpeedNote"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n    ");

        // Model and firmware readouts.
        __builder.OpenElement(47, "div");
        __builder.AddAttribute(48, "class", "cn-wrap cn-connection-fields");

        __builder.OpenElement(49, "div");
        __builder.AddAttribute(50, "class", "ui-field-stack");
        __builder.AddAttribute(51, "style", "min-width:180px;flex:1 1 180px");
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "cn-field-label");
        __builder.AddContent(54, L["NetDaq_ModelLabel"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n            ");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "field-value cn-readout");
        // The null-conditional access covers two cases: a missing identity and an identity whose
        // Model is null both fall back to the not-read text.
        __builder.AddContent(58, Identity?.Model ?? L["NetDaq_NotRead"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(59, "\r\n            ");
        __builder.OpenElement(60, "span");
        __builder.AddAttribute(61, "class", "field-description");
        __builder.AddContent(62, L["NetDaq_ModelNote"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\r\n        ");

        __builder.OpenElement(64, "div");
        __builder.AddAttribute(65, "class", "ui-field-stack");
        __builder.AddAttribute(66, "style", "min-width:200px;flex:1 1 200px");
        __builder.OpenElement(67, "span");
        __builder.AddAttribute(68, "class", "cn-field-label");
        __builder.AddContent(69, L["NetDaq_FirmwareLabel"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(70, "\r\n            ");
        __builder.OpenElement(71, "div");
        __builder.AddAttribute(72, "class", "field-value cn-readout");
        // Same fallback as the model readout, applied to the firmware value.
        __builder.AddContent(73, Identity?.Firmware ?? L["NetDaq_NotRead"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(74, "\r\n            ");
        __builder.OpenElement(75, "span");
        __builder.AddAttribute(76, "class", "field-description");
        __builder.AddContent(77, L["NetDaq_FirmwareNote"].Value);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(78, "\r\n    ");

        __builder.OpenElement(79, "span");
        __builder.AddAttribute(80, "class", "field-description");
        // A closing note for the whole card, placed after both field rows and before the outer div
        // is closed.
        __builder.AddContent(81, L["NetDaq_ConfigurationNote"].Value);
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
