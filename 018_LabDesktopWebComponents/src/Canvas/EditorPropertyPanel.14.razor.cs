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
    private sealed partial class cdk
    {
        internal void uuu(RenderTreeBuilder __builder2)
        {
            // This row holds the series shape and legend pickers side by side; the zoom picker and
            // axis cards that follow sit outside it.
            __builder2.OpenElement(2014, "div");
            __builder2.AddAttribute(2015, "class", "edit-row");
            __builder2.OpenElement(2016, "label");
            __builder2.AddAttribute(2017, "class", "edit-field");
            __builder2.AddContent(2018, ugf.L["Prop_Shape"]);
            __builder2.AddMarkupContent(2019, "\r\n                    ");
            __builder2.OpenComponent<ComboBox<Application.Models.Charting.ChartSeriesType, Application.Models.Charting.ChartSeriesType>>(2020);
            __builder2.AddComponentParameter(2021, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartSeriesType>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.SeriesTypes));
            // The display selector is built anew on each render because it calls into the
            // component for localized text; only selectors that do not depend on the component are
            // cached.
            __builder2.AddComponentParameter(2022, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartSeriesType, string>(ugf.fon));
            // Items are used directly as their own values, so the value selector is an identity
            // mapping shared across renders through a static cache.
            __builder2.AddComponentParameter(2023, "ValueSelector", (object)(cdj.txn ?? (cdj.txn = new System.Func<Lab.Desktop.Application.Models.Charting.ChartSeriesType, Lab.Desktop.Application.Models.Charting.ChartSeriesType>(cdj.tti.udm))));
            __builder2.AddComponentParameter(2024, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartSeriesType>(ufz.SeriesType));
            // Handlers created through the factory with the owning component as receiver cause
            // that component to re-render after each change, which refreshes card details such as
            // the axis summary.
            __builder2.AddComponentParameter(2025, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartSeriesType>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartSeriesType>(ugf, ulm ?? (ulm = new System.Action<Lab.Desktop.Application.Models.Charting.ChartSeriesType>(SetSeriesType)))));
            // The accessible name for the shape picker uses a separate, more specific key than the
            // visible field label.
            __builder2.AddComponentParameter(2026, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_SeriesShape"]));
            __builder2.AddAttribute(2027, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartSeriesType>)(cdj.txo ?? (cdj.txo = new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartSeriesType>(cdj.tti.udn))));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2030, "\r\n                ");
            __builder2.OpenElement(2031, "label");
            __builder2.AddAttribute(2032, "class", "edit-field");
            __builder2.AddContent(2033, ugf.L["Prop_Legend"]);
            __builder2.AddMarkupContent(2034, "\r\n                    ");
            __builder2.OpenComponent<ComboBox<Application.Models.Charting.ChartLegendPlacement, Application.Models.Charting.ChartLegendPlacement>>(2035);
            __builder2.AddComponentParameter(2036, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.LegendPlacements));
            __builder2.AddComponentParameter(2037, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement, string>(ugf.foo));
            __builder2.AddComponentParameter(2038, "ValueSelector", (object)(cdj.txp ?? (cdj.txp = new System.Func<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement, Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(cdj.tti.udo))));
            __builder2.AddComponentParameter(2039, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartLegendPlacement>(ufz.Legend));
            __builder2.AddComponentParameter(2040, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(ugf, uln ?? (uln = new System.Action<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(SetLegend)))));
            __builder2.AddComponentParameter(2041, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_Legend"]));
            __builder2.AddAttribute(2042, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>)(cdj.txq ?? (cdj.txq = new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartLegendPlacement>(cdj.tti.udp))));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            // This closes the row opened for the shape and legend pickers.
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2045, "\r\n            ");
            __builder2.OpenElement(2046, "label");
            __builder2.AddAttribute(2047, "class", "edit-field");
            __builder2.AddContent(2048, ugf.L["Prop_Navigation"]);
            __builder2.AddMarkupContent(2049, "\r\n                ");
            __builder2.OpenComponent<ComboBox<Application.Models.Charting.ChartZoomMode, Application.Models.Charting.ChartZoomMode>>(2050);
            __builder2.AddComponentParameter(2051, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartZoomMode>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.ZoomModes));
            __builder2.AddComponentParameter(2052, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartZoomMode, string>(ugf.fop));
            __builder2.AddComponentParameter(2053, "ValueSelector", (object)(cdj.txr ?? (cdj.txr = new System.Func<Lab.Desktop.Application.Models.Charting.ChartZoomMode, Lab.Desktop.Application.Models.Charting.ChartZoomMode>(cdj.tti.udq))));
            __builder2.AddComponentParameter(2054, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartZoomMode>(ufz.Zoom));
            __builder2.AddComponentParameter(2055, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartZoomMode>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartZoomMode>(ugf, ulo ?? (ulo = new System.Action<Lab.Desktop.Application.Models.Charting.ChartZoomMode>(SetZoom)))));
            __builder2.AddComponentParameter(2056, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_Navigation"]));
            __builder2.AddAttribute(2057, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartZoomMode>)(cdj.txs ?? (cdj.txs = new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartZoomMode>(cdj.tti.udr))));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2060, "\r\n            ");
            __builder2.OpenElement(2061, "div");
            __builder2.AddAttribute(2062, "class", "edit-section-sub");
            __builder2.AddContent(2063, ugf.L["Prop_Axes"]);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2064, "\r\n            ");
            __builder2.OpenComponent<EditorPropertyCard>(2065);
            __builder2.AddComponentParameter(2066, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_TimeAxis"]));
            // The card detail is a summary built from the current label and unit, so it changes as
            // soon as either text field is edited.
            __builder2.AddComponentParameter(2067, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ugf.AxisAside(ufz.XAxisLabel, ufz.XAxisUnit)));
            __builder2.AddComponentParameter(2068, "Class", "edit-card-axis");
            // The time axis content is created once and cached, so the card receives the same
            // delegate on every render; it still reads current values each time it runs.
            __builder2.AddAttribute(2069, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(ult ?? (ult = new Microsoft.AspNetCore.Components.RenderFragment(__builder3 =>
            {
                __builder3.OpenElement(2070, "label");
                __builder3.AddAttribute(2071, "class", "edit-field");
                __builder3.AddContent(2072, ugf.L["Prop_CountsIn"]);
                __builder3.AddMarkupContent(2073, "\r\n                    ");
                __builder3.OpenComponent<ComboBox<Application.Models.Charting.ChartXAxisMode, Application.Models.Charting.ChartXAxisMode>>(2074);
                __builder3.AddComponentParameter(2075, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>>(Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel.XAxisModes));
                __builder3.AddComponentParameter(2076, "DisplaySelector", (object)new System.Func<Lab.Desktop.Application.Models.Charting.ChartXAxisMode, string>(ugf.foq));
                __builder3.AddComponentParameter(2077, "ValueSelector", (object)(cdj.txt ?? (cdj.txt = new System.Func<Lab.Desktop.Application.Models.Charting.ChartXAxisMode, Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(cdj.tti.uds))));
                __builder3.AddComponentParameter(2078, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Application.Models.Charting.ChartXAxisMode>(ufz.XAxisMode));
                __builder3.AddComponentParameter(2079, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(ugf, ulp ?? (ulp = new System.Action<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(SetXAxisMode)))));
                __builder3.AddComponentParameter(2080, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_CountsIn"]));
                __builder3.AddAttribute(2081, "OptionMark", (Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>)(cdj.txu ?? (cdj.txu = new Microsoft.AspNetCore.Components.RenderFragment<Lab.Desktop.Application.Models.Charting.ChartXAxisMode>(cdj.tti.udt))));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(2084, "\r\n                ");
                __builder3.OpenElement(2085, "div");
                __builder3.AddAttribute(2086, "class", "edit-row");
                __builder3.OpenElement(2087, "label");
                __builder3.AddAttribute(2088, "class", "edit-field");
                __builder3.AddContent(2089, ugf.L["Prop_Name"]);
                __builder3.OpenComponent<TextField>(2090);
                __builder3.AddComponentParameter(2091, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufz.XAxisLabel));
                __builder3.AddComponentParameter(2092, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(ugf, ulq ?? (ulq = new System.Action<string>(SetXAxisLabel)))));
                __builder3.AddComponentParameter(2093, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_XName"]));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(2094, "\r\n                    ");
                __builder3.OpenElement(2095, "label");
                __builder3.AddAttribute(2096, "class", "edit-field");
                __builder3.AddContent(2097, ugf.L["Prop_Unit"]);
                __builder3.OpenComponent<TextField>(2098);
                __builder3.AddComponentParameter(2099, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufz.XAxisUnit));
                __builder3.AddComponentParameter(2100, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(ugf, ulr ?? (ulr = new System.Action<string>(SetXAxisUnit)))));
                __builder3.AddComponentParameter(2101, "AriaLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_XUnit"]));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(2102, "\r\n                    ");
                __builder3.OpenElement(2103, "label");
                __builder3.AddAttribute(2104, "class", "edit-field");
                __builder3.AddContent(2105, ugf.L["Prop_Ticks"]);
                __builder3.AddMarkupContent(2106, "\r\n                        ");
                __builder3.OpenElement(2107, "input");
                __builder3.AddAttribute(2108, "placeholder", (string)ugf.L["Prop_Auto"]);
                __builder3.AddAttribute(2109, "aria-label", (string)ugf.L["Prop_XTicks"]);
                // The ticks input is bound as raw text; empty text shows the localized automatic
                // placeholder, and any parsing of the text is left to the view model.
                __builder3.AddAttribute(2110, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(ufz.XAxisTicksText));
                // The binder writes the text on change, not on each keystroke, so a half-typed
                // tick list is never pushed to the view model.
                __builder3.AddAttribute(2111, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(ugf, uls ?? (uls = new System.Action<string>(SetXAxisTicksText)), ufz.XAxisTicksText));
                // Marking value as the updated attribute lets the renderer treat the browser's
                // current input text as the new value, keeping the field from being reset during
                // re-render.
                __builder3.SetUpdatesAttributeName("value");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }))));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(2112, "\r\n            ");
            __builder2.OpenComponent<EditorPropertyCard>(2113);
            __builder2.AddComponentParameter(2114, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_ValueAxis"]));
            __builder2.AddComponentParameter(2115, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ugf.AxisAside(ufz.YAxisLabel, ufz.YAxisUnit)));
            __builder2.AddComponentParameter(2116, "Class", "edit-card-axis");
            // The value axis content is cached the same way as the time axis content, keeping the
            // parameter reference stable between renders.
            __builder2.AddAttribute(2117, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(uma ?? (uma = new Microsoft.AspNetCore.Components.RenderFragment(uvd))));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(2184, "\r\n            ");
            __builder2.OpenElement(2185, "label");
            __builder2.AddAttribute(2186, "class", "edit-field edit-toggle");
            __builder2.OpenElement(2187, "input");
            __builder2.AddAttribute(2188, "type", "checkbox");
            __builder2.AddAttribute(2189, "checked", ufz.HasSecondaryAxis);
            __builder2.AddAttribute(2190, "aria-label", (string)ugf.L["Prop_SecondValueAxis"]);
            // The checkbox uses a plain change handler instead of a two-way binding, so the new
            // state is read from ChangeEventArgs in the handler and the checked attribute is
            // refreshed from HasSecondaryAxis on the next render.
            __builder2.AddAttribute(2191, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(ugf, umb ?? (umb = new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(uvk))));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(2192, "\r\n                ");
            __builder2.OpenElement(2193, "span");
            __builder2.AddContent(2194, ugf.L["Prop_SecondValueAxis"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            // The secondary axis card exists only while the checkbox state is on; turning it off
            // removes the card from the render tree, and its inputs are rebuilt when it is turned
            // back on.
            if (ufz.HasSecondaryAxis)
            {
                __builder2.OpenComponent<EditorPropertyCard>(2195);
                __builder2.AddComponentParameter(2196, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_SecondValueAxis"]));
                __builder2.AddComponentParameter(2197, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ugf.AxisAside(ufz.SecondaryYAxisLabel, ufz.SecondaryYAxisUnit)));
                __builder2.AddComponentParameter(2198, "Class", "edit-card-axis");
                // Cached like the other axis cards, so re-rendering the panel does not hand the
                // secondary axis card a new delegate.
                __builder2.AddAttribute(2199, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(umh ?? (umh = new Microsoft.AspNetCore.Components.RenderFragment(uvl))));
                __builder2.CloseComponent();
            }
            __builder2.OpenElement(2258, "div");
            __builder2.AddAttribute(2259, "class", "edit-section-sub");
            __builder2.AddContent(2260, ugf.L["Prop_StackedPlots"]);
            __builder2.CloseElement();
            // Each stacked plot gets its own capture object so the remove callback and child
            // content bind to this iteration's index rather than the loop variable's final value.
            for (int plot = 0; plot < ufz.LowerPlots.Count; plot++)
            {
                // A new capture object per plot is needed because the card's remove action and
                // content are separate delegates that must both refer to the same plot.
                var __ctx2 = new cea();
                __ctx2.uzq = this;
                __ctx2.plot = plot;
                __builder2.OpenComponent<EditorPropertyCard>(2261);
                // Plot names are one-based for display, so the first stacked plot (index 0) is
                // titled with PlotName(1); label and unit lookups below stay zero-based.
                __builder2.AddComponentParameter(2262, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufz.PlotName(__ctx2.plot + 1)));
                // Label and unit for a plot are read by zero-based index, matching the loop
                // position.
                __builder2.AddComponentParameter(2263, "Detail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ugf.AxisAside(ufz.PlotLabel(__ctx2.plot), ufz.PlotUnit(__ctx2.plot))));
                __builder2.AddComponentParameter(2264, "Class", "edit-card-axis");
                __builder2.AddComponentParameter(2265, "RemoveLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_RemovePlot"]));
                // A fresh remove callback is created on every render, since it is tied to this
                // iteration's capture object and cannot be cached on the panel.
                __builder2.AddComponentParameter(2266, "OnRemove", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(ugf, new System.Action(__ctx2.uzy))));
                __builder2.AddAttribute(2267, "ChildContent", new Microsoft.AspNetCore.Components.RenderFragment(__ctx2.uzz));
                // Keying each plot card by PlotKey rather than position lets Blazor keep the right
                // card state when a plot in the middle is removed; without it, later cards would
                // be reused for shifted indexes.
                __builder2.SetKey(ufz.PlotKey(__ctx2.plot));
                __builder2.CloseComponent();
            }
            // The add button is rendered only while the view model allows another plot, so the
            // limit is enforced by hiding the control rather than by rejecting clicks.
            if (ufz.CanAddPlot)
            {
                __builder2.OpenElement(2349, "button");
                __builder2.AddAttribute(2350, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(ugf, umi ?? (umi = new System.Action(uvr))));
                __builder2.AddContent(2351, ugf.L["Prop_AddPlot"]);
                __builder2.CloseElement();
            }
        }

        /// <summary>
        /// Setters simply assign to the view model; the re-render that shows the change comes from
        /// the event callback, not from these methods.
        /// </summary>
        internal void SetSeriesType(Lab.Desktop.Application.Models.Charting.ChartSeriesType v)
        {
            ufz.SeriesType = v;
        }

        internal void SetLegend(Lab.Desktop.Application.Models.Charting.ChartLegendPlacement v)
        {
            ufz.Legend = v;
        }

        internal void SetZoom(Lab.Desktop.Application.Models.Charting.ChartZoomMode v)
        {
            ufz.Zoom = v;
        }

        internal void SetXAxisMode(Lab.Desktop.Application.Models.Charting.ChartXAxisMode v)
        {
            ufz.XAxisMode = v;
        }

        internal void SetXAxisLabel(string text)
        {
            ufz.XAxisLabel = text;
        }

        internal void SetXAxisUnit(string text)
        {
            ufz.XAxisUnit = text;
        }

        /// <summary>
        /// Stores the ticks text exactly as typed, including empty text.
        /// </summary>
        internal void SetXAxisTicksText(string __value)
        {
            ufz.XAxisTicksText = __value;
        }
    }
}
