using System;
using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel
{
    private sealed partial class cdk
    {
        /// <summary>
        /// Renders the progress element's section: presentation, orientation, optional cell count,
        /// reversal, and one of two accent editors picked by the accent source.
        /// </summary>
        internal void uqw(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(795, "label");
            __builder.AddAttribute(796, "class", "edit-field");
            __builder.AddContent(797, (string)ugf.L["Prop_Draws"]);
            __builder.AddMarkupContent(798, "\r\n                ");
            __builder.OpenComponent<ComboBox<ProgressPresentation, ProgressPresentation>>(799);
            // The presentation choices come from the shared static list on
            // ProgressComponentViewModel. Both the Value and the selected option are the enum
            // itself, so the ValueSelector maps each item to itself.
            __builder.AddComponentParameter(800, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<ProgressPresentation>>(ProgressComponentViewModel.Presentations));
            __builder.AddComponentParameter(801, "DisplaySelector", (object)new Func<ProgressPresentation, string>(ugf.ProgressPresentationName));
            __builder.AddComponentParameter(802, "ValueSelector", (object)(EditorPropertyPanel.cdj.tut ?? (EditorPropertyPanel.cdj.tut = new Func<ProgressPresentation, ProgressPresentation>(EditorPropertyPanel.cdj.tti.uas))));
            __builder.AddComponentParameter(803, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_Draws"]));
            // The bound Value is read fresh from the view model on every render, so a change made
            // elsewhere to Presentation is reflected here.
            __builder.AddComponentParameter(804, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ProgressPresentation>(ufm.Presentation));
            // The ??= keeps one handler per instance across renders, so the ComboBox gets the same
            // callback target every time instead of a new delegate on each render.
            __builder.AddComponentParameter(805, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ProgressPresentation>>(EventCallback.Factory.Create<ProgressPresentation>((object)ugf, uiz ??= SetPresentation)));
            __builder.AddAttribute(806, "OptionMark", EditorPropertyPanel.cdj.tuu ?? (EditorPropertyPanel.cdj.tuu = new RenderFragment<ProgressPresentation>(EditorPropertyPanel.cdj.tti.uat)));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(809, "\r\n            ");
            __builder.OpenElement(810, "label");
            __builder.AddAttribute(811, "class", "edit-field");
            __builder.AddContent(812, (string)ugf.L["Prop_Runs"]);
            __builder.AddMarkupContent(813, "\r\n                ");
            __builder.OpenComponent<ComboBox<ProgressOrientation, ProgressOrientation>>(814);
            __builder.AddComponentParameter(815, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<ProgressOrientation>>(ProgressComponentViewModel.Orientations));
            __builder.AddComponentParameter(816, "DisplaySelector", (object)new Func<ProgressOrientation, string>(ugf.ProgressOrientationName));
            __builder.AddComponentParameter(817, "ValueSelector", (object)(EditorPropertyPanel.cdj.tuv ?? (EditorPropertyPanel.cdj.tuv = new Func<ProgressOrientation, ProgressOrientation>(EditorPropertyPanel.cdj.tti.uau))));
            __builder.AddComponentParameter(818, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_Runs"]));
            __builder.AddComponentParameter(819, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ProgressOrientation>(ufm.Orientation));
            __builder.AddComponentParameter(820, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ProgressOrientation>>(EventCallback.Factory.Create<ProgressOrientation>((object)ugf, uja ??= SetOrientation)));
            __builder.AddAttribute(821, "OptionMark", EditorPropertyPanel.cdj.tuw ?? (EditorPropertyPanel.cdj.tuw = new RenderFragment<ProgressOrientation>(EditorPropertyPanel.cdj.tti.uav)));
            __builder.CloseComponent();
            __builder.CloseElement();

            // The cell count, and any notice about it, only appear for segmented presentations.
            // Switching Presentation away hides them without clearing SegmentCountText.
            if (ufm.IsSegmented)
            {
                __builder.OpenElement(824, "label");
                __builder.AddAttribute(825, "class", "edit-field");
                __builder.AddContent(826, (string)ugf.L["Prop_Cells"]);
                __builder.OpenElement(827, "input");
                __builder.AddAttribute(828, "value", BindConverter.FormatValue(ufm.SegmentCountText));
                // The binder writes back through SetSegmentCountText on change, not on every
                // keystroke. The text goes to the view model as typed, so any parsing or capping
                // happens there and is reported through EditNotice.
                __builder.AddAttribute(829, "onchange", EventCallback.Factory.CreateBinder(ugf, ujb ??= SetSegmentCountText, ufm.SegmentCountText));
                // This marks "value" as the attribute the change event updates, so the renderer
                // tracks what the browser already shows for the cell count.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                // The notice is shown only while HasEditNotice holds. Its status role lets screen
                // readers announce it when it appears, without moving focus.
                if (ufm.HasEditNotice)
                {
                    __builder.OpenElement(830, "div");
                    __builder.AddAttribute(831, "class", "edit-hint is-capped");
                    __builder.AddAttribute(832, "role", "status");
                    __builder.AddContent(833, ufm.EditNotice);
                    __builder.CloseElement();
                }
            }

            __builder.OpenElement(834, "label");
            __builder.AddAttribute(835, "class", "edit-field edit-toggle");
            __builder.OpenElement(836, "input");
            __builder.AddAttribute(837, "type", "checkbox");
            __builder.AddAttribute(838, "checked", ufm.Reverse);
            __builder.AddAttribute(839, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, ujc ??= SetReverse));
            __builder.CloseElement();
            __builder.AddMarkupContent(840, "\r\n                ");
            __builder.OpenElement(841, "span");
            __builder.AddContent(842, (string)ugf.L["Prop_TheScaleStartsAtTheFarEnd"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(843, "\r\n            ");
            __builder.OpenElement(844, "label");
            __builder.AddAttribute(845, "class", "edit-field");
            __builder.AddContent(846, (string)ugf.L["Prop_Accent"]);
            __builder.AddMarkupContent(847, "\r\n                ");
            __builder.OpenComponent<ComboBox<AccentSource, AccentSource>>(848);
            // Accent sources come from the same view model list. The chosen source decides which
            // of the two branches below is rendered.
            __builder.AddComponentParameter(849, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<AccentSource>>(ProgressComponentViewModel.AccentSources));
            __builder.AddComponentParameter(850, "DisplaySelector", (object)new Func<AccentSource, string>(ugf.AccentName));
            __builder.AddComponentParameter(851, "ValueSelector", (object)(EditorPropertyPanel.cdj.tux ?? (EditorPropertyPanel.cdj.tux = new Func<AccentSource, AccentSource>(EditorPropertyPanel.cdj.tti.uaw))));
            __builder.AddComponentParameter(852, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_Accent"]));
            __builder.AddComponentParameter(853, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AccentSource>(ufm.Accent));
            __builder.AddComponentParameter(854, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<AccentSource>>(EventCallback.Factory.Create<AccentSource>((object)ugf, ujd ??= SetProgressAccent)));
            __builder.CloseComponent();
            __builder.CloseElement();

            // The colour pair and the colour point are exclusive. If the view model reports
            // neither HasAccentColor nor HasAccentAddress, no accent editor is shown below the
            // accent picker.
            if (ufm.HasAccentColor)
            {
                __builder.OpenElement(855, "div");
                __builder.AddAttribute(856, "class", "edit-color-pair");
                // The key changes with _progressAccentRevision, so both colour rows are rebuilt
                // rather than patched. A swatch or hex box then shows the stored colour again
                // instead of whatever was last typed or picked, which matters when
                // SetProgressAccent keeps a value different from the raw input.
                __builder.SetKey(ugf._progressAccentRevision);
                __builder.OpenElement(857, "div");
                __builder.AddAttribute(858, "class", "edit-color-row");
                __builder.OpenElement(859, "span");
                __builder.AddContent(860, (string)ugf.L["Prop_Light"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(861, "\r\n                        ");
                __builder.OpenElement(862, "input");
                __builder.AddAttribute(863, "type", "color");
                __builder.AddAttribute(864, "class", "edit-color-swatch");
                // The swatch and the hex box show the same AccentColorLight value, so an edit in
                // one shows up in the other on the next render.
                __builder.AddAttribute(865, "value", ufm.AccentColorLight);
                __builder.AddAttribute(866, "aria-label", (string)ugf.L["Prop_AccentColorLightTheme"]);
                __builder.AddAttribute(867, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, uje ??= SetProgressAccentLightFromSwatch));
                __builder.CloseElement();
                __builder.AddMarkupContent(868, "\r\n                        ");
                __builder.OpenElement(869, "input");
                __builder.AddAttribute(870, "class", "edit-color-hex mono");
                // Seven characters fit a '#' plus six hex digits. Longer input is cut off by the
                // browser before SetProgressAccent sees it.
                __builder.AddAttribute(871, "maxlength", "7");
                __builder.AddAttribute(872, "spellcheck", "false");
                __builder.AddAttribute(873, "value", ufm.AccentColorLight);
                __builder.AddAttribute(874, "aria-label", (string)ugf.L["Prop_AccentColorHexLightTheme"]);
                __builder.AddAttribute(875, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, ujf ??= SetProgressAccentLightFromHex));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(876, "\r\n                    ");
                __builder.OpenElement(877, "div");
                __builder.AddAttribute(878, "class", "edit-color-row");
                __builder.OpenElement(879, "span");
                __builder.AddContent(880, (string)ugf.L["Prop_Dark"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(881, "\r\n                        ");
                __builder.OpenElement(882, "input");
                __builder.AddAttribute(883, "type", "color");
                __builder.AddAttribute(884, "class", "edit-color-swatch");
                __builder.AddAttribute(885, "value", ufm.AccentColorDark);
                __builder.AddAttribute(886, "aria-label", (string)ugf.L["Prop_AccentColorDarkTheme"]);
                __builder.AddAttribute(887, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, ujg ??= SetProgressAccentDarkFromSwatch));
                __builder.CloseElement();
                __builder.AddMarkupContent(888, "\r\n                        ");
                __builder.OpenElement(889, "input");
                __builder.AddAttribute(890, "class", "edit-color-hex mono");
                __builder.AddAttribute(891, "maxlength", "7");
                __builder.AddAttribute(892, "spellcheck", "false");
                __builder.AddAttribute(893, "value", ufm.AccentColorDark);
                __builder.AddAttribute(894, "aria-label", (string)ugf.L["Prop_AccentColorHexDarkTheme"]);
                __builder.AddAttribute(895, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(ugf, ujh ??= SetProgressAccentDarkFromHex));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (ufm.HasAccentAddress)
            {
                __builder.OpenElement(896, "label");
                __builder.AddAttribute(897, "class", "edit-field");
                __builder.AddContent(898, (string)ugf.L["Prop_ColorPoint"]);
                __builder.AddMarkupContent(899, "\r\n                    ");
                __builder.OpenComponent<ComboBox<AddressSuggestion, string>>(900);
                // Suggestions are filtered to colour-typed points and limited to
                // MaxAddressSuggestions. Because the box is editable, an address that is not in
                // the list can still be typed and is passed through SetProgressAccentAddress unchanged.
                __builder.AddComponentParameter(901, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<AddressSuggestion>>(ugf.Suggest(ApplicationDataType.Color)));
                __builder.AddComponentParameter(902, "Editable", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder.AddComponentParameter(903, "DisplaySelector", (object)(EditorPropertyPanel.cdj.tuy ?? (EditorPropertyPanel.cdj.tuy = new Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.uax))));
                __builder.AddComponentParameter(904, "ValueSelector", (object)(EditorPropertyPanel.cdj.tuz ?? (EditorPropertyPanel.cdj.tuz = new Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.uay))));
                __builder.AddComponentParameter(905, "OptionGlyph", (object)(EditorPropertyPanel.cdj.tva ?? (EditorPropertyPanel.cdj.tva = new Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.uaz))));
                __builder.AddComponentParameter(906, "OptionTooltip", (object)(EditorPropertyPanel.cdj.tvb ?? (EditorPropertyPanel.cdj.tvb = new Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.uba))));
                __builder.AddComponentParameter(907, "MaxOptions", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(MaxAddressSuggestions));
                __builder.AddComponentParameter(908, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)ugf.L["Prop_ColorPoint"]));
                __builder.AddComponentParameter(909, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufm.AccentAddress));
                __builder.AddComponentParameter(910, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object)ugf, uji ??= SetProgressAccentAddress)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(911, "\r\n                ");
                __builder.OpenComponent<EditorAddressReading>(912);
                // The reading follows the address as typed, so it updates as soon as AccentAddress
                // changes, even before the address matches a suggestion.
                __builder.AddComponentParameter(913, "Address", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufm.AccentAddress));
                // Presents and PaintsOnCanvas ask the reading to treat the value as a colour and
                // to show it as it would paint. The lamp reading below passes neither.
                __builder.AddComponentParameter(914, "Presents", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ApplicationDataType?>(ApplicationDataType.Color));
                __builder.AddComponentParameter(915, "PaintsOnCanvas", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder.CloseComponent();
            }
        }

        /// <summary>
        /// Each setter writes straight to the view model with no check. Validation and side effects
        /// belong to the view model properties.
        /// </summary>
        internal void SetPresentation(ProgressPresentation presentation)
        {
            ufm.Presentation = presentation;
        }

        internal void SetOrientation(ProgressOrientation orientation)
        {
            ufm.Orientation = orientation;
        }

        internal void SetSegmentCountText(string value)
        {
            ufm.SegmentCountText = value;
        }

        internal void SetReverse(ChangeEventArgs e)
        {
            // Any value that is not a boxed true, including null or a string, clears Reverse, so
            // the toggle can only be turned on by a real checkbox event.
            ufm.Reverse = e.Value is bool isChecked && isChecked;
        }

        internal void SetProgressAccent(AccentSource source)
        {
            ufm.Accent = source;
        }

        internal void SetProgressAccentLightFromSwatch(ChangeEventArgs e)
        {
            // The swatch and the hex box for the light theme both call SetProgressAccent with
            // false. The two inputs share one stored value and differ only in how the engineer
            // enters it.
            ugf.SetProgressAccent(ufm, EditorPropertyPanel.S(e), false);
        }

        internal void SetProgressAccentLightFromHex(ChangeEventArgs e)
        {
            ugf.SetProgressAccent(ufm, EditorPropertyPanel.S(e), false);
        }

        internal void SetProgressAccentDarkFromSwatch(ChangeEventArgs e)
        {
            // The dark theme uses the same call with true. The swatch and hex variants stay
            // separate handlers so each input keeps its own cached callback.
            ugf.SetProgressAccent(ufm, EditorPropertyPanel.S(e), true);
        }

        internal void SetProgressAccentDarkFromHex(ChangeEventArgs e)
        {
            ugf.SetProgressAccent(ufm, EditorPropertyPanel.S(e), true);
        }

        internal void SetProgressAccentAddress(string address)
        {
            ufm.AccentAddress = address;
        }

        /// <summary>
        /// Renders the indicator lamp's address picker and its live reading. The picker's label
        /// depends on whether the lamp has states.
        /// </summary>
        internal void urh(RenderTreeBuilder __builder)
        {
                __builder.OpenElement(926, "label");
                __builder.AddAttribute(927, "class", "edit-field");
                // The label depends on HasStates. The same expression feeds AriaLabel, so the
                // visible text and the accessible name always match.
                __builder.AddContent(928, (string)(ufn.HasStates ? ugf.L["Prop_LedAddressStated"] : ugf.L["Prop_LedAddressFlag"]));
                __builder.AddMarkupContent(929, "\r\n                ");
                __builder.OpenComponent<ComboBox<AddressSuggestion, string>>(930);
                // Lamp suggestions are limited to bit-typed points, capped by the same
                // MaxAddressSuggestions as the colour point.
                __builder.AddComponentParameter(931, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<AddressSuggestion>>(ugf.Suggest(ApplicationDataType.Bit)));
                __builder.AddComponentParameter(932, "Editable", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder.AddComponentParameter(933, "DisplaySelector", (object)(EditorPropertyPanel.cdj.tvc ?? (EditorPropertyPanel.cdj.tvc = new System.Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.ubb))));
                __builder.AddComponentParameter(934, "ValueSelector", (object)(EditorPropertyPanel.cdj.tvd ?? (EditorPropertyPanel.cdj.tvd = new System.Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.ubc))));
                __builder.AddComponentParameter(935, "OptionGlyph", (object)(EditorPropertyPanel.cdj.tve ?? (EditorPropertyPanel.cdj.tve = new System.Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.ubd))));
                __builder.AddComponentParameter(936, "OptionTooltip", (object)(EditorPropertyPanel.cdj.tvf ?? (EditorPropertyPanel.cdj.tvf = new System.Func<AddressSuggestion, string>(EditorPropertyPanel.cdj.tti.ube))));
                __builder.AddComponentParameter(937, "MaxOptions", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(EditorPropertyPanel.MaxAddressSuggestions));
                __builder.AddComponentParameter(938, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(ufn.HasStates ? ugf.L["Prop_LedAddressStated"] : ugf.L["Prop_LedAddressFlag"])));
                __builder.AddComponentParameter(939, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufn.Address));
                __builder.AddComponentParameter(940, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)ugf, ujj ??= SetLedAddress)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(941, "\r\n            ");
                __builder.OpenComponent<EditorAddressReading>(942);
                // Unlike the accent reading, only the address is passed here, so the reading shows
                // the raw value.
                __builder.AddComponentParameter(943, "Address", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ufn.Address));
                __builder.CloseComponent();
        }

        /// <summary>
        /// The address is stored exactly as chosen or typed, which may be an empty string when the
        /// box is cleared.
        /// </summary>
        internal void SetLedAddress(string address)
        {
            ufn.Address = address;
        }
    }
}
