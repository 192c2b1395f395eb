/*
 * Builds the property-editor markup for one line-chart plot and for every slot a symbol declares,
 * through Blazor RenderTreeBuilder calls. Each field shows a value read from the view model and,
 * on change, hands the new text or value back to that view model's setter. In the slot rows, the
 * symbol's per-slot choice between address and fixed value decides which single editor appears.
 * Event handlers come from small factory methods that capture the slot or row when rendering. They
 * resolve the edited symbol through Editor only when they run, so each change acts on the panel's
 * current Vm.
 */
using System.Globalization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel
{
    /// <summary>
    /// Returns a fragment that renders three edit-row divs for the plot index `plot`: name and
    /// unit, then ticks, height and axis side, then minimum and maximum. Every read and setter call
    /// receives the same index, so the fields always address the same plot of `chart`.
    /// </summary>
    private RenderFragment PlotFields(LineChartComponentViewModel chart, int plot) => builder =>
    {
        // The integer on each builder call is a Blazor sequence number. It must stay constant per
        // call site so the renderer's diff can match frames between renders, so renumbering or
        // reordering calls changes how updates are applied.
        builder.OpenElement(2268, "div");
        builder.AddAttribute(2269, "class", "edit-row");

        builder.OpenElement(2270, "label");
        builder.AddAttribute(2271, "class", "edit-field");
        builder.AddContent(2272, L["Prop_Name"].Value);
        builder.AddMarkupContent(2273, "\r\n                            ");
        builder.OpenComponent<TextField>(2274);
        builder.AddComponentParameter(2275, "Value", chart.PlotLabel(plot));
        builder.AddComponentParameter(2276, "AriaLabel", L["Prop_PlotName"].Value);
        // Name and unit edits go through TextField's ValueChanged callback straight into the
        // chart's per-plot setters. Because the receiver is this panel, the panel re-renders after
        // each edit.
        builder.AddComponentParameter(2277, "ValueChanged", EventCallback.Factory.Create<string>(this, text => chart.SetPlotLabel(plot, text)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(2278, "\r\n                        ");

        builder.OpenElement(2279, "label");
        builder.AddAttribute(2280, "class", "edit-field");
        builder.AddContent(2281, L["Prop_Unit"].Value);
        builder.AddMarkupContent(2282, "\r\n                            ");
        builder.OpenComponent<TextField>(2283);
        builder.AddComponentParameter(2284, "Value", chart.PlotUnit(plot));
        builder.AddComponentParameter(2285, "AriaLabel", L["Prop_PlotUnit"].Value);
        builder.AddComponentParameter(2286, "ValueChanged", EventCallback.Factory.Create<string>(this, text => chart.SetPlotUnit(plot, text)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(2287, "\r\n                    ");

        // The second row holds the tick count, the plot height and the side of the chart the plot
        // is drawn on.
        builder.OpenElement(2288, "div");
        builder.AddAttribute(2289, "class", "edit-row");

        builder.OpenElement(2290, "label");
        builder.AddAttribute(2291, "class", "edit-field");
        builder.AddContent(2292, L["Prop_Ticks"].Value);
        builder.AddMarkupContent(2293, "\r\n                            ");
        // A number input gets its value formatted with the invariant culture. This means a decimal
        // separator appears as a point whatever the user's culture is, which matches what browser
        // number fields accept.
        builder.OpenElement(2294, "input");
        builder.AddAttribute(2295, "type", "number");
        // The placeholder shows only while the field is empty, so a blank tick count displays the
        // localized automatic hint.
        builder.AddAttribute(2296, "placeholder", L["Prop_Auto"].Value);
        builder.AddAttribute(2297, "aria-label", L["Prop_PlotTicks"].Value);
        builder.AddAttribute(2298, "value", BindConverter.FormatValue(chart.PlotTicksText(plot), CultureInfo.InvariantCulture));
        // The binder passes the raw string from the change event to SetPlotTicksText after S. The
        // current ticks text is handed in as the existing value.
        builder.AddAttribute(2299, "onchange", EventCallback.Factory.CreateBinder(this, (string text) => chart.SetPlotTicksText(plot, S(text)), chart.PlotTicksText(plot), CultureInfo.InvariantCulture));
        // This marks "value" as the attribute the onchange event updates. The renderer then treats
        // the browser's typed text as the current value and does not fight the user's edit between
        // renders.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(2300, "\r\n                        ");

        builder.OpenElement(2301, "label");
        builder.AddAttribute(2302, "class", "edit-field");
        builder.AddContent(2303, L["Prop_Height"].Value);
        builder.AddMarkupContent(2304, "\r\n                            ");
        builder.OpenElement(2305, "input");
        // Height, minimum and maximum are plain text inputs with a decimal keyboard hint rather
        // than number inputs. Their text is shown through Shown and committed through Taken
        // instead of the invariant-culture formatting used for ticks.
        builder.AddAttribute(2306, "inputmode", "decimal");
        builder.AddAttribute(2307, "aria-label", L["Prop_PlotHeight"].Value);
        builder.AddAttribute(2308, "value", BindConverter.FormatValue(Shown(chart.PlotHeightText(plot))));
        builder.AddAttribute(2309, "onchange", EventCallback.Factory.CreateBinder(this, (string text) => chart.SetPlotHeightText(plot, Taken(text)), Shown(chart.PlotHeightText(plot))));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(2310, "\r\n                        ");

        builder.OpenElement(2311, "label");
        builder.AddAttribute(2312, "class", "edit-field");
        builder.AddContent(2313, L["Prop_DrawnOnThe"].Value);
        builder.AddMarkupContent(2314, "\r\n                            ");
        // The axis-side picker lists the static LineChartComponentViewModel.AxisSides and labels
        // each entry with AxisSideName.
        builder.OpenComponent<ComboBox<ChartAxisSide, ChartAxisSide>>(2315);
        builder.AddComponentParameter(2316, "Items", LineChartComponentViewModel.AxisSides);
        builder.AddComponentParameter(2317, "DisplaySelector", new Func<ChartAxisSide, string>(AxisSideName));
        // The identity selector makes the ComboBox value the ChartAxisSide itself, so ValueChanged
        // hands SetPlotSide the enum directly.
        builder.AddComponentParameter(2318, "ValueSelector", new Func<ChartAxisSide, ChartAxisSide>(side => side));
        builder.AddComponentParameter(2319, "Value", chart.PlotSide(plot));
        builder.AddComponentParameter(2320, "ValueChanged", EventCallback.Factory.Create<ChartAxisSide>(this, v => chart.SetPlotSide(plot, v)));
        builder.AddComponentParameter(2321, "AriaLabel", L["Prop_DrawnOnThe"].Value);
        // OptionMark is a per-option render fragment. For each side in the list, ChoiceMarkOf
        // supplies the markup drawn beside that option.
        builder.AddAttribute(2322, "OptionMark", new RenderFragment<ChartAxisSide>(side => ChoiceMarkOf(side)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(2325, "\r\n                    ");

        // The third row holds the plot's minimum and maximum. Each shows the automatic placeholder
        // while empty and follows the same Shown/Taken path as height.
        builder.OpenElement(2326, "div");
        builder.AddAttribute(2327, "class", "edit-row");

        builder.OpenElement(2328, "label");
        builder.AddAttribute(2329, "class", "edit-field");
        builder.AddContent(2330, L["Prop_Min"].Value);
        builder.AddMarkupContent(2331, "\r\n                            ");
        builder.OpenElement(2332, "input");
        builder.AddAttribute(2333, "inputmode", "decimal");
        builder.AddAttribute(2334, "placeholder", L["Prop_Auto"].Value);
        builder.AddAttribute(2335, "aria-label", L["Prop_PlotMinimum"].Value);
        builder.AddAttribute(2336, "value", BindConverter.FormatValue(Shown(chart.PlotMinText(plot))));
        builder.AddAttribute(2337, "onchange", EventCallback.Factory.CreateBinder(this, (string text) => chart.SetPlotMinText(plot, Taken(text)), Shown(chart.PlotMinText(plot))));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(2338, "\r\n                        ");

        builder.OpenElement(2339, "label");
        builder.AddAttribute(2340, "class", "edit-field");
        builder.AddContent(2341, L["Prop_Max"].Value);
        builder.AddMarkupContent(2342, "\r\n                            ");
        builder.OpenElement(2343, "input");
        builder.AddAttribute(2344, "inputmode", "decimal");
        builder.AddAttribute(2345, "placeholder", L["Prop_Auto"].Value);
        builder.AddAttribute(2346, "aria-label", L["Prop_PlotMaximum"].Value);
        builder.AddAttribute(2347, "value", BindConverter.FormatValue(Shown(chart.PlotMaxText(plot))));
        builder.AddAttribute(2348, "onchange", EventCallback.Factory.CreateBinder(this, (string text) => chart.SetPlotMaxText(plot, Taken(text)), Shown(chart.PlotMaxText(plot))));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// One row per slot the symbol's drawing declares: the source buttons, then the fixed value
    /// editor of the slot's value type or the address box, and the slot's rejection reason.
    /// </summary>
    private void RenderSymbolSlots(RenderTreeBuilder builder, SymbolComponentViewModel symbol)
    {
        // With no slots the hint is rendered, and the loop below then runs zero times. So an empty
        // symbol shows only the hint and no slot rows.
        if (symbol.AssetSlots.Count == 0)
        {
            builder.OpenElement(2806, "div");
            builder.AddAttribute(2807, "class", "edit-hint");
            builder.AddContent(2808, L["Prop_ThisSymbolDeclaresNoDynamicInputs"].Value);
            builder.CloseElement();
        }

        // Each slot produces one edit-field div containing a head, the source toggle, exactly one
        // editor and an optional error. The outer div is closed at the loop's end.
        foreach (var slot in symbol.AssetSlots)
        {
            // The value type selects both the fixed-value editor and the address suggestions.
            var want = SymbolSlotContract.ValueType(slot.Kind);
            // `fixedSelected` is read once per slot and drives both toggle buttons and the editor
            // branch. This keeps the highlighted button and the visible editor consistent within a
            // render.
            var fixedSelected = symbol.UsesFixedValue(slot.Name);
            builder.OpenElement(2814, "div");
            builder.AddAttribute(2815, "class", "edit-field symbol-slot");
            builder.OpenElement(2817, "div");
            builder.AddAttribute(2818, "class", "symbol-slot-head");
            builder.OpenElement(2820, "span");
            builder.AddAttribute(2821, "class", "symbol-slot-name");
            // The tooltip joins the slot's element id and its effect name with a middle dot. The
            // visible text is only the slot name.
            builder.AddAttribute(2822, "title", slot.ElementId + " · " + EffectName(slot.Kind));
            builder.AddContent(2823, slot.Name);
            builder.CloseElement();
            builder.OpenElement(2825, "span");
            builder.AddAttribute(2826, "class", "symbol-slot-expects");
            // The "expects" text comes from the slot contract. It uses the panel's Words,
            // Vocabulary and Separator, and is reused as the placeholder of the real-number
            // editor.
            builder.AddContent(2827, SymbolSlotContract.Describe(slot, Words, Vocabulary, Separator));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(2831, "div");
            builder.AddAttribute(2832, "class", "symbol-slot-source");
            builder.AddAttribute(2833, "role", "group");
            builder.AddAttribute(2834, "aria-label", L["Prop_SlotSource", slot.Name].Value);
            builder.OpenElement(2836, "button");
            builder.AddAttribute(2837, "type", "button");
            // Concatenating null adds nothing, so exactly one of the two buttons carries "
            // is-selected". For example, with fixedSelected true this button's class is "ui-btn
            // ui-btn-default" and the next one's is "ui-btn ui-btn-default is-selected".
            // aria-pressed follows the same choice.
            builder.AddAttribute(2838, "class", "ui-btn ui-btn-default" + (fixedSelected ? null : " is-selected"));
            builder.AddAttribute(2839, "aria-pressed", fixedSelected ? "false" : "true");
            // Clicking a source button only switches the slot's source through SelectSlotAddress
            // or SelectSlotFixedValue. The editor shown below changes on the re-render that
            // follows.
            builder.AddAttribute(2840, "onclick", EventCallback.Factory.Create(this, SlotAddressSelected(slot)));
            builder.AddContent(2841, L["Prop_Address"].Value);
            builder.CloseElement();
            builder.OpenElement(2843, "button");
            builder.AddAttribute(2844, "type", "button");
            builder.AddAttribute(2845, "class", "ui-btn ui-btn-default" + (fixedSelected ? " is-selected" : null));
            builder.AddAttribute(2846, "aria-pressed", fixedSelected ? "true" : "false");
            builder.AddAttribute(2847, "onclick", EventCallback.Factory.Create(this, SlotFixedValueSelected(slot)));
            builder.AddContent(2848, L["Prop_FixedValue"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // The branches are checked in order, so the fixed-value editor is chosen by the wanted
            // type: Bool, then Color, then Real, and any other type gets a plain text input. When
            // the address source is active, the address picker is used regardless of type.
            if (fixedSelected && want == ApplicationDataType.Bool)
            {
                builder.OpenComponent<Switch>(2852);
                // The stored constant is text. IsOn turns it into the switch state, and
                // BooleanText turns that state into the label, so the label and the switch come
                // from the same constant.
                builder.AddComponentParameter(2853, "Value", IsOn(ConstantText(symbol, slot)));
                builder.AddComponentParameter(2854, "AriaLabel", slot.Name);
                builder.AddComponentParameter(2855, "Label", BooleanText(IsOn(ConstantText(symbol, slot))));
                // Toggling commits BooleanText(on), which writes the constant back as text through
                // CommitConstant like the other fixed editors.
                builder.AddComponentParameter(2856, "ValueChanged", EventCallback.Factory.Create(this, ConstantToggled(slot)));
                builder.CloseComponent();
            }
            else if (fixedSelected && want == ApplicationDataType.Color)
            {
                // Editable, so a hex outside the named list can be entered; it commits on blur.
                builder.OpenComponent<ComboBox<NamedColor, string>>(2859);
                // The options are SymbolComponentViewModel.ConstantColors. Each is shown through
                // ConstantColorLabel and committed as its Hex string, so the slot's value is
                // always text.
                builder.AddComponentParameter(2860, "Items", SymbolComponentViewModel.ConstantColors);
                builder.AddComponentParameter(2861, "Editable", true);
                builder.AddComponentParameter(2862, "DisplaySelector", new Func<NamedColor, string>(ConstantColorLabel));
                builder.AddComponentParameter(2863, "ValueSelector", new Func<NamedColor, string>(color => color.Hex));
                builder.AddComponentParameter(2864, "Placeholder", "#RRGGBB");
                builder.AddComponentParameter(2865, "CommitOnBlur", true);
                builder.AddComponentParameter(2866, "AriaLabel", L["Prop_SlotValue", slot.Name].Value);
                builder.AddComponentParameter(2867, "Value", ConstantText(symbol, slot));
                builder.AddComponentParameter(2868, "ValueChanged", EventCallback.Factory.Create(this, ConstantEntered(slot)));
                builder.CloseComponent();
            }
            else if (fixedSelected && want == ApplicationDataType.Real)
            {
                // min and max only hint the browser; the text still commits through Taken.
                builder.OpenElement(2871, "input");
                builder.AddAttribute(2872, "inputmode", "decimal");
                // RangeMin and RangeMax take the bounds from the slot. They go only into
                // attributes, not into the commit path.
                builder.AddAttribute(2873, "min", RangeMin(slot));
                builder.AddAttribute(2874, "max", RangeMax(slot));
                builder.AddAttribute(2875, "aria-label", L["Prop_SlotValue", slot.Name].Value);
                builder.AddAttribute(2876, "placeholder", SymbolSlotContract.Describe(slot, Words, Vocabulary, Separator));
                builder.AddAttribute(2877, "value", Shown(ConstantText(symbol, slot)));
                // This is a plain onchange handler rather than a binder, with no updates-attribute
                // marker. The committed text comes from the event args through S and then Taken.
                builder.AddAttribute(2878, "onchange", EventCallback.Factory.Create(this, ConstantTakenChanged(slot)));
                builder.CloseElement();
            }
            else if (fixedSelected)
            {
                // Any fixed-value type other than Bool, Color or Real uses this free-text input.
                // Its change event args pass through S and are committed unchanged.
                builder.OpenElement(2881, "input");
                builder.AddAttribute(2882, "aria-label", L["Prop_SlotValue", slot.Name].Value);
                builder.AddAttribute(2883, "placeholder", L["Prop_Text2"].Value);
                builder.AddAttribute(2884, "value", ConstantText(symbol, slot));
                builder.AddAttribute(2885, "onchange", EventCallback.Factory.Create(this, ConstantChanged(slot)));
                builder.CloseElement();
            }
            else
            {
                // Editable, so an address not in the suggestions still commits on blur.
                builder.OpenComponent<ComboBox<AddressSuggestion, string>>(2888);
                // Suggest(want) filters the address suggestions by the slot's value type.
                // MaxOptions caps how many of them the list shows.
                builder.AddComponentParameter(2889, "Items", Suggest(want));
                builder.AddComponentParameter(2890, "Editable", true);
                builder.AddComponentParameter(2891, "DisplaySelector", new Func<AddressSuggestion, string>(a => a.Address));
                builder.AddComponentParameter(2892, "ValueSelector", new Func<AddressSuggestion, string>(a => a.Address));
                // Each suggestion shows its glyph beside the address and its type name as a
                // tooltip. Both display and value are the address string itself.
                builder.AddComponentParameter(2893, "OptionGlyph", new Func<AddressSuggestion, string>(a => a.Glyph));
                builder.AddComponentParameter(2894, "OptionTooltip", new Func<AddressSuggestion, string>(a => a.TypeName));
                builder.AddComponentParameter(2895, "MaxOptions", MaxAddressSuggestions);
                builder.AddComponentParameter(2896, "AriaLabel", L["Prop_SlotAddress", slot.Name].Value);
                builder.AddComponentParameter(2897, "Placeholder", L["Prop_Address2"].Value);
                builder.AddComponentParameter(2898, "CommitOnBlur", true);
                // The address is read twice from the symbol, once for the picker and once for
                // EditorAddressReading, so both show the same stored address in a render.
                builder.AddComponentParameter(2899, "Value", symbol.GetSlotAddress(slot.Name));
                builder.AddComponentParameter(2900, "ValueChanged", EventCallback.Factory.Create(this, SlotAddressChanged(slot)));
                builder.CloseComponent();
                builder.OpenComponent<EditorAddressReading>(2902);
                builder.AddComponentParameter(2903, "Address", symbol.GetSlotAddress(slot.Name));
                // The wanted type is cast to the nullable form the EditorAddressReading parameter
                // takes.
                builder.AddComponentParameter(2904, "Presents", (ApplicationDataType?)want);
                builder.CloseComponent();
                // The extra hint appears only for slots IsDirectColorSlot accepts, and only while
                // the address source is active.
                if (IsDirectColorSlot(slot))
                {
                    builder.OpenElement(2907, "span");
                    builder.AddAttribute(2908, "class", "edit-hint");
                    builder.AddContent(2909, L["Prop_BindAnAssetsColorsAddressOrAColorOutputVaria"].Value);
                    builder.CloseElement();
                }
            }

            // The slot's rejection reason shows whichever source is active.
            if (_constantErrors.TryGetValue(slot.Name, out var constantError))
            {
                // Errors are keyed by slot name in _constantErrors, so a slot with no entry
                // renders nothing here. The alert role has assistive technology announce the
                // message when it appears.
                builder.OpenElement(2914, "div");
                builder.AddAttribute(2915, "class", "editor-field-error");
                builder.AddAttribute(2916, "role", "alert");
                builder.AddContent(2917, constantError);
                builder.CloseElement();
            }

            // This closes the slot's outer div opened at the top of the loop. It must match that
            // open so the next slot starts as a sibling.
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Static factories capture the gauge and preset, or the icon and glyph, when rendering. The
    /// returned action applies them when a button invokes it.
    /// </summary>
    private static Action PresetAction(GaugeComponentViewModel gauge, GaugePreset preset) => () => gauge.ApplyPreset(preset);

    private static Action GlyphAction(IconComponentViewModel icon, FluentIconGlyph g) => () => SetGlyph(icon, g.Glyph);

    /// <summary>The symbol whose slots this panel edits.</summary>
    private SymbolComponentViewModel Editor => (SymbolComponentViewModel)Vm!;

    /// <summary>
    /// These factories capture the slot when rendering but read Editor when invoked. The cast from
    /// Vm therefore happens at event time, and a Vm of another type makes that cast throw inside
    /// the handler.
    /// </summary>
    private Action SlotAddressSelected(SymbolBinding slot) => () => SelectSlotAddress(Editor, slot);

    private Action SlotFixedValueSelected(SymbolBinding slot) => () => SelectSlotFixedValue(Editor, slot);

    /// <summary>
    /// Every fixed-value path ends in CommitConstant with a string. Booleans arrive as
    /// BooleanText(on), colors and combo entries arrive as given, and real and text inputs arrive
    /// from the event args through S.
    /// </summary>
    private Action<bool> ConstantToggled(SymbolBinding slot) => on => CommitConstant(Editor, slot, BooleanText(on));

    private Action<string> ConstantEntered(SymbolBinding slot) => value => CommitConstant(Editor, slot, value);

    /// <summary>
    /// Only the real-number editor adds Taken on top of S before committing.
    /// </summary>
    private Action<ChangeEventArgs> ConstantTakenChanged(SymbolBinding slot) => e => CommitConstant(Editor, slot, Taken(S(e)));

    private Action<ChangeEventArgs> ConstantChanged(SymbolBinding slot) => e => CommitConstant(Editor, slot, S(e));

    /// <summary>
    /// Address changes go straight to SetSlotAddress under the slot's name, bypassing
    /// CommitConstant and therefore not touching the constant path.
    /// </summary>
    private Action<string> SlotAddressChanged(SymbolBinding slot) => address => Editor.SetSlotAddress(slot.Name, address);

    /// <summary>
    /// This factory captures the configuration definition and, on change, passes the new value to
    /// SetTypeConfiguration under that definition's Id.
    /// </summary>
    private Action<string> TypeConfigurationChanged(SymbolTypeConfigurationDefinition configuration) => value => Editor.SetTypeConfiguration(configuration.Id, value);

    /// <summary>
    /// This factory captures the LED symbol and the state row, and removing happens through
    /// RemoveState when the action is invoked.
    /// </summary>
    private Action StateRemoved(LedComponentViewModel symbol, LedStateRowViewModel row) => () => RemoveState(symbol, row);
}
