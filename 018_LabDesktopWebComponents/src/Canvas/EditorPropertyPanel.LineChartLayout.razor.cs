/*
 * Builds the line chart's part of the property panel as a render tree: selectors for series shape,
 * legend and navigation, cards for the time axis, the value axis and an optional second value
 * axis, and one card per stacked plot. Each control reads its current value from the chart view
 * model during render. Edits go back through a small setter or an inline lambda. Every callback is
 * created against the panel, so the panel re-renders after the change and the new value shows at
 * once. The second axis card and the add-plot button depend on view model state read at render
 * time, so toggling that state takes effect on the next render. Stacked plot cards are keyed so
 * that a removal keeps each remaining card bound to its own plot.
 */
using System.Collections.Generic;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, System.IAsyncDisposable, System.IDisposable
{
    /// <summary>
    /// The line chart's series shape, legend, zoom, axis cards and stacked plots; every change is
    /// written straight to the chart view model.
    /// </summary>
    private void RenderLineChartLayout(RenderTreeBuilder __builder2, LineChartComponentViewModel chart)
    {
            // Opens a row that holds the shape and legend fields side by side. The label for shape
            // closes before legend opens, and the row itself closes only after the legend label.
            __builder2.OpenElement(2014, "div");
            __builder2.AddAttribute(2015, "class", "edit-row");
            __builder2.OpenElement(2016, "label");
            __builder2.AddAttribute(2017, "class", "edit-field");
            __builder2.AddContent(2018, L["Prop_Shape"]);
            __builder2.AddMarkupContent(2019, "\r\n                    ");
            // The item type and the value type are both the series enum, so the identity value
            // selector below returns the option itself as the bound value.
            __builder2.OpenComponent<ComboBox<Application.Models.Charting.ChartSeriesType, Application.Models.Charting.ChartSeriesType>>(2020);
            // The option list is read from a static member of the view model type, so every line
            // chart offers the same choices whichever chart instance is shown.
            __builder2.AddComponentParameter(2021, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartSeriesType>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.SeriesTypes));
            // SeriesTypeName turns each enum member into the text shown in the list. The stored
            // value stays the enum member itself, so localised labels never reach the view model.
            __builder2.AddComponentParameter(2022, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartSeriesType, string>(SeriesTypeName));
            __builder2.AddComponentParameter(2023, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartSeriesType, Lab.Desktop.Application.Models.Charting.ChartSeriesType>(v => v));
            __builder2.AddComponentParameter(2024, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartSeriesType>(chart.SeriesType));
            // The lambda captures this render's chart, so a choice is written to the chart that
            // was shown when the list rendered. Because the callback targets the panel, the panel
            // re-renders after the assignment.
            __builder2.AddComponentParameter(2025, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartSeriesType>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartSeriesType>(this, new System.Action<Lab.Desktop.Application.Models.Charting.ChartSeriesType>(v => SetSeriesType(chart, v)))));
            __builder2.AddComponentParameter(2026, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_SeriesShape"]));
            // ChoiceMarkOf is called once per option to render the mark shown beside it in the
            // list. The same helper serves every enum-based selector in this section.
            __builder2.AddAttribute(2027, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartSeriesType>)new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartSeriesType>(option => ChoiceMarkOf(option)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2030, "\r\n                ");
            __builder2.OpenElement(2031, "label");
            __builder2.AddAttribute(2032, "class", "edit-field");
            __builder2.AddContent(2033, L["Prop_Legend"]);
            __builder2.AddMarkupContent(2034, "\r\n                    ");
            // Legend follows the same pattern as shape: a static option list, a name function, an
            // identity selector and a setter that writes straight to the view model.
            __builder2.OpenComponent<ComboBox<Application.Models.Charting.ChartLegendPlacement, Application.Models.Charting.ChartLegendPlacement>>(2035);
            __builder2.AddComponentParameter(2036, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.LegendPlacements));
            __builder2.AddComponentParameter(2037, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement, string>(LegendName));
            __builder2.AddComponentParameter(2038, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement, Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(v => v));
            __builder2.AddComponentParameter(2039, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartLegendPlacement>(chart.Legend));
            __builder2.AddComponentParameter(2040, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(this, new System.Action<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(v => SetLegend(chart, v)))));
            __builder2.AddComponentParameter(2041, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_Legend"]));
            __builder2.AddAttribute(2042, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>)new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(option => ChoiceMarkOf(option)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2045, "\r\n            ");
            // Navigation sits outside the shape-and-legend row, so it takes a line of its own.
            __builder2.OpenElement(2046, "label");
            __builder2.AddAttribute(2047, "class", "edit-field");
            __builder2.AddContent(2048, L["Prop_Navigation"]);
            __builder2.AddMarkupContent(2049, "\r\n                ");
            __builder2.OpenComponent<ComboBox<Application.Models.Charting.ChartZoomMode, Application.Models.Charting.ChartZoomMode>>(2050);
            __builder2.AddComponentParameter(2051, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartZoomMode>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.ZoomModes));
            __builder2.AddComponentParameter(2052, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartZoomMode, string>(ZoomName));
            __builder2.AddComponentParameter(2053, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartZoomMode, Lab.Desktop.Application.Models.Charting.ChartZoomMode>(v => v));
            __builder2.AddComponentParameter(2054, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartZoomMode>(chart.Zoom));
            // The chosen zoom mode is assigned unchanged through SetZoom. No check against the
            // series type or the axis mode happens here.
            __builder2.AddComponentParameter(2055, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartZoomMode>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartZoomMode>(this, new System.Action<Lab.Desktop.Application.Models.Charting.ChartZoomMode>(v => SetZoom(chart, v)))));
            __builder2.AddComponentParameter(2056, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_Navigation"]));
            __builder2.AddAttribute(2057, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartZoomMode>)new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartZoomMode>(option => ChoiceMarkOf(option)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2060, "\r\n            ");
            // A plain heading for the axis cards. It has no binding and no event.
            __builder2.OpenElement(2061, "div");
            __builder2.AddAttribute(2062, "class", "edit-section-sub");
            __builder2.AddContent(2063, L["Prop_Axes"]);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2064, "\r\n            ");
            // Each axis card gets a title, a short summary in Detail, and the shared axis card
            // class. The card renders its own frame, and this method supplies only the content.
            __builder2.OpenComponent<EditorPropertyCard>(2065);
            __builder2.AddComponentParameter(2066, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_TimeAxis"]));
            // AxisAside builds the summary from the current label and unit at render time. Editing
            // the name or unit below therefore updates the card's summary on the next render.
            __builder2.AddComponentParameter(2067, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AxisAside(chart.XAxisLabel, chart.XAxisUnit)));
            __builder2.AddComponentParameter(2068, "Class", "edit-card-axis");
            // The time axis content reads the chart's current values each time it runs.
            __builder2.AddAttribute(2069, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenElement(2070, "label");
                __builder3.AddAttribute(2071, "class", "edit-field");
                __builder3.AddContent(2072, L["Prop_CountsIn"]);
                __builder3.AddMarkupContent(2073, "\r\n                    ");
                // Chooses how the time axis counts. It is a nested selector inside the card
                // content, so it writes through SetXAxisMode with the chart captured by the
                // enclosing lambda.
                __builder3.OpenComponent<ComboBox<Application.Models.Charting.ChartXAxisMode, Application.Models.Charting.ChartXAxisMode>>(2074);
                __builder3.AddComponentParameter(2075, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.XAxisModes));
                __builder3.AddComponentParameter(2076, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartXAxisMode, string>(XAxisModeName));
                __builder3.AddComponentParameter(2077, "ValueSelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartXAxisMode, Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(v => v));
                __builder3.AddComponentParameter(2078, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartXAxisMode>(chart.XAxisMode));
                __builder3.AddComponentParameter(2079, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(this, new System.Action<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(v => SetXAxisMode(chart, v)))));
                __builder3.AddComponentParameter(2080, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_CountsIn"]));
                __builder3.AddAttribute(2081, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>)new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(option => ChoiceMarkOf(option)));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(2084, "\r\n                ");
                // The name, unit and ticks fields share one row inside the card. The row closes
                // after the ticks label.
                __builder3.OpenElement(2085, "div");
                __builder3.AddAttribute(2086, "class", "edit-row");
                __builder3.OpenElement(2087, "label");
                __builder3.AddAttribute(2088, "class", "edit-field");
                __builder3.AddContent(2089, L["Prop_Name"]);
                __builder3.OpenComponent<TextField>(2090);
                // TextField shows the chart's current axis label. Each committed edit is passed to
                // SetXAxisLabel, which stores the text as given.
                __builder3.AddComponentParameter(2091, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(chart.XAxisLabel));
                __builder3.AddComponentParameter(2092, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new System.Action<string>(v => SetXAxisLabel(chart, v)))));
                __builder3.AddComponentParameter(2093, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_XName"]));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(2094, "\r\n                    ");
                __builder3.OpenElement(2095, "label");
                __builder3.AddAttribute(2096, "class", "edit-field");
                __builder3.AddContent(2097, L["Prop_Unit"]);
                __builder3.OpenComponent<TextField>(2098);
                // The unit works like the name. Both feed AxisAside, so a change to either alters
                // the card's Detail line.
                __builder3.AddComponentParameter(2099, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(chart.XAxisUnit));
                __builder3.AddComponentParameter(2100, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new System.Action<string>(v => SetXAxisUnit(chart, v)))));
                __builder3.AddComponentParameter(2101, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_XUnit"]));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(2102, "\r\n                    ");
                __builder3.OpenElement(2103, "label");
                __builder3.AddAttribute(2104, "class", "edit-field");
                __builder3.AddContent(2105, L["Prop_Ticks"]);
                __builder3.AddMarkupContent(2106, "\r\n                        ");
                // Ticks use a raw input instead of TextField. An empty value shows the localised
                // automatic placeholder, so leaving the field blank reads as automatic in the UI.
                __builder3.OpenElement(2107, "input");
                __builder3.AddAttribute(2108, "placeholder", (string)L["Prop_Auto"]);
                __builder3.AddAttribute(2109, "aria-label", (string)L["Prop_XTicks"]);
                // BindConverter formats the current ticks text for the value attribute. A null
                // value gives an empty box and shows the placeholder.
                __builder3.AddAttribute(2110, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(chart.XAxisTicksText));
                // The binder converts the input's change event back to a string and calls
                // SetXAxisTicksText. It passes the existing text as the current value, and it
                // fires on change, not on every keystroke.
                __builder3.AddAttribute(2111, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, new System.Action<string>(v => SetXAxisTicksText(chart, v)), chart.XAxisTicksText));
                // Marks value as the attribute this event updates. The renderer then treats the
                // browser's edited value as current, so the next diff does not overwrite what the
                // user typed before the round trip finishes.
                __builder3.SetUpdatesAttributeName("value");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(2112, "\r\n            ");
            // The value axis card uses the same title, summary and class pattern as the time axis
            // card. Its summary comes from the Y label and unit.
            __builder2.OpenComponent<EditorPropertyCard>(2113);
            __builder2.AddComponentParameter(2114, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_ValueAxis"]));
            __builder2.AddComponentParameter(2115, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AxisAside(chart.YAxisLabel, chart.YAxisUnit)));
            __builder2.AddComponentParameter(2116, "Class", "edit-card-axis");
            // The value axis content is the chart's Y-axis fields.
            __builder2.AddAttribute(2117, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => YAxisFields(__builder3, this, chart)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(2184, "\r\n            ");
            __builder2.OpenElement(2185, "label");
            __builder2.AddAttribute(2186, "class", "edit-field edit-toggle");
            __builder2.OpenElement(2187, "input");
            __builder2.AddAttribute(2188, "type", "checkbox");
            // With a boolean value the checkbox is checked only while HasSecondaryAxis is true. A
            // false value leaves the attribute off.
            __builder2.AddAttribute(2189, "checked", chart.HasSecondaryAxis);
            __builder2.AddAttribute(2190, "aria-label", (string)L["Prop_SecondValueAxis"]);
            // The pattern e.Value is true sets the flag only when the event carries a boxed true.
            // A false or null value, or any other value, clears it. Because the callback targets
            // the panel, the re-render that follows shows or hides the card below.
            __builder2.AddAttribute(2191, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(e => chart.HasSecondaryAxis = e.Value is true)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2192, "\r\n                ");
            __builder2.OpenElement(2193, "span");
            __builder2.AddContent(2194, L["Prop_SecondValueAxis"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            // The second axis card exists in the tree only while the flag is set. Clearing the
            // checkbox removes the card and its fields. The secondary label and unit values are
            // not touched by this code.
            if (chart.HasSecondaryAxis)
            {
                __builder2.OpenComponent<EditorPropertyCard>(2195);
                __builder2.AddComponentParameter(2196, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_SecondValueAxis"]));
                // The summary comes from the secondary label and unit, in the same way as the
                // primary value axis.
                __builder2.AddComponentParameter(2197, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AxisAside(chart.SecondaryYAxisLabel, chart.SecondaryYAxisUnit)));
                __builder2.AddComponentParameter(2198, "Class", "edit-card-axis");
                // The secondary axis content is the chart's second Y-axis fields.
                __builder2.AddAttribute(2199, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => SecondaryYAxisFields(__builder3, this, chart)));
                __builder2.CloseComponent();
            }
            // Heading for the stacked plots. It always renders, even when LowerPlots is empty and
            // no cards follow.
            __builder2.OpenElement(2258, "div");
            __builder2.AddAttribute(2259, "class", "edit-section-sub");
            __builder2.AddContent(2260, L["Prop_StackedPlots"]);
            __builder2.CloseElement();
            // Each stacked plot copies the loop index so the remove callback and child content
            // bind to this iteration's index rather than the loop variable's final value.
            for (int index = 0; index < chart.LowerPlots.Count; index++)
            {
                // The card's remove action and content are separate delegates that must both
                // refer to the same plot.
                var plot = index;
                __builder2.OpenComponent<EditorPropertyCard>(2261);
                // PlotName gets a one-based number: the plot at index 0 is asked for name 1 and
                // the plot at index 2 for name 3.
                __builder2.AddComponentParameter(2262, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(chart.PlotName(plot + 1)));
                // The summary comes from this plot's label and unit by zero-based index, unlike
                // the one-based number passed for the title.
                __builder2.AddComponentParameter(2263, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AxisAside(chart.PlotLabel(plot), chart.PlotUnit(plot))));
                __builder2.AddComponentParameter(2264, "Class", "edit-card-axis");
                // RemoveLabel gives the card's remove control its localised text. The OnRemove
                // callback below supplies the action.
                __builder2.AddComponentParameter(2265, "RemoveLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_RemovePlot"]));
                // A fresh remove callback is created on every render, since it is tied to this
                // iteration's plot and cannot be cached on the panel.
                __builder2.AddComponentParameter(2266, "OnRemove", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new System.Action(() => RemovePlot(plot)))));
                // PlotFields builds the card's content for this chart and plot index. The index
                // used here is the same copied value the remove callback captures.
                __builder2.AddAttribute(2267, "ChildContent", PlotFields(chart, plot));
                // The key ties each card component to its plot. When an earlier plot is removed,
                // the diff drops that card and keeps the later cards with their own state, instead
                // of shifting content into the wrong card instances.
                __builder2.SetKey(chart.PlotKey(plot));
                __builder2.CloseComponent();
            }
            // The add button renders only while the view model reports that another plot can be
            // added. When CanAddPlot is false, there is no button to click.
            if (chart.CanAddPlot)
            {
                __builder2.OpenElement(2349, "button");
                // AddPlot is wrapped as a callback on the panel. After the click the panel
                // re-renders, and the loop above picks up the new plot with its own keyed card.
                __builder2.AddAttribute(2350, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(chart.AddPlot)));
                __builder2.AddContent(2351, L["Prop_AddPlot"]);
                __builder2.CloseElement();
            }
        }

        /// <summary>
        /// Called from the shape selector. It assigns the chosen series type directly, and any rule
        /// about allowed types lives in the view model.
        /// </summary>
        private void SetSeriesType(LineChartComponentViewModel chart, Lab.Desktop.Application.Models.Charting.ChartSeriesType v)
        {
            chart.SeriesType = v;
        }

        /// <summary>
        /// Called from the legend selector. It stores the placement as chosen.
        /// </summary>
        private void SetLegend(LineChartComponentViewModel chart, Lab.Desktop.Application.Models.Charting.ChartLegendPlacement v)
        {
            chart.Legend = v;
        }

        /// <summary>
        /// Called from the navigation selector. It stores the zoom mode as chosen.
        /// </summary>
        private void SetZoom(LineChartComponentViewModel chart, Lab.Desktop.Application.Models.Charting.ChartZoomMode v)
        {
            chart.Zoom = v;
        }

        /// <summary>
        /// Called from the counts-in selector inside the time axis card. It stores the mode without
        /// changing the axis label, unit or ticks.
        /// </summary>
        private void SetXAxisMode(LineChartComponentViewModel chart, Lab.Desktop.Application.Models.Charting.ChartXAxisMode v)
        {
            chart.XAxisMode = v;
        }

        /// <summary>
        /// Stores the time axis name exactly as typed, with no trimming here. An empty string is
        /// stored as given.
        /// </summary>
        private void SetXAxisLabel(LineChartComponentViewModel chart, string text)
        {
            chart.XAxisLabel = text;
        }

        /// <summary>
        /// Stores the time axis unit as typed. Together with the label it drives the time axis
        /// card's summary line.
        /// </summary>
        private void SetXAxisUnit(LineChartComponentViewModel chart, string text)
        {
            chart.XAxisUnit = text;
        }

        /// <summary>
        /// Receives the raw ticks text from the binder on the input. The text is stored unparsed,
        /// so turning it into tick values is up to the view model or the chart that reads it.
        /// </summary>
        private void SetXAxisTicksText(LineChartComponentViewModel chart, string __value)
        {
            chart.XAxisTicksText = __value;
        }
    }
