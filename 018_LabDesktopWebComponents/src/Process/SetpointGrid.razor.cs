using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using WebProcessStrings = Lab.Desktop.Web.Resources.ProcessStrings;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The recipe setpoint grid: a <c>channel × value</c> row model over a <see cref="DataGrid{TRow}"/> — the channel as a
/// <see cref="ComboBox{TItem,TValue}"/>, the value entry its channel's own (<see cref="RecipeValueEntry"/>), and remove
/// actions. A channel that is no longer offered shows as an unavailable option (<see cref="ChannelTargetChoices"/>).
/// This grid mutates each row in place and commits through <see cref="OnChanged"/>.
/// </summary>
public class SetpointGrid : ComponentBase
{
    /// <summary>The refused commits, keyed by the row's carried identity — shown under the entry until the value
    /// changes and commits cleanly. Sticky by design: an error that cleared on the next keystroke would vanish
    /// before it could be read.</summary>
    private readonly Dictionary<Guid, string> _refusals = [];

    [Parameter, EditorRequired] public IReadOnlyList<IdOption> WritableOptions { get; set; } = [];

    [Parameter, EditorRequired] public IReadOnlyList<RecipeSetpointRow> Rows { get; set; } = [];

    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;

    [Parameter] public EventCallback<RecipeSetpointRow> OnRemove { get; set; }

    /// <summary>
    /// Fires after every change to a row of <see cref="Rows"/> — the channel repoint or the value commit. Distinct
    /// from <see cref="OnRemove"/>, which announces only the user's remove intent.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    [Inject] private ILocalizationService Localization { get; set; } = null!;

    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    [Inject] private IStringLocalizer<ProcessStrings> LayerText { get; set; } = null!;

    [Inject] private IStringLocalizer<WebProcessStrings> L { get; set; } = null!;

    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataGrid<RecipeSetpointRow>>(0);
        builder.AddComponentParameter(1, "Items", Rows);
        // Rows are keyed by the entity id rather than position, so a removal mid-list keeps each
        // remaining row's combo and text field state attached to the right row.
        builder.AddComponentParameter(2, "RowKey", (Func<RecipeSetpointRow, object>)(row => row.Entity.Id));
        builder.AddComponentParameter(3, "Virtualized", false);
        builder.AddComponentParameter(4, "Compact", true);
        builder.AddComponentParameter(5, "EmptyText", (string)L["Setpoint_GridEmpty"]);
        builder.AddAttribute(6, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<RecipeSetpointRow>>(7);
            columns.AddComponentParameter(8, "Header", (string)L["Setpoint_ColumnChannel"]);
            columns.AddComponentParameter(9, "Width", "*");
            columns.AddAttribute(10, "CellTemplate", (RenderFragment<RecipeSetpointRow>)ChannelCell);
            columns.CloseComponent();

            // Sequence numbers jump between columns so each cell template's own numbers (11 to 19,
            // 25 to 33, 39 to 45) stay distinct from the column frames.
            columns.OpenComponent<DataColumn<RecipeSetpointRow>>(21);
            columns.AddComponentParameter(22, "Header", (string)L["Setpoint_ColumnValue"]);
            columns.AddComponentParameter(23, "Width", "130px");
            columns.AddAttribute(24, "CellTemplate", (RenderFragment<RecipeSetpointRow>)ValueCell);
            columns.CloseComponent();

            columns.OpenComponent<DataColumn<RecipeSetpointRow>>(35);
            columns.AddComponentParameter(36, "Header", "");
            columns.AddComponentParameter(37, "Width", "44px");
            columns.AddAttribute(38, "CellTemplate", (RenderFragment<RecipeSetpointRow>)RemoveCell);
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private RenderFragment ChannelCell(RecipeSetpointRow row) => builder =>
    {
        builder.OpenComponent<ComboBox<IdOption, Guid?>>(11);
        // The offered list is recomputed per row from all rows, so a channel already taken
        // elsewhere or no longer writable can still show as the current row's choice.
        builder.AddComponentParameter(12, "Items", ChannelTargetChoices.Offered(WritableOptions, Rows, row));
        builder.AddComponentParameter(13, "DisplaySelector", (Func<IdOption, string>)(o => o.Name));
        builder.AddComponentParameter(14, "ValueSelector", (Func<IdOption, Guid?>)(o => o.Id));
        builder.AddComponentParameter(15, "OptionDisabled", (Func<IdOption, bool>)(o => !o.IsSelectable));
        builder.AddComponentParameter(16, "OptionTooltip", (Func<IdOption, string?>)(o => o.UnavailableReason));
        builder.AddComponentParameter(17, "AriaLabel", (string)L["Setpoint_ColumnChannel"]);
        builder.AddComponentParameter(18, "Value", (Guid?)row.ChannelId);
        builder.AddComponentParameter(19, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, v => Commit(() => row.ChannelId = v ?? Guid.Empty)));
        builder.CloseComponent();
    };

