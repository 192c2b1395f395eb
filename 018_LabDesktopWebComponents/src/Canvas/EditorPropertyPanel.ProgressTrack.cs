/*
 * Builds the property-editing controls for a progress component and the address picker for an LED,
 * and writes each edit back into the view model object passed in. RenderProgressTrack lays out
 * dropdowns for presentation, orientation and accent source, a cell-count field when the progress
 * is segmented, and a reverse checkbox. After those it adds either light and dark colour inputs or
 * a colour-point picker, depending on the view model's accent flags. Each control's change
 * callback captures the same view model instance that was rendered and calls a setter here. Apart
 * from the four colour handlers, which forward to a three-argument SetProgressAccent, each setter
 * is a single assignment.
 */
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
        /// <summary>
        /// Sequence numbers in this method are fixed per call site and must stay unique and in
        /// order, because the renderer diffs frames by them. Moving or reusing a number makes it
        /// pair unrelated controls across renders. The two accent branches therefore use separate
        /// number ranges.
        /// </summary>
        private void RenderProgressTrack(RenderTreeBuilder __builder, ProgressComponentViewModel progress)
        {
            // The same localized string is the visible label and the dropdown's AriaLabel, so the
            // on-screen text and the accessible name stay in step when translations change.
            __builder.OpenElement(795, "label");
            __builder.AddAttribute(796, "class", "edit-field");
            __builder.AddContent(797, (string)L["Prop_Draws"]);
            __builder.AddMarkupContent(798, "\r\n                ");
            // Because ValueSelector is the identity function, the bound value is the enum member
            // itself, and only the displayed text goes through ProgressPresentationName. The item
            // list is the static Presentations list, not one built per component.
            __builder.OpenComponent<ComboBox<ProgressPresentation, ProgressPresentation>>(799);
            __builder.AddComponentParameter(800, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<ProgressPresentation>>(ProgressComponentViewModel.Presentations));
            __builder.AddComponentParameter(801, "DisplaySelector", (object)new Func<ProgressPresentation, string>(ProgressPresentationName));
            __builder.AddComponentParameter(802, "ValueSelector", new Func<ProgressPresentation, ProgressPresentation>(option => option));
            __builder.AddComponentParameter(803, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_Draws"]));
            // The value is read from the view model on every render, so after SetPresentation runs
            // the dropdown shows the stored choice rather than a locally held one.
            __builder.AddComponentParameter(804, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ProgressPresentation>(progress.Presentation));
            // The handler is created with this panel as its target, so the panel re-renders after
            // the change.
            __builder.AddComponentParameter(805, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ProgressPresentation>>(EventCallback.Factory.Create<ProgressPresentation>((object)this, (ProgressPresentation x) => SetPresentation(progress, x))));
            __builder.AddAttribute(806, "OptionMark", new RenderFragment<ProgressPresentation>(option => ChoiceMarkOf(option)));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(809, "\r\n            ");
            __builder.OpenElement(810, "label");
            __builder.AddAttribute(811, "class", "edit-field");
            __builder.AddContent(812, (string)L["Prop_Runs"]);
            __builder.AddMarkupContent(813, "\r\n                ");
            // Orientation follows the same pattern as presentation: a static option list, identity
            // values and localized names from ProgressOrientationName.
            __builder.OpenComponent<ComboBox<ProgressOrientation, ProgressOrientation>>(814);
            __builder.AddComponentParameter(815, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<ProgressOrientation>>(ProgressComponentViewModel.Orientations));
            __builder.AddComponentParameter(816, "DisplaySelector", (object)new Func<ProgressOrientation, string>(ProgressOrientationName));
            __builder.AddComponentParameter(817, "ValueSelector", new Func<ProgressOrientation, ProgressOrientation>(option => option));
            __builder.AddComponentParameter(818, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_Runs"]));
            __builder.AddComponentParameter(819, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ProgressOrientation>(progress.Orientation));
            __builder.AddComponentParameter(820, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ProgressOrientation>>(EventCallback.Factory.Create<ProgressOrientation>((object)this, (ProgressOrientation x) => SetOrientation(progress, x))));
            __builder.AddAttribute(821, "OptionMark", new RenderFragment<ProgressOrientation>(option => ChoiceMarkOf(option)));
            __builder.CloseComponent();
            __builder.CloseElement();

            // When IsSegmented is false, neither the cell field nor its notice is rendered, so
            // SetSegmentCountText cannot be reached from this panel.
            if (progress.IsSegmented)
            {
                __builder.OpenElement(824, "label");
                __builder.AddAttribute(825, "class", "edit-field");
                __builder.AddContent(826, (string)L["Prop_Cells"]);
                __builder.OpenElement(827, "input");
                // The field binds to a string, so this panel does no numeric conversion. A typed
                // "abc" reaches the view model exactly as entered.
                __builder.AddAttribute(828, "value", BindConverter.FormatValue(progress.SegmentCountText));
                // The binder converts the change event's value to a string and passes it to the
                // setter, with the current text as the fallback. A text input's change event fires
                // when the edit is committed, not on every keystroke.
                __builder.AddAttribute(829, "onchange", EventCallback.Factory.CreateBinder(this, (string x) => SetSegmentCountText(progress, x), progress.SegmentCountText));
                // This tells the renderer that the change event updates the value attribute. The
                // next diff then compares against what the browser actually holds and does not
                // leave stale text in the box.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                // The notice sits inside the segmented branch, so it can only appear with the cell
                // field. The status role lets assistive technology announce it when it shows up.
                if (progress.HasEditNotice)
                {
                    __builder.OpenElement(830, "div");
                    __builder.AddAttribute(831, "class", "edit-hint is-capped");
                    __builder.AddAttribute(832, "role", "status");
                    __builder.AddContent(833, progress.EditNotice);
                    __builder.CloseElement();
                }
            }

            __builder.OpenElement(834, "label");
            __builder.AddAttribute(835, "class", "edit-field edit-toggle");
            __builder.OpenElement(836, "input");
            __builder.AddAttribute(837, "type", "checkbox");
            __builder.AddAttribute(838, "checked", progress.Reverse);
            // Unlike the text field, this handler receives the raw event arguments and leaves the
            // conversion to SetReverse.
            __builder.AddAttribute(839, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetReverse(progress, x)));
            __builder.CloseElement();
            __builder.AddMarkupContent(840, "\r\n                ");
            __builder.OpenElement(841, "span");
            __builder.AddContent(842, (string)L["Prop_TheScaleStartsAtTheFarEnd"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(843, "\r\n            ");
            __builder.OpenElement(844, "label");
            __builder.AddAttribute(845, "class", "edit-field");
            __builder.AddContent(846, (string)L["Prop_Accent"]);
            __builder.AddMarkupContent(847, "\r\n                ");
            // Accent uses the same identity-value dropdown pattern, with names from AccentName and
            // options from the static AccentSources list.
            __builder.OpenComponent<ComboBox<AccentSource, AccentSource>>(848);
            __builder.AddComponentParameter(849, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<AccentSource>>(ProgressComponentViewModel.AccentSources));
            __builder.AddComponentParameter(850, "DisplaySelector", (object)new Func<AccentSource, string>(AccentName));
            __builder.AddComponentParameter(851, "ValueSelector", new Func<AccentSource, AccentSource>(option => option));
            __builder.AddComponentParameter(852, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_Accent"]));
            __builder.AddComponentParameter(853, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AccentSource>(progress.Accent));
            __builder.AddComponentParameter(854, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<AccentSource>>(EventCallback.Factory.Create<AccentSource>((object)this, (AccentSource x) => SetProgressAccent(progress, x))));
            __builder.CloseComponent();
            __builder.CloseElement();

            // Because of the else-if, HasAccentColor takes priority when both flags are true. When
            // neither is true, nothing follows the accent dropdown.
            if (progress.HasAccentColor)
            {
                __builder.OpenElement(855, "div");
                __builder.AddAttribute(856, "class", "edit-color-pair");
                // Keying the colour block by _progressAccentRevision makes the renderer discard
                // and rebuild these inputs whenever that value differs from the previous render.
                // That replaces any values the browser still holds in them instead of patching
                // them.
                __builder.SetKey(_progressAccentRevision);
                __builder.OpenElement(857, "div");
                __builder.AddAttribute(858, "class", "edit-color-row");
                __builder.OpenElement(859, "span");
                __builder.AddContent(860, (string)L["Prop_Light"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(861, "\r\n                        ");
                // The swatch and the hex box below it both render AccentColorLight, so a change
                // through either one shows in both after the re-render.
                __builder.OpenElement(862, "input");
                __builder.AddAttribute(863, "type", "color");
                __builder.AddAttribute(864, "class", "edit-color-swatch");
                __builder.AddAttribute(865, "value", progress.AccentColorLight);
                __builder.AddAttribute(866, "aria-label", (string)L["Prop_AccentColorLightTheme"]);
                // Both light-row handlers, swatch and hex, end in the same SetProgressAccent call
                // with false. They differ only in which input fired.
                __builder.AddAttribute(867, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetProgressAccentLightFromSwatch(progress, x)));
                __builder.CloseElement();
                __builder.AddMarkupContent(868, "\r\n                        ");
                __builder.OpenElement(869, "input");
                __builder.AddAttribute(870, "class", "edit-color-hex mono");
                // A limit of seven characters fits the "#rrggbb" form that colour inputs use, for
                // example "#a1b2c3" with its leading hash.
                __builder.AddAttribute(871, "maxlength", "7");
                __builder.AddAttribute(872, "spellcheck", "false");
                __builder.AddAttribute(873, "value", progress.AccentColorLight);
                __builder.AddAttribute(874, "aria-label", (string)L["Prop_AccentColorHexLightTheme"]);
                __builder.AddAttribute(875, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetProgressAccentLightFromHex(progress, x)));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(876, "\r\n                    ");
                __builder.OpenElement(877, "div");
                __builder.AddAttribute(878, "class", "edit-color-row");
                __builder.OpenElement(879, "span");
                __builder.AddContent(880, (string)L["Prop_Dark"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(881, "\r\n                        ");
                __builder.OpenElement(882, "input");
                __builder.AddAttribute(883, "type", "color");
                __builder.AddAttribute(884, "class", "edit-color-swatch");
                // The dark row mirrors the light row but reads AccentColorDark, and its two
                // handlers pass true instead of false.
                __builder.AddAttribute(885, "value", progress.AccentColorDark);
                __builder.AddAttribute(886, "aria-label", (string)L["Prop_AccentColorDarkTheme"]);
                __builder.AddAttribute(887, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetProgressAccentDarkFromSwatch(progress, x)));
                __builder.CloseElement();
                __builder.AddMarkupContent(888, "\r\n                        ");
                __builder.OpenElement(889, "input");
                __builder.AddAttribute(890, "class", "edit-color-hex mono");
                __builder.AddAttribute(891, "maxlength", "7");
                __builder.AddAttribute(892, "spellcheck", "false");
                __builder.AddAttribute(893, "value", progress.AccentColorDark);
                __builder.AddAttribute(894, "aria-label", (string)L["Prop_AccentColorHexDarkTheme"]);
                __builder.AddAttribute(895, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs x) => SetProgressAccentDarkFromHex(progress, x)));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (progress.HasAccentAddress)
            {
                __builder.OpenElement(896, "label");
                __builder.AddAttribute(897, "class", "edit-field");
                __builder.AddContent(898, (string)L["Prop_ColorPoint"]);
                __builder.AddMarkupContent(899, "\r\n                    ");
                __builder.OpenComponent<ComboBox<AddressSuggestion, string>>(900);
                // Suggestions are filtered to colour-typed points and limited to
                // MaxAddressSuggestions. Because the box is editable, an address that is not in
                // the list can still be typed and is passed through SetProgressAccentAddress unchanged.
                __builder.AddComponentParameter(901, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<AddressSuggestion>>(Suggest(ApplicationDataType.Color)));
                // Editable lets the box hold free text, so the Value shown can be an address that
                // is not among the current suggestions.
                __builder.AddComponentParameter(902, "Editable", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder.AddComponentParameter(903, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
                __builder.AddComponentParameter(904, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
                // Each option shows the suggestion's glyph, with its type name as a tooltip, while
                // the address is both the text and the value.
                __builder.AddComponentParameter(905, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
                __builder.AddComponentParameter(906, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
                __builder.AddComponentParameter(907, "MaxOptions", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(MaxAddressSuggestions));
                __builder.AddComponentParameter(908, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)L["Prop_ColorPoint"]));
                __builder.AddComponentParameter(909, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(progress.AccentAddress));
                __builder.AddComponentParameter(910, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object)this, (string x) => SetProgressAccentAddress(progress, x))));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(911, "\r\n                ");
                // The reading below the picker is given the same address, told it presents a
                // colour value and set to paint on the canvas.
                __builder.OpenComponent<EditorAddressReading>(912);
                __builder.AddComponentParameter(913, "Address", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(progress.AccentAddress));
                __builder.AddComponentParameter(914, "Presents", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ApplicationDataType?>(ApplicationDataType.Color));
                __builder.AddComponentParameter(915, "PaintsOnCanvas", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder.CloseComponent();
            }
        }

        /// <summary>
        /// Stores whatever member the dropdown reports. No range check happens here; the choices
        /// come from the static Presentations list.
        /// </summary>
        private void SetPresentation(ProgressComponentViewModel progress, ProgressPresentation presentation)
        {
            progress.Presentation = presentation;
        }

        private void SetOrientation(ProgressComponentViewModel progress, ProgressOrientation orientation)
        {
            progress.Orientation = orientation;
        }

        /// <summary>
        /// Keeps the raw text so that the field can show the user's entry even when it is not a
        /// number. Any parsing is outside this panel.
        /// </summary>
        private void SetSegmentCountText(ProgressComponentViewModel progress, string value)
        {
            progress.SegmentCountText = value;
        }

        /// <summary>
        /// Only a boxed true gives true. A null value or any non-bool value, such as a string,
        /// turns Reverse off instead of throwing.
        /// </summary>
        private void SetReverse(ProgressComponentViewModel progress, ChangeEventArgs e)
        {
            progress.Reverse = e.Value is bool isChecked && isChecked;
        }

        /// <summary>
        /// This two-argument overload only records the chosen source. Which accent rows show next
        /// is decided by HasAccentColor and HasAccentAddress when the panel renders.
        /// </summary>
        private void SetProgressAccent(ProgressComponentViewModel progress, AccentSource source)
        {
            progress.Accent = source;
        }

        /// <summary>
        /// The swatch and hex handlers for the light row make identical calls. They are kept apart
        /// so each input has its own callback target.
        /// </summary>
        private void SetProgressAccentLightFromSwatch(ProgressComponentViewModel progress, ChangeEventArgs e)
        {
            SetProgressAccent(progress, EditorPropertyPanel.S(e), false);
        }

        private void SetProgressAccentLightFromHex(ProgressComponentViewModel progress, ChangeEventArgs e)
        {
            SetProgressAccent(progress, EditorPropertyPanel.S(e), false);
        }

        /// <summary>
        /// Dark-row handlers pass true where the light-row ones pass false, so that flag is the
        /// only thing separating the two colour slots in the call.
        /// </summary>
        private void SetProgressAccentDarkFromSwatch(ProgressComponentViewModel progress, ChangeEventArgs e)
        {
            SetProgressAccent(progress, EditorPropertyPanel.S(e), true);
        }

        private void SetProgressAccentDarkFromHex(ProgressComponentViewModel progress, ChangeEventArgs e)
        {
            SetProgressAccent(progress, EditorPropertyPanel.S(e), true);
        }

        /// <summary>
        /// The address string from the picker is stored as given, with no trimming or lookup.
        /// </summary>
        private void SetProgressAccentAddress(ProgressComponentViewModel progress, string address)
        {
            progress.AccentAddress = address;
        }

        /// <summary>
        /// The LED picker follows the same suggestion-box pattern as the colour point, but asks for
        /// Bool-typed suggestions and shares the MaxAddressSuggestions cap.
        /// </summary>
        private void RenderLedAddress(RenderTreeBuilder __builder, LedComponentViewModel led)
        {
                __builder.OpenElement(926, "label");
                __builder.AddAttribute(927, "class", "edit-field");
                // The label switches between two texts depending on HasStates. The same choice is
                // repeated for AriaLabel, so both change together.
                __builder.AddContent(928, (string)(led.HasStates ? L["Prop_LedAddressStated"] : L["Prop_LedAddressFlag"]));
                __builder.AddMarkupContent(929, "\r\n                ");
                __builder.OpenComponent<ComboBox<AddressSuggestion, string>>(930);
                __builder.AddComponentParameter(931, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<AddressSuggestion>>(Suggest(ApplicationDataType.Bool)));
                __builder.AddComponentParameter(932, "Editable", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder.AddComponentParameter(933, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
                __builder.AddComponentParameter(934, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
                __builder.AddComponentParameter(935, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
                __builder.AddComponentParameter(936, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
                __builder.AddComponentParameter(937, "MaxOptions", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(EditorPropertyPanel.MaxAddressSuggestions));
                __builder.AddComponentParameter(938, "AriaLabel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(led.HasStates ? L["Prop_LedAddressStated"] : L["Prop_LedAddressFlag"])));
                __builder.AddComponentParameter(939, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(led.Address));
                __builder.AddComponentParameter(940, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, (string x) => SetLedAddress(led, x))));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(941, "\r\n            ");
                // Unlike the accent reading, this reading is given only the address, with no
                // Presents or PaintsOnCanvas values set here.
                __builder.OpenComponent<EditorAddressReading>(942);
                __builder.AddComponentParameter(943, "Address", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(led.Address));
                __builder.CloseComponent();
        }

        /// <summary>
        /// Writes the picked or typed address onto the LED view model. The panel re-renders
        /// afterwards, so the reading below picks up the new address.
        /// </summary>
        private void SetLedAddress(LedComponentViewModel led, string address)
        {
            led.Address = address;
        }
    
}
