/*
 * Renders a panel that lists each entry of Page.ConnectionTypeRows inside an AssetLibraryShell.
 * Each entry shows its name and key, a preview stroke in its stored colour and width, two colour
 * inputs and a thickness field, plus a reset button when the page allows configuring. No edit is
 * applied here: every change goes to a Page callback, and the new appearance only appears when
 * Page supplies it on a later render. The only local state is _storing, which records the one
 * colour box whose store call is still awaiting.
 */
#pragma warning disable BL0007, BL0005
namespace Lab.Desktop.Web.Components.Logic;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

public class ConnectionTypesPanel : ComponentBase
{
    // The text box and its swatch/picker are two views of one draft. The stored style is only a
    // fallback, so a re-render mid-edit cannot clobber what the user is typing.
    private const string ColorPickerBox = "color-picker";
    private const string ColorHexBox = "color-hex";
    /// <summary>
    /// Null when no store is pending. Otherwise it holds the type key, which box is storing, and
    /// the entered text, with null turned into an empty string. There is a single slot, so it holds
    /// one pending edit at a time.
    /// </summary>
    private (string Type, string Box, string Text)? _storing;

    /// <summary>
    /// Supplies the rows, edit permissions, busy state and every update call this panel makes.
    /// </summary>
    [Parameter, EditorRequired] public Logic Page { get; set; } = null!;
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AssetLibraryShell>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.ConnectionTypes);
        builder.AddComponentParameter(2, "Title", L["ConnectionTypes_Title"].Value);
        builder.AddComponentParameter(3, "Description", L["ConnectionTypes_Description"].Value);
        builder.AddComponentParameter(4, "Busy", Page.AssetCommandBusy);
        builder.AddComponentParameter(5, "ReadOnlyReason", Page.ConnectionTypeEditBlockReason);
        builder.AddAttribute(6, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenElement(7, "span");
            pills.AddAttribute(8, "class", "lg-asset-total");
            // The row count is passed to the localized format, so four rows format the count text
            // with 4.
            pills.AddContent(9, L["ConnectionTypes_FixedCount", Page.ConnectionTypeRows.Count].Value);
            pills.CloseElement();
        }));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenElement(11, "div");
            list.AddAttribute(12, "class", "lg-connection-type-list");
            foreach (var type in Page.ConnectionTypeRows)
            {
                RenderRow(list, type);
            }
            list.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderRow(RenderTreeBuilder row, ConnectionTypeAppearance type)
    {
        var name = Page.ConnectionTypeName(type);

        row.OpenElement(13, "article");
        row.AddAttribute(14, "class", "lg-connection-type-row");
        // Keying by TypeKey makes the renderer match articles to types across renders by key
        // rather than position, so inputs stay with their type if the list order changes.
        row.SetKey(type.TypeKey);

        row.OpenElement(15, "div");
        row.AddAttribute(16, "class", "lg-connection-type-identity");
        row.OpenElement(17, "strong");
        row.AddContent(18, name);
        row.CloseElement();
        row.AddMarkupContent(19, " ");
        row.OpenElement(20, "code");
        row.AddContent(21, type.TypeKey);
        row.CloseElement();
        // The badge appears only for types whose appearance differs from the default, the same
        // condition that enables the reset button.
        if (type.IsOverridden)
        {
            row.OpenElement(22, "span");
            row.AddAttribute(23, "class", "lg-connection-type-custom");
            row.AddContent(24, L["ConnectionTypes_Customized"].Value);
            row.CloseElement();
        }
        row.CloseElement();
        row.AddMarkupContent(25, " ");

        row.OpenElement(26, "svg");
        row.AddAttribute(27, "class", "lg-connection-type-preview");
        row.AddAttribute(28, "viewBox", "0 0 240 40");
        row.AddAttribute(29, "role", "img");
        row.AddAttribute(30, "aria-label", L["ConnectionTypes_PreviewLabel", name].Value);
        row.OpenElement(31, "path");
        // A fixed elbow path in the 240 by 40 viewBox; only its colour and width vary per type.
        row.AddAttribute(32, "d", "M8 28 H78 Q90 28 90 16 V12 H232");
        row.AddAttribute(33, "fill", "none");
        row.AddAttribute(34, "stroke", type.Color);
        row.AddAttribute(35, "stroke-width", Logic.FormatConnectionThickness(type.StrokeWidth));
        row.AddAttribute(36, "stroke-linecap", "round");
        row.AddAttribute(37, "stroke-linejoin", "round");
        // Non-scaling stroke keeps the stroke width in screen units instead of scaling it with the
        // viewBox, so the preview shows the configured thickness.
        row.AddAttribute(38, "vector-effect", "non-scaling-stroke");
        row.CloseElement();
        row.CloseElement();
        row.AddMarkupContent(39, " ");

        row.OpenElement(40, "label");
        row.AddAttribute(41, "class", "ui-field-stack lg-connection-type-color");
        row.OpenElement(42, "span");
        row.AddAttribute(43, "class", "input-label");
        row.AddContent(44, L["ConnectionTypes_ColorLabel"].Value);
        row.CloseElement();
        row.AddMarkupContent(45, " ");
        row.OpenElement(46, "span");
        row.AddAttribute(47, "class", "lg-connection-color-controls");

        // Shows the pending text while this picker's store is in flight, and type.Color otherwise.
        var picker = Shown(type, ColorPickerBox, type.Color);
        row.OpenElement(48, "input");
        row.AddAttribute(49, "type", "color");
        row.AddAttribute(50, "aria-label", L["ConnectionTypes_ColorPickerLabel", name].Value);
        // A false boolean attribute is left out of the markup, so the input is enabled only when
        // Page allows editing.
        row.AddAttribute(51, "disabled", !Page.CanEditConnectionTypes);
        row.AddAttribute(52, "value", BindConverter.FormatValue(picker));
        // The binder converts the change to a string and passes it to StoreAsync, which forwards
        // the type key and text to Page.UpdateConnectionTypeColorAsync.
        row.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this,
            text => StoreAsync(type, ColorPickerBox, text, Page.UpdateConnectionTypeColorAsync), picker));
        // Marks value as the attribute this change event writes, as @bind does, so the renderer
        // keeps the element's value in step with what the user set.
        row.SetUpdatesAttributeName("value");
        row.CloseElement();
        row.AddMarkupContent(54, " ");

        var hex = Shown(type, ColorHexBox, type.Color);
        row.OpenElement(55, "input");
        row.AddAttribute(56, "class", "ui-input mono");
        // Seven characters fit a '#' and six hex digits. The box itself checks nothing else, and
        // its text goes to the same update call as the picker.
        row.AddAttribute(57, "maxlength", "7");
        row.AddAttribute(58, "spellcheck", "false");
        row.AddAttribute(59, "aria-label", L["ConnectionTypes_ColorHexLabel", name].Value);
        row.AddAttribute(60, "disabled", !Page.CanEditConnectionTypes);
        row.AddAttribute(61, "value", BindConverter.FormatValue(hex));
        row.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this,
            text => StoreAsync(type, ColorHexBox, text, Page.UpdateConnectionTypeColorAsync), hex));
        row.SetUpdatesAttributeName("value");
        row.CloseElement();

        row.CloseElement();
        row.CloseElement();
        row.AddMarkupContent(63, " ");

        row.OpenComponent<LabelledField>(64);
        row.AddComponentParameter(65, "Label", L["ConnectionTypes_ThicknessLabel"].Value);
        row.AddComponentParameter(66, "Class", "ui-field-stack lg-connection-type-width");
        row.AddAttribute(67, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<NumberField<double>>(68);
            // Thickness has no draft: the field always shows the stored StrokeWidth, and each
            // change goes straight to Page with the type key.
            field.AddComponentParameter(69, "Value", type.StrokeWidth);
            field.AddComponentParameter(70, "Min", (double?)0.5);
            field.AddComponentParameter(71, "Max", (double?)32d);
            field.AddComponentParameter(72, "Disabled", !Page.CanEditConnectionTypes);
            field.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<double>(this,
                v => Page.UpdateConnectionTypeThicknessAsync(type.TypeKey, v)));
            field.CloseComponent();
        }));
        row.CloseComponent();

        // The reset button exists only with configure permission, and is disabled unless editing
        // is allowed and the type is overridden.
        if (Page.HasLogicConfigure)
        {
            row.OpenElement(74, "button");
            row.AddAttribute(75, "type", "button");
            row.AddAttribute(76, "class", "ui-btn ui-btn-default lg-connection-type-reset");
            row.AddAttribute(77, "disabled", !Page.CanEditConnectionTypes || !type.IsOverridden);
            row.AddAttribute(78, "title", Page.ConnectionTypeResetTooltip(type));
            row.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Page.ResetConnectionTypeAsync(type.TypeKey)));
            row.AddContent(80, L["ConnectionTypes_RestoreDefault"].Value);
            row.CloseElement();
        }

        row.CloseElement();
    }

    /// <summary>
    /// For example, with _storing set to ("pipe", "color-hex", "#12"), the hex box of the pipe row
    /// shows "#12", while its picker and every other row show the stored colour.
    /// </summary>
    private string Shown(ConnectionTypeAppearance type, string box, string stored) =>
        _storing is { Type: var key, Box: var edited, Text: var text } && key == type.TypeKey && edited == box
            ? text
            : stored;

    /// <summary>
    /// Sets the draft before awaiting, so any render during the await shows what was entered. The
    /// finally block clears the draft even when the store throws, and the box then falls back to
    /// the stored colour on the next render.
    /// </summary>
    private async Task StoreAsync(ConnectionTypeAppearance type, string box, string? text, Func<string,string?,Task> store)

    {
        // The draft keeps an empty string for null, while the store callback still receives the
        // original text, which may be null.
        _storing = (type.TypeKey, box, text ?? string.Empty);
        try
        {
            await store(type.TypeKey, text);
        }
        finally
        {
            _storing = null;
        }
    }
}
