/*
 * Builds, by hand with a RenderTreeBuilder, the editing controls for a gauge and for a KPI inside
 * the canvas property panel. Each control reads its starting value from the passed view model and
 * writes changes straight back to that same model through an EventCallback created on this
 * component, which re-renders the component after the handler runs. The gauge builder always emits
 * pointer, progress and accent controls. It then adds either a pair of theme colour pickers or a
 * colour-point address field, depending on the gauge's accent flags. The KPI builder emits only an
 * address field and a reading of that address.
 */
using System;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>The gauge's editable fields.</summary>
    private void BuildGaugeFields(RenderTreeBuilder builder, GaugeComponentViewModel gauge)
    {
        // Sequence numbers are fixed literals that the renderer's diff uses to match frames
        // between renders, so each one must stay unique and in source order; computing them or
        // reusing one would make Blazor pair up the wrong frames.
        builder.OpenElement(354, "label");
        builder.AddAttribute(355, "class", "edit-field");
        builder.AddContent(356, L["Prop_Pointer"].Value);
        // Item and value type are both GaugePointer, and the identity ValueSelector makes the
        // chosen item itself the bound value.
        builder.OpenComponent<ComboBox<GaugePointer, GaugePointer>>(358);
        builder.AddComponentParameter(359, "Items", GaugePointers);
        builder.AddComponentParameter(360, "DisplaySelector", new Func<GaugePointer, string>(PointerName));
        builder.AddComponentParameter(361, "ValueSelector", new Func<GaugePointer, GaugePointer>(p => p));
        builder.AddComponentParameter(362, "AriaLabel", L["Prop_Pointer"].Value);
        builder.AddComponentParameter(363, "Value", gauge.Pointer);
        builder.AddComponentParameter(364, "ValueChanged",
            EventCallback.Factory.Create<GaugePointer>(this, pointer => gauge.Pointer = pointer));
        // OptionMark is a template run once per option, drawing ChoiceMarkOf for that pointer
        // beside its entry.
        builder.AddAttribute(365, "OptionMark",
            (RenderFragment<GaugePointer>)(context => ChoiceMarkOf(context)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(369, "label");
        builder.AddAttribute(370, "class", "edit-field edit-toggle");
        builder.OpenElement(371, "input");
        builder.AddAttribute(372, "type", "checkbox");
        // Passing a bool for "checked" lets Blazor add or drop the attribute, so the box tracks
        // ShowProgress on each render.
        builder.AddAttribute(373, "checked", gauge.ShowProgress);
        builder.AddAttribute(374, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => gauge.ShowProgress = e.Value is true));
        builder.CloseElement();
        builder.OpenElement(376, "span");
        builder.AddContent(377, L["Prop_FillTheArcUpToTheReading"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(379, "label");
        builder.AddAttribute(380, "class", "edit-field");
        builder.AddContent(381, L["Prop_Accent"].Value);
        builder.OpenComponent<ComboBox<AccentSource, AccentSource>>(383);
        // Unlike the pointer list, the accent choices come from a static list on the view model
        // rather than from the panel.
        builder.AddComponentParameter(384, "Items", GaugeComponentViewModel.AccentSources);
        builder.AddComponentParameter(385, "DisplaySelector", new Func<AccentSource, string>(AccentName));
        builder.AddComponentParameter(386, "ValueSelector", new Func<AccentSource, AccentSource>(s => s));
        builder.AddComponentParameter(387, "AriaLabel", L["Prop_Accent"].Value);
        builder.AddComponentParameter(388, "Value", gauge.Accent);
        builder.AddComponentParameter(389, "ValueChanged",
            EventCallback.Factory.Create<AccentSource>(this, source => gauge.Accent = source));
        builder.CloseComponent();
        builder.CloseElement();

        // HasAccentColor is tested first, so a gauge reporting both flags only gets the colour
        // pickers; with neither flag, nothing follows the accent combo.
        if (gauge.HasAccentColor)
        {
            // Two pickers, one per theme, so the accent reads in both.
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "edit-color-pair");
            // Keying the pair on this revision makes the renderer discard and rebuild the whole
            // block whenever the value changes rather than patch it, so both inputs start again
            // from the model's colours instead of keeping what the browser last held.
            builder.SetKey(_gaugeAccentRevision);

            builder.OpenElement(392, "div");
            builder.AddAttribute(393, "class", "edit-color-row");
            builder.OpenElement(394, "span");
            builder.AddContent(395, L["Prop_Light"].Value);
            builder.CloseElement();
            builder.OpenElement(397, "input");
            builder.AddAttribute(398, "type", "color");
            builder.AddAttribute(399, "class", "edit-color-swatch");
            // The swatch and the hex box beside it show the same colour and both call
            // SetGaugeAccent with false, so an edit in either goes to the light accent.
            builder.AddAttribute(400, "value", gauge.AccentColorLight);
            builder.AddAttribute(401, "aria-label", L["Prop_AccentColorLightTheme"].Value);
            builder.AddAttribute(402, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetGaugeAccent(gauge, S(e), false)));
            builder.CloseElement();
            builder.OpenElement(404, "input");
            builder.AddAttribute(405, "class", "edit-color-hex mono");
            // Seven characters fits a hash plus six hex digits, the form in which an HTML colour
            // input reports its value.
            builder.AddAttribute(406, "maxlength", "7");
            builder.AddAttribute(407, "spellcheck", "false");
            builder.AddAttribute(408, "value", gauge.AccentColorLight);
            builder.AddAttribute(409, "aria-label", L["Prop_AccentColorHexLightTheme"].Value);
            builder.AddAttribute(410, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetGaugeAccent(gauge, S(e), false)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(412, "div");
            builder.AddAttribute(413, "class", "edit-color-row");
            builder.OpenElement(414, "span");
            builder.AddContent(415, L["Prop_Dark"].Value);
            builder.CloseElement();
            builder.OpenElement(417, "input");
            builder.AddAttribute(418, "type", "color");
            builder.AddAttribute(419, "class", "edit-color-swatch");
            builder.AddAttribute(420, "value", gauge.AccentColorDark);
            builder.AddAttribute(421, "aria-label", L["Prop_AccentColorDarkTheme"].Value);
            // The dark row mirrors the light one, passing true so SetGaugeAccent is told the edit
            // is for the dark colour.
            builder.AddAttribute(422, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetGaugeAccent(gauge, S(e), true)));
            builder.CloseElement();
            builder.OpenElement(424, "input");
            builder.AddAttribute(425, "class", "edit-color-hex mono");
            builder.AddAttribute(426, "maxlength", "7");
            builder.AddAttribute(427, "spellcheck", "false");
            builder.AddAttribute(428, "value", gauge.AccentColorDark);
            builder.AddAttribute(429, "aria-label", L["Prop_AccentColorHexDarkTheme"].Value);
            builder.AddAttribute(430, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetGaugeAccent(gauge, S(e), true)));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (gauge.HasAccentAddress)
        {
            // Sequence numbers in this branch carry on from the colour branch, so the two branches
            // keep distinct ranges.
            builder.OpenElement(431, "label");
            builder.AddAttribute(432, "class", "edit-field");
            builder.AddContent(433, L["Prop_ColorPoint"].Value);
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(435);
            // The colour point only offers colour addresses, and the reading below is told it
            // presents that same type, so the suggestion list and the preview agree on what the
            // point should hold.
            builder.AddComponentParameter(436, "Items", Suggest(ApplicationDataType.Color));
            // Editable is set here and in the KPI field but not on the pointer or accent combos.
            builder.AddComponentParameter(437, "Editable", true);
            builder.AddComponentParameter(438, "DisplaySelector", new Func<AddressSuggestion, string>(a => a.Address));
            // TValue is string, so the address text is both what is shown and what is bound, and
            // ValueChanged hands back a plain address.
            builder.AddComponentParameter(439, "ValueSelector", new Func<AddressSuggestion, string>(a => a.Address));
            builder.AddComponentParameter(440, "OptionGlyph",
                new Func<AddressSuggestion, string>(a => a.Glyph));
            builder.AddComponentParameter(441, "OptionTooltip",
                new Func<AddressSuggestion, string>(a => a.TypeName));
            // The same MaxOptions cap is passed to both address combos in this panel.
            builder.AddComponentParameter(442, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(443, "AriaLabel", L["Prop_ColorPoint"].Value);
            builder.AddComponentParameter(444, "Value", gauge.AccentAddress);
            builder.AddComponentParameter(445, "ValueChanged",
                EventCallback.Factory.Create<string>(this, a => gauge.AccentAddress = a));
            builder.CloseComponent();
            builder.CloseElement();

            // Its Address parameter is re-read from the model on each render, so a newly stored
            // AccentAddress reaches the reading on the re-render that follows ValueChanged.
            builder.OpenComponent<EditorAddressReading>(447);
            builder.AddComponentParameter(448, "Address", gauge.AccentAddress);
            builder.AddComponentParameter(449, "Presents", (ApplicationDataType?)ApplicationDataType.Color);
            // PaintsOnCanvas is set only for this reading; the KPI reading leaves it at its
            // default.
            builder.AddComponentParameter(450, "PaintsOnCanvas", true);
            builder.CloseComponent();
        }
    }

    /// <summary>The KPI's address field and the reading behind it.</summary>
    private void BuildKpiAddressFields(RenderTreeBuilder builder, KpiComponentViewModel kpi)
    {
        builder.OpenElement(461, "label");
        builder.AddAttribute(462, "class", "edit-field");
        builder.AddContent(463, L["Prop_Address"].Value);
        builder.OpenComponent<ComboBox<AddressSuggestion, string>>(465);
        // The KPI suggestion list is filtered to real addresses, unlike the gauge's colour point.
        builder.AddComponentParameter(466, "Items", Suggest(ApplicationDataType.Real));
        builder.AddComponentParameter(467, "Editable", true);
        builder.AddComponentParameter(468, "DisplaySelector", new Func<AddressSuggestion, string>(a => a.Address));
        builder.AddComponentParameter(469, "ValueSelector", new Func<AddressSuggestion, string>(a => a.Address));
        builder.AddComponentParameter(470, "OptionGlyph",
            new Func<AddressSuggestion, string>(a => a.Glyph));
        builder.AddComponentParameter(471, "OptionTooltip",
            new Func<AddressSuggestion, string>(a => a.TypeName));
        builder.AddComponentParameter(472, "MaxOptions", MaxAddressSuggestions);
        builder.AddComponentParameter(473, "AriaLabel", L["Prop_Address"].Value);
        builder.AddComponentParameter(474, "Value", kpi.Address);
        builder.AddComponentParameter(475, "ValueChanged",
            EventCallback.Factory.Create<string>(this, a => kpi.Address = a));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<EditorAddressReading>(477);
        // No Presents or PaintsOnCanvas is passed, so this reading gets EditorAddressReading's
        // defaults for both, unlike the gauge's colour-point reading.
        builder.AddComponentParameter(478, "Address", kpi.Address);
        builder.CloseComponent();
    }
}
