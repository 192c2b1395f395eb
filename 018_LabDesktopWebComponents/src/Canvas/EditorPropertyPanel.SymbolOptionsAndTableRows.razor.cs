/*
 * Builds the editing controls that the editor's property panel writes by hand into a
 * RenderTreeBuilder. They cover a symbol's type configurations, terminals and orientation, one
 * option row of a selector, and one row of a point table. Each method binds every control straight
 * to the view model passed in, so edits land directly on that object. Callbacks are created with
 * this component as receiver, so Blazor re-renders the panel after each edit and the controls show
 * the changed values. Sequence numbers restart at zero in each method and stay fixed per code
 * position.
 */
using Lab.Desktop.Application.Models;
using Lab.Desktop.Application.Models.Charting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Path = System.IO.Path;
using AppResources = Lab.Desktop.Application.Resources;
using WebText = Lab.Desktop.Web.Resources;
using CanvasPresentation = Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using AddressSuggestion = Lab.Desktop.Application.Presentation.Logic.AddressSuggestion;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Canvas;
public partial class EditorPropertyPanel
{
    /// <summary>
    /// Emits one labelled combo box per current type configuration, then a definition list of
    /// terminals. Each combo reads its value through GetTypeConfiguration with the configuration's
    /// Id. Changes go through the handler that TypeConfigurationChanged builds for that one
    /// configuration.
    /// </summary>
    private void RenderSymbolTypeConfigurations(RenderTreeBuilder builder, CanvasPresentation.Components.SymbolComponentViewModel symbol)
    {
        // Every iteration reuses sequence numbers 0 to 12, which Blazor allows in loops because
        // the numbers mark code position, not element identity.
        foreach (var configuration in symbol.CurrentTypeConfigurations)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "edit-field");
            builder.AddContent(2, configuration.Name);
            builder.OpenComponent<ComboBox<string, string>>(3);
            builder.AddComponentParameter(4, "Items", configuration.AllowedTypes);
            builder.AddComponentParameter(5, "DisplaySelector", new Func<string, string>(ConnectionTypeName));
            // Items are plain strings, so each option's value is the type string itself, while its
            // display text comes from ConnectionTypeName.
            builder.AddComponentParameter(6, "ValueSelector", new Func<string, string>(type => type));
            builder.AddComponentParameter(7, "Value", symbol.GetTypeConfiguration(configuration.Id));
            builder.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<string>(this, TypeConfigurationChanged(configuration)));
            builder.AddComponentParameter(9, "AriaLabel", configuration.Name);
            builder.CloseComponent();
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "edit-hint");
            builder.AddContent(12, (string)L["Prop_SharedByEveryTerminalThatUsesThisConfigurati"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The whole terminals section, heading included, is left out when the symbol has no
        // terminals.
        if (symbol.CurrentTerminals.Count > 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "edit-section-sub");
            builder.AddContent(15, (string)L["Prop_Terminals"]);
            builder.CloseElement();
            builder.OpenElement(16, "dl");
            builder.AddAttribute(17, "class", "editor-symbol-terminals");
            foreach (var terminal in symbol.CurrentTerminals)
            {
                // Each dt/dd pair is wrapped in a div, which HTML permits inside a dl, so each
                // terminal forms one grouped entry.
                builder.OpenElement(18, "div");
                builder.OpenElement(19, "dt");
                builder.AddContent(20, terminal.AnchorId);
                builder.CloseElement();
                builder.OpenElement(21, "dd");
                builder.AddContent(22, TerminalRoleName(terminal.Role));
                builder.AddContent(23, " · ");
                // ResolveTerminalType can yield null; that case is replaced by an empty string
                // before it reaches ConnectionTypeName.
                builder.AddContent(24, ConnectionTypeName(symbol.ResolveTerminalType(terminal) ?? string.Empty));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Emits a rotation combo over RotationDegreeOptions and two flip checkboxes, each of which
    /// writes directly to a property of the symbol.
    /// </summary>
    private void RenderSymbolOrientation(RenderTreeBuilder builder, CanvasPresentation.Components.SymbolComponentViewModel symbol)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, (string)L["Prop_Rotation"]);
        builder.OpenComponent<ComboBox<int, int>>(3);
        builder.AddComponentParameter(4, "Items", RotationDegreeOptions);
        builder.AddComponentParameter(5, "DisplaySelector", new Func<int, string>(RotationDegreeLabel));
        builder.AddComponentParameter(6, "ValueSelector", new Func<int, int>(degrees => degrees));
        builder.AddComponentParameter(7, "Value", symbol.RotationDegrees);
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<int>(this, (int degrees) => symbol.RotationDegrees = degrees));
        builder.AddComponentParameter(9, "AriaLabel", (string)L["Prop_Rotation"]);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "edit-row symbol-orientation-options");

        builder.OpenElement(12, "label");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "checkbox");
        // Blazor leaves a boolean attribute off when its value is false, so the box renders
        // unchecked when FlipHorizontal is false.
        builder.AddAttribute(15, "checked", BindConverter.FormatValue(symbol.FlipHorizontal));
        builder.AddAttribute(16, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => symbol.FlipHorizontal = value, symbol.FlipHorizontal));
        // Names checked as the attribute this onchange handler updates, the same pairing @bind
        // generates, so the renderer keeps the checkbox state in step with the DOM after a change.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(17, " ");
        builder.AddContent(18, (string)L["Prop_FlipHorizontal"]);
        builder.CloseElement();

        builder.OpenElement(19, "label");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "checkbox");
        builder.AddAttribute(22, "checked", BindConverter.FormatValue(symbol.FlipVertical));
        builder.AddAttribute(23, "onchange",
            EventCallback.Factory.CreateBinder(this, (bool value) => symbol.FlipVertical = value, symbol.FlipVertical));
        // Same pairing as for the horizontal flip, applied to FlipVertical.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(24, " ");
        builder.AddContent(25, (string)L["Prop_FlipVertical"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits two rows for one selector option: text and value inputs, then move up and move down
    /// buttons. Both the reordering and the enabled state of each button go through
    /// selector.Choices.
    /// </summary>
    private void RenderSelectorOptionRow(
        RenderTreeBuilder builder,
        CanvasPresentation.Components.SelectorComponentViewModel selector,
        CanvasPresentation.Components.SelectorOptionRowViewModel row)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edit-row");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "placeholder", (string)L["Prop_Text2"]);
        builder.AddAttribute(4, "aria-label", (string)L["Prop_OptionText"]);
        builder.AddAttribute(5, "value", row.Text);
        builder.AddAttribute(6, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => row.Text = S(e)));
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "inputmode", "decimal");
        builder.AddAttribute(9, "placeholder", (string)L["Prop_Value"]);
        builder.AddAttribute(10, "aria-label", (string)L["Prop_OptionValue"]);
        // The value input shows row.ValueText after it passes through Shown, and an edited text
        // passes through Taken before it is stored back in ValueText.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Shown(row.ValueText)));
        builder.AddAttribute(12, "onchange",
            EventCallback.Factory.CreateBinder(this, (string text) => row.ValueText = Taken(text), Shown(row.ValueText)));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "edit-row");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "title", (string)L["Prop_MoveUp"]);
        builder.AddAttribute(18, "aria-label", (string)L["Prop_MoveOptionUp"]);
        // A disabled attribute bound to false is omitted, so the button is enabled exactly when
        // CanMoveUp returns true for this row.
        builder.AddAttribute(19, "disabled", !selector.Choices.CanMoveUp(row));
        builder.AddAttribute(20, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { selector.Choices.MoveUp(row); }));
        builder.AddContent(21, "↑");
        builder.CloseElement();
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "title", (string)L["Prop_MoveDown"]);
        builder.AddAttribute(25, "aria-label", (string)L["Prop_MoveOptionDown"]);
        // Same rule as the up button, driven by CanMoveDown.
        builder.AddAttribute(26, "disabled", !selector.Choices.CanMoveDown(row));
        builder.AddAttribute(27, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { selector.Choices.MoveDown(row); }));
        builder.AddContent(28, "↓");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits the controls for one point: an editable address combo, name and unit fields, and an
    /// EditorAddressReading for the current address.
    /// </summary>
    private void RenderPointTableRow(RenderTreeBuilder builder, CanvasPresentation.Components.PointTableRowViewModel point)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edit-row");
        builder.OpenComponent<ComboBox<AddressSuggestion, string>>(2);
        // Suggest is called with null on each render of the row, so the item list is rebuilt every
        // time.
        builder.AddComponentParameter(3, "Items", Suggest(null));
        // Editable lets the user type an address, and both selectors return Address, so picking a
        // suggestion stores its address string in point.Address.
        builder.AddComponentParameter(4, "Editable", true);
        builder.AddComponentParameter(5, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
        builder.AddComponentParameter(6, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
        // Glyph and TypeName of each suggestion feed the option's glyph and tooltip; neither
        // affects the stored value.
        builder.AddComponentParameter(7, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
        builder.AddComponentParameter(8, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
        builder.AddComponentParameter(9, "MaxOptions", MaxAddressSuggestions);
        builder.AddComponentParameter(10, "Placeholder", (string)L["Prop_Address2"]);
        builder.AddComponentParameter(11, "AriaLabel", (string)L["Prop_PointAddress"]);
        builder.AddComponentParameter(12, "Value", point.Address);
        builder.AddComponentParameter(13, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string address) => point.Address = address));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "edit-row");
        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "edit-field");
        builder.AddContent(18, (string)L["Prop_Name"]);
        builder.OpenComponent<TextField>(19);
        // Label and EngineeringUnit are stored exactly as the TextField reports them, with no
        // conversion.
        builder.AddComponentParameter(20, "Value", point.Label);
        builder.AddComponentParameter(21, "Placeholder", (string)L["Prop_TheAddress"]);
        builder.AddComponentParameter(22, "AriaLabel", (string)L["Prop_PointName"]);
        builder.AddComponentParameter(23, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string text) => point.Label = text));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "edit-field");
        builder.AddContent(26, (string)L["Prop_Unit"]);
        builder.OpenComponent<TextField>(27);
        builder.AddComponentParameter(28, "Value", point.EngineeringUnit);
        builder.AddComponentParameter(29, "AriaLabel", (string)L["Prop_PointUnit"]);
        builder.AddComponentParameter(30, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string text) => point.EngineeringUnit = text));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // EditorAddressReading gets point.Address as a parameter, so the re-render after an
        // address change hands it the new address.
        builder.OpenComponent<EditorAddressReading>(31);
        builder.AddComponentParameter(32, "Address", point.Address);
        builder.CloseComponent();
    }
}
