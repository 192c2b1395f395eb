/*
 * Edits the display-size settings held by an IDisplaySizeEditing view model. It renders a digits
 * or characters text box, a size-mode combo box, one hint, and a points box only while
 * Vm.UsesStatedSize is true. Every input writes straight into Vm through wrapper properties or
 * SetMode; the component keeps no state of its own, so each render reads current values from Vm.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

// =====================================================================================================
// 표 보여법 칸이다. 크기 방식을 안내 문구와 함께 고르고, 지정 방식일 때만 글씨 크기를 받는다.
// ====================================================================================================
public class EditorDisplaySize : ComponentBase
{
    /// <summary>
    /// All reads and writes go through this object; it must be set before the first render because
    /// nothing here checks it for null.
    /// </summary>
    [Parameter, EditorRequired]
    public IDisplaySizeEditing Vm { get; set; } = null!;

    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// Only switches wording for the first field's label and hint; the bound value is DigitsText in
    /// both cases.
    /// </summary>
    [Parameter]
    public bool CountsCharacters { get; set; }

    /// <summary>
    /// Every mode other than Fixed (stated) is shown with the fitted wording, so a new mode added later
    /// falls back to that label until it gets its own.
    /// </summary>
    private string SizeModeName(DisplaySizeMode mode) =>
        mode == DisplaySizeMode.Fixed ? L["Format_SizeStated"] : L["Format_SizeFitted"];

    /// <summary>
    /// The entered text is handed to Vm unparsed; turning it into a number, and rejecting bad text,
    /// is left to Vm.
    /// </summary>
    private string DigitsText { get => Vm.DigitsText; set => Vm.DigitsText = value; }

    private string FontSizeText { get => Vm.FontSizeText; set => Vm.FontSizeText = value; }

    /// <summary>
    /// Only sets Vm.SizeMode; whether the points field appears on the next render depends on
    /// Vm.UsesStatedSize, which is read separately.
    /// </summary>
    private void SetMode(DisplaySizeMode mode) => Vm.SizeMode = mode;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        #pragma warning disable 219, 1998
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "edit-row");
        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "class", "edit-field");
        __builder.AddContent(4, (string)(CountsCharacters ? L["Format_Characters"] : L["Format_Digits"]));
        __builder.AddMarkupContent(5, "\r\n        ");
        __builder.OpenElement(6, "input");
        // Vm.Digits shows as a placeholder, so an empty box still displays that value.
        __builder.AddAttribute(7, "placeholder", (object)(Vm.Digits));
        __builder.AddAttribute(8, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(DigitsText));
        // Fires on change (commit or blur), not on each keystroke; the binder receives the new
        // string and assigns it through DigitsText into Vm.
        __builder.AddAttribute(9, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => DigitsText = __value, DigitsText));
        // Marks value as the attribute this onchange updates, so the renderer keeps the browser's
        // typed text and the component's value in step.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n    ");
        __builder.OpenElement(11, "label");
        __builder.AddAttribute(12, "class", "edit-field");
        __builder.AddContent(13, (string)(L["Format_TypeSize"]));
        __builder.AddMarkupContent(14, "\r\n        ");
        __builder.OpenComponent<global::Lab.Desktop.Web.Components.Shared.Inputs.ComboBox<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>>(15);
        // The list is DisplaySizeModes.All, the identity ValueSelector makes each mode its own
        // value, and SizeModeName supplies the label.
        __builder.AddComponentParameter(16, "Items", (object)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>>(((global::System.Collections.Generic.IReadOnlyList<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>)(global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeModes.All)))));
        __builder.AddComponentParameter(17, "DisplaySelector", (object)((Func<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode, string>)(SizeModeName)));
        __builder.AddComponentParameter(18, "ValueSelector", (object)((Func<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode, global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>)((mode) => mode)));
        __builder.AddComponentParameter(19, "Value", (object)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>(((global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode)(Vm.SizeMode)))));
        // The selection goes to SetMode, so choosing a mode writes to Vm at once with no local
        // copy.
        __builder.AddComponentParameter(20, "ValueChanged", (object)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplaySizeMode>(this, SetMode))));
        __builder.AddComponentParameter(21, "AriaLabel", (object)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)(L["Format_TypeSize"]))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        // Exactly one of the two hints always shows, matching the wording picked for the first
        // field.
        if (CountsCharacters)
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "edit-hint");
            __builder.AddContent(24, (string)(L["Format_CharactersHint"]));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "edit-hint");
            __builder.AddContent(27, (string)(L["Format_DigitsHint"]));
            __builder.CloseElement();
        }
        // The points box is left out of the tree entirely when the stated size is not in use; any
        // text already in Vm.FontSizeText is left as it is.
        if (Vm.UsesStatedSize)
        {
            __builder.OpenElement(28, "label");
            __builder.AddAttribute(29, "class", "edit-field");
            __builder.AddContent(30, (string)(L["Format_Points"]));
            __builder.AddMarkupContent(31, "\r\n        ");
            __builder.OpenElement(32, "input");
            __builder.AddAttribute(33, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(FontSizeText));
            // Same change-on-commit binding as the digits box, writing through FontSizeText into
            // Vm.
            __builder.AddAttribute(34, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => FontSizeText = __value, FontSizeText));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n    ");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "edit-hint");
            __builder.AddContent(38, (string)(L["Format_StatedOnScreenHint"]));
            __builder.CloseElement();
        }
    }
}
