/*
 * Builds the markup for one state row of an LED component in the editor's property panel, as a
 * render fragment the panel invokes for each row. The row has two lines: a numeric value box
 * beside a colour picker fed by the LED's palette, then a free-text box. For LEDs whose context
 * does not write state, the second line also gets an icon trigger that can expand into a
 * searchable glyph grid. Edits write straight into the row view model's properties. Whether the
 * grid is open, the search text and the captured picker element are panel state, shared through
 * IconPickerOpen, ToggleIconPicker, ChooseIcon, SearchIcons, _iconSearch and _iconPickerRoot.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>Shows one state's colour, face and message fields.</summary>
    private RenderFragment StateRows(LedStateRowViewModel row) => __builder =>
    {
        // The fragment reads the panel's L and Vm when it runs, not when it is created, so each
        // render sees the current model. Vm must be an LED view model, or the cast below throws
        // while rendering.
        var words = L;
        // The LED whose states these rows are: its palette and face decide what each row offers.
        var context = (LedComponentViewModel)Vm!;
        // First line of the row holds the state's value and its colour; this div closes right
        // after the colour combo box.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "edit-row");
        __builder.OpenElement(2, "input");
        __builder.AddAttribute(3, "inputmode", "decimal");
        __builder.AddAttribute(4, "placeholder", words["Prop_Value"]);
        __builder.AddAttribute(5, "aria-label", words["Prop_StateValue"]);
        // The box shows Shown(row.ValueText) rather than the raw text, and the binder writes back
        // through Taken, so the displayed and stored forms can differ.
        __builder.AddAttribute(
            6,
            "value",
            BindConverter.FormatValue(Shown(row.ValueText)));
        // Bound to change rather than input, so the row is written when the browser commits the
        // edit, not on each keystroke.
        __builder.AddAttribute(
            7,
            "onchange",
            EventCallback.Factory.CreateBinder<string>(
                this,
                value => row.ValueText = Taken(value),
                Shown(row.ValueText)));
        // Marks value as the attribute this handler updates, so the renderer's diff treats the
        // browser's edited value as current and rewrites it only when the shown model value
        // differs on the next render.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\n                            ");
        __builder
            .OpenComponent<ComboBox<string, string>>(9);
        // Choices are the LED's palette strings, and the identity ValueSelector makes the stored
        // colour the palette string itself, while LedColorName supplies the visible name.
        __builder.AddComponentParameter(
            10,
            "Items",
            context.Colors);
        __builder.AddComponentParameter(
            11,
            "DisplaySelector",
            (string color) => LedColorName(color));
        __builder.AddComponentParameter(
            12,
            "ValueSelector",
            (string color) => color);
        // The cast gives the method group a delegate type, since component parameters are passed
        // as object; LedColors.Css supplies each option's colour for the combo box.
        __builder.AddComponentParameter(
            13,
            "OptionColorVar",
            (Func<string, string>)LedColors.Css);
        // Casting the LocalizedString hands the component a plain string; without it the parameter
        // would receive the LocalizedString object itself.
        __builder.AddComponentParameter(
            14,
            "AriaLabel",
            (string)words["Prop_StateColor"]);
        __builder.AddComponentParameter(
            15,
            "Value",
            row.Color);
        // The callback's receiver is this panel, so the panel re-renders after the colour is
        // written and the new choice shows at once.
        __builder.AddComponentParameter(
            16,
            "ValueChanged",
            EventCallback.Factory.Create<string>(
                this,
                c => row.Color = c));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n                        ");
        // Second line holds the optional message and, for some LEDs, the icon controls; this div
        // stays open until the end of the fragment.
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "edit-row");
        __builder.OpenElement(20, "input");
        __builder.AddAttribute(
            21,
            "placeholder",
            words["Prop_TextOptional"]);
        __builder.AddAttribute(
            22,
            "aria-label",
            words["Prop_StateText"]);
        __builder.AddAttribute(
            23,
            "value",
            row.Text);
        // Unlike the value box, free text goes through S with no display conversion, so
        // what the user types is what the row holds.
        __builder.AddAttribute(
            24,
            "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                e => row.Text = S(e)));
        __builder.CloseElement();
        // An enumerated face has nothing to draw, so it hides both icon
        // controls — a leftover glyph would sit inert beside the state.
        if (!context.WritesState)
        {
            // The open and collapsed forms share the trigger's look but use distinct sequence
            // numbers (25–66 against 67–79), so the renderer treats them as different frames when
            // the row switches.
            if (IconPickerOpen(row))
            {
                __builder.OpenElement(25, "div");
                __builder.AddAttribute(26, "class", "edit-icon-picker");
                // Each render of an open picker stores its root element in the shared
                // _iconPickerRoot field, replacing whatever was there.
                __builder.AddElementReferenceCapture(
                    27,
                    element => _iconPickerRoot = element);
                __builder.OpenElement(28, "button");
                __builder.AddAttribute(29, "type", "button");
                __builder.AddAttribute(30, "class", "icon-grid-trigger");
                __builder.AddAttribute(
                    31,
                    "aria-label",
                    words["Prop_StateIcon"]);
                __builder.AddAttribute(32, "aria-expanded", "true");
                __builder.AddAttribute(
                    33,
                    "title",
                    StateIconTitle(row));
                // Clicking the trigger while open calls the same toggle as the collapsed trigger
                // does.
                __builder.AddAttribute(
                    34,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => ToggleIconPicker(row)));
                // A chosen glyph is drawn; a hand-typed one only has its
                // name to show.
                if (row.Glyph.Length > 0)
                {
                    __builder.OpenElement(35, "span");
                    __builder.AddAttribute(36, "class", "ui-glyph");
                    __builder.AddAttribute(37, "aria-hidden", "true");
                    __builder.AddContent(38, row.Glyph);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(39, "span");
                    __builder.AddContent(40, StateIconLabel(row));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(41, "\n                                        ");
                __builder
                    .OpenElement(42, "label");
                __builder.AddAttribute(43, "class", "edit-field");
                __builder.AddContent(44, words["Prop_IconSearchByNameOrTag"]);
                __builder.AddMarkupContent(45, "\n                                            ");
                // The search box is bound to the panel-wide _iconSearch, not to the row, so the
                // typed filter is shared by whichever row's picker is open; SearchIcons receives
                // each new value.
                __builder
                    .OpenComponent<TextField>(46);
                __builder.AddComponentParameter(
                    47,
                    "Value",
                    _iconSearch);
                __builder.AddComponentParameter(
                    48,
                    "ValueChanged",
                    EventCallback.Factory.Create<string>(
                        this,
                        SearchIcons));
                __builder.AddComponentParameter(
                    49,
                    "Placeholder",
                    (string)words["Prop_PlayStopWarning"]);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(50, "\n                                        ");
                __builder.OpenElement(51, "div");
                __builder.AddAttribute(52, "class", "icon-grid");
                // The first cell clears the icon by passing null to ChooseIcon, and it is marked
                // sel when row.Icon is empty. Otherwise the null suffix leaves the class as
                // "icon-cell " with a trailing space.
                __builder.OpenElement(53, "button");
                __builder.AddAttribute(54, "type", "button");
                __builder.AddAttribute(
                    55,
                    "class",
                    "icon-cell " + (row.Icon.Length == 0
                        ? "sel"
                        : null));
                __builder.AddAttribute(
                    56,
                    "title",
                    words["Prop_NoIcon"]);
                __builder.AddAttribute(
                    57,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => ChooseIcon(row, null)));
                __builder.AddContent(58, "—");
                __builder.CloseElement();
                // One cell per entry in IconChoices: NamesTheMark decides which cell is marked as
                // the row's current icon, and a click hands that entry to ChooseIcon. The sequence
                // numbers repeat on each pass, as loops in a render tree allow.
                foreach (var mark in IconChoices)
                {
                    __builder.OpenElement(59, "button");
                    __builder.AddAttribute(60, "type", "button");
                    __builder.AddAttribute(
                        61,
                        "class",
                        "icon-cell " + (NamesTheMark(row, mark)
                            ? "sel"
                            : null));
                    __builder.AddAttribute(
                        62,
                        "title",
                        mark.Name);
                    __builder.AddAttribute(
                        63,
                        "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(
                            this,
                            () => ChooseIcon(row, mark)));
                    __builder.OpenElement(64, "span");
                    __builder.AddAttribute(65, "class", "glyph");
                    __builder.AddContent(66, mark.Glyph);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Collapsed form: only the trigger renders. It shows the row's glyph when it has
                // one, and otherwise the StateIconLabel text, as the open form does.
                var picked = row.Glyph;
                __builder.OpenElement(67, "button");
                __builder.AddAttribute(68, "type", "button");
                __builder.AddAttribute(69, "class", "icon-grid-trigger");
                __builder.AddAttribute(
                    70,
                    "aria-label",
                    words["Prop_StateIcon"]);
                __builder.AddAttribute(71, "aria-expanded", "false");
                __builder.AddAttribute(
                    72,
                    "title",
                    StateIconTitle(row));
                __builder.AddAttribute(
                    73,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        () => ToggleIconPicker(row)));
                if (picked.Length > 0)
                {
                    __builder.OpenElement(74, "span");
                    __builder.AddAttribute(75, "class", "ui-glyph");
                    __builder.AddAttribute(76, "aria-hidden", "true");
                    __builder.AddContent(77, picked);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(78, "span");
                    __builder.AddContent(79, StateIconLabel(row));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        // Closes the second edit-row div, which was opened before the text box.
        __builder.CloseElement();
    };
}
