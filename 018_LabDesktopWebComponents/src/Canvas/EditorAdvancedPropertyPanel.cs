/*
 * Shows a collapsed "advanced" property section for KPI and icon view models, and nothing for any
 * other kind. The KPI branch binds two text inputs to the window and sample-interval text and adds
 * a status notice when one is set. The icon branch edits the glyph through a TextField. The panel
 * also subscribes to the view model's PropertyChanged so a changed frame notice redraws it. It
 * moves that subscription when a different view model instance arrives and drops it on dispose.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Canvas;

public class EditorAdvancedPropertyPanel : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
{
    /// <summary>
    /// This is the instance the handler is attached to. It is kept so the handler can later be
    /// removed from that same object.
    /// </summary>
    private ComponentViewModel? _watched;

    [Parameter, EditorRequired]
    public ComponentViewModel Vm { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Web.Resources.DashboardStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Any other view model type matches no case, so the panel renders nothing.
        switch (Vm)
        {
            case KpiComponentViewModel kpi:
                __builder.OpenComponent<EditorPropertySection>(0);
                __builder.AddComponentParameter(1, "Title", L["Advanced_Section"].Value);
                __builder.AddComponentParameter(2, "InitiallyOpen", false);
                __builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => BuildKpiContent(content, kpi)));
                __builder.CloseComponent();
                break;
            case IconComponentViewModel icon:
                __builder.OpenComponent<EditorPropertySection>(23);
                __builder.AddComponentParameter(24, "Title", L["Advanced_Section"].Value);
                __builder.AddComponentParameter(25, "InitiallyOpen", false);
                __builder.AddAttribute(26, "ChildContent", (RenderFragment)(content => BuildIconContent(content, icon)));
                __builder.CloseComponent();
                break;
        }
    }

    private void BuildKpiContent(RenderTreeBuilder builder, KpiComponentViewModel kpi)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "edit-row");

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "edit-field");
        builder.AddContent(8, L["Prop_WindowS"].Value);
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "value", BindConverter.FormatValue(kpi.WindowSecondsText));
        // The binder writes the text back to the view model on change, which fires when the input
        // commits, not on every keystroke. Marking "value" as updated by this event keeps the
        // renderer's copy in step with the browser.
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, value => kpi.WindowSecondsText = value, kpi.WindowSecondsText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\r\n                ");

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "edit-field");
        builder.AddContent(15, L["Prop_SampleEveryMs"].Value);
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "value", BindConverter.FormatValue(kpi.SampleIntervalText));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value => kpi.SampleIntervalText = value, kpi.SampleIntervalText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The notice appears only while the view model says it has one. The status role lets
        // assistive tools announce it.
        if (kpi.HasFrameNotice)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "edit-hint is-capped");
            builder.AddAttribute(21, "role", "status");
            builder.AddContent(22, kpi.FrameNotice);
            builder.CloseElement();
        }
    }

    private void BuildIconContent(RenderTreeBuilder builder, IconComponentViewModel icon)
    {
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "edit-field");
        builder.AddContent(29, L["Advanced_GlyphCode"].Value);
        builder.OpenComponent<TextField>(30);
        builder.AddComponentParameter(31, "Value", icon.Glyph);
        // The callback has this panel as its receiver, so the panel re-renders after each glyph
        // edit.
        builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, text => icon.Glyph = text));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Only a new instance rewires the handler. The same instance passed again keeps its
        // subscription, so handlers are never doubled.
        if (!ReferenceEquals(_watched, Vm))
        {
            Watch(Vm);
        }
    }

    private void Watch(ComponentViewModel? vm)
    {
        // The old instance is detached before the new one is attached. Passing null only detaches.
        if (_watched is not null)
        {
            _watched.PropertyChanged -= OnComponentChanged;
        }

        _watched = vm;
        if (_watched is not null)
        {
            _watched.PropertyChanged += OnComponentChanged;
        }
    }

    private void OnComponentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised outside the renderer's context, so the redraw goes through
        // InvokeAsync. The returned task is not awaited.
        if (Redraws(e.PropertyName))
        {
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Only a frame notice change needs a redraw from here, since edits made in the inputs already
    /// re-render through their event handlers.
    /// </summary>
    internal static bool Redraws(string? property) => property == nameof(KpiComponentViewModel.FrameNotice);

    /// <summary>
    /// Detaching on dispose stops the view model from calling into a panel that is gone.
    /// </summary>
    public void Dispose() => Watch(null);
}
