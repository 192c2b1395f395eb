/*
 * Adds two parts to the action panel: flipping one verdict-filter flag on a process action
 * command, and building the inline editor row for a node's label field mapping. Toggling changes
 * the command's flags in memory, then asks the workspace to save the model, and puts the old flags
 * back if the save reports failure. The render fragment lays out a caption, cycle index field,
 * value-format combo, decimal-places field and reset button in one row. Each control edits the
 * same captured mapping through its own change handler and is disabled while configuration is not
 * allowed.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Text.Json;

namespace Lab.Desktop.Web.Components.Process;

public partial class ActionPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Bitwise flag toggle. With filter A|B and verdict B, deselecting leaves A, and selecting B
    /// again leaves A|B, so repeated clicks cannot stack or underflow.
    /// </summary>
    private async Task TogglePresentationOptionAsync(ProcessActionCommand command, bool selected, RunVerdictFilter verdict)
    {
        // Bails out before any mutation, so a refused configuration attempt leaves the command and
        // the saved model untouched.
        if (!EnsureCanConfigure())
        {
            return;
        }

        // Held so the in-memory command can be rolled back; without it a failed save would leave
        // the panel showing a filter that was never persisted.
        var previous = command.VerdictFilter;
        command.VerdictFilter = selected
            ? command.VerdictFilter | verdict
            : command.VerdictFilter & ~verdict;

        // The command is mutated first because the save persists the model that contains it; only
        // a false result triggers the rollback.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            command.VerdictFilter = previous;
        }
    }

    private RenderFragment RenderLabelSetup(ProcessActionDraft node)
    {
        // Precondition: callers pass only nodes that carry a label mapping. The null-forgiving
        // operator suppresses the check, so a null here fails once the fragment renders.
        LabelFieldMapping mapping = node.LabelMapping!;
        // The fragment captures this one mapping instance, so every handler below edits the same
        // object the controls display.
        return builder =>
        {
            // Sequence numbers are fixed literals that Blazor uses to diff renders; new frames
            // need their own stable numbers rather than renumbering existing ones.
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Row", true);
            builder.AddComponentParameter(2, "Spacing", 1);
            builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(5);
                stack.AddComponentParameter(6, "Typo", Typo.caption);
                stack.AddComponentParameter(7, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(8, (string)L["Action_CycleSource"]);
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudTooltip>(9);
                stack.AddComponentParameter(10, "Text", (string)L["Action_CycleSourceHint"]);
                stack.AddComponentParameter(11, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<NumberField<int?>>(12);
                    tooltip.AddComponentParameter(13, "Value", mapping.SourceCycleIndex);
                    tooltip.AddComponentParameter(14, "ValueChanged",
                        EventCallback.Factory.Create<int?>(this, value => ChangeCycleAsync(mapping, value)));
                    tooltip.AddComponentParameter(15, "Min", (double?)0d);
                    // The upper bound is the last zero-based cycle index. For example, 4 available
                    // cycles allow indexes 0 through 3.
                    tooltip.AddComponentParameter(16, "Max", (double?)(AvailableCycleCount - 1));
                    tooltip.AddComponentParameter(17, "Placeholder", (string)L["Action_CyclePlaceholder"]);
                    tooltip.AddComponentParameter(18, "Disabled", !CanConfigure);
                    tooltip.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudTooltip>(19);
                stack.AddComponentParameter(20, "Text", (string)L["Action_FormatHint"]);
                stack.AddComponentParameter(21, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<ComboBox<LabelValueFormat, LabelValueFormat>>(22);
                    tooltip.AddComponentParameter(23, "Items", DateFormats);
                    tooltip.AddComponentParameter(24, "DisplaySelector", new Func<LabelValueFormat, string>(DateFormatLabel));
                    // Identity selector: the format values are themselves the bound values, so no
                    // separate key type is involved.
                    tooltip.AddComponentParameter(25, "ValueSelector", new Func<LabelValueFormat, LabelValueFormat>(value => value));
                    tooltip.AddComponentParameter(26, "Value", mapping.ValueFormat);
                    tooltip.AddComponentParameter(27, "ValueChanged",
                        EventCallback.Factory.Create<LabelValueFormat>(this, value => ChangeValueFormatAsync(mapping, value)));
                    tooltip.AddComponentParameter(28, "Disabled", !CanConfigure);
                    tooltip.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<NumberField<int?>>(29);
                stack.AddComponentParameter(30, "Value", mapping.DecimalPlaces);
                stack.AddComponentParameter(31, "ValueChanged",
                    EventCallback.Factory.Create<int?>(this, value => ChangeDecimalPlacesAsync(mapping, value)));
                stack.AddComponentParameter(32, "Min", (double?)0d);
                // Limits decimal places to 0 through 9; a null value leaves the placeholder
                // showing.
                stack.AddComponentParameter(33, "Max", (double?)9d);
                stack.AddComponentParameter(34, "Placeholder", (string)L["Action_DecimalPlacesPlaceholder"]);
                stack.AddComponentParameter(35, "Disabled", !CanConfigure);
                stack.CloseComponent();

                stack.OpenComponent<MudTooltip>(36);
                stack.AddComponentParameter(37, "Text", (string)L["Action_ClearFormattingHint"]);
                stack.AddComponentParameter(38, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<MudIconButton>(39);
                    tooltip.AddComponentParameter(40, "Icon", Icons.Material.Filled.Refresh);
                    tooltip.AddComponentParameter(41, "Size", Size.Small);
                    tooltip.AddComponentParameter(42, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearFormattingAsync(mapping)));
                    tooltip.AddComponentParameter(43, "Disabled", !CanConfigure);
                    tooltip.AddComponentParameter(44, "Color", Color.Default);
                    tooltip.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }
}
