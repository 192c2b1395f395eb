/*
 * Edits the text size of a canvas element through its IStatedSizeEditing view model. A combo box
 * picks the size mode, and only when the model reports that a stated size is in use do a points
 * input, a hint and any size notice follow. Every read and write goes straight to Vm, so the
 * component keeps no state of its own and each render shows what the model reports after the last
 * change.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// How big the drawn text is – fit to its plate or stated in points.
/// </summary>
public class EditorStatedSize : ComponentBase
{
    [Parameter, EditorRequired] public IStatedSizeEditing Vm { get; set; } = default!;

    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = default!;

    /// <summary>
    /// The combo box shows each mode through this, so any mode other than Fixed (stated) is labelled as
    /// fitted.
    /// </summary>
    private string SizeModeName(DisplaySizeMode mode) => mode == DisplaySizeMode.Fixed
        ? L[nameof(DashboardStrings.Format_SizeStated)]
        : L[nameof(DashboardStrings.Format_SizeFitted)];

    /// <summary>
    /// Gives the binder below an assignable target. The text goes to Vm exactly as typed, and the
    /// component does no parsing.
    /// </summary>
    private string FontSizeText
    {
        get => Vm.FontSizeText;
        set => Vm.FontSizeText = value;
    }

    /// <summary>
    /// Whether the points field appears on the next render depends on Vm.UsesStatedSize, not on the
    /// chosen mode directly.
    /// </summary>
    private void SetMode(DisplaySizeMode mode) => Vm.SizeMode = mode;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "edit-field");
        builder.AddContent(2, L[nameof(DashboardStrings.Format_TypeSize)].Value);
        builder.AddMarkupContent(3, "\n    ");
        builder.OpenComponent<ComboBox<DisplaySizeMode, DisplaySizeMode>>(4);
        builder.AddComponentParameter(5, "Items", DisplaySizeModes.All);
        builder.AddComponentParameter(6, "DisplaySelector", (Func<DisplaySizeMode, string>)SizeModeName);
        // The items are the modes themselves, so the value selector is the identity function.
        builder.AddComponentParameter(7, "ValueSelector", (Func<DisplaySizeMode, DisplaySizeMode>)(mode => mode));
        builder.AddComponentParameter(8, "AriaLabel", L[nameof(DashboardStrings.Format_TypeSize)].Value);
        builder.AddComponentParameter(9, "Value", Vm.SizeMode);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<DisplaySizeMode>(this, SetMode));
        builder.CloseComponent();
        builder.CloseElement();

        if (Vm.UsesStatedSize)
        {
            builder.OpenElement(11, "label");
            builder.AddAttribute(12, "class", "edit-field");
            builder.AddContent(13, L[nameof(DashboardStrings.Format_Points)].Value);
            builder.AddMarkupContent(14, "\n        ");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "value", BindConverter.FormatValue(FontSizeText));
            // Binds the input the way bind-value would: the text is written back on change, and
            // SetUpdatesAttributeName lets the renderer treat value as updated by that event.
            builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, value => FontSizeText = value!, FontSizeText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n    ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "edit-hint");
            builder.AddContent(21, L[nameof(DashboardStrings.Format_StatedSizeHint)].Value);
            builder.CloseElement();

            // Shown only when the notice is non-empty. role="status" lets assistive technology
            // announce it when it appears.
            if (Vm.SizeNotice is { Length: > 0 } notice)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "edit-hint is-capped");
                builder.AddAttribute(24, "role", "status");
                builder.AddContent(25, notice);
                builder.CloseElement();
            }
        }
    }
}
