/*
 * Renders the property-editor sections for a value display (ValueComponentViewModel) and a gauge
 * (GaugeComponentViewModel) by writing frames straight into a builder that the caller passes in.
 * Each Build method draws fields whose change callbacks are lambdas over the model it was given,
 * and each callback goes to a one-line setter that assigns one property on that model. The
 * callbacks are created with this panel as receiver, so ComponentBase re-renders the panel after
 * each handled change, and the Build methods then read the updated properties. Gauge min and max
 * pass through Shown on the way out and Taken on the way in; the other text and enum fields are
 * stored as given, and the checkboxes are reduced to a boolean.
 */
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
        /// <summary>Unit, decimals, display size and format of a value widget.</summary>
        private void BuildValueUnitAndFormat(RenderTreeBuilder __builder2, ValueComponentViewModel readout)
        {
            // Every element opened here is closed before the method returns, so the builder ends
            // at the same depth it started. The numbers 152 to 178 are literal sequence numbers
            // the renderer uses to pair frames between renders. An added frame needs a number not
            // used elsewhere in this method, and existing frames should keep their numbers.
            __builder2.OpenElement(152, "div");
            __builder2.AddAttribute(153, "class", "edit-row");
            __builder2.OpenElement(154, "label");
            __builder2.AddAttribute(155, "class", "edit-field");
            __builder2.AddContent(156, L["Prop_Unit"].Value);
            __builder2.OpenComponent<TextField>(157);
            __builder2.AddComponentParameter(158, "Value", readout.EngineeringUnit);
            // Each handler is a lambda over this value display, so it edits the display it was
            // drawn for.
            __builder2.AddComponentParameter(159, "ValueChanged", EventCallback.Factory.Create<string>(this, (string x) => SetValueUnit(readout, x)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(160, "\r\n                ");
            __builder2.OpenElement(161, "label");
            __builder2.AddAttribute(162, "class", "edit-field");
            __builder2.AddContent(163, L["Prop_Decimals"].Value);
            __builder2.OpenElement(164, "input");
            // Decimals are bound as text rather than a number. Whatever the user commits,
            // including an empty string, reaches DecimalsText unparsed when the input's change
            // event fires, not on each keystroke.
            __builder2.AddAttribute(165, "value", BindConverter.FormatValue(readout.DecimalsText));
            __builder2.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(this, (string x) => SetValueDecimals(readout, x), readout.DecimalsText));
            // Marks value as the attribute this binder updates, so the renderer treats the
            // browser's edited text as current instead of writing the old value back before the
            // re-render.
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            // Closes the decimals input, then its label, then the edit-row div that holds both
            // unit and decimals.
            __builder2.CloseElement();
            __builder2.AddMarkupContent(167, "\r\n            ");
            __builder2.OpenComponent<EditorDisplaySize>(168);
            // TypeCheck makes the build fail unless readout converts to IDisplaySizeEditing, and
            // then passes readout on as that interface, so the size editor works on this model.
            __builder2.AddComponentParameter(169, "Vm", RuntimeHelpers.TypeCheck<IDisplaySizeEditing>(readout));
            // CountsCharacters comes from ReadsText here. The gauge's call to EditorDisplaySize
            // leaves it unset, so that component uses its own default there.
            __builder2.AddComponentParameter(170, "CountsCharacters", readout.ReadsText);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(171, "\r\n            ");
            __builder2.OpenComponent<EditorScalarFormat>(172);
            __builder2.AddComponentParameter(173, "Format", readout.Format);
            __builder2.AddComponentParameter(174, "FormatChanged", EventCallback.Factory.Create<ScalarDisplayFormat>(this, (ScalarDisplayFormat x) => SetValueFormat(readout, x)));
            __builder2.AddComponentParameter(175, "DurationUnit", readout.DurationUnit);
            __builder2.AddComponentParameter(176, "DurationUnitChanged", EventCallback.Factory.Create<DurationUnit>(this, (DurationUnit x) => SetValueDurationUnit(readout, x)));
            __builder2.AddComponentParameter(177, "Notice", readout.FormatNotice);
            // OffersText is passed only for the value display. The gauge's EditorScalarFormat call
            // omits it.
            __builder2.AddComponentParameter(178, "OffersText", true);
            __builder2.CloseComponent();
        }

        /// <summary>
        /// The setters write straight into readout with no checks. Any validation or notice, such as
        /// FormatNotice, is left to readout.
        /// </summary>
        private void SetValueUnit(ValueComponentViewModel readout, string text)
        {
            readout.EngineeringUnit = text;
        }

        private void SetValueDecimals(ValueComponentViewModel readout, string value)
        {
            readout.DecimalsText = value;
        }

        /// <summary>
        /// Format and DurationUnit are set by separate callbacks, so changing the format leaves
        /// DurationUnit as it was.
        /// </summary>
        private void SetValueFormat(ValueComponentViewModel readout, ScalarDisplayFormat format)
        {
            readout.Format = format;
        }

        private void SetValueDurationUnit(ValueComponentViewModel readout, DurationUnit unit)
        {
            readout.DurationUnit = unit;
        }

        /// <summary>The label of a gauge.</summary>
        private void BuildGaugeLabel(RenderTreeBuilder __builder2, GaugeComponentViewModel gauge)
        {
            // Opens and closes a single label around the text field, leaving the builder at the
            // depth it found it; any row layout around it is up to the caller.
            __builder2.OpenElement(186, "label");
            __builder2.AddAttribute(187, "class", "edit-field");
            __builder2.AddContent(188, L["Prop_Label"].Value);
            __builder2.OpenComponent<TextField>(189);
            __builder2.AddComponentParameter(190, "Value", gauge.Label);
            __builder2.AddComponentParameter(191, "ValueChanged", EventCallback.Factory.Create<string>(this, (string x) => SetGaugeLabel(gauge, x)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }

        private void SetGaugeLabel(GaugeComponentViewModel gauge, string text)
        {
            gauge.Label = text;
        }

        /// <summary>The address of a gauge, with suggestions and its current reading.</summary>
        private void BuildGaugeAddress(RenderTreeBuilder __builder2, GaugeComponentViewModel gauge)
        {
            __builder2.OpenElement(196, "label");
            __builder2.AddAttribute(197, "class", "edit-field");
            __builder2.AddContent(198, L["Prop_Address"].Value);
            __builder2.AddMarkupContent(199, "\r\n                ");
            __builder2.OpenComponent<ComboBox<AddressSuggestion, string>>(200);
            // Suggest is called with ApplicationDataType.Real on every render of this section, so
            // the list is rebuilt each time the panel re-renders.
            __builder2.AddComponentParameter(201, "Items", Suggest(ApplicationDataType.Real));
            __builder2.AddComponentParameter(202, "Editable", true);
            // DisplaySelector and ValueSelector both return Address, so the text shown for an
            // option is the same string that ends up in gauge.Address. The glyph and type name
            // only decorate the option.
            __builder2.AddComponentParameter(203, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            __builder2.AddComponentParameter(204, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            __builder2.AddComponentParameter(205, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
            __builder2.AddComponentParameter(206, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
            __builder2.AddComponentParameter(207, "MaxOptions", MaxAddressSuggestions);
            // The accessible name reuses the Prop_Address text that is also the visible caption.
            __builder2.AddComponentParameter(208, "AriaLabel", L["Prop_Address"].Value);
            __builder2.AddComponentParameter(209, "Value", gauge.Address);
            __builder2.AddComponentParameter(210, "ValueChanged", EventCallback.Factory.Create<string>(this, (string x) => SetGaugeAddress(gauge, x)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(211, "\r\n            ");
            // The reading is rendered after the combo box and bound to the same gauge.Address, so it
            // follows each committed address change.
            __builder2.OpenComponent<EditorAddressReading>(212);
            __builder2.AddComponentParameter(213, "Address", gauge.Address);
            __builder2.CloseComponent();
        }

        /// <summary>
        /// Stores the string exactly as the combo box reports it; nothing here checks it against
        /// the suggestions from Suggest.
        /// </summary>
        private void SetGaugeAddress(GaugeComponentViewModel gauge, string address)
        {
            gauge.Address = address;
        }

        /// <summary>Range, unit, decimals, display size, format and visibility toggles of a gauge.</summary>
        private void BuildGaugeRangeAndFormat(RenderTreeBuilder __builder2, GaugeComponentViewModel gauge)
        {
            // Builds two edit-row divs, min with max and then unit with decimals, followed by the
            // size editor, the format editor and two checkbox toggles as siblings. Sequence
            // numbers run from 217 to 277 and must stay unique within this method.
            __builder2.OpenElement(217, "div");
            __builder2.AddAttribute(218, "class", "edit-row");
            __builder2.OpenElement(219, "label");
            __builder2.AddAttribute(220, "class", "edit-field");
            __builder2.AddContent(221, L["Prop_Min"].Value);
            __builder2.OpenElement(222, "input");
            // Min and max are shown through Shown and stored back through Taken, so the
            // text in the input may differ from MinText itself. Keep both directions paired when
            // changing either.
            __builder2.AddAttribute(223, "value", BindConverter.FormatValue(Shown(gauge.MinText)));
            // Shown(gauge.MinText) is evaluated three times per render here: once for the value
            // attribute and twice as the current value handed to the setter and the binder. The
            // setter only runs when the browser reports a change.
            __builder2.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>((string x) => SetGaugeMin(gauge, x), Shown(gauge.MinText)), Shown(gauge.MinText)));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(225, "\r\n                ");
            __builder2.OpenElement(226, "label");
            __builder2.AddAttribute(227, "class", "edit-field");
            __builder2.AddContent(228, L["Prop_Max"].Value);
            __builder2.OpenElement(229, "input");
            // Mirrors the min input with MaxText, SetGaugeMax and the same Shown and Taken
            // pairing.
            __builder2.AddAttribute(230, "value", BindConverter.FormatValue(Shown(gauge.MaxText)));
            __builder2.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>((string x) => SetGaugeMax(gauge, x), Shown(gauge.MaxText)), Shown(gauge.MaxText)));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(232, "\r\n            ");
            __builder2.OpenElement(233, "div");
            __builder2.AddAttribute(234, "class", "edit-row");
            __builder2.OpenElement(235, "label");
            __builder2.AddAttribute(236, "class", "edit-field");
            __builder2.AddContent(237, L["Prop_Unit"].Value);
            __builder2.OpenComponent<TextField>(238);
            __builder2.AddComponentParameter(239, "Value", gauge.EngineeringUnit);
            __builder2.AddComponentParameter(240, "ValueChanged", EventCallback.Factory.Create<string>(this, (string x) => SetGaugeUnit(gauge, x)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(241, "\r\n                ");
            __builder2.OpenElement(242, "label");
            __builder2.AddAttribute(243, "class", "edit-field");
            __builder2.AddContent(244, L["Prop_Decimals"].Value);
            __builder2.OpenElement(245, "input");
            __builder2.AddAttribute(246, "value", BindConverter.FormatValue(gauge.DecimalsText));
            // As with the value display, gauge decimals are bound and stored as raw text.
            __builder2.AddAttribute(247, "onchange", EventCallback.Factory.CreateBinder(this, (string x) => SetGaugeDecimals(gauge, x), gauge.DecimalsText));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(248, "\r\n            ");
            __builder2.OpenComponent<EditorDisplaySize>(249);
            // The gauge's size editor gets no CountsCharacters value, unlike the value display's.
            __builder2.AddComponentParameter(250, "Vm", RuntimeHelpers.TypeCheck<IDisplaySizeEditing>(gauge));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(251, "\r\n            ");
            __builder2.OpenComponent<EditorScalarFormat>(252);
            __builder2.AddComponentParameter(253, "Format", gauge.Format);
            __builder2.AddComponentParameter(254, "FormatChanged", EventCallback.Factory.Create<ScalarDisplayFormat>(this, (ScalarDisplayFormat x) => SetGaugeFormat(gauge, x)));
            __builder2.AddComponentParameter(255, "DurationUnit", gauge.DurationUnit);
            __builder2.AddComponentParameter(256, "DurationUnitChanged", EventCallback.Factory.Create<DurationUnit>(this, (DurationUnit x) => SetGaugeDurationUnit(gauge, x)));
            __builder2.AddComponentParameter(257, "Notice", gauge.FormatNotice);
            // OffersText is not passed here, so the gauge's format editor uses its own default for
            // it.
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(258, "\r\n            ");
            __builder2.OpenElement(259, "label");
            __builder2.AddAttribute(260, "class", "edit-field edit-toggle");
            __builder2.OpenElement(261, "input");
            __builder2.AddAttribute(262, "type", "checkbox");
            // The checked attribute is written one way from ShowValue. Changes arrive as raw
            // ChangeEventArgs rather than through a binder, so the conversion to bool happens in
            // SetGaugeShowValue.
            __builder2.AddAttribute(263, "checked", gauge.ShowValue);
            __builder2.AddAttribute(264, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetGaugeShowValue(gauge, x)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(265, "\r\n                ");
            __builder2.OpenElement(266, "span");
            // The toggle captioned by Prop_WriteTheReading drives ShowValue, and the next one,
            // captioned by Prop_WriteTheLabel, drives ShowLabel.
            __builder2.AddContent(267, L["Prop_WriteTheReading"].Value);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(268, "\r\n            ");
            __builder2.OpenElement(269, "label");
            __builder2.AddAttribute(270, "class", "edit-field edit-toggle");
            __builder2.OpenElement(271, "input");
            __builder2.AddAttribute(272, "type", "checkbox");
            __builder2.AddAttribute(273, "checked", gauge.ShowLabel);
            __builder2.AddAttribute(274, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetGaugeShowLabel(gauge, x)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(275, "\r\n                ");
            __builder2.OpenElement(276, "span");
            __builder2.AddContent(277, L["Prop_WriteTheLabel"].Value);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }

        private void SetGaugeMin(GaugeComponentViewModel gauge, string text)
        {
            // Input goes through Taken before being stored, the reverse of the Shown used when
            // rendering.
            gauge.MinText = Taken(text);
        }

        /// <summary>
        /// Min and max are stored independently. Nothing in these setters compares one against the
        /// other, so each keeps whatever Taken returns for its own input.
        /// </summary>
        private void SetGaugeMax(GaugeComponentViewModel gauge, string text)
        {
            gauge.MaxText = Taken(text);
        }

        private void SetGaugeUnit(GaugeComponentViewModel gauge, string text)
        {
            gauge.EngineeringUnit = text;
        }

        private void SetGaugeDecimals(GaugeComponentViewModel gauge, string value)
        {
            // Gauge decimals are stored as raw text, the same as SetValueDecimals does for the
            // value display.
            gauge.DecimalsText = value;
        }

        private void SetGaugeFormat(GaugeComponentViewModel gauge, ScalarDisplayFormat format)
        {
            gauge.Format = format;
        }

        private void SetGaugeDurationUnit(GaugeComponentViewModel gauge, DurationUnit unit)
        {
            gauge.DurationUnit = unit;
        }

        private void SetGaugeShowValue(GaugeComponentViewModel gauge, ChangeEventArgs e)
        {
            // Gives true only when the event carries a boolean true. A null or non-boolean value
            // gives false: a Value of true sets ShowValue to true, while a string "on" fails the
            // pattern and sets it to false.
            gauge.ShowValue = e.Value is bool shown && shown;
        }

        private void SetGaugeShowLabel(GaugeComponentViewModel gauge, ChangeEventArgs e)
        {
            // Applies the same rule to ShowLabel: only a boolean true in the event value turns it
            // on, and anything else, including null, turns it off.
            gauge.ShowLabel = e.Value is bool shown && shown;
        }
    
}