    private RenderFragment ValueCell(RecipeSetpointRow row) => builder =>
    {
        builder.OpenComponent<TextField>(25);
        builder.AddComponentParameter(26, "Value", RecipeValueEntry.Shown(Model, row.ChannelId, row.Value, Separator));
        builder.AddComponentParameter(27, "CommitOnBlur", true);
        builder.AddComponentParameter(28, "AriaLabel", (string)L["Setpoint_ColumnValue"]);
        builder.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<string>(this, v => CommitValue(row, v)));
        builder.CloseComponent();
        // The caution note renders directly under the entry only while a refusal is stored for
        // this row; role alert lets assistive technology announce it.
        if (Refusal(row) is { } refusal)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ui-note-caution");
            builder.AddAttribute(32, "role", "alert");
            builder.AddContent(33, refusal);
            builder.CloseElement();
        }
    };

    private RenderFragment RemoveCell(RecipeSetpointRow row) => builder =>
    {
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "ui-grid-actions");
        builder.OpenComponent<IconButton>(41);
        builder.AddComponentParameter(42, "Glyph", RemoveGlyph);
        builder.AddComponentParameter(43, "Tooltip", (string)L["Setpoint_Remove"]);
        builder.AddComponentParameter(44, "Danger", true);
        // Removal is only announced; the parent owns removing the row from Rows.
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create(this, () => OnRemove.InvokeAsync(row)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    private void Commit(Action mutate)
    {
        // The row is mutated before OnChanged fires, so the parent sees the new channel or value
        // when it reacts; the returned task is not awaited.
        mutate();
        OnChanged.InvokeAsync();
    }

    private string? Refusal(RecipeSetpointRow row) => _refusals.GetValueOrDefault(row.Entity.Id);

    private DecimalSeparatorStyle Separator => StationDecimal.Of(Localization);

    /// <summary>One value entered: write the channel's inward lexical form back into
    /// <see cref="RecipeSetpointRow.Value"/> only when it validates against the channel. A refusal is shown under
    /// the entry and stays sticky until a clean commit. The shown form is the paired
    /// <see cref="RecipeValueEntry.Shown"/> at the cell.</summary>
    private void CommitValue(RecipeSetpointRow row, string value)
    {
        // The entry is converted to the channel's inward form with the station decimal separator
        // before validation, so "1,5" and "1.5" both reach the validator in one canonical
        // spelling.
        value = RecipeValueEntry.Taken(Model, row.ChannelId, value, Separator);
        if (Model.ValidateRecipeValue(row.ChannelId, value) is { } refusal)
        {
            // A refused value is never written to the row; the row keeps its last good value and
            // only the refusal text is stored, keyed by entity id so it follows the row.
            _refusals[row.Entity.Id] = ProcedureRefusalText.For(refusal, LayerText, Vocabulary);
            return;
        }

        // Only a clean commit clears the refusal, which keeps the message visible while the user
        // keeps typing.
        _refusals.Remove(row.Entity.Id);
        Commit(() => row.Value = value);
    }
}
