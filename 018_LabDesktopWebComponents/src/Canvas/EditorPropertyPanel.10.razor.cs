using System;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    private sealed partial class cdk
    {
        /// <summary>
        /// Renders the key-figure chart, histogram and accent fields. The sequence numbers are
        /// fixed literals the diff uses to match frames between renders. They must stay unique and
        /// unchanged per call site, including inside conditional branches.
        /// </summary>
        internal void RenderKpiChartSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(550, "label");
            builder.AddAttribute(551, "class", "edit-field");
            builder.AddContent(552, (string)ugf.L["Prop_Draws"]);
            builder.AddMarkupContent(553, "\r\n                ");
            builder.OpenComponent<ComboBox<KpiMiniChart, KpiMiniChart>>(554);
            builder.AddComponentParameter(555, "Items", KpiComponentViewModel.MiniCharts);
            builder.AddComponentParameter(556, "DisplaySelector", new Func<KpiMiniChart, string>(ugf.MiniChartName));
            // Delegates that do not depend on panel state are stored once in static fields with
            // ??=. Every render then reuses one instance instead of allocating a new one. Instance
            // handlers such as SetMiniChart are cached the same way in their own fields.
            builder.AddComponentParameter(557, "ValueSelector", cdj.tuh ??= new Func<KpiMiniChart, KpiMiniChart>(cdj.tti.uag));
            builder.AddComponentParameter(558, "AriaLabel", (string)ugf.L["Prop_Draws"]);
            builder.AddComponentParameter(559, "Value", ufl.MiniChart);
            builder.AddComponentParameter(560, "ValueChanged", EventCallback.Factory.Create<KpiMiniChart>(ugf, uid ?? (uid = new Action<KpiMiniChart>(SetMiniChart))));
            builder.AddAttribute(561, "OptionMark", cdj.tui ??= new RenderFragment<KpiMiniChart>(cdj.tti.uah));
            builder.CloseComponent();
            builder.CloseElement();
            // Histogram classes and sample count only matter when the chosen mini chart draws a
            // histogram, so they are hidden otherwise.
            if (ufl.DrawsHistogram)
            {
                builder.OpenElement(564, "div");
                builder.AddAttribute(565, "class", "edit-hint");
                builder.AddContent(566, (string)ugf.L["Prop_TheDistributionCountsHowOftenThePointReadWha"]);
                builder.CloseElement();
                builder.AddMarkupContent(567, "\r\n                ");
                builder.OpenElement(568, "div");
                builder.AddAttribute(569, "class", "edit-row");
                builder.OpenElement(570, "label");
                builder.AddAttribute(571, "class", "edit-field");
                builder.AddContent(572, (string)ugf.L["Prop_Classes"]);
                builder.OpenElement(573, "input");
                // Histogram classes and samples are bound as raw text. Whatever the user types is
                // stored as a string, and turning it into numbers is left to the view model.
                builder.AddAttribute(574, "value", BindConverter.FormatValue(ufl.HistogramBinsText));
                builder.AddAttribute(575, "onchange", EventCallback.Factory.CreateBinder(ugf, uie ?? (uie = new Action<string>(SetHistogramBins)), ufl.HistogramBinsText));
                // This tells the diff that the onchange binder updates "value". Without it, a
                // re-render with an unchanged model value could leave the user's typed text in
                // place.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(576, "\r\n                    ");
                builder.OpenElement(577, "label");
                builder.AddAttribute(578, "class", "edit-field");
                builder.AddContent(579, (string)ugf.L["Prop_OverSamples"]);
                builder.OpenElement(580, "input");
                builder.AddAttribute(581, "value", BindConverter.FormatValue(ufl.HistogramSamplesText));
                builder.AddAttribute(582, "onchange", EventCallback.Factory.CreateBinder(ugf, uif ?? (uif = new Action<string>(SetHistogramSamples)), ufl.HistogramSamplesText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(583, "label");
            builder.AddAttribute(584, "class", "edit-field");
            builder.AddContent(585, (string)ugf.L["Prop_Accent"]);
            builder.AddMarkupContent(586, "\r\n                ");
            builder.OpenComponent<ComboBox<AccentSource, AccentSource>>(587);
            builder.AddComponentParameter(588, "Items", KpiComponentViewModel.AccentSources);
            builder.AddComponentParameter(589, "DisplaySelector", new Func<AccentSource, string>(ugf.AccentName));
            builder.AddComponentParameter(590, "ValueSelector", cdj.tuj ??= new Func<AccentSource, AccentSource>(cdj.tti.uai));
            builder.AddComponentParameter(591, "AriaLabel", (string)ugf.L["Prop_Accent"]);
            builder.AddComponentParameter(592, "Value", ufl.Accent);
            builder.AddComponentParameter(593, "ValueChanged", EventCallback.Factory.Create<AccentSource>(ugf, uig ?? (uig = new Action<AccentSource>(SetAccent))));
            builder.CloseComponent();
            builder.CloseElement();
            // The colour pair and the colour point are exclusive. If HasAccentColor and
            // HasAccentAddress are both true, only the colour pair is shown. If neither is true,
            // no accent detail is rendered.
            if (ufl.HasAccentColor)
            {
                builder.OpenElement(594, "div");
                builder.AddAttribute(595, "class", "edit-color-pair");
                // The key is the accent revision, so when it changes Blazor discards and rebuilds
                // the whole colour pair instead of patching it. The swatch and hex inputs below
                // set "value" without a binder, so the browser keeps whatever the user last typed
                // or picked. Rebuilding is what makes them show the stored colours again, for
                // example after one edit is normalised or copied into the other input.
                builder.SetKey(ugf._kpiAccentRevision);
                builder.OpenElement(596, "div");
                builder.AddAttribute(597, "class", "edit-color-row");
                builder.OpenElement(598, "span");
                builder.AddContent(599, (string)ugf.L["Prop_Light"]);
                builder.CloseElement();
                builder.AddMarkupContent(600, "\r\n                        ");
                builder.OpenElement(601, "input");
                builder.AddAttribute(602, "type", "color");
                builder.AddAttribute(603, "class", "edit-color-swatch");
                // This is a one-way value with no SetUpdatesAttributeName. The renderer does not
                // track what the browser holds here, and only the keyed rebuild above resets it.
                builder.AddAttribute(604, "value", ufl.AccentColorLight);
                builder.AddAttribute(605, "aria-label", (string)ugf.L["Prop_AccentColorLightTheme"]);
                builder.AddAttribute(606, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uih ?? (uih = new Action<ChangeEventArgs>(SetAccentLightFromSwatch))));
                builder.CloseElement();
                builder.AddMarkupContent(607, "\r\n                        ");
                builder.OpenElement(608, "input");
                builder.AddAttribute(609, "class", "edit-color-hex mono");
                // Seven characters is the length of a "#rrggbb" hex colour, the form a colour
                // input also reports.
                builder.AddAttribute(610, "maxlength", "7");
                builder.AddAttribute(611, "spellcheck", "false");
                builder.AddAttribute(612, "value", ufl.AccentColorLight);
                builder.AddAttribute(613, "aria-label", (string)ugf.L["Prop_AccentColorHexLightTheme"]);
                builder.AddAttribute(614, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uii ?? (uii = new Action<ChangeEventArgs>(SetAccentLightFromHex))));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(615, "\r\n                    ");
                builder.OpenElement(616, "div");
                builder.AddAttribute(617, "class", "edit-color-row");
                builder.OpenElement(618, "span");
                builder.AddContent(619, (string)ugf.L["Prop_Dark"]);
                builder.CloseElement();
                builder.AddMarkupContent(620, "\r\n                        ");
                builder.OpenElement(621, "input");
                builder.AddAttribute(622, "type", "color");
                builder.AddAttribute(623, "class", "edit-color-swatch");
                builder.AddAttribute(624, "value", ufl.AccentColorDark);
                builder.AddAttribute(625, "aria-label", (string)ugf.L["Prop_AccentColorDarkTheme"]);
                builder.AddAttribute(626, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uij ?? (uij = new Action<ChangeEventArgs>(SetAccentDarkFromSwatch))));
                builder.CloseElement();
                builder.AddMarkupContent(627, "\r\n                        ");
                builder.OpenElement(628, "input");
                builder.AddAttribute(629, "class", "edit-color-hex mono");
                builder.AddAttribute(630, "maxlength", "7");
                builder.AddAttribute(631, "spellcheck", "false");
                builder.AddAttribute(632, "value", ufl.AccentColorDark);
                builder.AddAttribute(633, "aria-label", (string)ugf.L["Prop_AccentColorHexDarkTheme"]);
                builder.AddAttribute(634, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uik ?? (uik = new Action<ChangeEventArgs>(SetAccentDarkFromHex))));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (ufl.HasAccentAddress)
            {
                builder.OpenElement(635, "label");
                builder.AddAttribute(636, "class", "edit-field");
                builder.AddContent(637, (string)ugf.L["Prop_ColorPoint"]);
                builder.AddMarkupContent(638, "\r\n                    ");
                builder.OpenComponent<ComboBox<AddressSuggestion, string>>(639);
                // Suggestions are limited to addresses whose data type is Color.
                builder.AddComponentParameter(640, "Items", ugf.Suggest(ApplicationDataType.Color));
                // Editable lets the user type an address that is not among the suggestions. The
                // typed string goes to SetAccentAddress as it is.
                builder.AddComponentParameter(641, "Editable", true);
                builder.AddComponentParameter(642, "DisplaySelector", cdj.tuk ??= new Func<AddressSuggestion, string>(cdj.tti.uaj));
                builder.AddComponentParameter(643, "ValueSelector", cdj.tul ??= new Func<AddressSuggestion, string>(cdj.tti.uak));
                builder.AddComponentParameter(644, "OptionGlyph", cdj.tum ??= new Func<AddressSuggestion, string>(cdj.tti.ual));
                builder.AddComponentParameter(645, "OptionTooltip", cdj.tun ??= new Func<AddressSuggestion, string>(cdj.tti.uam));
                // Caps how many suggestions the drop-down lists. Suggest may return more.
                builder.AddComponentParameter(646, "MaxOptions", MaxAddressSuggestions);
                builder.AddComponentParameter(647, "AriaLabel", (string)ugf.L["Prop_ColorPoint"]);
                builder.AddComponentParameter(648, "Value", ufl.AccentAddress);
                builder.AddComponentParameter(649, "ValueChanged", EventCallback.Factory.Create<string>(ugf, uil ?? (uil = new Action<string>(SetAccentAddress))));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(650, "\r\n                ");
                // Shows the reading at the chosen colour point, using the same address the combo
                // box edits.
                builder.OpenComponent<EditorAddressReading>(651);
                builder.AddComponentParameter(652, "Address", ufl.AccentAddress);
                builder.AddComponentParameter(653, "Presents", ApplicationDataType.Color);
                builder.AddComponentParameter(654, "PaintsOnCanvas", true);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Each setter writes straight to the model. Any checks or derived state follow from the
        /// model's own properties.
        /// </summary>
        internal void SetMiniChart(KpiMiniChart mode) =>
            ufl.MiniChart = mode;

        internal void SetHistogramBins(string value) =>
            ufl.HistogramBinsText = value;

        internal void SetHistogramSamples(string value) =>
            ufl.HistogramSamplesText = value;

        internal void SetAccent(AccentSource source) =>
            ufl.Accent = source;

        /// <summary>
        /// The swatch and hex handlers for one theme make the same call. Only the last argument
        /// differs, false for light and true for dark, so both inputs for a theme write through one
        /// path.
        /// </summary>
        internal void SetAccentLightFromSwatch(ChangeEventArgs e) =>
            ugf.SetKpiAccent(ufl, EditorPropertyPanel.S(e), false);

        internal void SetAccentLightFromHex(ChangeEventArgs e) =>
            ugf.SetKpiAccent(ufl, EditorPropertyPanel.S(e), false);

        internal void SetAccentDarkFromSwatch(ChangeEventArgs e) =>
            ugf.SetKpiAccent(ufl, EditorPropertyPanel.S(e), true);

        internal void SetAccentDarkFromHex(ChangeEventArgs e) =>
            ugf.SetKpiAccent(ufl, EditorPropertyPanel.S(e), true);

        internal void SetAccentAddress(string address) =>
            ufl.AccentAddress = address;

        /// <summary>
        /// Renders the retention mode, its one amount field, the summary hint and any notice.
        /// </summary>
        internal void RenderKpiRetentionSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(658, "label");
            builder.AddAttribute(659, "class", "edit-field");
            builder.AddContent(660, (string)ugf.L["Prop_Keep"]);
            builder.AddMarkupContent(661, "\r\n                ");
            builder.OpenComponent<ComboBox<SampleRetentionMode, SampleRetentionMode>>(662);
            builder.AddComponentParameter(663, "Items", KpiComponentViewModel.RetentionModes);
            builder.AddComponentParameter(664, "DisplaySelector", new Func<SampleRetentionMode, string>(ugf.foj));
            builder.AddComponentParameter(665, "ValueSelector", cdj.tuo ??= new Func<SampleRetentionMode, SampleRetentionMode>(cdj.tti.uan));
            builder.AddComponentParameter(666, "Value", ufl.RetentionMode);
            builder.AddComponentParameter(667, "ValueChanged", EventCallback.Factory.Create<SampleRetentionMode>(ugf, uim ?? (uim = new Action<SampleRetentionMode>(SetRetentionMode))));
            builder.AddComponentParameter(668, "AriaLabel", (string)ugf.L["Prop_Keep"]);
            builder.CloseComponent();
            builder.CloseElement();
            // At most one amount input is shown: seconds for duration retention, samples for
            // sample-count retention. Any other mode shows only the summary.
            if (ufl.RetainsDuration)
            {
                builder.OpenElement(669, "label");
                builder.AddAttribute(670, "class", "edit-field");
                builder.AddContent(671, (string)ugf.L["Prop_KeepForS"]);
                builder.AddMarkupContent(672, "\r\n                    ");
                builder.OpenElement(673, "input");
                builder.AddAttribute(674, "value", BindConverter.FormatValue(ufl.RetentionSecondsText));
                builder.AddAttribute(675, "onchange", EventCallback.Factory.CreateBinder(ugf, uin ?? (uin = new Action<string>(SetRetentionSeconds)), ufl.RetentionSecondsText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (ufl.RetainsSamples)
            {
                builder.OpenElement(676, "label");
                builder.AddAttribute(677, "class", "edit-field");
                builder.AddContent(678, (string)ugf.L["Prop_KeepSamples"]);
                builder.AddMarkupContent(679, "\r\n                    ");
                builder.OpenElement(680, "input");
                builder.AddAttribute(681, "value", BindConverter.FormatValue(ufl.RetentionSamplesText));
                builder.AddAttribute(682, "onchange", EventCallback.Factory.CreateBinder(ugf, uio ?? (uio = new Action<string>(SetRetentionSamples)), ufl.RetentionSamplesText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(683, "div");
            builder.AddAttribute(684, "class", "edit-hint");
            // The localised note is formatted with the current retention summary as its argument.
            builder.AddContent(685, (string)ugf.L["Prop_RetentionNote", ufl.RetentionSummary]);
            builder.CloseElement();
            // role="status" makes assistive technology announce the notice when it appears or
            // changes.
            if (ufl.HasRetentionNotice)
            {
                builder.OpenElement(686, "div");
                builder.AddAttribute(687, "class", "edit-hint is-capped");
                builder.AddAttribute(688, "role", "status");
                builder.AddContent(689, ufl.RetentionNotice);
                builder.CloseElement();
            }
        }

        internal void SetRetentionMode(SampleRetentionMode mode) =>
            ufl.RetentionMode = mode;

        internal void SetRetentionSeconds(string value) =>
            ufl.RetentionSecondsText = value;

        internal void SetRetentionSamples(string value) =>
            ufl.RetentionSamplesText = value;

        /// <summary>
        /// Renders the label editor for a progress tile. It writes to ufm rather than the
        /// key-figure model ufl.
        /// </summary>
        internal void RenderProgressLabelSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(700, "label");
            builder.AddAttribute(701, "class", "edit-field");
            builder.AddContent(702, (string)ugf.L["Prop_Label"]);
            builder.OpenComponent<TextField>(703);
            builder.AddComponentParameter(704, "Value", ufm.Label);
            builder.AddComponentParameter(705, "ValueChanged", EventCallback.Factory.Create<string>(ugf, uip ?? (uip = new Action<string>(SetProgressLabel))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        internal void SetProgressLabel(string text) =>
            ufm.Label = text;
    }
}
