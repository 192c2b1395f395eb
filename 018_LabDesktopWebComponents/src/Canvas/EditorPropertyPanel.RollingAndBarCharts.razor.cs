/*
 * Builds the property-panel controls for two chart kinds by writing render tree frames directly.
 * One method covers a line chart's rolling window, sampling and retention; the other covers a bar
 * chart's layout toggles, value-axis limits and legend placement. Each method binds its controls
 * straight to the chart's view model, so an edit changes that model and the panel's next render
 * reads the new state back. Fields that only matter for some settings are emitted only when a view
 * model flag asks for them, so they appear or vanish after the edit that flips the flag.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Lays out the line chart's window and retention controls from the view model passed in. The
    /// integer given with each frame is its sequence number; the renderer diffs by these, so each
    /// must stay fixed and distinct within this method. A frame inside a conditional branch keeps
    /// its number whether or not that branch runs on a given render.
    /// </summary>
    private void RenderRollingWindowChart(RenderTreeBuilder __builder, LineChartComponentViewModel lineChart)
    {
        // This row is closed only after the optional window-length field, so that field sits
        // beside the mode box rather than on its own line.
        __builder.OpenElement(2376, "div");
        __builder.AddAttribute(2377, "class", "edit-row");
        __builder.OpenElement(2378, "label");
        __builder.AddAttribute(2379, "class", "edit-field");
        __builder.AddContent(2380, L["Prop_Show"]);
        __builder.AddMarkupContent(2381, "\r\n                    ");
        // Both type arguments are the same and the value selector is the identity, so the chosen
        // ChartWindowMode itself is the bound value.
        __builder.OpenComponent<ComboBox<ChartWindowMode, ChartWindowMode>>(2382);
        __builder.AddComponentParameter(2383, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<ChartWindowMode>>(LineChartComponentViewModel.WindowModes));
        __builder.AddComponentParameter(2384, "DisplaySelector", new Func<ChartWindowMode, string>(WindowModeName));
        __builder.AddComponentParameter(2385, "ValueSelector", (Func<ChartWindowMode, ChartWindowMode>)((x) => x));
        // The same label key also serves as the box's accessible name two parameters below.
        __builder.AddComponentParameter(2386, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ChartWindowMode>(lineChart.WindowMode));
        // The callback is created with this component as its receiver, so the panel re-renders
        // after the mode is written; that re-render is what lets RollsTheWindow show or hide the
        // seconds field.
        __builder.AddComponentParameter(2387, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ChartWindowMode>>(EventCallback.Factory.Create<ChartWindowMode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => lineChart.WindowMode = __value, lineChart.WindowMode))));
        __builder.AddComponentParameter(2388, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Prop_Show"]));
        // Each list entry is drawn as a mark followed by its name.
        __builder.AddAttribute(2389, "OptionMark", (RenderFragment<ChartWindowMode>)((mode) => (__builder3) =>
        {
            // Frames inside this fragment are numbered within its own builder, so they can start
            // low without clashing with the outer numbers.
            __builder3.OpenComponent<ChoiceMark>(3);
            // Only Rolling gets the drawn-window mark. Every other mode gets the live-readings mark,
            // so a new mode will fall into the second group unless it is added here.
            __builder3.AddComponentParameter(4, "Option", mode == ChartWindowMode.Rolling ? ChoiceSwitchMark.ShowADrawnWindow : ChoiceSwitchMark.ShowTheLiveReadingsOnTheirOwn);
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(5, "\r\n                    ");
            __builder3.OpenElement(6, "span");
            // The option row shows the same WindowModeName text as the box.
            __builder3.AddContent(7, WindowModeName(mode));
            __builder3.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();

        // Read after the mode box is written, so the field follows whatever mode the view model
        // holds at this render.
        if (lineChart.RollsTheWindow)
        {
            __builder.OpenElement(2392, "label");
            __builder.AddAttribute(2393, "class", "edit-field");
            __builder.AddContent(2394, L["Prop_WindowS"]);
            __builder.AddMarkupContent(2395, "\r\n                        ");
            __builder.OpenElement(2396, "input");
            // The window length travels as raw text in both directions; no number is parsed here.
            __builder.AddAttribute(2397, "value", BindConverter.FormatValue(lineChart.WindowSecondsText, null));
            // The binder fires on the input's change event, so the text is stored when the edit is
            // committed, not on each keystroke.
            __builder.AddAttribute(2398, "onchange", EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => lineChart.WindowSecondsText = __value, lineChart.WindowSecondsText), lineChart.WindowSecondsText, null));
            // Tells the renderer the browser changes this value itself. If the property later
            // returns text other than what was typed, the next render puts that stored text back
            // into the box.
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(2399, "\r\n            ");
        // The sampling interval is always shown, outside the window row, whatever the window mode.
        __builder.OpenElement(2400, "label");
        __builder.AddAttribute(2401, "class", "edit-field");
        __builder.AddContent(2402, L["Prop_SampleEveryMs"]);
        __builder.AddMarkupContent(2403, "\r\n                ");
        __builder.OpenElement(2404, "input");
        __builder.AddAttribute(2405, "value", BindConverter.FormatValue(lineChart.SampleIntervalText, null));
        __builder.AddAttribute(2406, "onchange", EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => lineChart.SampleIntervalText = __value, lineChart.SampleIntervalText), lineChart.SampleIntervalText, null));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(2407, "\r\n            ");
        __builder.OpenElement(2408, "label");
        __builder.AddAttribute(2409, "class", "edit-field");
        __builder.AddContent(2410, L["Prop_Keep"]);
        __builder.AddMarkupContent(2411, "\r\n                ");
        // Same binding pattern as the window box, but no OptionMark is passed, so entries get no
        // mark fragment from this panel.
        __builder.OpenComponent<ComboBox<SampleRetentionMode, SampleRetentionMode>>(2412);
        __builder.AddComponentParameter(2413, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<SampleRetentionMode>>(LineChartComponentViewModel.RetentionModes));
        __builder.AddComponentParameter(2414, "DisplaySelector", new Func<SampleRetentionMode, string>(RetentionModeName));
        __builder.AddComponentParameter(2415, "ValueSelector", (Func<SampleRetentionMode, SampleRetentionMode>)((x) => x));
        __builder.AddComponentParameter(2416, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<SampleRetentionMode>(lineChart.RetentionMode));
        // Writing the retention mode re-renders the panel, which decides below which of the two
        // count fields, if any, appears.
        __builder.AddComponentParameter(2417, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<SampleRetentionMode>>(EventCallback.Factory.Create<SampleRetentionMode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => lineChart.RetentionMode = __value, lineChart.RetentionMode))));
        __builder.AddComponentParameter(2418, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Prop_Keep"]));
        __builder.CloseComponent();
        __builder.CloseElement();

        // Duration is checked first, so if both flags were true only the seconds field would
        // appear. With neither flag set no count field appears, but the summary hint below still
        // does.
        if (lineChart.RetainsDuration)
        {
            __builder.OpenElement(2419, "label");
            __builder.AddAttribute(2420, "class", "edit-field");
            __builder.AddContent(2421, L["Prop_KeepForS"]);
            __builder.AddMarkupContent(2422, "\r\n                    ");
            __builder.OpenElement(2423, "input");
            __builder.AddAttribute(2424, "value", BindConverter.FormatValue(lineChart.RetentionSecondsText, null));
            __builder.AddAttribute(2425, "onchange", EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => lineChart.RetentionSecondsText = __value, lineChart.RetentionSecondsText), lineChart.RetentionSecondsText, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (lineChart.RetainsSamples)
        {
            __builder.OpenElement(2426, "label");
            __builder.AddAttribute(2427, "class", "edit-field");
            __builder.AddContent(2428, L["Prop_KeepSamples"]);
            __builder.AddMarkupContent(2429, "\r\n                    ");
            __builder.OpenElement(2430, "input");
            __builder.AddAttribute(2431, "value", BindConverter.FormatValue(lineChart.RetentionSamplesText, null));
            __builder.AddAttribute(2432, "onchange", EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => lineChart.RetentionSamplesText = __value, lineChart.RetentionSamplesText), lineChart.RetentionSamplesText, null));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(2433, "div");
        __builder.AddAttribute(2434, "class", "edit-hint");
        // The retention summary is passed as an argument alongside the note key, so the hint
        // changes whenever the summary does.
        __builder.AddContent(2435, L["Prop_RetentionNote", lineChart.RetentionSummary]);
        __builder.CloseElement();

        // The notice appears only when the view model reports one. role=status lets assistive
        // technology announce its text when it changes, and the is-capped class sets it apart from
        // the plain hint above.
        if (lineChart.HasRetentionNotice)
        {
            __builder.OpenElement(2436, "div");
            __builder.AddAttribute(2437, "class", "edit-hint is-capped");
            __builder.AddAttribute(2438, "role", "status");
            __builder.AddContent(2439, lineChart.RetentionNotice);
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Lays out the bar chart's options: three layout toggles, a scale hint, a min/max row and, for
    /// some charts, a legend placement box.
    /// </summary>
    private void RenderBarChartOptions(RenderTreeBuilder __builder, BarChartComponentViewModel barChart)
    {
        // Each toggle is a label wrapping the checkbox, its mark and its text, so a click anywhere
        // on the label flips the box.
        __builder.OpenElement(2456, "label");
        __builder.AddAttribute(2457, "class", "edit-field edit-toggle");
        __builder.OpenElement(2458, "input");
        __builder.AddAttribute(2459, "type", "checkbox");
        __builder.AddAttribute(2460, "checked", barChart.Horizontal);
        // The visible text key doubles as the checkbox's accessible name.
        __builder.AddAttribute(2461, "aria-label", L["Prop_LayTheBarsOnTheirSide"]);
        // Only a boolean true turns the flag on. Any other payload, such as null or a string,
        // stores false, so an unexpected event value clears the option instead of throwing.
        __builder.AddAttribute(2462, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, __arg0 => barChart.Horizontal = __arg0.Value is bool on && on));
        __builder.CloseElement();
        __builder.AddMarkupContent(2463, "\r\n                ");
        __builder.OpenComponent<ChoiceMark>(2464);
        __builder.AddComponentParameter(2465, "Option", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(ChoiceSwitchMark.BarsHorizontal));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2466, "\r\n                ");
        __builder.OpenElement(2467, "span");
        __builder.AddContent(2468, L["Prop_LayTheBarsOnTheirSide"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(2469, "\r\n            ");
        __builder.OpenElement(2470, "label");
        __builder.AddAttribute(2471, "class", "edit-field edit-toggle");
        __builder.OpenElement(2472, "input");
        __builder.AddAttribute(2473, "type", "checkbox");
        // Same pattern as the horizontal toggle, writing Stacked instead.
        __builder.AddAttribute(2474, "checked", barChart.Stacked);
        __builder.AddAttribute(2475, "aria-label", L["Prop_StackThemIntoOneBar"]);
        __builder.AddAttribute(2476, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, __arg0 => barChart.Stacked = __arg0.Value is bool on && on));
        __builder.CloseElement();
        __builder.AddMarkupContent(2477, "\r\n                ");
        __builder.OpenComponent<ChoiceMark>(2478);
        __builder.AddComponentParameter(2479, "Option", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(ChoiceSwitchMark.BarsStacked));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2480, "\r\n                ");
        __builder.OpenElement(2481, "span");
        __builder.AddContent(2482, L["Prop_StackThemIntoOneBar"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(2483, "\r\n            ");
        __builder.OpenElement(2484, "label");
        __builder.AddAttribute(2485, "class", "edit-field edit-toggle");
        __builder.OpenElement(2486, "input");
        __builder.AddAttribute(2487, "type", "checkbox");
        // Same pattern again, writing ShowValues.
        __builder.AddAttribute(2488, "checked", barChart.ShowValues);
        __builder.AddAttribute(2489, "aria-label", L["Prop_WriteEachReadingOnItsBar"]);
        __builder.AddAttribute(2490, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, __arg0 => barChart.ShowValues = __arg0.Value is bool on && on));
        __builder.CloseElement();
        __builder.AddMarkupContent(2491, "\r\n                ");
        __builder.OpenComponent<ChoiceMark>(2492);
        __builder.AddComponentParameter(2493, "Option", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(ChoiceSwitchMark.BarReadings));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2494, "\r\n                ");
        __builder.OpenElement(2495, "span");
        __builder.AddContent(2496, L["Prop_WriteEachReadingOnItsBar"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(2497, "\r\n            ");
        __builder.OpenElement(2498, "div");
        __builder.AddAttribute(2499, "class", "edit-hint");
        // This hint is shown every time, whatever the toggles or limits are set to.
        __builder.AddContent(2500, L["Prop_AHeldScaleIsWhatMakesTwoGlancesComparableLef"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(2501, "\r\n            ");
        // Min and max share one row and are bound independently; nothing here checks that min is
        // below max.
        __builder.OpenElement(2502, "div");
        __builder.AddAttribute(2503, "class", "edit-row");
        __builder.OpenElement(2504, "label");
        __builder.AddAttribute(2505, "class", "edit-field");
        __builder.AddContent(2506, L["Prop_Min"]);
        __builder.AddMarkupContent(2507, "\r\n                    ");
        __builder.OpenElement(2508, "input");
        // inputmode only asks the device for a decimal keypad; any text typed still reaches the
        // setter.
        __builder.AddAttribute(2509, "inputmode", "decimal");
        // The placeholder shows only while the box is empty.
        __builder.AddAttribute(2510, "placeholder", L["Prop_Auto"]);
        __builder.AddAttribute(2511, "aria-label", L["Prop_ValueAxisMinimum"]);
        // The box shows the stored text as passed through Shown, not the raw property.
        __builder.AddAttribute(2512, "value", BindConverter.FormatValue(Shown(barChart.ValueMinText), null));
        // Typed text passes through Taken before it is stored. The binder's current value is also
        // computed through Shown, so the stored side and the shown side each use their own helper.
        __builder.AddAttribute(2513, "onchange", EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(text => barChart.ValueMinText = Taken(text), Shown(barChart.ValueMinText)), Shown(barChart.ValueMinText), null));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(2514, "\r\n                ");
        __builder.OpenElement(2515, "label");
        __builder.AddAttribute(2516, "class", "edit-field");
        __builder.AddContent(2517, L["Prop_Max"]);
        __builder.AddMarkupContent(2518, "\r\n                    ");
        __builder.OpenElement(2519, "input");
        __builder.AddAttribute(2520, "inputmode", "decimal");
        __builder.AddAttribute(2521, "placeholder", L["Prop_Auto"]);
        __builder.AddAttribute(2522, "aria-label", L["Prop_ValueAxisMaximum"]);
        __builder.AddAttribute(2523, "value", BindConverter.FormatValue(Shown(barChart.ValueMaxText), null));
        // Mirrors the minimum field, using ValueMaxText and its own sequence numbers.
        __builder.AddAttribute(2524, "onchange", EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(text => barChart.ValueMaxText = Taken(text), Shown(barChart.ValueMaxText)), Shown(barChart.ValueMaxText), null));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // The legend box appears only when the view model says the bars are named in the legend;
        // otherwise Legend keeps its value but cannot be edited here.
        if (barChart.NamesTheBarsInTheLegend)
        {
            __builder.OpenElement(2525, "label");
            __builder.AddAttribute(2526, "class", "edit-field");
            __builder.AddContent(2527, L["Prop_Legend"]);
            __builder.AddMarkupContent(2528, "\r\n                    ");
            __builder.OpenComponent<ComboBox<ChartLegendPlacement, ChartLegendPlacement>>(2529);
            // The placement list comes from CategoricalChartComponentViewModel rather than the bar
            // chart type, so it is shared with other categorical charts.
            __builder.AddComponentParameter(2530, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<ChartLegendPlacement>>(CategoricalChartComponentViewModel.LegendPlacements));
            __builder.AddComponentParameter(2531, "DisplaySelector", new Func<ChartLegendPlacement, string>(LegendName));
            __builder.AddComponentParameter(2532, "ValueSelector", (Func<ChartLegendPlacement, ChartLegendPlacement>)((x) => x));
            __builder.AddComponentParameter(2533, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ChartLegendPlacement>(barChart.Legend));
            // Writes the placement into the bar chart and re-renders the panel, as with the combo
            // boxes above.
            __builder.AddComponentParameter(2534, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ChartLegendPlacement>>(EventCallback.Factory.Create<ChartLegendPlacement>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => barChart.Legend = __value, barChart.Legend))));
            __builder.AddComponentParameter(2535, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(L["Prop_Legend"]));
            __builder.AddAttribute(2536, "OptionMark", (RenderFragment<ChartLegendPlacement>)((placement) => (__builder3) =>
            {
                // Fragment numbering is separate from the outer builder, as with the window mode
                // marks.
                __builder3.OpenComponent<ChoiceMark>(3503);
                // The placement is its own mark, and LegendName gives its name, so a new placement
                // needs an arm in both to show correctly here.
                __builder3.AddComponentParameter(3504, "Option", placement);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(3505, "\r\n                        ");
                __builder3.OpenElement(3506, "span");
                // LegendName reads the localized text, so what appears in the list is translated.
                __builder3.AddContent(3507, LegendName(placement));
                __builder3.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }
}
