/*
 * Hand-builds the render trees for three editors of the properties panel: one for labels, one for
 * frames and one for values. Each editor copies the current view-model values into component
 * parameters or element attributes. User changes flow back through EventCallbacks that write
 * straight into the same view-model. The label editor adds its light and dark colour inputs only
 * when the label has an ink colour, and keys them by InkRevision. The value editor pairs an
 * editable address combobox, fed by Suggest, with a reading of the current address.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The properties panel for the selected component - one editor per component kind,
/// edited live against its view-model.
/// </summary>
public partial class EditorPropertyPanel
{
    /// <summary>
    /// Maximum number of address suggestions the combobox shows; the user filters by typing.
    /// </summary>
    private const int MaxAddressSuggestions = 50;

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match each frame to its counterpart on
    /// the next render. Numbers 78–118 appear only in renders where HasInkColor is true.
    /// </summary>
    private void RenderLabelEditor(RenderTreeBuilder builder, LabelComponentViewModel label)
    {
        builder.OpenComponent<EditorStatedSize>(12);
        // Hands the same label object to the shared size editor, typed as IStatedSizeEditing, so
        // that editor sees only that interface.
        builder.AddComponentParameter(13, "Vm", (IStatedSizeEditing)label);
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\r\n            ");
        // This div wraps both alignment fields in one edit-row and is closed only after the second
        // combobox.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "edit-row");

        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "edit-field");
        builder.AddContent(19, L["Prop_Across"].Value);
        builder.AddMarkupContent(20, "\r\n                    ");
        builder.OpenComponent<ComboBox<LabelHorizontalAlignment, LabelHorizontalAlignment>>(21);
        builder.AddComponentParameter(22, "Items", LabelComponentViewModel.HorizontalAlignments);
        builder.AddComponentParameter(23, "DisplaySelector", new Func<LabelHorizontalAlignment, string>(AcrossName));
        // The items are the enum values themselves, so the identity selector makes the chosen item
        // and the bound Value the same value.
        builder.AddComponentParameter(24, "ValueSelector", new Func<LabelHorizontalAlignment, LabelHorizontalAlignment>(a => a));
        builder.AddComponentParameter(25, "AriaLabel", L["Prop_Across"].Value);
        builder.AddComponentParameter(26, "Value", label.HorizontalAlignment);
        // The callback has this panel as its receiver, so the panel is notified after each handler
        // runs. The handler assigns the choice directly to the view-model, with no further check.
        builder.AddComponentParameter(27, "ValueChanged",
            EventCallback.Factory.Create<LabelHorizontalAlignment>(this, a => label.HorizontalAlignment = a));
        // Each option in the list gets a small mark drawn by AcrossMark. See ChoiceMarkOf below.
        builder.AddAttribute(28, "OptionMark", new RenderFragment<LabelHorizontalAlignment>(AcrossMark));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n                ");

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "edit-field");
        builder.AddContent(34, L["Prop_Down"].Value);
        builder.AddMarkupContent(35, "\r\n                    ");
        builder.OpenComponent<ComboBox<LabelVerticalAlignment, LabelVerticalAlignment>>(36);
        builder.AddComponentParameter(37, "Items", LabelComponentViewModel.VerticalAlignments);
        builder.AddComponentParameter(38, "DisplaySelector", new Func<LabelVerticalAlignment, string>(DownName));
        builder.AddComponentParameter(39, "ValueSelector", new Func<LabelVerticalAlignment, LabelVerticalAlignment>(a => a));
        builder.AddComponentParameter(40, "AriaLabel", L["Prop_Down"].Value);
        builder.AddComponentParameter(41, "Value", label.VerticalAlignment);
        builder.AddComponentParameter(42, "ValueChanged",
            EventCallback.Factory.Create<LabelVerticalAlignment>(this, a => label.VerticalAlignment = a));
        builder.AddAttribute(43, "OptionMark", new RenderFragment<LabelVerticalAlignment>(DownMark));
        builder.CloseComponent();
        builder.CloseElement();
        // Closes the edit-row div that was opened before the horizontal alignment field.
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n            ");

        builder.OpenElement(47, "label");
        builder.AddAttribute(48, "class", "edit-field edit-toggle");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "type", "checkbox");
        builder.AddAttribute(51, "checked", label.Bold);
        // Anything that is not a bool, including null, sets Bold to false. Only a checked box,
        // whose value arrives as true, turns it on.
        builder.AddAttribute(52, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => label.Bold = e.Value is bool b && b));
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n                ");
        builder.OpenElement(54, "span");
        builder.AddContent(55, L["Prop_Bold"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n            ");

        builder.OpenElement(57, "label");
        builder.AddAttribute(58, "class", "edit-field edit-toggle");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "type", "checkbox");
        builder.AddAttribute(61, "checked", label.Italic);
        // Same pattern as Bold: a non-bool change value clears Italic.
        builder.AddAttribute(62, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => label.Italic = e.Value is bool b && b));
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n                ");
        builder.OpenElement(64, "span");
        builder.AddContent(65, L["Prop_Italic"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n            ");

        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "edit-field");
        builder.AddContent(69, L["Prop_Ink"].Value);
        builder.AddMarkupContent(70, "\r\n                ");
        builder.OpenComponent<ComboBox<LabelInkSource, LabelInkSource>>(71);
        builder.AddComponentParameter(72, "Items", LabelComponentViewModel.InkSources);
        // The text of each option comes from LabelInkSourceName. The value stays the
        // LabelInkSource itself, so choosing an option sets InkSource directly.
        builder.AddComponentParameter(73, "DisplaySelector", new Func<LabelInkSource, string>(LabelInkSourceName));
        builder.AddComponentParameter(74, "ValueSelector", new Func<LabelInkSource, LabelInkSource>(s => s));
        builder.AddComponentParameter(75, "AriaLabel", L["Prop_Ink"].Value);
        builder.AddComponentParameter(76, "Value", label.InkSource);
        builder.AddComponentParameter(77, "ValueChanged",
            EventCallback.Factory.Create<LabelInkSource>(this, source => label.InkSource = source));
        builder.CloseComponent();
        builder.CloseElement();

        // The colour pair exists only while HasInkColor is true. Otherwise no colour inputs are
        // emitted at all, and ColorLight and ColorDark go unshown.
        if (label.HasInkColor)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "edit-color-pair");
            // Keying on InkRevision makes the diff treat the pair as a new element whenever the
            // revision changes. The swatches and hex boxes are then rebuilt from the current
            // colours instead of patched in place.
            builder.SetKey(label.InkRevision);

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "edit-color-row");
            builder.OpenElement(82, "span");
            builder.AddContent(83, L["Prop_Light"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n                        ");
            builder.OpenElement(85, "input");
            builder.AddAttribute(86, "type", "color");
            builder.AddAttribute(87, "class", "edit-color-swatch");
            // The swatch and the hex box below both read ColorLight. Both write it through the
            // same S(e) handler, so an edit in either one updates the other on the next render.
            builder.AddAttribute(88, "value", label.ColorLight);
            builder.AddAttribute(89, "aria-label", L["Prop_TextColorLightTheme"].Value);
            builder.AddAttribute(90, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => label.ColorLight = S(e)));
            builder.CloseElement();
            builder.AddMarkupContent(91, "\r\n                        ");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "class", "edit-color-hex mono");
            // Caps the hex box at seven characters, for example "#1a2b3c": one hash followed by
            // six hex digits.
            builder.AddAttribute(94, "maxlength", "7");
            builder.AddAttribute(95, "spellcheck", "false");
            builder.AddAttribute(96, "value", label.ColorLight);
            builder.AddAttribute(97, "aria-label", L["Prop_TextColorHexLightTheme"].Value);
            builder.AddAttribute(98, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => label.ColorLight = S(e)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n                    ");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "edit-color-row");
            builder.OpenElement(102, "span");
            builder.AddContent(103, L["Prop_Dark"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n                        ");
            builder.OpenElement(105, "input");
            builder.AddAttribute(106, "type", "color");
            builder.AddAttribute(107, "class", "edit-color-swatch");
            // Mirrors the light row, bound to ColorDark instead.
            builder.AddAttribute(108, "value", label.ColorDark);
            builder.AddAttribute(109, "aria-label", L["Prop_TextColorDarkTheme"].Value);
            builder.AddAttribute(110, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => label.ColorDark = S(e)));
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                        ");
            builder.OpenElement(112, "input");
            builder.AddAttribute(113, "class", "edit-color-hex mono");
            builder.AddAttribute(114, "maxlength", "7");
            builder.AddAttribute(115, "spellcheck", "false");
            builder.AddAttribute(116, "value", label.ColorDark);
            builder.AddAttribute(117, "aria-label", L["Prop_TextColorHexDarkTheme"].Value);
            builder.AddAttribute(118, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => label.ColorDark = S(e)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Frame editing is a single text field for the title. Each ValueChanged from the TextField
    /// assigns the new text to frame.Title.
    /// </summary>
    private void RenderFrameEditor(RenderTreeBuilder builder, FrameComponentViewModel frame)
    {
        builder.OpenElement(122, "label");
        builder.AddAttribute(123, "class", "edit-field");
        builder.AddContent(124, L["Prop_BorderTitle"].Value);
        builder.OpenComponent<TextField>(125);
        builder.AddComponentParameter(126, "Value", frame.Title);
        builder.AddComponentParameter(127, "ValueChanged",
            EventCallback.Factory.Create<string>(this, text => frame.Title = text));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits an address combobox followed by an EditorAddressReading. Both read value.Address on
    /// every render.
    /// </summary>
    private void RenderValueEditor(RenderTreeBuilder builder, ValueComponentViewModel value)
    {
        builder.OpenElement(131, "label");
        builder.AddAttribute(132, "class", "edit-field");
        builder.AddContent(133, L["Prop_Address"].Value);
        builder.AddMarkupContent(134, "\r\n                ");
        builder.OpenComponent<ComboBox<AddressSuggestion, string>>(135);
        // Suggest is called on every render with a null ApplicationDataType? argument, and its
        // result becomes the option list.
        builder.AddComponentParameter(136, "Items", Suggest(default(ApplicationDataType?)));
        // Editable is set to true, and ValueSelector returns the address string. As a result,
        // Value and ValueChanged carry plain address text rather than an AddressSuggestion.
        builder.AddComponentParameter(137, "Editable", true);
        builder.AddComponentParameter(138, "DisplaySelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
        builder.AddComponentParameter(139, "ValueSelector", new Func<AddressSuggestion, string>(suggestion => suggestion.Address));
        // Each option shows the suggestion's Glyph, with its TypeName as the tooltip.
        builder.AddComponentParameter(140, "OptionGlyph", new Func<AddressSuggestion, string>(suggestion => suggestion.Glyph));
        builder.AddComponentParameter(141, "OptionTooltip", new Func<AddressSuggestion, string>(suggestion => suggestion.TypeName));
        // Passes the cap of 50 suggestions defined by MaxAddressSuggestions.
        builder.AddComponentParameter(142, "MaxOptions", MaxAddressSuggestions);
        builder.AddComponentParameter(143, "AriaLabel", L["Prop_Address"].Value);
        builder.AddComponentParameter(144, "Value", value.Address);
        // The new address text is assigned to value.Address as it is.
        builder.AddComponentParameter(145, "ValueChanged",
            EventCallback.Factory.Create<string>(this, a => value.Address = a));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(146, "\r\n            ");
        // The reading receives the same Address as the combobox. Once a change re-renders the
        // panel, it shows the newly entered address.
        builder.OpenComponent<EditorAddressReading>(147);
        builder.AddComponentParameter(148, "Address", value.Address);
        builder.CloseComponent();
    }

    /// <summary>The small mark of a horizontal alignment choice.</summary>
    private static RenderFragment AcrossMark(LabelHorizontalAlignment alignment) => ChoiceMarkOf(alignment);

    /// <summary>The small mark of a vertical alignment choice.</summary>
    private static RenderFragment DownMark(LabelVerticalAlignment alignment) => ChoiceMarkOf(alignment);

    /// <summary>
    /// Boxes the option as object, so both alignment enums share one ChoiceMark component. Sequence
    /// numbers start again at 0 because the returned lambda builds its own fragment with the
    /// builder it is given.
    /// </summary>
    private static RenderFragment ChoiceMarkOf(object option) => mark =>
    {
        mark.OpenComponent<Lab.Desktop.Web.Components.Shared.DataDisplay.ChoiceMark>(0);
        mark.AddComponentParameter(1, "Option", option);
        mark.CloseComponent();
    };
}
