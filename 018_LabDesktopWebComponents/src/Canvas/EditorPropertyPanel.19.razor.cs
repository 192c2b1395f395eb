using System.Globalization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel
{
    /// <summary>
    /// The sequence numbers in this fragment must stay fixed literals that only increase in source
    /// order. Blazor's diff matches frames by these numbers, so computing them or reusing one
    /// within the fragment makes it patch the wrong element.
    /// </summary>
    private RenderFragment PlotFields(LineChartComponentViewModel chart, int plot) => builder =>
    {
        builder.OpenElement(2268, "div");
        builder.AddAttribute(2269, "class", "edit-row");

        builder.OpenElement(2270, "label");
        builder.AddAttribute(2271, "class", "edit-field");
        builder.AddContent(2272, L["Prop_Name"].Value);
        builder.AddMarkupContent(2273, "\r\n                            ");
        builder.OpenComponent<TextField>(2274);
        builder.AddComponentParameter(2275, "Value", chart.PlotLabel(plot));
        builder.AddComponentParameter(2276, "AriaLabel", L["Prop_PlotName"].Value);
        // The callback captures the plot index, so each text field writes only to its own plot.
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

        builder.OpenElement(2288, "div");
        builder.AddAttribute(2289, "class", "edit-row");

        builder.OpenElement(2290, "label");
        builder.AddAttribute(2291, "class", "edit-field");
        builder.AddContent(2292, L["Prop_Ticks"].Value);
        builder.AddMarkupContent(2293, "\r\n                            ");
        builder.OpenElement(2294, "input");
        builder.AddAttribute(2295, "type", "number");
        builder.AddAttribute(2296, "placeholder", L["Prop_Auto"].Value);
        builder.AddAttribute(2297, "aria-label", L["Prop_PlotTicks"].Value);
        // Ticks are formatted and parsed with the invariant culture, so the stored text is the
        // same whatever locale the browser uses.
        builder.AddAttribute(2298, "value", BindConverter.FormatValue(chart.PlotTicksText(plot), CultureInfo.InvariantCulture));
        // The text passes through S before it is stored. The value returned by PlotTicksText is
        // handed to the binder as the current value.
        builder.AddAttribute(2299, "onchange", EventCallback.Factory.CreateBinder(this, (string text) => chart.SetPlotTicksText(plot, S(text)), chart.PlotTicksText(plot), CultureInfo.InvariantCulture));
        // Marks "value" as the attribute this onchange handler updates, so the renderer keeps the
        // element's value in step when the bound text changes.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(2300, "\r\n                        ");

        builder.OpenElement(2301, "label");
        builder.AddAttribute(2302, "class", "edit-field");
        builder.AddContent(2303, L["Prop_Height"].Value);
        builder.AddMarkupContent(2304, "\r\n                            ");
        builder.OpenElement(2305, "input");
        builder.AddAttribute(2306, "inputmode", "decimal");
        builder.AddAttribute(2307, "aria-label", L["Prop_PlotHeight"].Value);
        // Height, min and max are shown through Shown and read back through Taken. This keeps what
        // the user sees separate from the stored text, so the two helpers must stay inverse of
        // each other.
        builder.AddAttribute(2308, "value", BindConverter.FormatValue(Shown(chart.PlotHeightText(plot))));
        // Unlike ticks, this binder passes no culture, so it formats and parses with the current
        // culture.
        builder.AddAttribute(2309, "onchange", EventCallback.Factory.CreateBinder(this, (string text) => chart.SetPlotHeightText(plot, Taken(text)), Shown(chart.PlotHeightText(plot))));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(2310, "\r\n                        ");

        builder.OpenElement(2311, "label");
        builder.AddAttribute(2312, "class", "edit-field");
        builder.AddContent(2313, L["Prop_DrawnOnThe"].Value);
        builder.AddMarkupContent(2314, "\r\n                            ");
        // The item type and value type are both ChartAxisSide, so ValueSelector is the identity
        // and the selected item is stored directly.
        builder.OpenComponent<ComboBox<ChartAxisSide, ChartAxisSide>>(2315);
        builder.AddComponentParameter(2316, "Items", LineChartComponentViewModel.AxisSides);
        builder.AddComponentParameter(2317, "DisplaySelector", new Func<ChartAxisSide, string>(AxisSideName));
        builder.AddComponentParameter(2318, "ValueSelector", new Func<ChartAxisSide, ChartAxisSide>(side => side));
        builder.AddComponentParameter(2319, "Value", chart.PlotSide(plot));
        builder.AddComponentParameter(2320, "ValueChanged", EventCallback.Factory.Create<ChartAxisSide>(this, v => chart.SetPlotSide(plot, v)));
        builder.AddComponentParameter(2321, "AriaLabel", L["Prop_DrawnOnThe"].Value);
        // OptionMark is added with AddAttribute rather than AddComponentParameter, as a template
        // that draws a preview for each side option.
        builder.AddAttribute(2322, "OptionMark", new RenderFragment<ChartAxisSide>(side => ChoiceMarkOf(side)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(2325, "\r\n                    ");

        builder.OpenElement(2326, "div");
        builder.AddAttribute(2327, "class", "edit-row");

        builder.OpenElement(2328, "label");
        builder.AddAttribute(2329, "class", "edit-field");
        builder.AddContent(2330, L["Prop_Min"].Value);
        builder.AddMarkupContent(2331, "\r\n                            ");
        builder.OpenElement(2332, "input");
        builder.AddAttribute(2333, "inputmode", "decimal");
        // An empty min or max shows the "auto" placeholder. Leaving either one blank means that
        // bound is not fixed.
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
    /// Each factory below returns a closure over its arguments so that a button in a list acts on
    /// its own gauge, preset, glyph or row, not on the last value the loop reached.
    /// </summary>
    private static Action PresetAction(GaugeComponentViewModel gauge, GaugePreset preset) => () => gauge.ApplyPreset(preset);

    private static Action GlyphAction(IconComponentViewModel icon, FluentIconGlyph g) => () => SetGlyph(icon, g.Glyph);

    /// <summary>The symbol whose slots this panel edits.</summary>
    private SymbolComponentViewModel Editor => (SymbolComponentViewModel)Vm!;

    /// <summary>
    /// These closures read Editor when they run, not when they are created, so they act on whatever
    /// editor is current at the time of the click.
    /// </summary>
    private Action SlotAddressSelected(SymbolBinding slot) => () => SelectSlotAddress(Editor, slot);

    private Action SlotFixedValueSelected(SymbolBinding slot) => () => SelectSlotFixedValue(Editor, slot);

    /// <summary>
    /// Converts the checkbox state to text with BooleanText, so boolean constants are stored in the
    /// same text form as the other constant inputs.
    /// </summary>
    private Action<bool> ConstantToggled(SymbolBinding slot) => on => CommitConstant(Editor, slot, BooleanText(on));

    private Action<string> ConstantEntered(SymbolBinding slot) => value => CommitConstant(Editor, slot, value);

    /// <summary>
    /// Runs the same Taken conversion as the decimal fields before committing. ConstantChanged
    /// commits the raw text as it is.
    /// </summary>
    private Action<ChangeEventArgs> ConstantTakenChanged(SymbolBinding slot) => e => CommitConstant(Editor, slot, Taken(S(e)));

    private Action<ChangeEventArgs> ConstantChanged(SymbolBinding slot) => e => CommitConstant(Editor, slot, S(e));

    private Action<string> SlotAddressChanged(SymbolBinding slot) => address => Editor.SetSlotAddress(slot.Name, address);

    private Action<string> TypeConfigurationChanged(SymbolTypeConfigurationDefinition configuration) => value => Editor.SetTypeConfiguration(configuration.Id, value);

    private Action StateRemoved(LedComponentViewModel symbol, LedStateRowViewModel row) => () => RemoveState(symbol, row);
}
