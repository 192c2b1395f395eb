/*
 * Builds the editing controls for one series row of a line chart and removes plots, working on the
 * chart view model obtained by casting Vm. SeriesRowFields returns a RenderFragment that writes
 * its markup straight into the render tree. Every control's change callback writes back into the
 * ChartSeriesRowViewModel passed in, so edits land on that row object as they happen. The plot
 * picker and axis picker appear only when the chart's stacking and secondary-axis settings call
 * for them.
 */
#pragma warning disable CS1591

namespace Lab.Desktop.Web.Components.Canvas
{
    using System;
    using System.Globalization;
    using Lab.Desktop.Application.Models.Charting;
    using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
    using Lab.Desktop.Application.Presentation.Logic;
    using Lab.Desktop.Domain.Features.Process.Primitives;
    using Lab.Desktop.Web.Components.Shared.Inputs;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using Microsoft.Extensions.Localization;
    using Microsoft.AspNetCore.Components.Routing;

    public partial class EditorPropertyPanel
    {
        #region Plot management

        /// <summary>The line chart whose plots and series this panel edits.</summary>
        private LineChartComponentViewModel PlotVm => (LineChartComponentViewModel)Vm!;

        /// <summary>Removes a plot from the chart.</summary>
        private void RemovePlot(int plot)
        {
            // The plot index goes straight to the chart view model, which owns the plot list;
            // nothing here checks its range.
            this.PlotVm.RemovePlot(plot);
        }
        #endregion
        #region Series rows

        /// <summary>
        /// Fields of one series row: address, name, colour, decimals and gap joining, then plot and axis
        /// where the chart offers them, and whether the series is drawn.
        /// </summary>
        private RenderFragment SeriesRowFields(ChartSeriesRowViewModel s, Func<int, string> plotLabel) => builder =>
        {
            // The chart view model is read once and shared by the conditional blocks below. The
            // cast throws if the panel's view model is not a line chart.
            var vm = this.PlotVm;

            // Sequence numbers are fixed literals, one per call site, so Blazor can match nodes
            // between renders. Numbers inside the conditional blocks stay reserved even when those
            // blocks are skipped.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "edit-row");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(2);
            // The address box lists the suggestions Suggest returns for the Real data type.
            // MaxAddressSuggestions caps how many options are shown at once.
            builder.AddComponentParameter(3, "Items", this.Suggest(ApplicationDataType.Real));
            builder.AddComponentParameter(4, "Editable", true);
            // The address string is used for both the text shown and the value, so what the user
            // picks is exactly what is stored in s.Address.
            builder.AddComponentParameter(5, "DisplaySelector", (AddressSuggestion a) => a.Address);
            builder.AddComponentParameter(6, "ValueSelector", (AddressSuggestion a) => a.Address);
            builder.AddComponentParameter(7, "OptionGlyph", (AddressSuggestion a) => a.Glyph);
            builder.AddComponentParameter(8, "OptionTooltip", (AddressSuggestion a) => a.TypeName);
            builder.AddComponentParameter(9, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(10, "Placeholder", this.L["Prop_Address2"].Value);
            builder.AddComponentParameter(11, "AriaLabel", this.L["Prop_SeriesAddress"].Value);
            builder.AddComponentParameter(12, "Value", s.Address);
            // The lambda captures this row's s, so each row's callback writes only to its own
            // series.
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, a => s.Address = a));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "edit-row");

