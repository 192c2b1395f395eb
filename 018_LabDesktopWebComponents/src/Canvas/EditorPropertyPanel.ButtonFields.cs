/*
 * Builds the property-panel fields for a button component directly through render tree calls. One
 * fragment edits what a click does and the other edits the button's colours and icon. The action
 * fragment shows a picker over ButtonActions, then adds address, id or hint fields depending on
 * which action the model currently holds. AddAddressField, AddIdField and AddColorRow are shared
 * helpers that each wrap their output in a region. Inputs write straight back to the
 * ButtonComponentViewModel through callbacks bound to this component, so each change re-renders
 * the panel.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Reads button.Action each time the fragment renders, so the fields below always follow the
    /// action the model holds at that render.
    /// </summary>
    private RenderFragment ButtonActionFields(ButtonComponentViewModel button) => builder =>
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        // Casting the LocalizedString returned by the localizer yields its localized text.
        builder.AddContent(2, (string)L["Prop_OnClick"]);
        builder.AddMarkupContent(3, " ");
        builder.OpenComponent<ComboBox<ButtonAction, ButtonAction>>(4);
        builder.AddComponentParameter(5, "Items", ButtonActions);
        builder.AddComponentParameter(6, "DisplaySelector", new Func<ButtonAction, string>(ButtonActionName));
        // The items are themselves the values, so both ComboBox type arguments are ButtonAction
        // and the value selector is the identity.
        builder.AddComponentParameter(7, "ValueSelector", new Func<ButtonAction, ButtonAction>(p => p));
        builder.AddComponentParameter(8, "Value", button.Action);
        // With this component as the callback receiver, Blazor re-renders it after the assignment,
        // which is how picking another action swaps the branch shown below.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<ButtonAction>(this, a => button.Action = a));
        builder.AddComponentParameter(10, "AriaLabel", (string)L["Prop_OnClick"]);
        builder.CloseComponent();
        builder.CloseElement();

        // Each branch uses its own sequence block (20s, 30s, 40s, 50s). Sequence numbers must stay
        // fixed per source position, so sharing numbers across branches would let the diff treat
        // one branch's frames as another's.
        if (button.Action == ButtonAction.WriteValue)
        {
            // WriteValue and CommandPoint both bind button.Address and differ only in the
            // suggestion list, so switching between them keeps the address already entered.
            AddAddressField(builder, 20, "Prop_Point", WritablePoints(), button);
            builder.AddMarkupContent(21, " ");
            builder.OpenElement(22, "label");
            builder.AddAttribute(23, "class", "edit-field");
            builder.AddContent(24, (string)L["Prop_ValueWritten"]);
            builder.OpenComponent<TextField>(25);
            builder.AddComponentParameter(26, "Value", button.Value);
            builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, text => button.Value = text));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (button.Action == ButtonAction.CommandPoint)
        {
            AddAddressField(builder, 30, "Prop_Command", CommandPoints(), button);
            builder.AddMarkupContent(31, " ");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "edit-hint");
            builder.AddContent(34, (string)L["Prop_FiringTheCommandIsTheWholeInstructionThereIs"]);
            builder.CloseElement();
        }
        else if (button.Action == ButtonAction.OpenDashboard)
        {
            // The current id and its setter are passed separately, so one helper serves both
            // SelectedDashboardId and SelectedActionId.
            AddIdField(builder, 40, "Prop_Dashboard", DashboardOptions(button), button.SelectedDashboardId,
                id => button.SelectedDashboardId = id);
            builder.AddMarkupContent(41, " ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "edit-hint");
            builder.AddContent(44, (string)L["Prop_AScreenRunningFullScreenStaysFullScreenWhenT"]);
            builder.CloseElement();
        }
        else if (button.Action == ButtonAction.RunLogicAction)
        {
            AddIdField(builder, 50, "Prop_Action", LogicActionOptions(button), button.SelectedActionId,
                id => button.SelectedActionId = id);
        }
    };

    /// <summary>
    /// The region restarts sequence numbers at zero inside it, so this helper can be called at 20
    /// and at 30 without its frames clashing with the caller's.
    /// </summary>
    private void AddAddressField(RenderTreeBuilder builder, int sequence, string labelKey,
        IReadOnlyList<AddressSuggestion> items, ButtonComponentViewModel button)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, (string)L[labelKey]);
        builder.AddMarkupContent(3, " ");
        builder.OpenComponent<ComboBox<AddressSuggestion, string>>(4);
        builder.AddComponentParameter(5, "Items", items);
        // Editable lets the user enter an address that isn't among the suggestions. ValueSelector
        // returns the suggestion's address, so picking a suggestion stores that same text as the
        // Address.
        builder.AddComponentParameter(6, "Editable", true);
        builder.AddComponentParameter(7, "DisplaySelector", new Func<AddressSuggestion, string>(s => s.Address));
        builder.AddComponentParameter(8, "ValueSelector", new Func<AddressSuggestion, string>(s => s.Address));
        builder.AddComponentParameter(9, "OptionGlyph", new Func<AddressSuggestion, string>(s => s.Glyph));
        builder.AddComponentParameter(10, "OptionTooltip", new Func<AddressSuggestion, string>(s => s.TypeName));
        builder.AddComponentParameter(11, "MaxOptions", MaxAddressSuggestions);
        builder.AddComponentParameter(12, "AriaLabel", (string)L[labelKey]);
        builder.AddComponentParameter(13, "Value", button.Address);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, a => button.Address = a));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        // Receives the current Address on every render, so after a ValueChanged re-render it
        // reflects the newly entered address.
        builder.OpenComponent<EditorAddressReading>(16);
        builder.AddComponentParameter(17, "Address", button.Address);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a labelled ComboBox over IdOption items, showing each option's Name and storing its
    /// nullable Id. It is wrapped in a region for the same sequence reason as AddAddressField.
    /// </summary>
    private void AddIdField(RenderTreeBuilder builder, int sequence, string labelKey,
        IReadOnlyList<IdOption> items, Guid? value, Action<Guid?> valueChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, (string)L[labelKey]);
        builder.AddMarkupContent(3, " ");
        builder.OpenComponent<ComboBox<IdOption, Guid?>>(4);
        builder.AddComponentParameter(5, "Items", items);
        builder.AddComponentParameter(6, "DisplaySelector", new Func<IdOption, string>(o => o.Name));
        builder.AddComponentParameter(7, "ValueSelector", new Func<IdOption, Guid?>(o => o.Id));
        builder.AddComponentParameter(8, "Value", value);
        // Wraps the plain Action<Guid?> in an EventCallback whose receiver is this component, so
        // setting the id also triggers a re-render.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, valueChanged));
        builder.AddComponentParameter(10, "AriaLabel", (string)L[labelKey]);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private RenderFragment ButtonAppearanceFields(ButtonComponentViewModel button) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edit-section-sub");
        builder.AddContent(2, (string)L["Prop_ButtonColor"]);
        builder.CloseElement();
        builder.AddMarkupContent(3, " ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "edit-color-pair");
        // Keying the pair on _buttonColorRevision makes Blazor discard and rebuild the div and
        // both colour inputs whenever that value differs from the previous render. The inputs then
        // take their value from the model again instead of being diffed in place.
        builder.SetKey(_buttonColorRevision);
        // The last argument is false here and true for the dark row below, telling SetButtonColor
        // which theme's colour to set. 6 and 8 are the two regions' sequence numbers.
        AddColorRow(builder, 6, button, "Prop_Light", "Prop_ButtonColorLightTheme", "Prop_ButtonColorHexLightTheme",
            button.ColorLight, false);
        builder.AddMarkupContent(7, " ");
        AddColorRow(builder, 8, button, "Prop_Dark", "Prop_ButtonColorDarkTheme", "Prop_ButtonColorHexDarkTheme",
            button.ColorDark, true);
        builder.CloseElement();

        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "edit-field");
        builder.AddContent(12, (string)L["Prop_IconSearchByNameOrTag"]);
        builder.AddMarkupContent(13, " ");
        builder.OpenComponent<TextField>(14);
        builder.AddComponentParameter(15, "Value", button.IconSearch);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, v => button.IconSearch = v));
        builder.AddComponentParameter(17, "Placeholder", (string)L["Prop_PlayStopWarning"]);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(18, " ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "icon-grid");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        // Yields "icon-cell " plus "sel" only when the button has no glyph, so the dash cell is
        // marked as the current choice in that case.
        builder.AddAttribute(23, "class", "icon-cell " + (button.HasGlyph ? null : "sel"));
        builder.AddAttribute(24, "title", (string)L["Prop_NoIcon"]);
        // Clearing Glyph to null is how "no icon" is stored.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => button.Glyph = null));
        builder.AddContent(26, "—");
        builder.CloseElement();
        // Every iteration reuses sequences 27–34, as Blazor expects inside loops. With no keys
        // set, cells are matched to earlier ones by position. Each click lambda captures its own g
        // because foreach declares a fresh variable per iteration.
        foreach (var g in button.IconChoices)
        {
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            // Marks the cell whose glyph equals the button's current glyph.
            builder.AddAttribute(29, "class", "icon-cell " + (g.Glyph == button.Glyph ? "sel" : null));
            builder.AddAttribute(30, "title", g.Name);
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => button.Glyph = g.Glyph));
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "glyph");
            builder.AddContent(34, g.Glyph);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Renders one labelled row with a colour swatch and a hex text field showing the same colour.
    /// Changes from either go through SetButtonColor, with dark choosing which theme's colour is
    /// written.
    /// </summary>
    private void AddColorRow(RenderTreeBuilder builder, int sequence, ButtonComponentViewModel button,
        string labelKey, string swatchLabelKey, string hexLabelKey, string color, bool dark)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edit-color-row");
        builder.OpenElement(2, "span");
        builder.AddContent(3, (string)L[labelKey]);
        builder.CloseElement();
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "color");
        builder.AddAttribute(7, "class", "edit-color-swatch");
        builder.AddAttribute(8, "value", color);
        builder.AddAttribute(9, "aria-label", (string)L[swatchLabelKey]);
        // Uses onchange, which fires when the value is committed rather than while dragging or
        // typing. S(e) turns the event into the string handed to SetButtonColor.
        builder.AddAttribute(10, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetButtonColor(button, S(e), dark)));
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "class", "edit-color-hex mono");
        // Seven characters fit '#' followed by six hex digits, the form a colour input uses for
        // its value.
        builder.AddAttribute(14, "maxlength", "7");
        builder.AddAttribute(15, "spellcheck", "false");
        builder.AddAttribute(16, "value", color);
        builder.AddAttribute(17, "aria-label", (string)L[hexLabelKey]);
        builder.AddAttribute(18, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetButtonColor(button, S(e), dark)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
