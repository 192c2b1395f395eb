using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>The inline property editor for the selected component on the dashboard canvas.</summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    private sealed partial class cdk
    {
        /// <summary>Unit, decimals, display size and format of a value widget.</summary>
        internal void BuildValueUnitAndFormat(RenderTreeBuilder __builder2)
        {
            // Sequence numbers must stay literal and keep their order, because the renderer diffs
            // frames by them. Reusing or reordering one makes it rebuild or mismatch the elements
            // that follow.
            __builder2.OpenElement(152, "div");
            __builder2.AddAttribute(153, "class", "edit-row");
            __builder2.OpenElement(154, "label");
            __builder2.AddAttribute(155, "class", "edit-field");
            __builder2.AddContent(156, ugf.L["Prop_Unit"].Value);
            __builder2.OpenComponent<TextField>(157);
            __builder2.AddComponentParameter(158, "Value", ufj.EngineeringUnit);
            // The ??= makes each handler delegate once and reuses it on later renders, so no new
            // delegate is made per render.
            __builder2.AddComponentParameter(159, "ValueChanged", EventCallback.Factory.Create<string>(ugf, ugs ??= SetValueUnit));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(160, "\r\n                ");
            __builder2.OpenElement(161, "label");
            __builder2.AddAttribute(162, "class", "edit-field");
            __builder2.AddContent(163, ugf.L["Prop_Decimals"].Value);
            __builder2.OpenElement(164, "input");
            // Decimals are kept as text and passed through unparsed, so a half-typed or invalid
            // entry survives a re-render.
            __builder2.AddAttribute(165, "value", BindConverter.FormatValue(ufj.DecimalsText));
            __builder2.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(ugf, ugt ??= SetValueDecimals, ufj.DecimalsText));
            // This tells the renderer that onchange writes back to "value", so the next diff keeps
            // the DOM input's value in step with DecimalsText.
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            // This closes the edit-row div opened above, so unit and decimals share one row while
            // the size and format editors sit below it.
            __builder2.CloseElement();
            __builder2.AddMarkupContent(167, "\r\n            ");
            __builder2.OpenComponent<EditorDisplaySize>(168);
            __builder2.AddComponentParameter(169, "Vm", RuntimeHelpers.TypeCheck<IDisplaySizeEditing>(ufj));
            // Only the value widget passes ReadsText here. The gauge's EditorDisplaySize gets no
            // CountsCharacters.
            __builder2.AddComponentParameter(170, "CountsCharacters", ufj.ReadsText);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(171, "\r\n            ");
            __builder2.OpenComponent<EditorScalarFormat>(172);
            __builder2.AddComponentParameter(173, "Format", ufj.Format);
            __builder2.AddComponentParameter(174, "FormatChanged", EventCallback.Factory.Create<ScalarDisplayFormat>(ugf, ugu ??= SetValueFormat));
            __builder2.AddComponentParameter(175, "DurationUnit", ufj.DurationUnit);
            __builder2.AddComponentParameter(176, "DurationUnitChanged", EventCallback.Factory.Create<DurationUnit>(ugf, ugv ??= SetValueDurationUnit));
            __builder2.AddComponentParameter(177, "Notice", ufj.FormatNotice);
            // OffersText is set only for the value widget. The gauge's format editor leaves it
            // unset.
            __builder2.AddComponentParameter(178, "OffersText", true);
            __builder2.CloseComponent();
        }

        /// <summary>
        /// The setters write straight into ufj with no checks. Any validation or notice, such as
        /// FormatNotice, is left to ufj.
        /// </summary>
        internal void SetValueUnit(string text)
        {
            ufj.EngineeringUnit = text;
        }

        internal void SetValueDecimals(string value)
        {
            ufj.DecimalsText = value;
        }

        internal void SetValueFormat(ScalarDisplayFormat format)
        {
            ufj.Format = format;
        }

        internal void SetValueDurationUnit(DurationUnit unit)
        {
            ufj.DurationUnit = unit;
        }

        /// <summary>The label of a gauge.</summary>
        internal void BuildGaugeLabel(RenderTreeBuilder __builder2)
        {
            // This is a bare label element with no row div, unlike the value widget's unit and
            // decimals.
            __builder2.OpenElement(186, "label");
            __builder2.AddAttribute(187, "class", "edit-field");
            __builder2.AddContent(188, ugf.L["Prop_Label"].Value);
            __builder2.OpenComponent<TextField>(189);
            __builder2.AddComponentParameter(190, "Value", ufk.Label);
            __builder2.AddComponentParameter(191, "ValueChanged", EventCallback.Factory.Create<string>(ugf, ugw ??= SetGaugeLabel));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }

        internal void SetGaugeLabel(string text)
        {
            ufk.Label = text;
        }

        /// <summary>The address of a gauge, with suggestions and its current reading.</summary>
        internal void BuildGaugeAddress(RenderTreeBuilder __builder2)
        {
            __builder2.OpenElement(196, "label");
            __builder2.AddAttribute(197, "class", "edit-field");
            __builder2.AddContent(198, ugf.L["Prop_Address"].Value);
            __builder2.AddMarkupContent(199, "\r\n                ");
            __builder2.OpenComponent<ComboBox<AddressSuggestion, string>>(200);
            // Suggestions are asked for with ApplicationDataType.Real only, so the list offers
            // addresses of that type alone.
            __builder2.AddComponentParameter(201, "Items", ugf.Suggest(ApplicationDataType.Real));
            // Editable lets the user type an address that is not among the suggestions. Such a
            // value still reaches SetGaugeAddress.
            __builder2.AddComponentParameter(202, "Editable", true);
            __builder2.AddComponentParameter(203, "DisplaySelector", cdj.tts ??= cdj.tti.tzr);
            __builder2.AddComponentParameter(204, "ValueSelector", cdj.ttt ??= cdj.tti.tzs);
            __builder2.AddComponentParameter(205, "OptionGlyph", cdj.ttu ??= cdj.tti.tzt);
            __builder2.AddComponentParameter(206, "OptionTooltip", cdj.ttv ??= cdj.tti.tzu);
            // MaxAddressSuggestions caps how many options the combo box lists at once.
            __builder2.AddComponentParameter(207, "MaxOptions", MaxAddressSuggestions);
            __builder2.AddComponentParameter(208, "AriaLabel", ugf.L["Prop_Address"].Value);
            __builder2.AddComponentParameter(209, "Value", ufk.Address);
            __builder2.AddComponentParameter(210, "ValueChanged", EventCallback.Factory.Create<string>(ugf, ugx ??= SetGaugeAddress));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(211, "\r\n            ");
            // The reading is rendered after the combo box and bound to the same ufk.Address, so it
            // follows each committed address change.
            __builder2.OpenComponent<EditorAddressReading>(212);
            __builder2.AddComponentParameter(213, "Address", ufk.Address);
            __builder2.CloseComponent();
        }

        internal void SetGaugeAddress(string address)
        {
            ufk.Address = address;
        }

        /// <summary>Range, unit, decimals, display size, format and visibility toggles of a gauge.</summary>
        internal void BuildGaugeRangeAndFormat(RenderTreeBuilder __builder2)
        {
            __builder2.OpenElement(217, "div");
            __builder2.AddAttribute(218, "class", "edit-row");
            __builder2.OpenElement(219, "label");
            __builder2.AddAttribute(220, "class", "edit-field");
            __builder2.AddContent(221, ugf.L["Prop_Min"].Value);
            __builder2.OpenElement(222, "input");
            // Min and max are shown through ugf.Shown and stored back through ugf.Taken, so the
            // text in the input may differ from MinText itself. Keep both directions paired when
            // changing either.
            __builder2.AddAttribute(223, "value", BindConverter.FormatValue(ugf.Shown(ufk.MinText)));
            // CreateInferredBindSetter wraps SetGaugeMin for the binder. The current shown text is
            // the binder's fallback value.
            __builder2.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(ugf, RuntimeHelpers.CreateInferredBindSetter<string>(ugy ??= SetGaugeMin, ugf.Shown(ufk.MinText)), ugf.Shown(ufk.MinText)));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(225, "\r\n                ");
            __builder2.OpenElement(226, "label");
            __builder2.AddAttribute(227, "class", "edit-field");
            __builder2.AddContent(228, ugf.L["Prop_Max"].Value);
            __builder2.OpenElement(229, "input");
            __builder2.AddAttribute(230, "value", BindConverter.FormatValue(ugf.Shown(ufk.MaxText)));
            // This mirrors min. It uses the same Shown/Taken round trip on MaxText.
            __builder2.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(ugf, RuntimeHelpers.CreateInferredBindSetter<string>(ugz ??= SetGaugeMax, ugf.Shown(ufk.MaxText)), ugf.Shown(ufk.MaxText)));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(232, "\r\n            ");
            __builder2.OpenElement(233, "div");
            __builder2.AddAttribute(234, "class", "edit-row");
            __builder2.OpenElement(235, "label");
            __builder2.AddAttribute(236, "class", "edit-field");
            __builder2.AddContent(237, ugf.L["Prop_Unit"].Value);
            __builder2.OpenComponent<TextField>(238);
            __builder2.AddComponentParameter(239, "Value", ufk.EngineeringUnit);
            __builder2.AddComponentParameter(240, "ValueChanged", EventCallback.Factory.Create<string>(ugf, uha ??= SetGaugeUnit));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(241, "\r\n                ");
            __builder2.OpenElement(242, "label");
            __builder2.AddAttribute(243, "class", "edit-field");
            __builder2.AddContent(244, ugf.L["Prop_Decimals"].Value);
            __builder2.OpenElement(245, "input");
            __builder2.AddAttribute(246, "value", BindConverter.FormatValue(ufk.DecimalsText));
            __builder2.AddAttribute(247, "onchange", EventCallback.Factory.CreateBinder(ugf, uhb ??= SetGaugeDecimals, ufk.DecimalsText));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(248, "\r\n            ");
            // Unlike the value widget, no CountsCharacters is passed here, so the editor uses its
            // own default.
            __builder2.OpenComponent<EditorDisplaySize>(249);
            __builder2.AddComponentParameter(250, "Vm", RuntimeHelpers.TypeCheck<IDisplaySizeEditing>(ufk));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(251, "\r\n            ");
            __builder2.OpenComponent<EditorScalarFormat>(252);
            __builder2.AddComponentParameter(253, "Format", ufk.Format);
            __builder2.AddComponentParameter(254, "FormatChanged", EventCallback.Factory.Create<ScalarDisplayFormat>(ugf, uhc ??= SetGaugeFormat));
            __builder2.AddComponentParameter(255, "DurationUnit", ufk.DurationUnit);
            __builder2.AddComponentParameter(256, "DurationUnitChanged", EventCallback.Factory.Create<DurationUnit>(ugf, uhd ??= SetGaugeDurationUnit));
            __builder2.AddComponentParameter(257, "Notice", ufk.FormatNotice);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(258, "\r\n            ");
            __builder2.OpenElement(259, "label");
            __builder2.AddAttribute(260, "class", "edit-field edit-toggle");
            __builder2.OpenElement(261, "input");
            __builder2.AddAttribute(262, "type", "checkbox");
            // "checked" is rendered from ShowValue on each render, so the box reflects the model
            // rather than the last click.
            __builder2.AddAttribute(263, "checked", ufk.ShowValue);
            // The handler takes the raw ChangeEventArgs rather than a bool binder, so it decides
            // itself how a missing value is read.
            __builder2.AddAttribute(264, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uhe ??= SetGaugeShowValue));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(265, "\r\n                ");
            __builder2.OpenElement(266, "span");
            __builder2.AddContent(267, ugf.L["Prop_WriteTheReading"].Value);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(268, "\r\n            ");
            __builder2.OpenElement(269, "label");
            __builder2.AddAttribute(270, "class", "edit-field edit-toggle");
            __builder2.OpenElement(271, "input");
            __builder2.AddAttribute(272, "type", "checkbox");
            __builder2.AddAttribute(273, "checked", ufk.ShowLabel);
            __builder2.AddAttribute(274, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uhf ??= SetGaugeShowLabel));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(275, "\r\n                ");
            __builder2.OpenElement(276, "span");
            __builder2.AddContent(277, ugf.L["Prop_WriteTheLabel"].Value);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }

        internal void SetGaugeMin(string text)
        {
            // Input goes through ugf.Taken before being stored, the reverse of the Shown used when
            // rendering.
            ufk.MinText = ugf.Taken(text);
        }

        internal void SetGaugeMax(string text)
        {
            ufk.MaxText = ugf.Taken(text);
        }

        internal void SetGaugeUnit(string text)
        {
            ufk.EngineeringUnit = text;
        }

        internal void SetGaugeDecimals(string value)
        {
            ufk.DecimalsText = value;
        }

        internal void SetGaugeFormat(ScalarDisplayFormat format)
        {
            ufk.Format = format;
        }

        internal void SetGaugeDurationUnit(DurationUnit unit)
        {
            ufk.DurationUnit = unit;
        }

        internal void SetGaugeShowValue(ChangeEventArgs e)
        {
            // Only a boolean true turns the reading on. A null or non-bool event value counts as
            // unchecked.
            ufk.ShowValue = e.Value is bool shown && shown;
        }

        internal void SetGaugeShowLabel(ChangeEventArgs e)
        {
            // Only a boolean true shows the label. A null or non-bool event value hides it.
            ufk.ShowLabel = e.Value is bool shown && shown;
        }
    }
}