            builder.OpenElement(16, "label");
            builder.AddAttribute(17, "class", "edit-field");
            builder.AddContent(18, this.L["Prop_Name"].Value);
            builder.OpenComponent<TextField>(19);
            builder.AddComponentParameter(20, "Value", s.Name);
            builder.AddComponentParameter(21, "Placeholder", this.L["Prop_TheAddress"].Value);
            builder.AddComponentParameter(22, "AriaLabel", this.L["Prop_SeriesName"].Value);
            builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, text => s.Name = text));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(24, "label");
            builder.AddAttribute(25, "class", "edit-field");
            builder.AddContent(26, this.L["Prop_Color"].Value);
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "edit-color-row");
            // When the key for this series changes, Blazor discards and rebuilds this div and both
            // colour inputs instead of patching them. The inputs then show the freshly computed
            // colour.
            builder.SetKey(this.SeriesInkKey(s));
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "color");
            builder.AddAttribute(31, "class", "edit-color-swatch");
            // The swatch shows the colour SeriesInk resolves for the series. The text box beside
            // it shows s.ColorHex as stored, so it may be empty while the swatch still shows a
            // colour.
            builder.AddAttribute(32, "value", SeriesInk(s));
            builder.AddAttribute(33, "aria-label", this.L["Prop_SeriesColor"].Value);
            // The swatch and the hex box both go through SetSeriesInk, so either control updates
            // the series colour the same way.
            builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => this.SetSeriesInk(s, S(e))));
            builder.CloseElement();
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "class", "edit-color-hex mono");
            // Seven characters is enough for a hash followed by six hex digits.
            builder.AddAttribute(37, "maxlength", "7");
            builder.AddAttribute(38, "spellcheck", "false");
            builder.AddAttribute(39, "value", s.ColorHex);
            builder.AddAttribute(40, "placeholder", this.L["Prop_Palette"].Value);
            builder.AddAttribute(41, "aria-label", this.L["Prop_SeriesColorHex"].Value);
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => this.SetSeriesInk(s, S(e))));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the name-and-colour row opened for the name field. The decimals and gap
            // toggle that follow sit outside that row.
            builder.CloseElement();

            builder.OpenElement(43, "label");
            builder.AddAttribute(44, "class", "edit-field");
            builder.AddContent(45, this.L["Prop_Decimals"].Value);
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "number");
            builder.AddAttribute(48, "placeholder", this.L["Prop_Station"].Value);
            builder.AddAttribute(49, "aria-label", this.L["Prop_SeriesDecimals"].Value);
            // The decimals stay as text and are formatted with the invariant culture, so the value
            // does not change with the user's locale.
            builder.AddAttribute(50, "value", BindConverter.FormatValue(s.DecimalsText, CultureInfo.InvariantCulture));
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, text => s.DecimalsText = S(text), s.DecimalsText, CultureInfo.InvariantCulture));
            // Marks the value attribute as the one the change handler updates, so the renderer
            // keeps the box and DecimalsText in step.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "label");
            builder.AddAttribute(53, "class", "edit-field edit-toggle");
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "type", "checkbox");
            builder.AddAttribute(56, "checked", s.ConnectNulls);
            builder.AddAttribute(57, "aria-label", this.L["Prop_JoinTheLineAcrossGaps"].Value);
            // A missing or non-boolean event value counts as unchecked and sets ConnectNulls to
            // false.
            builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => s.ConnectNulls = e.Value is bool on && on));
            builder.CloseElement();
            builder.OpenElement(59, "span");
            builder.AddContent(60, this.L["Prop_JoinTheLineAcrossGaps"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // The wrapping row is emitted only when at least one of the two pickers below will
            // appear, which avoids an empty row. For example, an unstacked chart with a secondary
            // axis shows no row for a series on plot 1. A stacked chart still shows the plot
            // picker for that series.
            if (vm.IsStacked || (vm.HasSecondaryAxis && s.Plot == 0))
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "edit-row");

                if (vm.IsStacked)
                {
                    builder.OpenElement(63, "label");
                    builder.AddAttribute(64, "class", "edit-field");
                    builder.AddContent(65, this.L["Prop_Plot"].Value);
                    builder.OpenComponent<ComboBox<int, int>>(66);
                    builder.AddComponentParameter(67, "Items", vm.Plots);
                    // The caller supplies plotLabel, which turns each plot index from vm.Plots
                    // into the text shown in the list.
                    builder.AddComponentParameter(68, "DisplaySelector", plotLabel);
                    builder.AddComponentParameter(69, "ValueSelector", (int p) => p);
                    builder.AddComponentParameter(70, "Value", s.Plot);
                    builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<int>(this, v => s.Plot = v));
                    builder.AddComponentParameter(72, "AriaLabel", this.L["Prop_SeriesPlot"].Value);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                // The axis choice is offered only for series on plot 0. A series on another plot
                // keeps whatever Axis it already has, with no control to change it.
                if (vm.HasSecondaryAxis && s.Plot == 0)
                {
                    builder.OpenElement(73, "label");
                    builder.AddAttribute(74, "class", "edit-field");
                    builder.AddContent(75, this.L["Prop_Axis"].Value);
                    builder.OpenComponent<ComboBox<ChartYAxisSide, ChartYAxisSide>>(76);
                    // The list offers every member of ChartYAxisSide, in declaration order.
                    builder.AddComponentParameter(77, "Items", Enum.GetValues<ChartYAxisSide>());
                    // AddComponentParameter takes an object, and a bare method group cannot
                    // convert to object, so AxisName is wrapped in an explicit Func.
                    builder.AddComponentParameter(78, "DisplaySelector", new Func<ChartYAxisSide, string>(this.AxisName));
                    builder.AddComponentParameter(79, "ValueSelector", (ChartYAxisSide side) => side);
                    builder.AddComponentParameter(80, "Value", s.Axis);
                    builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<ChartYAxisSide>(this, v => s.Axis = v));
                    builder.AddComponentParameter(82, "AriaLabel", this.L["Prop_SeriesAxis"].Value);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(83, "label");
            builder.AddAttribute(84, "class", "edit-field edit-toggle edit-card-switch");
            builder.OpenElement(85, "input");
            builder.AddAttribute(86, "type", "checkbox");
            builder.AddAttribute(87, "checked", s.Visible);
            builder.AddAttribute(88, "aria-label", this.L["Prop_DrawThisSeries"].Value);
            // Visibility follows the same rule as the gap toggle: only a true boolean event value
            // keeps the series drawn.
            builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => s.Visible = e.Value is bool on && on));
            builder.CloseElement();
            builder.OpenElement(90, "span");
            builder.AddContent(91, this.L["Prop_DrawThisSeries"].Value);
            builder.CloseElement();
            builder.CloseElement();
        };
        #endregion
    }
}
