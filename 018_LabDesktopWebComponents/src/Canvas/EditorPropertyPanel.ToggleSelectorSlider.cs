/*
 * Builds the property-editor sections for toggle, selector and slider items of the canvas by
 * writing render-tree frames by hand. Each Render method takes an item's view model and emits
 * labelled fields: address combo boxes, a presentation picker, option cards, text inputs and the
 * shared size editor. Every change goes to a small Set method that writes straight into that same
 * view model. All callbacks are created with the panel as receiver, so after a Set method runs the
 * panel re-renders and rebuilds fields, hints and notices from the updated view model. Label and
 * hint text comes from the localizer L, and slider limit text passes through the paired Shown and
 * Taken helpers.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
        /// <summary>
        /// Emits the toggle's address field as a label that wraps an editable combo box, followed
        /// by an address-reading component for the same address. The sequence numbers are fixed
        /// literals, distinct within the method. The renderer diffs frames by them, so keep each
        /// tied to its source position rather than computing or reusing one. The selector and
        /// slider address methods repeat this layout with their own numbers.
        /// </summary>
        private void RenderToggleAddress(RenderTreeBuilder builder, ToggleComponentViewModel toggle)
        {
            builder.OpenElement(1184, "label");
            builder.AddAttribute(1185, "class", "edit-field");
            builder.AddContent(1186, L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            // Emits the newline-and-indent text node between the label text and the combo box,
            // which HTML collapses to a single space.
            builder.AddMarkupContent(1187, "\r\n                ");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(1188);
            // Toggle suggestions are asked for with ApplicationDataType.Bool only. The selector
            // and slider offer WritablePoints instead.
            builder.AddComponentParameter(1189, "Items", Suggest(ApplicationDataType.Bool));
            builder.AddComponentParameter(1190, "Editable", true);
            // Display and value selectors both return Address, so the listed text and the string
            // written back are identical. Picking an option sets exactly that option's address.
            builder.AddComponentParameter(1191, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            builder.AddComponentParameter(1192, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            // Glyph and TypeName only decorate each listed option and play no part in the chosen
            // value.
            builder.AddComponentParameter(1193, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
            builder.AddComponentParameter(1194, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
            // The same MaxAddressSuggestions cap applies to all three address combo boxes.
            builder.AddComponentParameter(1195, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(1196, "AriaLabel", L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            // Value is read from the view model on every render, so an address set anywhere else
            // on the toggle shows here after the next render.
            builder.AddComponentParameter(1197, "Value", toggle.Address);
            // Passing this as receiver makes that component re-render after the address changes.
            builder.AddComponentParameter(1198, "ValueChanged", EventCallback.Factory.Create<string>(this, ((string x) => SetToggleAddress(toggle, x))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1199, "\r\n            ");
            // This component is placed after the label closes, so it sits beside the field rather
            // than inside it. It receives the address as rendered now and picks up a new one on
            // the re-render that follows a change.
            builder.OpenComponent<EditorAddressReading>(1200);
            builder.AddComponentParameter(1201, "Address", toggle.Address);
            builder.CloseComponent();
        }

        /// <summary>
        /// Editable is on, so the text may match no suggestion. It is stored as given, with no
        /// trimming or check in this method.
        /// </summary>
        private void SetToggleAddress(ToggleComponentViewModel toggle, string address)
        {
            toggle.Address = address;
        }

        /// <summary>
        /// Emits the shared size editor for the toggle, then a status hint only when
        /// AnswerTakesTheTitle reports true for it. The role of status lets assistive technology
        /// announce the hint when it appears. The selector and slider size methods follow the same
        /// two steps.
        /// </summary>
        private void RenderToggleSize(RenderTreeBuilder builder, ToggleComponentViewModel toggle)
        {
            builder.OpenComponent<EditorStatedSize>(1205);
            builder.AddComponentParameter(1206, "Vm", toggle);
            builder.CloseComponent();
            if (AnswerTakesTheTitle(toggle))
            {
                builder.OpenElement(1207, "div");
                builder.AddAttribute(1208, "class", "edit-hint is-capped");
                builder.AddAttribute(1209, "role", "status");
                builder.AddContent(1210, L["Prop_AnswerTakesTheTitle"].Value);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Matches the toggle address layout, but the items come from a fresh WritablePoints() call
        /// on each render and changes flow back through SetSelectorAddress.
        /// </summary>
        private void RenderSelectorAddress(RenderTreeBuilder builder, SelectorComponentViewModel selector)
        {
            builder.OpenElement(1214, "label");
            builder.AddAttribute(1215, "class", "edit-field");
            builder.AddContent(1216, L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddMarkupContent(1217, "\r\n                ");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(1218);
            builder.AddComponentParameter(1219, "Items", WritablePoints());
            builder.AddComponentParameter(1220, "Editable", true);
            builder.AddComponentParameter(1221, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            builder.AddComponentParameter(1222, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            builder.AddComponentParameter(1223, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
            builder.AddComponentParameter(1224, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
            builder.AddComponentParameter(1225, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(1226, "AriaLabel", L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddComponentParameter(1227, "Value", selector.Address);
            // Like the toggle address, this re-renders after the change.
            builder.AddComponentParameter(1228, "ValueChanged", EventCallback.Factory.Create<string>(this, ((string x) => SetSelectorAddress(selector, x))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1229, "\r\n            ");
            builder.OpenComponent<EditorAddressReading>(1230);
            builder.AddComponentParameter(1231, "Address", selector.Address);
            builder.CloseComponent();
        }

        private void SetSelectorAddress(SelectorComponentViewModel selector, string address)
        {
            selector.Address = address;
        }

        /// <summary>
        /// Emits, in order, the presentation picker, a fixed hint, one removable card per option
        /// row, an add button and, when the view model flags one, an edit notice. The cards and the
        /// button change selector.Choices in place.
        /// </summary>
        private void RenderSelectorChoices(RenderTreeBuilder builder, SelectorComponentViewModel selector)
        {
            builder.OpenElement(1235, "label");
            builder.AddAttribute(1236, "class", "edit-field");
            builder.AddContent(1237, L["Prop_Shows"].Value);
            builder.AddMarkupContent(1238, "\r\n                ");
            // Both type arguments are SelectorPresentation, so the items, the value and the change
            // callback all carry the presentation itself rather than a string.
            builder.OpenComponent<ComboBox<SelectorPresentation, SelectorPresentation>>(1239);
            builder.AddComponentParameter(1240, "Items", SelectorComponentViewModel.Presentations);
            // Only the shown text goes through SelectorPresentationName. The identity value
            // selector keeps the stored value as the presentation itself.
            builder.AddComponentParameter(1241, "DisplaySelector", new Func<SelectorPresentation, string>(SelectorPresentationName));
            builder.AddComponentParameter(1242, "ValueSelector", new Func<SelectorPresentation, SelectorPresentation>(option => option));
            builder.AddComponentParameter(1243, "AriaLabel", L["Prop_Shows"].Value);
            builder.AddComponentParameter(1244, "Value", selector.Presentation);
            builder.AddComponentParameter(1245, "ValueChanged", EventCallback.Factory.Create<SelectorPresentation>(this, ((SelectorPresentation x) => SetSelectorPresentation(selector, x))));
            // This is passed with AddAttribute rather than AddComponentParameter. The combo box
            // gets a template that renders ChoiceMarkOf for each option it lists.
            builder.AddAttribute(1246, "OptionMark", new RenderFragment<SelectorPresentation>(option => ChoiceMarkOf(option)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1249, "\r\n            ");
            builder.OpenElement(1250, "div");
            builder.AddAttribute(1251, "class", "edit-hint");
            builder.AddContent(1252, L["Prop_EachOptionIsTheWordTheOperatorReadsAndTheVal"].Value);
            builder.CloseElement();
            // Each pass takes its own copy of the row, so the remove and row-editor delegates
            // handed to this card close over this row, not over a shared holder that would point
            // every card's remove button at the last row.
            foreach (SelectorOptionRowViewModel current in selector.Choices.Rows)
            {
                var row = current;
                // The number is looked up rather than counted and is one-based, so the third row
                // in Rows is numbered 3. IndexOf scans the list once for each row.
                int number = selector.Choices.Rows.IndexOf(row) + 1;
                // Every row emits the same sequence numbers, and the key set below is what tells
                // the cards apart.
                builder.OpenComponent<EditorPropertyCard>(1253);
                builder.AddComponentParameter(1254, "Title", OptionTitle(row, number));
                builder.AddComponentParameter(1255, "Detail", OptionValue(row));
                builder.AddComponentParameter(1256, "RemoveLabel", L["Prop_RemoveOption"].Value);
                // Removes this exact row object from Choices. With the panel as receiver, the list
                // then re-renders without that card.
                builder.AddComponentParameter(1257, "OnRemove", EventCallback.Factory.Create(this, () => selector.Choices.Remove(row)));
                builder.AddAttribute(1258, "ChildContent", (RenderFragment)(rowBuilder => RenderSelectorOptionRow(rowBuilder, selector, row)));
                // Keying by the row object keeps each card paired with its row when a row is
                // removed or added, so a card's inner state does not shift to a neighbouring card.
                builder.SetKey(row);
                builder.CloseComponent();
            }
            // A type of button keeps a click from submitting any enclosing form.
            builder.OpenElement(1291, "button");
            builder.AddAttribute(1292, "type", "button");
            // Adding goes straight to selector.Choices.Add. The new row appears on the re-render that
            // this gets as the callback receiver.
            builder.AddAttribute(1293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(selector.Choices.Add)));
            builder.AddContent(1294, L["Prop_AddOption"].Value);
            builder.CloseElement();
            // The notice is shown only while HasEditNotice is true, and its text comes from
            // EditNotice.
            if (selector.HasEditNotice)
            {
                builder.OpenElement(1295, "div");
                builder.AddAttribute(1296, "class", "edit-hint is-capped");
                builder.AddAttribute(1297, "role", "status");
                builder.AddContent(1298, selector.EditNotice);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Assigns the picked presentation, with no check in this method.
        /// </summary>
        private void SetSelectorPresentation(SelectorComponentViewModel selector, SelectorPresentation presentation)
        {
            selector.Presentation = presentation;
        }

        /// <summary>
        /// Same size editor and hint as the toggle, applied to the selector view model.
        /// </summary>
        private void RenderSelectorSize(RenderTreeBuilder builder, SelectorComponentViewModel selector)
        {
            builder.OpenComponent<EditorStatedSize>(1302);
            builder.AddComponentParameter(1303, "Vm", selector);
            builder.CloseComponent();
            if (AnswerTakesTheTitle(selector))
            {
                builder.OpenElement(1304, "div");
                builder.AddAttribute(1305, "class", "edit-hint is-capped");
                builder.AddAttribute(1306, "role", "status");
                builder.AddContent(1307, L["Prop_AnswerTakesTheTitle"].Value);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Matches the selector address layout, with WritablePoints() as items and SetSliderAddress
        /// as the write-back.
        /// </summary>
        private void RenderSliderAddress(RenderTreeBuilder builder, SliderComponentViewModel slider)
        {
            builder.OpenElement(1311, "label");
            builder.AddAttribute(1312, "class", "edit-field");
            builder.AddContent(1313, L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddMarkupContent(1314, "\r\n                ");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(1315);
            builder.AddComponentParameter(1316, "Items", WritablePoints());
            builder.AddComponentParameter(1317, "Editable", true);
            builder.AddComponentParameter(1318, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            builder.AddComponentParameter(1319, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
            builder.AddComponentParameter(1320, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
            builder.AddComponentParameter(1321, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
            builder.AddComponentParameter(1322, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(1323, "AriaLabel", L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddComponentParameter(1324, "Value", slider.Address);
            // Like the toggle address, this re-renders after the change.
            builder.AddComponentParameter(1325, "ValueChanged", EventCallback.Factory.Create<string>(this, ((string x) => SetSliderAddress(slider, x))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1326, "\r\n            ");
            builder.OpenComponent<EditorAddressReading>(1327);
            builder.AddComponentParameter(1328, "Address", slider.Address);
            builder.CloseComponent();
        }

        private void SetSliderAddress(SliderComponentViewModel slider, string address)
        {
            slider.Address = address;
        }

        /// <summary>
        /// Emits the decimals input and, below it, a notice whenever FormatNotice has text. Unlike
        /// the limit inputs, DecimalsText is shown and stored as raw text without Shown or Taken.
        /// </summary>
        private void RenderSliderFormat(RenderTreeBuilder builder, SliderComponentViewModel slider)
        {
            builder.OpenElement(1332, "label");
            builder.AddAttribute(1333, "class", "edit-field");
            builder.AddContent(1334, L["Prop_Decimals"].Value);
            builder.OpenElement(1335, "input");
            builder.AddAttribute(1336, "value", BindConverter.FormatValue(slider.DecimalsText));
            // The binder falls back to the current DecimalsText as its existing value.
            builder.AddAttribute(1337, "onchange", EventCallback.Factory.CreateBinder(this, ((string x) => SetSliderDecimals(slider, x)), slider.DecimalsText));
            // Marks this onchange handler as the one that updates value. The renderer then records
            // the typed text as the element's current value and does not overwrite it with a stale
            // one before the re-render.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // Both null and empty hide the notice. The other notices in this file rely on Has
            // flags instead.
            if (!string.IsNullOrEmpty(slider.FormatNotice))
            {
                builder.OpenElement(1338, "div");
                builder.AddAttribute(1339, "class", "edit-hint is-capped");
                builder.AddAttribute(1340, "role", "status");
                builder.AddContent(1341, slider.FormatNotice);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Stores the typed text unchanged. Whatever FormatNotice reports afterwards comes from the
        /// view model after this assignment.
        /// </summary>
        private void SetSliderDecimals(SliderComponentViewModel slider, string value)
        {
            slider.DecimalsText = value;
        }

        /// <summary>
        /// Emits minimum and maximum side by side inside one edit-row div, then the step field on
        /// its own, a fixed hint, and up to two notices.
        /// </summary>
        private void RenderSliderLimits(RenderTreeBuilder builder, SliderComponentViewModel slider)
        {
            builder.OpenElement(1345, "div");
            builder.AddAttribute(1346, "class", "edit-row");
            builder.OpenElement(1347, "label");
            builder.AddAttribute(1348, "class", "edit-field");
            builder.AddContent(1349, L["Prop_Minimum"].Value);
            builder.OpenElement(1350, "input");
            // Stored limit text is shown through Shown and read back through Taken in
            // SetSliderMinimum. Keep the two paired on all three inputs, or a round trip can
            // change the stored text.
            builder.AddAttribute(1351, "value", BindConverter.FormatValue(Shown(slider.MinimumText)));
            builder.AddAttribute(1352, "onchange", EventCallback.Factory.CreateBinder(this, (string x) => SetSliderMinimum(slider, x), Shown(slider.MinimumText)));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1353, "\r\n                ");
            builder.OpenElement(1354, "label");
            builder.AddAttribute(1355, "class", "edit-field");
            builder.AddContent(1356, L["Prop_Maximum"].Value);
            builder.OpenElement(1357, "input");
            // Maximum uses the same Shown and Taken pairing as minimum, with SetSliderMaximum as
            // the write-back.
            builder.AddAttribute(1358, "value", BindConverter.FormatValue(Shown(slider.MaximumText)));
            builder.AddAttribute(1359, "onchange", EventCallback.Factory.CreateBinder(this, (string x) => SetSliderMaximum(slider, x), Shown(slider.MaximumText)));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // This third close ends the edit-row div that holds both limit fields.
            builder.CloseElement();
            builder.AddMarkupContent(1360, "\r\n            ");
            builder.OpenElement(1361, "label");
            builder.AddAttribute(1362, "class", "edit-field");
            builder.AddContent(1363, L["Prop_Step"].Value);
            builder.OpenElement(1364, "input");
            // The step field follows the same Shown and Taken pairing and writes back through
            // SetSliderStep.
            builder.AddAttribute(1365, "value", BindConverter.FormatValue(Shown(slider.StepText)));
            builder.AddAttribute(1366, "onchange", EventCallback.Factory.CreateBinder(this, (string x) => SetSliderStep(slider, x), Shown(slider.StepText)));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1367, "\r\n            ");
            builder.OpenElement(1368, "div");
            builder.AddAttribute(1369, "class", "edit-hint");
            builder.AddContent(1370, L["Prop_MovingTheHandleArmsTheValueAndWritesNothingT"].Value);
            builder.CloseElement();
            // The edit notice and the limits notice are checked separately, so both can appear at
            // once, with the edit notice first.
            if (slider.HasEditNotice)
            {
                builder.OpenElement(1371, "div");
                builder.AddAttribute(1372, "class", "edit-hint is-capped");
                builder.AddAttribute(1373, "role", "status");
                builder.AddContent(1374, slider.EditNotice);
                builder.CloseElement();
            }
            // Shown only while HasLimitsNotice is true, so a limits problem the view model reports
            // appears under the limit fields.
            if (slider.HasLimitsNotice)
            {
                builder.OpenElement(1375, "div");
                builder.AddAttribute(1376, "class", "edit-hint is-capped");
                builder.AddAttribute(1377, "role", "status");
                builder.AddContent(1378, slider.LimitsNotice);
                builder.CloseElement();
            }
        }

        private void SetSliderMinimum(SliderComponentViewModel slider, string text)
        {
            // Entered text passes through Taken before it is stored, matching the Shown
            // used when rendering it.
            slider.MinimumText = Taken(text);
        }

        /// <summary>
        /// Uses the same Taken conversion as the minimum, so the stored maximum text is in the form
        /// Shown expects when rendering it back.
        /// </summary>
        private void SetSliderMaximum(SliderComponentViewModel slider, string text)
        {
            slider.MaximumText = Taken(text);
        }

        private void SetSliderStep(SliderComponentViewModel slider, string text)
        {
            // The step is stored through Taken as well, keeping all three limit texts in one
            // stored form.
            slider.StepText = Taken(text);
        }

        /// <summary>
        /// Same size editor and hint as the toggle and selector, applied to the slider view model.
        /// </summary>
        private void RenderSliderSize(RenderTreeBuilder builder, SliderComponentViewModel slider)
        {
            builder.OpenComponent<EditorStatedSize>(1382);
            builder.AddComponentParameter(1383, "Vm", slider);
            builder.CloseComponent();
            if (AnswerTakesTheTitle(slider))
            {
                builder.OpenElement(1384, "div");
                builder.AddAttribute(1385, "class", "edit-hint is-capped");
                builder.AddAttribute(1386, "role", "status");
                builder.AddContent(1387, L["Prop_AnswerTakesTheTitle"].Value);
                builder.CloseElement();
            }
        }
    
}
