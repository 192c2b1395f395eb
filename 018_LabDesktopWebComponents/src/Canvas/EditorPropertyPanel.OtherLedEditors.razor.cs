/*
 * Builds the property-editor controls for LED, alarm banner and toggle canvas components as render
 * fragments that the panel places in its own markup. Each method receives one view model and emits
 * labels, combo boxes, text fields and checkboxes whose change callbacks write straight back into
 * that view model, so the view model holds all of the editing state and nothing is cached here.
 * Callbacks are created with this panel as receiver, so the panel re-renders after every edit and
 * the next render re-reads flags such as HasStates, WritesState, ListsRows and
 * SummarizesBySeverity to decide which controls appear.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Components.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
#pragma warning disable 1591

namespace Lab.Desktop.Web.Components.Canvas
{
    public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
    {

        /// <summary>
        /// Returns a fragment that closes over vm but reads it only when the fragment runs, so
        /// every render reflects the view model's current values. The output has two shapes. While
        /// vm.HasStates is false, it shows a plain on/off editor: two colors, optional texts, a
        /// hint and a button that declares states. Once states exist, it shows one card per state
        /// row plus an add button. The fixed integers on each builder call are frame sequence
        /// numbers the renderer uses to match frames between renders, so each one must stay unique
        /// and in source order within the method.
        /// </summary>
        private RenderFragment LedProperties(LedComponentViewModel vm) => __builder2 =>
        {
            // The text and the combo box sit inside one label element, so the visible caption is
            // tied to the control; AriaLabel below repeats the same localized key for assistive
            // tools.
            __builder2.OpenElement(947, "label");
            __builder2.AddAttribute(948, "class", "edit-field");
            __builder2.AddContent(949, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Shows"]);
            __builder2.AddMarkupContent(950, "\r\n                ");
            // Both type arguments are LedPresentation, and the ValueSelector is the identity, so
            // the selected value is the list item itself. Items comes from a static list on the
            // view model type, not from this instance.
            __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>>(951);
            __builder2.AddComponentParameter(952, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>>(global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedComponentViewModel.Presentations));
            // The display name for each option comes from LedPresentationName; the stored value is
            // never turned into text for binding.
            __builder2.AddComponentParameter(953, "DisplaySelector", (object)new Func<LedPresentation, string>(LedPresentationName));
            __builder2.AddComponentParameter(954, "ValueSelector", (object)((global::System.Func<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>)((p) => p)));
            __builder2.AddComponentParameter(955, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Shows"]));
            __builder2.AddComponentParameter(956, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>(vm.Presentation));
            // Assigning vm.Presentation is the whole effect of a pick; because the callback's
            // receiver is this panel, the panel re-renders afterwards without an explicit
            // StateHasChanged.
            __builder2.AddComponentParameter(957, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>(this, __value => vm.Presentation = __value)));
            __builder2.AddAttribute(958, "OptionMark", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedPresentation>)((presentation) => __builder3 =>
            {
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            // With no declared states the editor falls back to a fixed on/off pair; the else
            // branch replaces all of this with per-state cards.
            if (!vm.HasStates)
            {
                // This edit-row div groups the on and off color pickers side by side; it is closed
                // after both labels, further down.
                __builder2.OpenElement(961, "div");
                __builder2.AddAttribute(962, "class", "edit-row");
                __builder2.OpenElement(963, "label");
                __builder2.AddAttribute(964, "class", "edit-field");
                __builder2.AddContent(965, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_On"]);
                __builder2.AddMarkupContent(966, "\r\n                        ");
                // On-color picker: items are the color names from vm.Colors, shown through
                // LedColorName, and each option's color comes from LedColors.Css. Value and item
                // are the same string, so the name itself is stored.
                __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::System.String, global::System.String>>(967);
                __builder2.AddComponentParameter(968, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(vm.Colors));
                __builder2.AddComponentParameter(969, "DisplaySelector", (object)new Func<string, string>(LedColorName));
                __builder2.AddComponentParameter(970, "ValueSelector", (object)((global::System.Func<global::System.String, global::System.String>)((c) => c)));
                // Passes LedColors.Css directly as the per-option color function. The state-row
                // picker further down wraps it with a null check instead, so the two pickers treat
                // a null entry differently.
                __builder2.AddComponentParameter(971, "OptionColorVar", (object)new Func<string, string>(LedColors.Css));
                __builder2.AddComponentParameter(972, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(vm.OnColor));
                __builder2.AddComponentParameter(973, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (v) => vm.OnColor = v)));
                __builder2.AddComponentParameter(974, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_OnColor"]));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(975, "\r\n                    ");
                __builder2.OpenElement(976, "label");
                __builder2.AddAttribute(977, "class", "edit-field");
                __builder2.AddContent(978, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Off"]);
                __builder2.AddMarkupContent(979, "\r\n                        ");
                // Off-color picker, built exactly like the on-color one but reading and writing
                // vm.OffColor; a change to the shared items or display function should be made to
                // both.
                __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::System.String, global::System.String>>(980);
                __builder2.AddComponentParameter(981, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(vm.Colors));
                __builder2.AddComponentParameter(982, "DisplaySelector", (object)new Func<string, string>(LedColorName));
                __builder2.AddComponentParameter(983, "ValueSelector", (object)((global::System.Func<global::System.String, global::System.String>)((c) => c)));
                __builder2.AddComponentParameter(984, "OptionColorVar", (object)new Func<string, string>(LedColors.Css));
                __builder2.AddComponentParameter(985, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(vm.OffColor));
                __builder2.AddComponentParameter(986, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (v) => vm.OffColor = v)));
                __builder2.AddComponentParameter(987, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_OffColor"]));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                // Closes the edit-row div opened before the on-color label, so both color labels
                // stay inside one row.
                __builder2.CloseElement();
                // The on and off text fields appear only when vm.WritesState is true. Otherwise
                // OnText and OffText stay as they are, but they are not editable here.
                if (vm.WritesState)
                {
                    __builder2.OpenElement(988, "div");
                    __builder2.AddAttribute(989, "class", "edit-row");
                    __builder2.OpenElement(990, "label");
                    __builder2.AddAttribute(991, "class", "edit-field");
                    __builder2.AddContent(992, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_OnText"]);
                    __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(993);
                    __builder2.AddComponentParameter(994, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(vm.OnText));
                    // Each keystroke commit replaces vm.OnText with whatever string the TextField
                    // reports; no trimming or checks happen on this side.
                    __builder2.AddComponentParameter(995, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (text) => vm.OnText = text)));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(996, "\r\n                        ");
                    __builder2.OpenElement(997, "label");
                    __builder2.AddAttribute(998, "class", "edit-field");
                    __builder2.AddContent(999, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_OffText"]);
                    __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(1000);
                    __builder2.AddComponentParameter(1001, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(vm.OffText));
                    __builder2.AddComponentParameter(1002, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (text) => vm.OffText = text)));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // The hint sits between the simple form and the declare button so it is read
                // before the switch to per-state editing.
                __builder2.OpenElement(1003, "div");
                __builder2.AddAttribute(1004, "class", "edit-hint");
                __builder2.AddContent(1005, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_APointReportingACodeStoppedStartingRunningFa"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1006, "\r\n                ");
                __builder2.OpenElement(1007, "button");
                __builder2.AddAttribute(1008, "type", "button");
                // vm.DeclareStates is wrapped in an Action, so the click's MouseEventArgs is
                // dropped. After it runs, the panel re-renders and re-reads vm.HasStates, so if
                // the call sets up states, the card editor below replaces this form with no more
                // code here.
                __builder2.AddAttribute(1009, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(vm.DeclareStates)));
                __builder2.AddContent(1010, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_DeclareStates"]);
                __builder2.CloseElement();
            }
            else
            {
                // Per-state mode starts with a hint, then one card per row, then the add button,
                // in that order.
                __builder2.OpenElement(1011, "div");
                __builder2.AddAttribute(1012, "class", "edit-hint");
                __builder2.AddContent(1013, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_EachStateIsTheValueThePointReportsAndWhatThe"]);
                __builder2.CloseElement();
                // The loop walks vm.States.Rows as it stands at render time. Removing or adding a
                // row happens in a callback, never during this loop, so the list is not changed
                // while it is enumerated.
                foreach (var row in vm.States.Rows)
                {
                    // The card number is the row's 1-based position, found by searching the list
                    // for this row object; the third row gets IndexOf 2, plus 1, so 3. If the same
                    // row object were in the list twice, both cards would get the number of the
                    // first occurrence.
                    var number = vm.States.Rows.IndexOf(row) + 1;
                    __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Canvas.EditorPropertyCard>(1014);
                    // The title and the detail line come from StateTitle and StateCode, and the
                    // swatch color from LedColors.Css applied to the row's color name.
                    __builder2.AddComponentParameter(1015, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(StateTitle(row, number)));
                    __builder2.AddComponentParameter(1016, "Detail", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(StateCode(row)));
                    __builder2.AddComponentParameter(1017, "Swatch", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(LedColors.Css(row.Color)));
                    __builder2.AddComponentParameter(1018, "RemoveLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_RemoveState"]));
                    // The remove button calls row.Remove on the row itself rather than asking
                    // States to remove it by index, so the call does not depend on the number
                    // shown on the card.
                    __builder2.AddComponentParameter(1019, "OnRemove", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new System.Action(row.Remove))));
                    // The card's body is a child fragment that the card renders itself. Every
                    // lambda in it captures this loop iteration's row, and because C# foreach
                    // gives each iteration its own variable, each card edits only its own row.
                    __builder2.AddAttribute(1020, "ChildContent", (RenderFragment)((__builder3) =>
                    {
                        __builder3.OpenElement(1021, "label");
                        __builder3.AddAttribute(1022, "class", "edit-field");
                        __builder3.AddContent(1023, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Follows"]);
                        __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel>>(1024);
                        // The follow choices come from vm.States.Followable(row), computed for
                        // this row on each render, so the list changes as other rows change.
                        __builder3.AddComponentParameter(1025, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel>>(vm.States.Followable(row)));
                        // Option titles are numbered by position in the full Rows list, not in the
                        // Followable list. That keeps a row's number the same here as on its own
                        // card: if rows 1 and 3 are offered, they read as 1 and 3, not 1 and 2.
                        __builder3.AddComponentParameter(1026, "DisplaySelector", (object)((global::System.Func<LedStateRowViewModel, string>)((r) => StateTitle(r, vm.States.Rows.IndexOf(r) + 1))));
                        __builder3.AddComponentParameter(1027, "ValueSelector", (object)((global::System.Func<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel>)((r) => r)));
                        // AllowsEmpty lets this combo show no selection, and its Value comes from
                        // row.AboveState.
                        __builder3.AddComponentParameter(1028, "AllowsEmpty", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
                        __builder3.AddComponentParameter(1029, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Follows"]));
                        __builder3.AddComponentParameter(1030, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel>(row.AboveState));
                        // Unlike the other row fields, which are assigned directly, the follow
                        // choice goes through vm.States.SetAbove with both rows, so the collection
                        // makes the change.
                        __builder3.AddComponentParameter(1031, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LedStateRowViewModel>(this, (above) => vm.States.SetAbove(row, above))));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.OpenElement(1032, "label");
                        __builder3.AddAttribute(1033, "class", "edit-field");
                        __builder3.AddContent(1034, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Code"]);
                        __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(1035);
                        // The code text is passed through Shown on the way in and Taken on the way
                        // out, so the field shows one form and the row stores another. Keep the
                        // two calls paired when changing either side.
                        __builder3.AddComponentParameter(1036, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Shown(row.ValueText)));
                        __builder3.AddComponentParameter(1037, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (v) => row.ValueText = Taken(v))));
                        __builder3.AddComponentParameter(1038, "UpArrow", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.OpenElement(1039, "label");
                        __builder3.AddAttribute(1040, "class", "edit-field");
                        __builder3.AddContent(1041, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Text"]);
                        __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(1042);
                        // The state's text is bound straight to row.Text, with no conversion in
                        // either direction.
                        __builder3.AddComponentParameter(1043, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(row.Text));
                        __builder3.AddComponentParameter(1044, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (v) => row.Text = v)));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.OpenElement(1045, "label");
                        __builder3.AddAttribute(1046, "class", "edit-field");
                        __builder3.AddContent(1047, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Color"]);
                        // The color combo for a row uses that row's own Colors list, not
                        // vm.Colors, so each state can offer a different set of choices.
                        __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::System.String, global::System.String>>(1048);
                        __builder3.AddComponentParameter(1049, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(row.Colors));
                        __builder3.AddComponentParameter(1050, "DisplaySelector", (object)new Func<string, string>(LedColorName));
                        __builder3.AddComponentParameter(1051, "ValueSelector", (object)((global::System.Func<global::System.String, global::System.String>)((v) => v)));
                        // A null entry gets the idle CSS variable instead of a LedColors.Css
                        // result, so an option with no color still shows a swatch. Non-null names
                        // go to LedColors.Css as in the simple form.
                        __builder3.AddComponentParameter(1052, "OptionColorVar", (object)((global::System.Func<global::System.String, global::System.String>)((v) => v == null ? "var(--type-idle)" : LedColors.Css(v))));
                        __builder3.AddComponentParameter(1053, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(row.Color));
                        __builder3.AddComponentParameter(1054, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (v) => row.Color = v)));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.OpenElement(1055, "label");
                        __builder3.AddAttribute(1056, "class", "edit-field edit-toggle");
                        __builder3.OpenElement(1057, "input");
                        __builder3.AddAttribute(1058, "type", "checkbox");
                        // A boolean checked attribute is written only when true, so the box
                        // mirrors row.IsSuccess on each render.
                        __builder3.AddAttribute(1059, "checked", row.IsSuccess);
                        // The pattern test e.Value is true is true only for a boxed boolean true.
                        // A null, a false or any other value sets IsSuccess to false, so the flag
                        // never throws on unexpected event data.
                        __builder3.AddAttribute(1060, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => row.IsSuccess = e.Value is true));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(1061, "\r\n                            ");
                        __builder3.OpenElement(1062, "span");
                        __builder3.AddContent(1063, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SuccessReplacesError"]);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.OpenElement(1064, "label");
                        __builder3.AddAttribute(1065, "class", "edit-field edit-toggle");
                        __builder3.OpenElement(1066, "input");
                        __builder3.AddAttribute(1067, "type", "checkbox");
                        // The error flag uses the same checkbox pattern as the success flag but
                        // writes row.IsError; the two flags are separate properties and nothing
                        // here stops both being set.
                        __builder3.AddAttribute(1068, "checked", row.IsError);
                        __builder3.AddAttribute(1069, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => row.IsError = e.Value is true));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(1070, "\r\n                            ");
                        __builder3.OpenElement(1071, "span");
                        __builder3.AddContent(1072, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_ErrorReplacesStopped"]);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        // The hold-since controls appear only when vm.HasHeld.Any is true; Any
                        // here is a property read on each render, not a LINQ call.
                        if (vm.HasHeld.Any)
                        {
                            __builder3.OpenElement(1073, "label");
                            __builder3.AddAttribute(1074, "class", "edit-field edit-toggle");
                            __builder3.OpenElement(1075, "input");
                            __builder3.AddAttribute(1076, "type", "checkbox");
                            // This checkbox is rendered checked and disabled, so it never changes.
                            // The row's actual hold-since value is edited through the ToggleSwitch
                            // that follows it.
                            __builder3.AddAttribute(1077, "checked", "");
                            __builder3.AddAttribute(1078, "aria-label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_HoldSince"]));
                            __builder3.AddAttribute(1079, "disabled", true);
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(1080, "\r\n                                ");
                            __builder3.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ToggleSwitch>(1081);
                            // The ToggleSwitch is bound two-way to row.HeldSince, and each change
                            // writes the new boolean straight to the row.
                            __builder3.AddComponentParameter(1082, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(row.HeldSince));
                            __builder3.AddComponentParameter(1083, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Boolean>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, (v) => row.HeldSince = v)));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(1084, "\r\n                                ");
                            __builder3.OpenElement(1085, "span");
                            __builder3.AddContent(1086, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_HoldSinceHint"]);
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                        }
                    }));
                    // Keying each card by its row object lets the renderer keep a card's component
                    // instance with the same row when rows are added or removed. Without the key,
                    // cards would be matched by position, and removing row 1 would hand its card
                    // instance and any state it holds to the row that was second.
                    __builder2.SetKey(row);
                    __builder2.CloseComponent();
                }
                __builder2.OpenElement(1101, "button");
                __builder2.AddAttribute(1102, "type", "button");
                // vm.States.Add is wrapped in an Action like the declare button. The new row
                // appears on the re-render that follows the click.
                __builder2.AddAttribute(1103, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(vm.States.Add)));
                __builder2.AddContent(1104, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_AddState"]);
                __builder2.CloseElement();
            }
        }
        ;

        /// <summary>
        /// Hands size editing for an LED to the shared EditorStatedSize component, passing the view
        /// model as an IStatedSizeEditing, which the TypeCheck confirms LedComponentViewModel
        /// converts to.
        /// </summary>
        private RenderFragment LedStatedSize(LedComponentViewModel vm) => __builder2 =>
        {
            __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Canvas.EditorStatedSize>(1108);
            __builder2.AddComponentParameter(1109, "Vm", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.IStatedSizeEditing>(vm));
            __builder2.CloseComponent();
        }
        ;

        /// <summary>
        /// Builds the alarm banner editor in this order: what the banner shows, the lowest priority
        /// it includes, a row cap with its hints when rows are listed, the acknowledgement toggle,
        /// and a severity-count toggle that is hidden when the banner already summarizes by
        /// severity. Every control writes straight to the matching vm property.
        /// </summary>
        private RenderFragment AlarmBannerProperties(AlarmBannerComponentViewModel vm) => __builder2 =>
        {
            __builder2.OpenElement(1113, "label");
            __builder2.AddAttribute(1114, "class", "edit-field");
            __builder2.AddContent(1115, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Shows"]);
            __builder2.AddMarkupContent(1116, "\r\n                ");
            // Presentation choices for the banner come from the static
            // AlarmBannerComponentViewModel.Presentations list, with identity value selection like
            // the LED presentation picker.
            __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>>(1117);
            __builder2.AddComponentParameter(1118, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>>(global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerComponentViewModel.Presentations));
            __builder2.AddComponentParameter(1119, "DisplaySelector", (object)new Func<AlarmBannerPresentation, string>(AlarmBannerPresentationName));
            __builder2.AddComponentParameter(1120, "ValueSelector", (object)((global::System.Func<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>)((p) => p)));
            __builder2.AddComponentParameter(1121, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Shows"]));
            __builder2.AddComponentParameter(1122, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>(vm.Presentation));
            __builder2.AddComponentParameter(1123, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>(this, __value => vm.Presentation = __value)));
            __builder2.AddAttribute(1124, "OptionMark", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerPresentation>)((presentation) => __builder3 =>
            {
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1127, "\r\n            ");
            __builder2.OpenElement(1128, "label");
            __builder2.AddAttribute(1129, "class", "edit-field");
            __builder2.AddContent(1130, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_DownTo"]);
            __builder2.AddMarkupContent(1131, "\r\n                ");
            // Priority choices come from the static Priorities list on the banner view model type
            // and are labelled through PriorityFloorName. The chosen AlarmPriority is stored in
            // vm.MinimumPriority.
            __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority, global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority>>(1132);
            __builder2.AddComponentParameter(1133, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority>>(global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.AlarmBannerComponentViewModel.Priorities));
            __builder2.AddComponentParameter(1134, "DisplaySelector", (object)new Func<AlarmPriority, string>(PriorityFloorName));
            __builder2.AddComponentParameter(1135, "ValueSelector", (object)((global::System.Func<global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority, global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority>)((p) => p)));
            __builder2.AddComponentParameter(1136, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_DownTo"]));
            __builder2.AddComponentParameter(1137, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority>(vm.MinimumPriority));
            __builder2.AddComponentParameter(1138, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority>(this, __value => vm.MinimumPriority = __value)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            // The row cap and its hints appear only when vm.ListsRows is true; MaxRowsText keeps
            // its value while they are hidden.
            if (vm.ListsRows)
            {
                __builder2.OpenElement(1139, "label");
                __builder2.AddAttribute(1140, "class", "edit-field");
                __builder2.AddContent(1141, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_RowsAtMost"]);
                __builder2.OpenElement(1142, "input");
                // A plain input bound to the string vm.MaxRowsText: BindConverter formats the
                // current text, and CreateBinder writes the browser's new string back on change.
                // Any parsing of the number is left to the view model.
                __builder2.AddAttribute(1143, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(vm.MaxRowsText));
                __builder2.AddAttribute(1144, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => vm.MaxRowsText = __value, vm.MaxRowsText));
                // Marks the onchange handler as the one that updates the value attribute, so the
                // renderer tracks the value the browser already shows rather than overwriting it
                // with a stale one on the next diff.
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1145, "\r\n                ");
                __builder2.OpenElement(1146, "div");
                __builder2.AddAttribute(1147, "class", "edit-hint");
                __builder2.AddContent(1148, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_WhatIsOverTheCapIsCountedUnderTheListNeverDr"]);
                __builder2.CloseElement();
                // The notice block renders only when vm.HasEditNotice is true; its role of status
                // makes it a live region, so screen readers announce the text when it appears.
                if (vm.HasEditNotice)
                {
                    __builder2.OpenElement(1149, "div");
                    __builder2.AddAttribute(1150, "class", "edit-hint is-capped");
                    __builder2.AddAttribute(1151, "role", "status");
                    // The notice is added as text content, so it is HTML-encoded rather than read
                    // as markup.
                    __builder2.AddContent(1152, vm.EditNotice);
                    __builder2.CloseElement();
                }
            }
            __builder2.OpenElement(1153, "label");
            __builder2.AddAttribute(1154, "class", "edit-field edit-toggle");
            __builder2.OpenElement(1155, "input");
            __builder2.AddAttribute(1156, "type", "checkbox");
            // Same checkbox pattern as the state flags: checked mirrors vm.ShowAcknowledgement,
            // and only a boxed true from the change event turns it on.
            __builder2.AddAttribute(1157, "checked", vm.ShowAcknowledgement);
            __builder2.AddAttribute(1158, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => vm.ShowAcknowledgement = e.Value is true));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1159, "\r\n                ");
            __builder2.OpenElement(1160, "span");
            __builder2.AddContent(1161, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_SayWhatAwaitsAnAcknowledgeAndOfferToAnswerIt"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            // When vm.SummarizesBySeverity is true, the severity-count checkbox is left out, and
            // vm.ShowSeverityBreakdown keeps its last value without being edited here.
            if (!vm.SummarizesBySeverity)
            {
                __builder2.OpenElement(1162, "label");
                __builder2.AddAttribute(1163, "class", "edit-field edit-toggle");
                __builder2.OpenElement(1164, "input");
                __builder2.AddAttribute(1165, "type", "checkbox");
                __builder2.AddAttribute(1166, "checked", vm.ShowSeverityBreakdown);
                __builder2.AddAttribute(1167, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) => vm.ShowSeverityBreakdown = e.Value is true));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1168, "\r\n                    ");
                __builder2.OpenElement(1169, "span");
                __builder2.AddContent(1170, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_CountThemBySeverityToo"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        };

        /// <summary>
        /// Toggle components have only a label to edit. The TextField writes every change straight
        /// to vm.Label.
        /// </summary>
        private RenderFragment ToggleProperties(ToggleComponentViewModel vm) => __builder2 =>
        {
            __builder2.OpenElement(1174, "label");
            __builder2.AddAttribute(1175, "class", "edit-field");
            __builder2.AddContent(1176, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Prop_Label"]);
            __builder2.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.TextField>(1177);
            __builder2.AddComponentParameter(1178, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(vm.Label));
            __builder2.AddComponentParameter(1179, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, (text) => vm.Label = text)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        };

    }
}
#pragma warning restore 1591
