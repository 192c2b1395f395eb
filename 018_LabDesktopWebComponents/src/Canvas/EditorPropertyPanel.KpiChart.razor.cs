/*
 * Builds two editor sections for a KPI tile (its mini chart and accent settings, and how long its
 * samples are kept) and one label section for a progress tile, writing the Blazor render tree by
 * hand. Each control reads its current value from the view model passed in and writes changes back
 * through a small setter wrapped in an EventCallback bound to this component, so the panel
 * re-renders after every edit. Which dependent fields appear is decided on each render from
 * view-model flags, so a change made in one combo box shows or hides the fields beneath it on the
 * next pass.
 */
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
        /// <summary>
        /// The sequence numbers here and below are fixed literals that rise through each method;
        /// Blazor's diff matches frames by them, so each call site must keep its own constant
        /// number rather than a computed or reused one.
        /// </summary>
        private void RenderKpiChartSection(RenderTreeBuilder builder, KpiComponentViewModel kpi)
        {
            builder.OpenElement(550, "label");
            builder.AddAttribute(551, "class", "edit-field");
            builder.AddContent(552, (string)L["Prop_Draws"]);
            builder.AddMarkupContent(553, "\r\n                ");
            // The value selector is the identity, so the selected item is itself the value and
            // Value/ValueChanged carry a KpiMiniChart directly.
            builder.OpenComponent<ComboBox<KpiMiniChart, KpiMiniChart>>(554);
            builder.AddComponentParameter(555, "Items", KpiComponentViewModel.MiniCharts);
            builder.AddComponentParameter(556, "DisplaySelector", new Func<KpiMiniChart, string>(MiniChartName));
            builder.AddComponentParameter(557, "ValueSelector", new Func<KpiMiniChart, KpiMiniChart>(option => option));
            builder.AddComponentParameter(558, "AriaLabel", (string)L["Prop_Draws"]);
            builder.AddComponentParameter(559, "Value", kpi.MiniChart);
            // The lambda captures this kpi instance, so a later selection writes to the model that
            // was rendered, even if another tile is selected by then.
            builder.AddComponentParameter(560, "ValueChanged", EventCallback.Factory.Create<KpiMiniChart>(this, ((KpiMiniChart x) => SetMiniChart(kpi, x))));
            // OptionMark is passed as a render fragment that ChoiceMarkOf builds for each option,
            // separate from the display text that MiniChartName supplies.
            builder.AddAttribute(561, "OptionMark", new RenderFragment<KpiMiniChart>(option => ChoiceMarkOf(option)));
            builder.CloseComponent();
            builder.CloseElement();
            // DrawsHistogram is re-read on every render, so picking a histogram chart above makes
            // the bins and samples fields appear on the following pass.
            if (kpi.DrawsHistogram)
            {
                builder.OpenElement(564, "div");
                builder.AddAttribute(565, "class", "edit-hint");
                builder.AddContent(566, (string)L["Prop_TheDistributionCountsHowOftenThePointReadWha"]);
                builder.CloseElement();
                builder.AddMarkupContent(567, "\r\n                ");
                builder.OpenElement(568, "div");
                builder.AddAttribute(569, "class", "edit-row");
                builder.OpenElement(570, "label");
                builder.AddAttribute(571, "class", "edit-field");
                builder.AddContent(572, (string)L["Prop_Classes"]);
                builder.OpenElement(573, "input");
                // This is the manual form of @bind: the value goes in as text, CreateBinder passes
                // the existing text as the current value, and SetUpdatesAttributeName tells the
                // renderer that onchange updates "value", so the diff stays in step with what the
                // browser shows.
                builder.AddAttribute(574, "value", BindConverter.FormatValue(kpi.HistogramBinsText));
                // onchange fires when the field is committed, not on each keystroke; the raw text
                // is stored unparsed, so turning it into a bin count is left to the view model.
                builder.AddAttribute(575, "onchange", EventCallback.Factory.CreateBinder(this, ((string x) => SetHistogramBins(kpi, x)), kpi.HistogramBinsText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(576, "\r\n                    ");
                builder.OpenElement(577, "label");
                builder.AddAttribute(578, "class", "edit-field");
                builder.AddContent(579, (string)L["Prop_OverSamples"]);
                builder.OpenElement(580, "input");
                builder.AddAttribute(581, "value", BindConverter.FormatValue(kpi.HistogramSamplesText));
                builder.AddAttribute(582, "onchange", EventCallback.Factory.CreateBinder(this, ((string x) => SetHistogramSamples(kpi, x)), kpi.HistogramSamplesText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(583, "label");
            builder.AddAttribute(584, "class", "edit-field");
            builder.AddContent(585, (string)L["Prop_Accent"]);
            builder.AddMarkupContent(586, "\r\n                ");
            // Same identity-selector pattern as the chart combo; the chosen AccentSource decides
            // which of the two branches below renders.
            builder.OpenComponent<ComboBox<AccentSource, AccentSource>>(587);
            builder.AddComponentParameter(588, "Items", KpiComponentViewModel.AccentSources);
            builder.AddComponentParameter(589, "DisplaySelector", new Func<AccentSource, string>(AccentName));
            builder.AddComponentParameter(590, "ValueSelector", new Func<AccentSource, AccentSource>(option => option));
            builder.AddComponentParameter(591, "AriaLabel", (string)L["Prop_Accent"]);
            builder.AddComponentParameter(592, "Value", kpi.Accent);
            builder.AddComponentParameter(593, "ValueChanged", EventCallback.Factory.Create<AccentSource>(this, ((AccentSource x) => SetAccent(kpi, x))));
            builder.CloseComponent();
            builder.CloseElement();
            // The colour pair takes precedence: the address field appears only when HasAccentColor
            // is false and HasAccentAddress is true, and neither appears when both are false.
            if (kpi.HasAccentColor)
            {
                builder.OpenElement(594, "div");
                builder.AddAttribute(595, "class", "edit-color-pair");
                // Keying the pair by _kpiAccentRevision makes Blazor discard and rebuild both rows
                // whenever that value differs from the previous render, so the swatch and hex
                // inputs are recreated from the model instead of keeping what the browser last
                // held.
                builder.SetKey(_kpiAccentRevision);
                builder.OpenElement(596, "div");
                builder.AddAttribute(597, "class", "edit-color-row");
                builder.OpenElement(598, "span");
                builder.AddContent(599, (string)L["Prop_Light"]);
                builder.CloseElement();
                builder.AddMarkupContent(600, "\r\n                        ");
                // The swatch and the hex box edit the same light colour; "value" is only set, not
                // bound, so after a change the other input shows the new colour only once the
                // panel re-renders from the model.
                builder.OpenElement(601, "input");
                builder.AddAttribute(602, "type", "color");
                builder.AddAttribute(603, "class", "edit-color-swatch");
                builder.AddAttribute(604, "value", kpi.AccentColorLight);
                builder.AddAttribute(605, "aria-label", (string)L["Prop_AccentColorLightTheme"]);
                builder.AddAttribute(606, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ((ChangeEventArgs x) => SetAccentLightFromSwatch(kpi, x))));
                builder.CloseElement();
                builder.AddMarkupContent(607, "\r\n                        ");
                builder.OpenElement(608, "input");
                builder.AddAttribute(609, "class", "edit-color-hex mono");
                // Seven characters fit a '#' plus six hex digits, for example "#1A2B3C".
                builder.AddAttribute(610, "maxlength", "7");
                builder.AddAttribute(611, "spellcheck", "false");
                builder.AddAttribute(612, "value", kpi.AccentColorLight);
                builder.AddAttribute(613, "aria-label", (string)L["Prop_AccentColorHexLightTheme"]);
                builder.AddAttribute(614, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ((ChangeEventArgs x) => SetAccentLightFromHex(kpi, x))));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(615, "\r\n                    ");
                builder.OpenElement(616, "div");
                builder.AddAttribute(617, "class", "edit-color-row");
                builder.OpenElement(618, "span");
                builder.AddContent(619, (string)L["Prop_Dark"]);
                builder.CloseElement();
                builder.AddMarkupContent(620, "\r\n                        ");
                // The dark row mirrors the light row and differs only in reading AccentColorDark
                // and routing through the dark-theme setters.
                builder.OpenElement(621, "input");
                builder.AddAttribute(622, "type", "color");
                builder.AddAttribute(623, "class", "edit-color-swatch");
                builder.AddAttribute(624, "value", kpi.AccentColorDark);
                builder.AddAttribute(625, "aria-label", (string)L["Prop_AccentColorDarkTheme"]);
                builder.AddAttribute(626, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ((ChangeEventArgs x) => SetAccentDarkFromSwatch(kpi, x))));
                builder.CloseElement();
                builder.AddMarkupContent(627, "\r\n                        ");
                builder.OpenElement(628, "input");
                builder.AddAttribute(629, "class", "edit-color-hex mono");
                builder.AddAttribute(630, "maxlength", "7");
                builder.AddAttribute(631, "spellcheck", "false");
                builder.AddAttribute(632, "value", kpi.AccentColorDark);
                builder.AddAttribute(633, "aria-label", (string)L["Prop_AccentColorHexDarkTheme"]);
                builder.AddAttribute(634, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ((ChangeEventArgs x) => SetAccentDarkFromHex(kpi, x))));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (kpi.HasAccentAddress)
            {
                builder.OpenElement(635, "label");
                builder.AddAttribute(636, "class", "edit-field");
                builder.AddContent(637, (string)L["Prop_ColorPoint"]);
                builder.AddMarkupContent(638, "\r\n                    ");
                // Items are suggestions but the value is a plain address string; with Editable
                // set, the user can type an address that is not in the list.
                builder.OpenComponent<ComboBox<AddressSuggestion, string>>(639);
                // Suggest is called on every render of this branch, so the list reflects whatever
                // it returns at that moment.
                builder.AddComponentParameter(640, "Items", Suggest(ApplicationDataType.Color));
                builder.AddComponentParameter(641, "Editable", true);
                builder.AddComponentParameter(642, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
                builder.AddComponentParameter(643, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
                builder.AddComponentParameter(644, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
                builder.AddComponentParameter(645, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
                // MaxOptions limits how many suggestions the drop-down shows at once.
                builder.AddComponentParameter(646, "MaxOptions", MaxAddressSuggestions);
                builder.AddComponentParameter(647, "AriaLabel", (string)L["Prop_ColorPoint"]);
                builder.AddComponentParameter(648, "Value", kpi.AccentAddress);
                builder.AddComponentParameter(649, "ValueChanged", EventCallback.Factory.Create<string>(this, ((string x) => SetAccentAddress(kpi, x))));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(650, "\r\n                ");
                // Shows the reading at the chosen address for the colour data type, with
                // PaintsOnCanvas set to true; it re-renders with the new address after
                // SetAccentAddress changes it.
                builder.OpenComponent<EditorAddressReading>(651);
                builder.AddComponentParameter(652, "Address", kpi.AccentAddress);
                builder.AddComponentParameter(653, "Presents", ApplicationDataType.Color);
                builder.AddComponentParameter(654, "PaintsOnCanvas", true);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Only the mode is stored here; flags such as DrawsHistogram are read again when the
        /// section next renders.
        /// </summary>
        private void SetMiniChart(KpiComponentViewModel kpi, KpiMiniChart mode) =>
            kpi.MiniChart = mode;

        /// <summary>
        /// Stores the text as entered; parsing and range checks are not done in this method.
        /// </summary>
        private void SetHistogramBins(KpiComponentViewModel kpi, string value) =>
            kpi.HistogramBinsText = value;

        private void SetHistogramSamples(KpiComponentViewModel kpi, string value) =>
            kpi.HistogramSamplesText = value;

        private void SetAccent(KpiComponentViewModel kpi, AccentSource source) =>
            kpi.Accent = source;

        /// <summary>
        /// Light-theme edits pass false as the last argument to SetKpiAccent, and the dark setters
        /// below pass true; the swatch and hex variants for one theme do the same thing and differ
        /// only in which input calls them.
        /// </summary>
        private void SetAccentLightFromSwatch(KpiComponentViewModel kpi, ChangeEventArgs e) =>
            SetKpiAccent(kpi, EditorPropertyPanel.S(e), false);

        private void SetAccentLightFromHex(KpiComponentViewModel kpi, ChangeEventArgs e) =>
            SetKpiAccent(kpi, EditorPropertyPanel.S(e), false);

        private void SetAccentDarkFromSwatch(KpiComponentViewModel kpi, ChangeEventArgs e) =>
            SetKpiAccent(kpi, EditorPropertyPanel.S(e), true);

        private void SetAccentDarkFromHex(KpiComponentViewModel kpi, ChangeEventArgs e) =>
            SetKpiAccent(kpi, EditorPropertyPanel.S(e), true);

        private void SetAccentAddress(KpiComponentViewModel kpi, string address) =>
            kpi.AccentAddress = address;

        /// <summary>
        /// Renders a mode combo, then at most one numeric field chosen by the mode, then a summary
        /// hint that is always shown, and finally an optional notice.
        /// </summary>
        private void RenderKpiRetentionSection(RenderTreeBuilder builder, KpiComponentViewModel kpi)
        {
            builder.OpenElement(658, "label");
            builder.AddAttribute(659, "class", "edit-field");
            builder.AddContent(660, (string)L["Prop_Keep"]);
            builder.AddMarkupContent(661, "\r\n                ");
            builder.OpenComponent<ComboBox<SampleRetentionMode, SampleRetentionMode>>(662);
            builder.AddComponentParameter(663, "Items", KpiComponentViewModel.RetentionModes);
            builder.AddComponentParameter(664, "DisplaySelector", new Func<SampleRetentionMode, string>(RetentionModeName));
            builder.AddComponentParameter(665, "ValueSelector", new Func<SampleRetentionMode, SampleRetentionMode>(option => option));
            builder.AddComponentParameter(666, "Value", kpi.RetentionMode);
            builder.AddComponentParameter(667, "ValueChanged", EventCallback.Factory.Create<SampleRetentionMode>(this, ((SampleRetentionMode x) => SetRetentionMode(kpi, x))));
            builder.AddComponentParameter(668, "AriaLabel", (string)L["Prop_Keep"]);
            builder.CloseComponent();
            builder.CloseElement();
            // If both RetainsDuration and RetainsSamples were true, only the seconds field would
            // show, because the duration test comes first.
            if (kpi.RetainsDuration)
            {
                builder.OpenElement(669, "label");
                builder.AddAttribute(670, "class", "edit-field");
                builder.AddContent(671, (string)L["Prop_KeepForS"]);
                builder.AddMarkupContent(672, "\r\n                    ");
                builder.OpenElement(673, "input");
                builder.AddAttribute(674, "value", BindConverter.FormatValue(kpi.RetentionSecondsText));
                // Same hand-written bind pattern as the histogram fields, so the seconds are kept
                // as raw text until the view model interprets them.
                builder.AddAttribute(675, "onchange", EventCallback.Factory.CreateBinder(this, ((string x) => SetRetentionSeconds(kpi, x)), kpi.RetentionSecondsText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (kpi.RetainsSamples)
            {
                builder.OpenElement(676, "label");
                builder.AddAttribute(677, "class", "edit-field");
                builder.AddContent(678, (string)L["Prop_KeepSamples"]);
                builder.AddMarkupContent(679, "\r\n                    ");
                builder.OpenElement(680, "input");
                builder.AddAttribute(681, "value", BindConverter.FormatValue(kpi.RetentionSamplesText));
                builder.AddAttribute(682, "onchange", EventCallback.Factory.CreateBinder(this, ((string x) => SetRetentionSamples(kpi, x)), kpi.RetentionSamplesText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(683, "div");
            builder.AddAttribute(684, "class", "edit-hint");
            // The localiser formats RetentionSummary into the note, so the hint always describes
            // the current retention setting whatever the mode.
            builder.AddContent(685, (string)L["Prop_RetentionNote", kpi.RetentionSummary]);
            builder.CloseElement();
            // The notice block is added only when HasRetentionNotice is set, and it uses the extra
            // "is-capped" class to style it apart from the plain hint above.
            if (kpi.HasRetentionNotice)
            {
                builder.OpenElement(686, "div");
                builder.AddAttribute(687, "class", "edit-hint is-capped");
                // role="status" makes assistive technology announce the notice when its text
                // changes, without moving focus.
                builder.AddAttribute(688, "role", "status");
                builder.AddContent(689, kpi.RetentionNotice);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// As with the chart mode, the fields shown beneath the combo box follow from this value on
        /// the next render.
        /// </summary>
        private void SetRetentionMode(KpiComponentViewModel kpi, SampleRetentionMode mode) =>
            kpi.RetentionMode = mode;

        private void SetRetentionSeconds(KpiComponentViewModel kpi, string value) =>
            kpi.RetentionSecondsText = value;

        /// <summary>
        /// Stored as raw text, like the seconds field, and not parsed here.
        /// </summary>
        private void SetRetentionSamples(KpiComponentViewModel kpi, string value) =>
            kpi.RetentionSamplesText = value;

        /// <summary>
        /// Renders the label editor for a progress tile. It writes to progress rather than the
        /// key-figure model kpi.
        /// </summary>
        private void RenderProgressLabelSection(RenderTreeBuilder builder, ProgressComponentViewModel progress)
        {
            // Uses the shared TextField component with Value/ValueChanged rather than a raw input,
            // and binds the callback to the progress model captured for this render.
            builder.OpenElement(700, "label");
            builder.AddAttribute(701, "class", "edit-field");
            builder.AddContent(702, (string)L["Prop_Label"]);
            builder.OpenComponent<TextField>(703);
            builder.AddComponentParameter(704, "Value", progress.Label);
            builder.AddComponentParameter(705, "ValueChanged", EventCallback.Factory.Create<string>(this, ((string x) => SetProgressLabel(progress, x))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// A plain assignment; the callback bound to this component triggers the re-render that
        /// shows the new label.
        /// </summary>
        private void SetProgressLabel(ProgressComponentViewModel progress, string text) =>
            progress.Label = text;
    
}
