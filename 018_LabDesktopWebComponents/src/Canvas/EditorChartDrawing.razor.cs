/*
 * Edits a ChartDrawing settings record owned by the parent. Every control builds a changed copy of
 * Value and passes it to Write, which raises ValueChanged only when the copy differs, so the
 * parent holds the state and sends the new Value back in. The two number inputs are backed by text
 * buffers that OnParametersSet refills from Value, and their text is checked with
 * NumericField.TryTake against fixed bounds before anything is written. A notice from those checks
 * and an optional load estimate appear as hints at the end of the section. The render tree is
 * built by hand with fixed sequence numbers, and each helper reserves a fixed span after the base
 * number it is given.
 */
using System.Globalization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public sealed class EditorChartDrawing : ComponentBase
{
    /// <summary>
    /// Supplies this section's labels, hints and notice messages.
    /// </summary>
    [Inject] internal IStringLocalizer<DashboardStrings> L { get; set; } = default!;
    /// <summary>
    /// Supplies the display names and tooltips for the preset and sampling mode choices, read
    /// through ChartDrawingPresets and ChartSamplingModes.
    /// </summary>
    [Inject] internal IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Words { get; set; } = default!;

    [Parameter, EditorRequired] public ChartDrawing Value { get; set; } = ChartDrawing.Default;
    [Parameter] public EventCallback<ChartDrawing> ValueChanged { get; set; }
    /// <summary>
    /// When null, neither the estimate summary nor its warning is rendered.
    /// </summary>
    [Parameter] public ChartLoadEstimate? Estimate { get; set; }

    /// <summary>
    /// Text shown in the two number inputs, kept separately from Value so the inputs are bound to
    /// strings rather than ints.
    /// </summary>
    private string _threshold = string.Empty;
    private string _markers = string.Empty;
    /// <summary>
    /// Stays in place across later renders until a preset is applied or a number input is handled
    /// again; the toggles and the sampling mode never clear it.
    /// </summary>
    private string? _notice;

    internal string? Notice => _notice;

    /// <summary>
    /// Runs on every parameter update, so the parent's new Value replaces whatever text the inputs
    /// held. Invariant culture keeps the number format the same whatever the user's locale is.
    /// </summary>
    protected override void OnParametersSet()
    {
        _threshold = Value.SamplingThreshold.ToString(CultureInfo.InvariantCulture);
        _markers = Value.MarkerThreshold.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The fixed last entry has no preset — returning null leaves the bar
    /// exactly as it was.
    /// </summary>
    private Task OnPresetChanged(ChartDrawingPreset preset)
    {
        // A null result is a no-op: nothing is written and any current notice is kept.
        ChartDrawing? settings = ChartDrawingPresets.Settings(preset);
        if (settings is null) { return Task.CompletedTask; }

        _notice = null;
        return Write(settings);
    }

    internal Task OnThresholdChanged(string? text)
    {
        // Accepts 100 to 100000. When TryTake returns false, the method returns before touching
        // the notice or writing.
        if (!NumericField.TryTake(text,
                100,
                100000,
                out int taken, out bool wasTaken)) { return Task.CompletedTask; }

        // The message is filled with the lower bound, the upper bound and the taken value, in that
        // order. When wasTaken is false, the notice is cleared instead.
        _notice = wasTaken ? L["Drawing_SamplingTaken",
            NumericField.Write(100),
            NumericField.Write(100000),
            NumericField.Write(taken)].Value : null;
        return Write(Value.WithSamplingThreshold(taken));
    }

    internal Task OnMarkerThresholdChanged(string? text)
    {
        // Same flow as the sampling threshold, but the bounds are 0 to 5000.
        if (!NumericField.TryTake(text,
                0,
                5000,
                out int taken, out bool wasTaken)) { return Task.CompletedTask; }

        _notice = wasTaken ? L["Drawing_MarkersTaken",
            NumericField.Write(0),
            NumericField.Write(5000),
            NumericField.Write(taken)].Value : null;
        return Write(Value.WithMarkerThreshold(taken));
    }

    /// <summary>
    /// Any event value other than a boxed true, including null, is read as false.
    /// </summary>
    private Task OnDrawOutOfViewChanged(ChangeEventArgs e) =>
        Write(Value with { DrawOutOfView = e.Value is true });

    private Task OnAnimateChanged(ChangeEventArgs e) =>
        Write(Value with { Animate = e.Value is true });

    private Task OnShowStateIndicatorChanged(ChangeEventArgs e) =>
        Write(Value with { ShowStateIndicator = e.Value is true });

    /// <summary>
    /// Writes back only a change.
    /// </summary>
    private Task Write(ChartDrawing drawing) =>
        drawing == Value ? Task.CompletedTask : ValueChanged.InvokeAsync(drawing);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 2 belong to this wrapper. The section content continues from 3, so
        // the two ranges never collide in diffing.
        builder.OpenComponent<EditorPropertySection>(0);
        builder.AddComponentParameter(1, "Title", L["Drawing_Section"].Value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildSection);
        builder.CloseComponent();
    }

    private void BuildSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "edit-hint");
        builder.AddContent(5, L["Drawing_Hint"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");

        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "edit-field");
        builder.AddContent(9, L["Drawing_Preset"].Value);
        builder.AddMarkupContent(10, "\r\n        ");
        // Both type arguments are the preset enum, so ValueSelector is the identity.
        builder.OpenComponent<ComboBox<ChartDrawingPreset, ChartDrawingPreset>>(11);
        builder.AddComponentParameter(12, "Items", ChartDrawingPresets.Ordered);
        builder.AddComponentParameter(13, "DisplaySelector", new Func<ChartDrawingPreset, string>(p => ChartDrawingPresets.Name(p, Words)));
        builder.AddComponentParameter(14, "ValueSelector", new Func<ChartDrawingPreset, ChartDrawingPreset>(p => p));
        builder.AddComponentParameter(15, "OptionTooltip", new Func<ChartDrawingPreset, string>(p => ChartDrawingPresets.Detail(p, Words)));
        // Custom appears in the list but cannot be picked.
        builder.AddComponentParameter(16, "OptionDisabled", new Func<ChartDrawingPreset, bool>(p => p == ChartDrawingPreset.Custom));
        builder.AddComponentParameter(17, "Value", Value.Preset);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<ChartDrawingPreset>(this, OnPresetChanged));
        builder.AddComponentParameter(19, "AriaLabel", L["Drawing_PresetLabel"].Value);
        // AddChoiceMark uses 21 and 22, which is why the next literal sequence is 23.
        builder.AddAttribute(20, "OptionMark", (RenderFragment<ChartDrawingPreset>)(option => mark => AddChoiceMark(mark, 21, option)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n    ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "edit-row");
        builder.OpenElement(26, "label");
        builder.AddAttribute(27, "class", "edit-field");
        builder.AddContent(28, L["Drawing_EverySampleUpTo"].Value);
        builder.AddMarkupContent(29, "\r\n            ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "aria-label", L["Drawing_EverySampleUpTo"].Value);
        // The binder hands the raw input text to OnThresholdChanged. SetUpdatesAttributeName tells
        // Blazor that this handler updates the value attribute, so diffing keeps the DOM value in
        // step with the rendered buffer.
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_threshold));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, OnThresholdChanged, _threshold));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n        ");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "edit-field");
        builder.AddContent(37, L["Drawing_AboveItKeep"].Value);
        builder.AddMarkupContent(38, "\r\n            ");
        builder.OpenComponent<ComboBox<ChartSamplingMode, ChartSamplingMode>>(39);
        builder.AddComponentParameter(40, "Items", ChartSamplingModes.Ordered);
        builder.AddComponentParameter(41, "DisplaySelector", new Func<ChartSamplingMode, string>(m => ChartSamplingModes.Name(m, Words)));
        builder.AddComponentParameter(42, "ValueSelector", new Func<ChartSamplingMode, ChartSamplingMode>(m => m));
        builder.AddComponentParameter(43, "OptionTooltip", new Func<ChartSamplingMode, string>(m => ChartSamplingModes.Detail(m, Words)));
        builder.AddComponentParameter(44, "Value", Value.Sampling);
        // Unlike the number inputs, a mode choice leaves the notice as it is.
        builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<ChartSamplingMode>(this, m => Write(Value with { Sampling = m })));
        builder.AddComponentParameter(46, "AriaLabel", L["Drawing_AboveItKeep"].Value);
        builder.AddAttribute(47, "OptionMark", (RenderFragment<ChartSamplingMode>)(option => mark => AddChoiceMark(mark, 48, option)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n    ");

        builder.OpenElement(51, "label");
        builder.AddAttribute(52, "class", "edit-field");
        builder.AddContent(53, L["Drawing_MarkersUpTo"].Value);
        builder.AddMarkupContent(54, "\r\n        ");
        builder.OpenElement(55, "input");
        // The placeholder is only visible while the input is empty.
        builder.AddAttribute(56, "placeholder", L["Drawing_MarkersNever"].Value);
        builder.AddAttribute(57, "aria-label", L["Drawing_MarkersUpTo"].Value);
        builder.AddAttribute(58, "value", BindConverter.FormatValue(_markers));
        builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, OnMarkerThresholdChanged, _markers));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(60, "\r\n    ");
        // Each toggle takes ten sequence numbers, so this one uses 61 to 70 and the next literal
        // is 71. Likewise 72 to 81 and 83 to 92 are taken, and 93 comes next.
        AddToggle(builder, 61, Value.DrawOutOfView, L["Drawing_DrawOutOfViewLabel"].Value, OnDrawOutOfViewChanged);
        builder.AddMarkupContent(71, "\r\n    ");
        AddToggle(builder, 72, Value.Animate, L["Drawing_AnimateLabel"].Value, OnAnimateChanged);
        builder.AddMarkupContent(82, "\r\n    ");
        AddToggle(builder, 83, Value.ShowStateIndicator, L["Drawing_ShowModeLabel"].Value, OnShowStateIndicatorChanged);

        if (Estimate is { } estimate)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "edit-hint");
            builder.AddContent(95, estimate.Summary);
            builder.CloseElement();

            if (estimate.Warning is { } warning)
            {
                // Uses 96 to 99, which leaves 100 free for the notice below.
                AddCappedHint(builder, 96, warning);
            }
        }

        if (Notice is { } notice)
        {
            // Uses 100 to 103 and is rendered after the estimate hints.
            AddCappedHint(builder, 100, notice);
        }
    }

    /// <summary>
    /// Renders a checkbox followed by a visible span that repeats the label. Callers must leave
    /// sequence through sequence + 9 unused.
    /// </summary>
    private void AddToggle(RenderTreeBuilder builder, int sequence, bool isChecked, string label, Func<ChangeEventArgs, Task> onChange)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "edit-field edit-toggle");
        builder.OpenElement(sequence + 2, "input");
        builder.AddAttribute(sequence + 3, "type", "checkbox");
        builder.AddAttribute(sequence + 4, "checked", isChecked);
        builder.AddAttribute(sequence + 5, "aria-label", label);
        // The callback is bound to this component, so Blazor re-renders it after the handler
        // completes.
        builder.AddAttribute(sequence + 6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 7, "\r\n        ");
        builder.OpenElement(sequence + 8, "span");
        builder.AddContent(sequence + 9, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Takes sequence through sequence + 3. The status role makes assistive technology announce the
    /// text when it appears.
    /// </summary>
    private static void AddCappedHint(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "edit-hint is-capped");
        builder.AddAttribute(sequence + 2, "role", "status");
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Takes sequence and sequence + 1. The option is passed as an object, so both combo boxes can
    /// share this helper.
    /// </summary>
    private static void AddChoiceMark(RenderTreeBuilder builder, int sequence, object option)
    {
        builder.OpenComponent<ChoiceMark>(sequence);
        builder.AddComponentParameter(sequence + 1, "Option", option);
        builder.CloseComponent();
    }
}
