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
    private sealed partial class ComponentEditors
    {
        internal void RenderToggleAddress(RenderTreeBuilder builder)
        {
            builder.OpenElement(1184, "label");
            builder.AddAttribute(1185, "class", "edit-field");
            builder.AddContent(1186, ugf.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddMarkupContent(1187, "\r\n                ");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(1188);
            // Toggle suggestions are asked for with ApplicationDataType.Bool only. The selector
            // and slider offer ugf.WritablePoints instead.
            builder.AddComponentParameter(1189, "Items", ugf.Suggest(ApplicationDataType.Bool));
            builder.AddComponentParameter(1190, "Editable", true);
            builder.AddComponentParameter(1191, "DisplaySelector", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.ToggleSuggestionText));
            builder.AddComponentParameter(1192, "ValueSelector", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.ToggleSuggestionValue));
            builder.AddComponentParameter(1193, "OptionGlyph", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.ToggleSuggestionGlyph));
            builder.AddComponentParameter(1194, "OptionTooltip", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.ToggleSuggestionTooltip));
            // MaxOptions caps how many suggestions the box lists. The field stays editable, so an
            // address outside the list can still be typed.
            builder.AddComponentParameter(1195, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(1196, "AriaLabel", ugf.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddComponentParameter(1197, "Value", ufp.Address);
            // The delegate is cached in ujv on first render, so later renders pass the same Action
            // rather than a new one each time. Passing ugf as receiver makes that component
            // re-render after the address changes.
            builder.AddComponentParameter(1198, "ValueChanged", EventCallback.Factory.Create<string>(ugf, ujv ??= new Action<string>(SetToggleAddress)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1199, "\r\n            ");
            builder.OpenComponent<EditorAddressReading>(1200);
            // The reading follows the address as it is bound now, so it updates on the same render
            // as the combo box.
            builder.AddComponentParameter(1201, "Address", ufp.Address);
            builder.CloseComponent();
        }

        internal void SetToggleAddress(string address)
        {
            ufp.Address = address;
        }

        internal void RenderToggleSize(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditorStatedSize>(1205);
            builder.AddComponentParameter(1206, "Vm", ufp);
            builder.CloseComponent();
            // The capped hint appears only when AnswerTakesTheTitle holds for this view model. The
            // size editor above renders whether or not it does.
            if (AnswerTakesTheTitle(ufp))
            {
                builder.OpenElement(1207, "div");
                builder.AddAttribute(1208, "class", "edit-hint is-capped");
                // role="status" lets assistive technology announce the notice when it appears,
                // without moving focus.
                builder.AddAttribute(1209, "role", "status");
                builder.AddContent(1210, ugf.L["Prop_AnswerTakesTheTitle"].Value);
                builder.CloseElement();
            }
        }

        internal void RenderSelectorAddress(RenderTreeBuilder builder)
        {
            builder.OpenElement(1214, "label");
            builder.AddAttribute(1215, "class", "edit-field");
            builder.AddContent(1216, ugf.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddMarkupContent(1217, "\r\n                ");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(1218);
            builder.AddComponentParameter(1219, "Items", ugf.WritablePoints());
            builder.AddComponentParameter(1220, "Editable", true);
            builder.AddComponentParameter(1221, "DisplaySelector", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SelectorSuggestionText));
            builder.AddComponentParameter(1222, "ValueSelector", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SelectorSuggestionValue));
            builder.AddComponentParameter(1223, "OptionGlyph", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SelectorSuggestionGlyph));
            builder.AddComponentParameter(1224, "OptionTooltip", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SelectorSuggestionTooltip));
            builder.AddComponentParameter(1225, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(1226, "AriaLabel", ugf.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddComponentParameter(1227, "Value", ufq.Address);
            // The delegate is cached in ujw for the same reason as the toggle address; ugf
            // re-renders after the change.
            builder.AddComponentParameter(1228, "ValueChanged", EventCallback.Factory.Create<string>(ugf, ujw ??= new Action<string>(SetSelectorAddress)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1229, "\r\n            ");
            builder.OpenComponent<EditorAddressReading>(1230);
            builder.AddComponentParameter(1231, "Address", ufq.Address);
            builder.CloseComponent();
        }

        internal void SetSelectorAddress(string address)
        {
            ufq.Address = address;
        }

        internal void RenderSelectorChoices(RenderTreeBuilder builder)
        {
            builder.OpenElement(1235, "label");
            builder.AddAttribute(1236, "class", "edit-field");
            builder.AddContent(1237, ugf.L["Prop_Shows"].Value);
            builder.AddMarkupContent(1238, "\r\n                ");
            builder.OpenComponent<ComboBox<SelectorPresentation, SelectorPresentation>>(1239);
            // The presentation choices come from the static
            // SelectorComponentViewModel.Presentations. The value type is the presentation itself,
            // so PresentationValue maps an item to the bound value.
            builder.AddComponentParameter(1240, "Items", SelectorComponentViewModel.Presentations);
            builder.AddComponentParameter(1241, "DisplaySelector", new Func<SelectorPresentation, string>(ugf.SelectorPresentationName));
            builder.AddComponentParameter(1242, "ValueSelector", new Func<SelectorPresentation, SelectorPresentation>(SharedCallbacks.Instance.PresentationValue));
            builder.AddComponentParameter(1243, "AriaLabel", ugf.L["Prop_Shows"].Value);
            builder.AddComponentParameter(1244, "Value", ufq.Presentation);
            builder.AddComponentParameter(1245, "ValueChanged", EventCallback.Factory.Create<SelectorPresentation>(ugf, ujx ??= new Action<SelectorPresentation>(SetSelectorPresentation)));
            // OptionMark is a render fragment, not a plain value, so it goes through AddAttribute
            // rather than AddComponentParameter.
            builder.AddAttribute(1246, "OptionMark", new RenderFragment<SelectorPresentation>(SharedCallbacks.Instance.PresentationMark));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1249, "\r\n            ");
            builder.OpenElement(1250, "div");
            builder.AddAttribute(1251, "class", "edit-hint");
            builder.AddContent(1252, ugf.L["Prop_EachOptionIsTheWordTheOperatorReadsAndTheVal"].Value);
            builder.CloseElement();
            // Each pass builds a fresh OptionRowScope so that the Remove and RenderRow delegates
            // handed to this card close over this row, not over the loop variable or a shared
            // holder. Reusing one scope across passes would point every card's remove button at
            // the last row.
            foreach (SelectorOptionRowViewModel current in ufq.Choices.Rows)
            {
                OptionRowScope scope = new OptionRowScope();
                scope.Editors = this;
                scope.row = current;
                // The shown number is one-based: the third row in Rows gets 3. It is read from the
                // list at render time, so numbers close up after a removal.
                int number = ufq.Choices.Rows.IndexOf(scope.row) + 1;
                // The sequence number is the same on every pass, which is what Blazor expects: it
                // marks the place in the code, not the item. Computing it per row would defeat the
                // diff.
                builder.OpenComponent<EditorPropertyCard>(1253);
                builder.AddComponentParameter(1254, "Title", ugf.OptionTitle(scope.row, number));
                builder.AddComponentParameter(1255, "Detail", ugf.OptionValue(scope.row));
                builder.AddComponentParameter(1256, "RemoveLabel", ugf.L["Prop_RemoveOption"].Value);
                builder.AddComponentParameter(1257, "OnRemove", EventCallback.Factory.Create(ugf, new Action(scope.Remove)));
                builder.AddAttribute(1258, "ChildContent", new RenderFragment(scope.RenderRow));
                // Keys the card by the row object, so when a row is removed or added Blazor
                // matches the remaining cards to their rows instead of by position. Without it,
                // the card after a removed row could take over the removed card's component state.
                builder.SetKey(scope.row);
                builder.CloseComponent();
            }
            builder.OpenElement(1291, "button");
            // type="button" keeps the add button from submitting any form it sits inside.
            builder.AddAttribute(1292, "type", "button");
            // Adding goes straight to ufq.Choices.Add. The new row appears on the re-render that
            // ugf gets as the callback receiver.
            builder.AddAttribute(1293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(ugf, new Action(ufq.Choices.Add)));
            builder.AddContent(1294, ugf.L["Prop_AddOption"].Value);
            builder.CloseElement();
            // The edit notice is shown only while HasEditNotice is true. It sits after the rows,
            // so it reports the result of the last add or remove.
            if (ufq.HasEditNotice)
            {
                builder.OpenElement(1295, "div");
                builder.AddAttribute(1296, "class", "edit-hint is-capped");
                builder.AddAttribute(1297, "role", "status");
                builder.AddContent(1298, ufq.EditNotice);
                builder.CloseElement();
            }
        }

        internal void SetSelectorPresentation(SelectorPresentation presentation)
        {
            ufq.Presentation = presentation;
        }

        internal void RenderSelectorSize(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditorStatedSize>(1302);
            builder.AddComponentParameter(1303, "Vm", ufq);
            builder.CloseComponent();
            // Same capped hint rule as the toggle size.
            if (AnswerTakesTheTitle(ufq))
            {
                builder.OpenElement(1304, "div");
                builder.AddAttribute(1305, "class", "edit-hint is-capped");
                builder.AddAttribute(1306, "role", "status");
                builder.AddContent(1307, ugf.L["Prop_AnswerTakesTheTitle"].Value);
                builder.CloseElement();
            }
        }

        internal void RenderSliderAddress(RenderTreeBuilder builder)
        {
            builder.OpenElement(1311, "label");
            builder.AddAttribute(1312, "class", "edit-field");
            builder.AddContent(1313, ugf.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddMarkupContent(1314, "\r\n                ");
            builder.OpenComponent<ComboBox<AddressSuggestion, string>>(1315);
            builder.AddComponentParameter(1316, "Items", ugf.WritablePoints());
            builder.AddComponentParameter(1317, "Editable", true);
            builder.AddComponentParameter(1318, "DisplaySelector", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SliderSuggestionText));
            builder.AddComponentParameter(1319, "ValueSelector", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SliderSuggestionValue));
            builder.AddComponentParameter(1320, "OptionGlyph", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SliderSuggestionGlyph));
            builder.AddComponentParameter(1321, "OptionTooltip", new Func<AddressSuggestion, string>(SharedCallbacks.Instance.SliderSuggestionTooltip));
            builder.AddComponentParameter(1322, "MaxOptions", MaxAddressSuggestions);
            builder.AddComponentParameter(1323, "AriaLabel", ugf.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
            builder.AddComponentParameter(1324, "Value", ufr.Address);
            // The delegate is cached in ujy for the same reason as the toggle address; ugf
            // re-renders after the change.
            builder.AddComponentParameter(1325, "ValueChanged", EventCallback.Factory.Create<string>(ugf, ujy ??= new Action<string>(SetSliderAddress)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1326, "\r\n            ");
            builder.OpenComponent<EditorAddressReading>(1327);
            builder.AddComponentParameter(1328, "Address", ufr.Address);
            builder.CloseComponent();
        }

        internal void SetSliderAddress(string address)
        {
            ufr.Address = address;
        }

        internal void RenderSliderFormat(RenderTreeBuilder builder)
        {
            builder.OpenElement(1332, "label");
            builder.AddAttribute(1333, "class", "edit-field");
            builder.AddContent(1334, ugf.L["Prop_Decimals"].Value);
            builder.OpenElement(1335, "input");
            builder.AddAttribute(1336, "value", BindConverter.FormatValue(ufr.DecimalsText));
            // The binder falls back to the current DecimalsText as its existing value. The
            // delegate is cached in ujz like the address setters.
            builder.AddAttribute(1337, "onchange", EventCallback.Factory.CreateBinder(ugf, ujz ??= new Action<string>(SetSliderDecimals), ufr.DecimalsText));
            // Tells the renderer that onchange writes back to the value attribute, so a later
            // render that produces the same text still resets what the user typed in the DOM.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // A null or empty FormatNotice renders nothing. Any other text is shown as a capped
            // status hint.
            if (!string.IsNullOrEmpty(ufr.FormatNotice))
            {
                builder.OpenElement(1338, "div");
                builder.AddAttribute(1339, "class", "edit-hint is-capped");
                builder.AddAttribute(1340, "role", "status");
                builder.AddContent(1341, ufr.FormatNotice);
                builder.CloseElement();
            }
        }

        internal void SetSliderDecimals(string value)
        {
            ufr.DecimalsText = value;
        }

        internal void RenderSliderLimits(RenderTreeBuilder builder)
        {
            builder.OpenElement(1345, "div");
            builder.AddAttribute(1346, "class", "edit-row");
            builder.OpenElement(1347, "label");
            builder.AddAttribute(1348, "class", "edit-field");
            builder.AddContent(1349, ugf.L["Prop_Minimum"].Value);
            builder.OpenElement(1350, "input");
            // Stored limit text is shown through ugf.Shown and read back through ugf.Taken in
            // SetSliderMinimum. Keep the two paired on all three inputs, or a round trip can
            // change the stored text.
            builder.AddAttribute(1351, "value", BindConverter.FormatValue(ugf.Shown(ufr.MinimumText)));
            builder.AddAttribute(1352, "onchange", EventCallback.Factory.CreateBinder(ugf, new Action<string>(SetSliderMinimum), ugf.Shown(ufr.MinimumText)));
            // Same write-back pairing as the decimals input.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1353, "\r\n                ");
            builder.OpenElement(1354, "label");
            builder.AddAttribute(1355, "class", "edit-field");
            builder.AddContent(1356, ugf.L["Prop_Maximum"].Value);
            builder.OpenElement(1357, "input");
            builder.AddAttribute(1358, "value", BindConverter.FormatValue(ugf.Shown(ufr.MaximumText)));
            builder.AddAttribute(1359, "onchange", EventCallback.Factory.CreateBinder(ugf, new Action<string>(SetSliderMaximum), ugf.Shown(ufr.MaximumText)));
            // Same write-back pairing as the decimals input.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1360, "\r\n            ");
            builder.OpenElement(1361, "label");
            builder.AddAttribute(1362, "class", "edit-field");
            builder.AddContent(1363, ugf.L["Prop_Step"].Value);
            builder.OpenElement(1364, "input");
            builder.AddAttribute(1365, "value", BindConverter.FormatValue(ugf.Shown(ufr.StepText)));
            builder.AddAttribute(1366, "onchange", EventCallback.Factory.CreateBinder(ugf, new Action<string>(SetSliderStep), ugf.Shown(ufr.StepText)));
            // Same write-back pairing as the decimals input.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1367, "\r\n            ");
            builder.OpenElement(1368, "div");
            builder.AddAttribute(1369, "class", "edit-hint");
            builder.AddContent(1370, ugf.L["Prop_MovingTheHandleArmsTheValueAndWritesNothingT"].Value);
            builder.CloseElement();
            // The edit and limits notices are checked on their own, so both can show at once, edit
            // notice first.
            if (ufr.HasEditNotice)
            {
                builder.OpenElement(1371, "div");
                builder.AddAttribute(1372, "class", "edit-hint is-capped");
                builder.AddAttribute(1373, "role", "status");
                builder.AddContent(1374, ufr.EditNotice);
                builder.CloseElement();
            }
            if (ufr.HasLimitsNotice)
            {
                builder.OpenElement(1375, "div");
                builder.AddAttribute(1376, "class", "edit-hint is-capped");
                builder.AddAttribute(1377, "role", "status");
                builder.AddContent(1378, ufr.LimitsNotice);
                builder.CloseElement();
            }
        }

        internal void SetSliderMinimum(string text)
        {
            // Entered text passes through ugf.Taken before it is stored, matching the ugf.Shown
            // used when rendering it.
            ufr.MinimumText = ugf.Taken(text);
        }

        internal void SetSliderMaximum(string text)
        {
            ufr.MaximumText = ugf.Taken(text);
        }

        internal void SetSliderStep(string text)
        {
            ufr.StepText = ugf.Taken(text);
        }

        internal void RenderSliderSize(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditorStatedSize>(1382);
            builder.AddComponentParameter(1383, "Vm", ufr);
            builder.CloseComponent();
            // Same capped hint rule as the toggle size.
            if (AnswerTakesTheTitle(ufr))
            {
                builder.OpenElement(1384, "div");
                builder.AddAttribute(1385, "class", "edit-hint is-capped");
                builder.AddAttribute(1386, "role", "status");
                builder.AddContent(1387, ugf.L["Prop_AnswerTakesTheTitle"].Value);
                builder.CloseElement();
            }
        }
    }
}
