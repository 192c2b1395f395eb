/*
 * Builds the property-panel editors for step-key, input and button canvas components as
 * RenderFragment methods. Each method takes the selected component's view model and writes the
 * user's edits straight back into its properties. Address fields pair an editable suggestion combo
 * box with an EditorAddressReading of the same address. Numeric range fields are two-way bound
 * plain inputs whose text passes through Shown on display and Taken on change, and status hints
 * appear only when the view model reports a notice. Because every callback is created with this
 * panel as receiver, each edit re-renders the panel, so hints and readings are rebuilt from the
 * updated view model.
 */
namespace Lab.Desktop.Web.Components.Canvas;

using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;

using CanvasComponents =
    Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;


public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Renders the address editor for a step-key component, offering WritablePoints() as
    /// suggestions. Both selectors map a suggestion to its Address, so the text listed for a
    /// suggestion and the value stored are the same string.
    /// </summary>
    private RenderFragment StepKeysAddressField(CanvasComponents.StepKeysComponentViewModel steps) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, this.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
        builder.OpenComponent<ComboBox<AddressSuggestion, string>>(3);
        builder.AddComponentParameter(4, "Items", this.WritablePoints());
        builder.AddComponentParameter(5, "Editable", true);
        builder.AddComponentParameter(6, "DisplaySelector",
            (AddressSuggestion suggestion) => suggestion.Address);
        builder.AddComponentParameter(7, "ValueSelector",
            (AddressSuggestion suggestion) => suggestion.Address);
        builder.AddComponentParameter(8, "OptionGlyph",
            (AddressSuggestion suggestion) => suggestion.Glyph);
        builder.AddComponentParameter(9, "OptionTooltip",
            (AddressSuggestion suggestion) => suggestion.TypeName);
        builder.AddComponentParameter(10, "MaxOptions", MaxAddressSuggestions);
        builder.AddComponentParameter(11, "AriaLabel", this.L["Prop_AddressMemoryVariableOrWritableTag"].Value);
        builder.AddComponentParameter(12, "Value", steps.Address);
        // The callback writes into steps.Address, and since this panel is its receiver the panel
        // re-renders afterwards, so the EditorAddressReading below is given the new address.
        builder.AddComponentParameter(13, "ValueChanged",
            EventCallback.Factory.Create<string>(this, a => steps.Address = a));
        builder.CloseComponent();
        builder.CloseElement();
        // The reading is a sibling placed after the closing label, not inside it, and takes the
        // same Address that the combo box holds.
        builder.OpenComponent<EditorAddressReading>(14);
        builder.AddComponentParameter(15, "Address", steps.Address);
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders the decimals input for a step-key component, bound as raw text to DecimalsText with
    /// no Shown or Taken conversion, unlike the range fields.
    /// </summary>
    private RenderFragment StepKeysDecimalsField(CanvasComponents.StepKeysComponentViewModel steps) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, this.L["Prop_Decimals"].Value);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "value", BindConverter.FormatValue(steps.DecimalsText));
        // CreateBinder with the current value plus SetUpdatesAttributeName("value") is the
        // expanded form of @bind: the change event writes the text into the view model, and the
        // renderer knows the DOM value was already changed by the user.
        builder.AddAttribute(5, "onchange",
            EventCallback.Factory.CreateBinder(this, value => steps.DecimalsText = value, steps.DecimalsText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The format notice shows only for a non-empty string; its sequence numbers 6 to 9 are
        // fixed literals whether or not the block renders, which keeps Blazor's diff of this
        // fragment stable.
        if (!string.IsNullOrEmpty(steps.FormatNotice))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "edit-hint is-capped");
            builder.AddAttribute(8, "role", "status");
            builder.AddContent(9, steps.FormatNotice);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Renders the step, minimum and maximum inputs for a step-key component. Each input displays
    /// its text through Shown and stores typed text through Taken, and the current Shown value is
    /// also handed to CreateBinder as the existing value, so display and binding use the same form.
    /// </summary>
    private RenderFragment StepKeysRangeFields(CanvasComponents.StepKeysComponentViewModel steps) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, this.L["Prop_Step"].Value);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "value", BindConverter.FormatValue(this.Shown(steps.StepText)));
        builder.AddAttribute(5, "onchange",
            EventCallback.Factory.CreateBinder(this, text => steps.StepText = this.Taken(text), this.Shown(steps.StepText)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Minimum and maximum are grouped in one edit-row div, while the step field stands alone
        // above it.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "edit-row");

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "edit-field");
        builder.AddContent(10, this.L["Prop_Minimum"].Value);
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(this.Shown(steps.MinimumText)));
        builder.AddAttribute(13, "onchange",
            EventCallback.Factory.CreateBinder(this, text => steps.MinimumText = this.Taken(text), this.Shown(steps.MinimumText)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "edit-field");
        builder.AddContent(16, this.L["Prop_Maximum"].Value);
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "value", BindConverter.FormatValue(this.Shown(steps.MaximumText)));
        builder.AddAttribute(19, "onchange",
            EventCallback.Factory.CreateBinder(this, text => steps.MaximumText = this.Taken(text), this.Shown(steps.MaximumText)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // This explanatory hint is always rendered, unlike the edit notice below, which depends on
        // HasEditNotice.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "edit-hint");
        builder.AddContent(22, this.L["Prop_AStepPastAnEdgeIsTakenAtThatEdgeAndAKeyWithN"].Value);
        builder.CloseElement();

        // role="status" marks the notice as a status region for assistive technology, the same
        // markup used for every capped notice in this panel.
        if (steps.HasEditNotice)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "edit-hint is-capped");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, steps.EditNotice);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Renders the stated-size editor, passing the step-key view model itself as Vm;
    /// InputStatedSize passes an input view model to the same parameter, so EditorStatedSize must
    /// accept both types.
    /// </summary>
    private RenderFragment StepKeysStatedSize(CanvasComponents.StepKeysComponentViewModel steps) => builder =>
    {
        builder.OpenComponent<EditorStatedSize>(0);
        builder.AddComponentParameter(1, "Vm", steps);
        builder.CloseComponent();

        // The extra hint appears only when AnswerTakesTheTitle returns true for this view model;
        // the same check and text are used for input components.
        if (AnswerTakesTheTitle(steps))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "edit-hint is-capped");
            builder.AddAttribute(4, "role", "status");
            builder.AddContent(5, this.L["Prop_AnswerTakesTheTitle"].Value);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Same address editor shape as StepKeysAddressField, but suggestions come from Suggest(null)
    /// instead of WritablePoints(), and a different localized label serves as both the caption and
    /// the combo box's AriaLabel.
    /// </summary>
    private RenderFragment InputAddressField(CanvasComponents.InputComponentViewModel input) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, this.L["Prop_AddressMemoryVariableWritableTagNextOrComman"].Value);
        builder.OpenComponent<ComboBox<AddressSuggestion, string>>(3);
        builder.AddComponentParameter(4, "Items", this.Suggest(null));
        builder.AddComponentParameter(5, "Editable", true);
        builder.AddComponentParameter(6, "DisplaySelector",
            (AddressSuggestion suggestion) => suggestion.Address);
        builder.AddComponentParameter(7, "ValueSelector",
            (AddressSuggestion suggestion) => suggestion.Address);
        builder.AddComponentParameter(8, "OptionGlyph",
            (AddressSuggestion suggestion) => suggestion.Glyph);
        builder.AddComponentParameter(9, "OptionTooltip",
            (AddressSuggestion suggestion) => suggestion.TypeName);
        builder.AddComponentParameter(10, "MaxOptions", MaxAddressSuggestions);
        builder.AddComponentParameter(11, "AriaLabel", this.L["Prop_AddressMemoryVariableWritableTagNextOrComman"].Value);
        builder.AddComponentParameter(12, "Value", input.Address);
        builder.AddComponentParameter(13, "ValueChanged",
            EventCallback.Factory.Create<string>(this, a => input.Address = a));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<EditorAddressReading>(14);
        builder.AddComponentParameter(15, "Address", input.Address);
        builder.CloseComponent();

        // EntrySentence is shown as a plain hint only when it has at least one character, without
        // the status role used for notices.
        if (input.EntrySentence.Length > 0)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "edit-hint");
            builder.AddContent(18, input.EntrySentence);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Renders minimum, maximum and decimals inputs for an input component. The order differs from
    /// the step-key editor: the range row comes first, decimals follows it, and up to three hints
    /// come after.
    /// </summary>
    private RenderFragment InputRangeFields(CanvasComponents.InputComponentViewModel input) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edit-row");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "edit-field");
        builder.AddContent(4, this.L["Prop_Minimum"].Value);
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "value", BindConverter.FormatValue(this.Shown(input.MinimumText)));
        builder.AddAttribute(7, "onchange",
            EventCallback.Factory.CreateBinder(this, text => input.MinimumText = this.Taken(text), this.Shown(input.MinimumText)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "edit-field");
        builder.AddContent(10, this.L["Prop_Maximum"].Value);
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(this.Shown(input.MaximumText)));
        builder.AddAttribute(13, "onchange",
            EventCallback.Factory.CreateBinder(this, text => input.MaximumText = this.Taken(text), this.Shown(input.MaximumText)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "edit-field");
        builder.AddContent(16, this.L["Prop_Decimals"].Value);
        builder.OpenElement(17, "input");
        // Decimals stays raw text here too, bypassing Shown and Taken.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(input.DecimalsText));
        builder.AddAttribute(19, "onchange",
            EventCallback.Factory.CreateBinder(this, value => input.DecimalsText = value, input.DecimalsText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The range explanation applies only when the input ReadsNumber; otherwise the minimum and
        // maximum fields still render but without this hint.
        if (input.ReadsNumber)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "edit-hint");
            builder.AddContent(22, this.L["Prop_AnEntryOutsideThisIsRefusedWithTheReasonAndN"].Value);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(input.FormatNotice))
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "edit-hint is-capped");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, input.FormatNotice);
            builder.CloseElement();
        }

        // The format and edit notices are checked independently, so both can show at once, format
        // notice first.
        if (input.HasEditNotice)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "edit-hint is-capped");
            builder.AddAttribute(29, "role", "status");
            builder.AddContent(30, input.EditNotice);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Mirror of StepKeysStatedSize for input components, including the AnswerTakesTheTitle hint
    /// with the same localized text.
    /// </summary>
    private RenderFragment InputStatedSize(CanvasComponents.InputComponentViewModel input) => builder =>
    {
        builder.OpenComponent<EditorStatedSize>(0);
        builder.AddComponentParameter(1, "Vm", input);
        builder.CloseComponent();

        if (AnswerTakesTheTitle(input))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "edit-hint is-capped");
            builder.AddAttribute(4, "role", "status");
            builder.AddContent(5, this.L["Prop_AnswerTakesTheTitle"].Value);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Renders only the label editor for a button, using TextField rather than a raw input, so no
    /// CreateBinder or SetUpdatesAttributeName is involved; each change goes straight into
    /// button.Label and re-renders this panel.
    /// </summary>
    private RenderFragment ButtonLabelField(CanvasComponents.ButtonComponentViewModel button) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, this.L["Prop_Label"].Value);
        builder.OpenComponent<TextField>(3);
        builder.AddComponentParameter(4, "Value", button.Label);
        builder.AddComponentParameter(5, "ValueChanged",
            EventCallback.Factory.Create<string>(this, text => button.Label = text));
        builder.CloseComponent();
        builder.CloseElement();
    };
}
