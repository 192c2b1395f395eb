/*
 * Renders the editor's display-format picker, then a second picker for the unit the value counts
 * in, shown only while the format is Duration, and then an optional notice. Both pickers are combo
 * boxes over static lists built once from the enums, and Text is offered only when OffersText is
 * set. A choice updates the component's own parameter first and then invokes the matching Changed
 * callback, so a parent can bind Format and DurationUnit two-way.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorScalarFormat : ComponentBase
{
    /// <summary>
    /// Enum.GetValues returns an array, which serves as the read-only list; its order follows the
    /// enum's underlying values.
    /// </summary>
    private static readonly IReadOnlyList<ScalarDisplayFormat> Everything =
        Enum.GetValues<ScalarDisplayFormat>();

    /// <summary>
    /// Built once for the type: every format except Text, used when OffersText is false.
    /// </summary>
    private static readonly IReadOnlyList<ScalarDisplayFormat> Numbers =
        Everything.Where(format => format != ScalarDisplayFormat.Text).ToList();

    private static readonly IReadOnlyList<DurationUnit> Units =
        Enum.GetValues<DurationUnit>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "label");
        __builder.AddAttribute(1, "class", "edit-field");
        __builder.AddContent(2, (string)L["Format_ReadsAs"]);
        __builder.AddMarkupContent(3, "\n    ");
        __builder
            .OpenComponent<ComboBox<ScalarDisplayFormat, ScalarDisplayFormat>>(4);
        __builder.AddComponentParameter(
            5,
            "Items",
            Formats);
        // The cast gives the method group a delegate type, as component parameters are passed as
        // object.
        __builder.AddComponentParameter(
            6,
            "DisplaySelector",
            (Func<ScalarDisplayFormat, string>)FormatName);
        __builder.AddComponentParameter(
            7,
            "ValueSelector",
            (ScalarDisplayFormat format) => format);
        __builder.AddComponentParameter(
            8,
            "Value",
            Format);
        __builder.AddComponentParameter(
            9,
            "ValueChanged",
            EventCallback.Factory.Create<ScalarDisplayFormat>(
                this,
                OnFormatChanged));
        __builder.AddComponentParameter(
            10,
            "AriaLabel",
            (string)L["Format_ReadsAs"]);
        __builder.CloseComponent();
        __builder.CloseElement();
        // OnFormatChanged sets Format before notifying the parent, so picking Duration shows the
        // unit picker on this component's next render even if the parent does not bind Format.
        if (Format == ScalarDisplayFormat.Duration)
        {
            __builder.OpenElement(11, "label");
            __builder.AddAttribute(12, "class", "edit-field");
            __builder.AddContent(13, (string)L["Format_ValueCounts"]);
            __builder.AddMarkupContent(14, "\n        ");
            __builder
                .OpenComponent<ComboBox<DurationUnit, DurationUnit>>(15);
            __builder.AddComponentParameter(
                16,
                "Items",
                Units);
            __builder.AddComponentParameter(
                17,
                "DisplaySelector",
                (Func<DurationUnit, string>)UnitName);
            __builder.AddComponentParameter(
                18,
                "ValueSelector",
                (DurationUnit unit) => unit);
            __builder.AddComponentParameter(
                19,
                "Value",
                DurationUnit);
            __builder.AddComponentParameter(
                20,
                "ValueChanged",
                EventCallback.Factory.Create<DurationUnit>(
                    this,
                    OnDurationUnitChanged));
            __builder.AddComponentParameter(
                21,
                "AriaLabel",
                (string)L["Format_ValueCounts"]);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        // A null or empty Notice renders no hint at all.
        if (!string.IsNullOrEmpty(Notice))
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "edit-hint is-capped");
            __builder.AddAttribute(24, "role", "status");
            __builder.AddContent(25, Notice);
            __builder.CloseElement();
        }
    }

    [Parameter, EditorRequired]
    public ScalarDisplayFormat Format { get; set; }

    [Parameter]
    public EventCallback<ScalarDisplayFormat> FormatChanged { get; set; }

    [Parameter, EditorRequired]
    public DurationUnit DurationUnit { get; set; }

    [Parameter]
    public EventCallback<DurationUnit> DurationUnitChanged { get; set; }

    [Parameter]
    public string? Notice { get; set; }

    [Parameter]
    public bool OffersText { get; set; }

    private IReadOnlyList<ScalarDisplayFormat> Formats =>
        OffersText ? Everything : Numbers;

    /// <summary>
    /// The default arm covers Text and any other value, so an unlisted format is named as text
    /// rather than throwing.
    /// </summary>
    private string FormatName(ScalarDisplayFormat format) => format switch
    {
        ScalarDisplayFormat.Number => L["Format_Number"],
        ScalarDisplayFormat.Percent => L["Format_Percentage"],
        ScalarDisplayFormat.Duration => L["Format_Duration"],
        _ => L["Format_Text"],
    };

    /// <summary>
    /// Seconds shares the default arm, so any unit other than milliseconds or minutes is named as
    /// seconds.
    /// </summary>
    private string UnitName(DurationUnit unit) => unit switch
    {
        DurationUnit.Milliseconds => L["Format_Milliseconds"],
        DurationUnit.Minutes => L["Format_Minutes"],
        _ => L["Format_Seconds"],
    };

    /// <summary>
    /// Storing the choice locally first keeps the combo box showing it at once, and a binding
    /// parent passes the value back down on its next render. With no FormatChanged set, InvokeAsync
    /// returns a completed task.
    /// </summary>
    private Task OnFormatChanged(ScalarDisplayFormat format)
    {
        Format = format;
        return FormatChanged.InvokeAsync(format);
    }

    /// <summary>
    /// Same order as OnFormatChanged: the local unit changes first, then DurationUnitChanged is
    /// invoked.
    /// </summary>
    private Task OnDurationUnitChanged(DurationUnit unit)
    {
        DurationUnit = unit;
        return DurationUnitChanged.InvokeAsync(unit);
    }

    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;
}
