/*
 * Renders the "Used by" card for the item being edited, reading everything from the page: the
 * `UsedBy` rows, the `UsedByFailed` and `UsedByLoading` flags, and `RetryUsedByAsync` for the
 * retry button. Each render picks exactly one body in a fixed order: rows if any exist, else the
 * failure banner, else the loading line, else the empty line. The `ForAction` and `ForAlarm` flags
 * only change wording. Each wording is a localized key looked up on every render, and the three
 * wording properties share the same precedence.
 */
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The shared "Used by" card for a variable / alarm / action editor: what refers to the item
/// being edited, listed by kind, location and name.
///
/// It reads liveness off the page (<see cref="Pages.Logic.UsedBy"/>), so the card shows the list,
/// a failure banner with a retry, a loading line, or an empty line. The list itself is the shared
/// <c>&lt;DataGrid&gt;</c>, compact, not virtualized, and capped at 200px high.
/// </summary>
public class LogicUsedByCard : ComponentBase
{
    /// <summary>
    /// Every visible text comes from `LogicStrings` keys through this localizer, including column
    /// headers and kind names.
    /// </summary>
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>The page whose Used-by set this card shows.</summary>
    [Parameter, EditorRequired] public Pages.Logic Page { get; set; } = null!;

    /// <summary>The alarm editor: picks the alarm wording of the description, empty and failure texts.</summary>
    [Parameter] public bool ForAlarm { get; set; }

    /// <summary>The action editor: picks the action wording of the description, empty and failure texts.</summary>
    [Parameter] public bool ForAction { get; set; }

    /// <summary>
    /// `ForAction` is tested first, so if both flags are set the action wording wins. With neither
    /// flag set, the variable wording is used.
    /// </summary>
    private string Sub => ForAction ? L["UsedBy_SubAction"]
        : ForAlarm ? L["UsedBy_SubAlarm"]
        : L["UsedBy_SubVariable"];

    private string None => ForAction ? L["UsedBy_NoneAction"]
        : ForAlarm ? L["UsedBy_NoneAlarm"]
        : L["UsedBy_NoneVariable"];

    private string FailedCopy => ForAction ? L["UsedBy_FailedCopyAction"]
        : ForAlarm ? L["UsedBy_FailedCopyAlarm"]
        : L["UsedBy_FailedCopyVariable"];

    /// <summary>
    /// The card's whole body is handed to `Card` as its `ChildContent` fragment, so the state
    /// checks run each time that fragment renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each branch uses its own constant sequence numbers, so Blazor's diff can tell the grid,
    /// banner and text lines apart when the state switches between them.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "eyebrow");
        builder.AddContent(4, (string)L["UsedBy_Heading"]);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "field-description lg-hint");
        builder.AddContent(8, Sub);
        builder.CloseElement();

        // Rows are checked before the flags. If `UsedBy` still holds rows while `UsedByFailed` or
        // `UsedByLoading` is true, the rows are shown and the banner or loading line is not.
        if (Page.UsedBy.Count > 0)
        {
            builder.OpenComponent<DataGrid<LogicUsage>>(9);
            builder.AddComponentParameter(10, "Items", Page.UsedBy);
            builder.AddComponentParameter(11, "Compact", true);
            builder.AddComponentParameter(12, "Virtualized", false);
            builder.AddComponentParameter(13, "MaxHeightPx", (int?)200);
            builder.AddAttribute(14, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
            return;
        }

        // The failure banner is checked before loading, so if both flags are true with no rows,
        // the banner shows.
        if (Page.UsedByFailed)
        {
            builder.OpenComponent<Banner>(29);
            builder.AddComponentParameter(30, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(31, "Title", (string)L["UsedBy_FailedTitle"]);
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, FailedCopy)));
            // The retry button goes into the banner's `Action` slot, not its body text.
            builder.AddAttribute(34, "Action", (RenderFragment)BuildRetryButton);
            builder.CloseComponent();
            return;
        }

        if (Page.UsedByLoading)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "ui-empty-text");
            builder.AddContent(41, (string)L["UsedBy_Loading"]);
            builder.CloseElement();
            return;
        }

        // Reached only with zero rows, no failure and no loading: the item has no users.
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "ui-empty-text");
        builder.AddContent(44, None);
        builder.CloseElement();
    }

    /// <summary>
    /// Three columns: Kind has a fixed 120px width, while Location and Name both take `*` widths.
    /// Each `TextSelector` turns one `LogicUsage` into its cell text.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataColumn<LogicUsage>>(15);
        builder.AddComponentParameter(16, "Header", (string)L["UsedBy_ColumnKind"]);
        builder.AddComponentParameter(17, "Width", "120px");
        builder.AddComponentParameter(18, "TextSelector", new Func<LogicUsage, string>(u => KindName(u.Kind)));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<LogicUsage>>(20);
        builder.AddComponentParameter(21, "Header", (string)L["UsedBy_ColumnLocation"]);
        builder.AddComponentParameter(22, "Width", "*");
        builder.AddComponentParameter(23, "TextSelector", new Func<LogicUsage, string>(u => u.Location));
        builder.CloseComponent();

        builder.OpenComponent<DataColumn<LogicUsage>>(25);
        builder.AddComponentParameter(26, "Header", (string)L["UsedBy_ColumnName"]);
        builder.AddComponentParameter(27, "Width", "*");
        builder.AddComponentParameter(28, "TextSelector", new Func<LogicUsage, string>(u => u.Name));
        builder.CloseComponent();
    }

    private void BuildRetryButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Button>(35);
        // Because the callback is created with this card as its receiver, Blazor re-renders this
        // card once the retry task completes, so the new state shows without a parent re-render.
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, Page.RetryUsedByAsync));
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddContent(38, (string)L["UsedBy_TryAgain"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Any kind not listed, including a variable usage or an unknown value, falls to the variable
    /// text. For example, `LogicUsageKind.Trigger` maps to `UsedBy_KindTrigger`.
    /// </summary>
    private string KindName(LogicUsageKind kind) => kind switch
    {
        LogicUsageKind.ProcessCommand => L["UsedBy_KindProcessCommand"],
        LogicUsageKind.Trigger => L["UsedBy_KindTrigger"],
        LogicUsageKind.Button => L["UsedBy_KindButton"],
        LogicUsageKind.Action => L["UsedBy_KindAction"],
        LogicUsageKind.Alarm => L["UsedBy_KindAlarm"],
        LogicUsageKind.Dashboard => L["UsedBy_KindDashboard"],
        LogicUsageKind.ModbusServer => L["UsedBy_KindModbusServer"],
        LogicUsageKind.OpcUaServer => L["UsedBy_KindOpcUaServer"],
        LogicUsageKind.MqttPublication => L["UsedBy_KindMqttPublication"],
        _ => L["UsedBy_KindVariable"],
    };
}
