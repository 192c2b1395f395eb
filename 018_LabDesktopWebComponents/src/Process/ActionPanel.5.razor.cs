using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Process
{
    public partial class ActionPanel : ComponentBase, IDisposable
    {
        /// <summary>
        /// Renders the action's commands as a compact, non-virtualized grid with one row per
        /// command in display order. Every combo box and button is disabled when CanConfigure is
        /// false, so the grid stays readable but cannot be edited.
        /// </summary>
        private void RenderCommandGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataGrid<ProcessActionCommand>>(0);
            builder.AddComponentParameter(1, "Items", OrderedCommands);
            builder.AddComponentParameter(2, "Virtualized", false);
            builder.AddComponentParameter(3, "Compact", true);
            builder.AddComponentParameter(4, "EmptyText", (string)L["Action_NoCommands"]);
            builder.AddComponentParameter(5, "IsRowSelected",
                new Func<ProcessActionCommand, bool>(candidate => candidate.Id == _selectedCommandId));
            builder.AddComponentParameter(6, "OnRowSelected",
                EventCallback.Factory.Create<ProcessActionCommand>(this, new Action<ProcessActionCommand>(SelectCommand)));
            // RevealCommand is handed to the grid so it can bring a given command into view.
            builder.AddComponentParameter(7, "RevealRow", RevealCommand);
            // Sequence numbers step by ten per column, so each column keeps its own block of
            // numbers and the render diff can match columns across renders.
            builder.AddAttribute(8, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<ProcessActionCommand>>(10);
                columns.AddComponentParameter(11, "Header", "#");
                columns.AddComponentParameter(12, "Width", "44px");
                columns.AddComponentParameter(13, "TextSelector", new Func<ProcessActionCommand, string>(CommandOrdinal));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(20);
                columns.AddComponentParameter(21, "Header", (string)L["Action_ColumnEmits"]);
                columns.AddComponentParameter(22, "Width", "112px");
                columns.AddAttribute(23, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    // Within a cell template the sequence restarts at zero, because each template
                    // builds its own fragment.
                    cell.OpenComponent<ComboBox<ProcessActionKind, ProcessActionKind>>(0);
                    cell.AddComponentParameter(1, "Items", Kinds);
                    cell.AddComponentParameter(2, "DisplaySelector", new Func<ProcessActionKind, string>(KindLabel));
                    // Here the item is its own value, so the selected kind maps straight to
                    // command.Kind without a lookup.
                    cell.AddComponentParameter(3, "ValueSelector", new Func<ProcessActionKind, ProcessActionKind>(value => value));
                    cell.AddComponentParameter(4, "Value", command.Kind);
                    cell.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<ProcessActionKind>(this,
                        new Func<ProcessActionKind, Task>(value => ChangeKindAsync(command, value))));
                    cell.AddComponentParameter(6, "Disabled", !CanConfigure);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(30);
                columns.AddComponentParameter(31, "Header", (string)L["Action_ColumnTrigger"]);
                columns.AddComponentParameter(32, "Width", "132px");
                columns.AddAttribute(33, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    cell.OpenComponent<ComboBox<ProcessActionTrigger, ProcessActionTrigger>>(0);
                    cell.AddComponentParameter(1, "Items", Triggers);
                    cell.AddComponentParameter(2, "DisplaySelector", new Func<ProcessActionTrigger, string>(TriggerLabel));
                    cell.AddComponentParameter(3, "ValueSelector", new Func<ProcessActionTrigger, ProcessActionTrigger>(value => value));
                    cell.AddComponentParameter(4, "Value", command.Trigger);
                    cell.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<ProcessActionTrigger>(this,
                        new Func<ProcessActionTrigger, Task>(value => ChangeTriggerAsync(command, value))));
                    cell.AddComponentParameter(6, "Disabled", !CanConfigure);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(40);
                columns.AddComponentParameter(41, "Header", (string)L["Action_ColumnTemplate"]);
                // A width of "*" lets the template column take the leftover space, with 170px as
                // its lower bound.
                columns.AddComponentParameter(42, "Width", "*");
                columns.AddComponentParameter(43, "MinWidth", "170px");
                columns.AddAttribute(44, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    // Template choices are keyed by a nullable Guid, so a command can show no
                    // template at all; options marked Disabled stay in the list but cannot be
                    // picked.
                    cell.OpenComponent<ComboBox<TemplateOption, Guid?>>(0);
                    // The option list is built per command, so two rows may offer different
                    // templates.
                    cell.AddComponentParameter(1, "Items", TemplateOptions(command));
                    cell.AddComponentParameter(2, "DisplaySelector", new Func<TemplateOption, string>(option => option.Name));
                    cell.AddComponentParameter(3, "ValueSelector", new Func<TemplateOption, Guid?>(option => option.Id));
                    cell.AddComponentParameter(4, "OptionDisabled", new Func<TemplateOption, bool>(option => option.Disabled));
                    cell.AddComponentParameter(5, "Value", TemplateId(command));
                    cell.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<Guid?>(this,
                        new Func<Guid?, Task>(value => ChangeTemplateAsync(command, value))));
                    cell.AddComponentParameter(7, "Disabled", !CanConfigure);
                    // The combo box has no visible label of its own, so the accessible name comes
                    // from TemplateFieldLabel for this command.
                    cell.AddComponentParameter(8, "AriaLabel", TemplateFieldLabel(command));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(50);
                columns.AddComponentParameter(51, "Header", (string)L["Action_ColumnVerdicts"]);
                columns.AddComponentParameter(52, "Width", "146px");
                columns.AddAttribute(53, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "ui-grid-readout");
                    // The title repeats the text, so the full verdict list can still be read on
                    // hover when the narrow column cuts it short.
                    cell.AddAttribute(2, "title", VerdictsReadout(command));
                    cell.AddContent(3, VerdictsReadout(command));
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(60);
                columns.AddComponentParameter(61, "Header", (string)L["Action_ColumnMarkers"]);
                columns.AddComponentParameter(62, "Width", "132px");
                columns.AddAttribute(63, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "ui-grid-readout");
                    cell.AddAttribute(2, "title", MarkersReadout(command));
                    cell.AddContent(3, MarkersReadout(command));
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(70);
                columns.AddComponentParameter(71, "Header", (string)L["Action_ColumnState"]);
                columns.AddComponentParameter(72, "Width", "86px");
                columns.AddAttribute(73, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    // A row counts as ready only when CommandDiagnostics returns no entries; a
                    // single diagnostic shows the review pill instead.
                    bool ready = CommandDiagnostics(command).Count == 0;
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "as-pill " + (ready ? "as-pill-success" : "as-pill-caution"));
                    cell.AddContent(2, (string)L[ready ? "Action_StateReady" : "Action_StateReview"]);
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(80);
                // The action column has an empty header because it holds only the icon buttons.
                columns.AddComponentParameter(81, "Header", "");
                columns.AddComponentParameter(82, "Width", "112px");
                columns.AddAttribute(83, "CellTemplate", (RenderFragment<ProcessActionCommand>)(command => cell =>
                {
                    cell.OpenElement(0, "div");
                    cell.AddAttribute(1, "class", "ui-grid-actions");
                    // Clicks and focus inside the button strip stop here, so pressing move or
                    // remove does not also reach the row and change the selected command.
                    cell.AddEventStopPropagationAttribute(2, "onclick", true);
                    cell.AddEventStopPropagationAttribute(3, "onfocusin", true);

                    cell.OpenComponent<IconButton>(10);
                    cell.AddComponentParameter(11, "Glyph", MoveUpGlyph);
                    cell.AddComponentParameter(12, "Tooltip", (string)L["Action_MoveUp"]);
                    // The first row cannot move up and the last cannot move down, so
                    // MoveCommandAsync is only offered a step of -1 or 1 that stays inside the
                    // list.
                    cell.AddComponentParameter(13, "Disabled", !CanConfigure || IsFirstCommand(command));
                    cell.AddComponentParameter(14, "OnClick",
                        EventCallback.Factory.Create(this, new Func<Task>(() => MoveCommandAsync(command, -1))));
                    cell.CloseComponent();

                    cell.OpenComponent<IconButton>(20);
                    cell.AddComponentParameter(21, "Glyph", MoveDownGlyph);
                    cell.AddComponentParameter(22, "Tooltip", (string)L["Action_MoveDown"]);
                    cell.AddComponentParameter(23, "Disabled", !CanConfigure || IsLastCommand(command));
                    cell.AddComponentParameter(24, "OnClick",
                        EventCallback.Factory.Create(this, new Func<Task>(() => MoveCommandAsync(command, 1))));
                    cell.CloseComponent();

                    cell.OpenComponent<IconButton>(30);
                    cell.AddComponentParameter(31, "Glyph", RemoveGlyph);
                    cell.AddComponentParameter(32, "Tooltip", (string)L["Action_RemoveCommand"]);
                    // Remove is styled as a danger button. Unlike the move buttons, it depends
                    // only on CanConfigure, so any row can be removed, the only one included.
                    cell.AddComponentParameter(33, "Danger", true);
                    cell.AddComponentParameter(34, "Disabled", !CanConfigure);
                    cell.AddComponentParameter(35, "OnClick",
                        EventCallback.Factory.Create(this, new Func<Task>(() => RemoveCommandAsync(command))));
                    cell.CloseComponent();

                    cell.CloseElement();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
