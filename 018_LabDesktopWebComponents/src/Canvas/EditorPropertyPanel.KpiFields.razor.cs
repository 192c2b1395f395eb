/*
 * Renders the KPI section of the editor's property sidebar as a hand-built render tree. Every
 * control reads its current value from the KpiComponentViewModel passed in and writes edits
 * straight back to that same object. Callbacks are created against this component, so handling an
 * edit also asks the panel to re-render. The sequence numbers are fixed literals in ascending
 * order, which lets the renderer match frames between renders; inserting a control means choosing
 * numbers that keep that order.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// 画板编辑时的「组件属性」侧栏。
/// </summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// KPI 组件的属性编辑区：单位、小数位、显示尺寸、数值格式及最小/最大/平均/差值开关。
    /// </summary>
    private RenderFragment KpiFields(KpiComponentViewModel kpi) => builder =>
    {
        // The unit and decimals fields share one "edit-row" div, which is closed after both
        // labels.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edit-row");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "edit-field");
        builder.AddContent(4, L["Prop_Unit"].Value);
        builder.OpenComponent<TextField>(5);
        // Value plus ValueChanged form a two-way binding: TextField shows EngineeringUnit and the
        // callback stores whatever string it reports.
        builder.AddComponentParameter(6, "Value", kpi.EngineeringUnit);
        builder.AddComponentParameter(7, "ValueChanged",
            EventCallback.Factory.Create<string>(this, text => kpi.EngineeringUnit = text));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n                ");

        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "edit-field");
        builder.AddContent(11, L["Prop_Decimals"].Value);
        builder.OpenElement(12, "input");
        // DecimalsText is a string, so the typed text is stored unchanged and any parsing is left
        // to the view model.
        builder.AddAttribute(13, "value", BindConverter.FormatValue(kpi.DecimalsText));
        builder.AddAttribute(14, "onchange",
            EventCallback.Factory.CreateBinder(this, value => kpi.DecimalsText = value, kpi.DecimalsText));
        // Marks the onchange handler as the one that updates the input's value attribute, pairing
        // the attribute with its binder the same way Razor's two-way binding does.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");

        builder.OpenComponent<EditorDisplaySize>(16);
        // The view model itself is handed over, typed as IDisplaySizeEditing, so the size editor
        // changes kpi directly rather than a copy held here.
        builder.AddComponentParameter(17, "Vm", (IDisplaySizeEditing)kpi);
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\r\n            ");

        builder.OpenComponent<EditorScalarFormat>(19);
        // Format and DurationUnit each travel down with a Changed callback that assigns the chosen
        // value back to kpi.
        builder.AddComponentParameter(20, "Format", kpi.Format);
        builder.AddComponentParameter(21, "FormatChanged",
            EventCallback.Factory.Create<ScalarDisplayFormat>(this, format => kpi.Format = format));
        builder.AddComponentParameter(22, "DurationUnit", kpi.DurationUnit);
        builder.AddComponentParameter(23, "DurationUnitChanged",
            EventCallback.Factory.Create<DurationUnit>(this, unit => kpi.DurationUnit = unit));
        // FormatNotice goes down without a callback, so the format editor only displays it.
        builder.AddComponentParameter(24, "Notice", kpi.FormatNotice);
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\r\n            ");

        builder.OpenElement(26, "label");
        builder.AddAttribute(27, "class", "edit-field edit-toggle");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "type", "checkbox");
        // The checked attribute follows ShowMin on each render, so a change made elsewhere in the
        // view model shows up here.
        builder.AddAttribute(30, "checked", kpi.ShowMin);
        builder.AddAttribute(31, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => kpi.ShowMin = e.Value is true));
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n                ");
        builder.OpenElement(33, "span");
        builder.AddContent(34, L["Prop_ShowMin"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n            ");

        // Same checkbox pattern as the minimum toggle, bound to ShowMax.
        builder.OpenElement(36, "label");
        builder.AddAttribute(37, "class", "edit-field edit-toggle");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "checkbox");
        builder.AddAttribute(40, "checked", kpi.ShowMax);
        builder.AddAttribute(41, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => kpi.ShowMax = e.Value is true));
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n                ");
        builder.OpenElement(43, "span");
        builder.AddContent(44, L["Prop_ShowMax"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n            ");

        // Same checkbox pattern, bound to ShowAvg.
        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "edit-field edit-toggle");
        builder.OpenElement(48, "input");
        builder.AddAttribute(49, "type", "checkbox");
        builder.AddAttribute(50, "checked", kpi.ShowAvg);
        builder.AddAttribute(51, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => kpi.ShowAvg = e.Value is true));
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n                ");
        builder.OpenElement(53, "span");
        builder.AddContent(54, L["Prop_ShowAvg"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n            ");

        // Same checkbox pattern, bound to ShowDelta; its caption comes from the localized key for
        // the difference from the reference.
        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "edit-field edit-toggle");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "type", "checkbox");
        builder.AddAttribute(60, "checked", kpi.ShowDelta);
        builder.AddAttribute(61, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => kpi.ShowDelta = e.Value is true));
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n                ");
        builder.OpenElement(63, "span");
        builder.AddContent(64, L["Prop_ShowTheDifferenceFromTheReference"].Value);
        builder.CloseElement();
        builder.CloseElement();
    };
}
