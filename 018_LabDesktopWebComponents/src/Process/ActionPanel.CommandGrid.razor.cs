/*
 * Renders an action's commands as a grid and the selected command's inspector, written by hand
 * against RenderTreeBuilder. Each editing control forwards its new value to an async Change*Async
 * method, with the row's command or mapping captured in the closure, and every control is disabled
 * when CanConfigure is false. The inspector composes smaller renderers: RenderField, RenderToggle
 * and RenderIdPicker each take a base sequence and use fixed offsets above it. The kind-specific
 * blocks (markers, database) use sequence ranges of their own. Diagnostics come from
 * CommandDiagnostics both for the grid's state pill and for the inspector's review list.
 */
using Lab.Desktop.Application.Presentation.Process;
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
            // Rows come from OrderedCommands, so the grid shows the same order that the first/last
            // checks and the move buttons work against.
            builder.OpenComponent<DataGrid<ProcessActionCommand>>(0);
            builder.AddComponentParameter(1, "Items", OrderedCommands);
            builder.AddComponentParameter(2, "Virtualized", false);
            builder.AddComponentParameter(3, "Compact", true);
            // The localized text appears when OrderedCommands is empty.
            builder.AddComponentParameter(4, "EmptyText", (string)L["Action_NoCommands"]);
            // Rows are matched by Id against _selectedCommandId, so the highlight follows the
            // selected id rather than a particular object instance.
            builder.AddComponentParameter(5, "IsRowSelected",
                new Func<ProcessActionCommand, bool>(candidate => candidate.Id == _selectedCommandId));
            // A row click calls SelectCommand. The callback is created with this component as
            // receiver, so the panel re-renders after the selection changes.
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
                // The ordinal column is text only; CommandOrdinal supplies the string for each
                // row.
                columns.AddComponentParameter(13, "TextSelector", new Func<ProcessActionCommand, string>(CommandOrdinal));
                columns.CloseComponent();

                columns.OpenComponent<DataColumn<ProcessActionCommand>>(20);
                columns.AddComponentParameter(21, "Header", (string)L["Action_ColumnEmits"]);
                columns.AddComponentParameter(22, "Width", "112px");
                // The template receives the row's command, and every closure inside captures it,
                // so each row's combo box edits only its own command.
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
                    // A chosen kind goes to ChangeKindAsync together with this row's command.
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
                    // Same pattern as the kind column: trigger values are their own items and
                    // changes go to ChangeTriggerAsync.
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
                    // TemplateId gives the current choice. A change goes through
                    // ChangeTemplateAsync, the same handler the inspector's template picker uses.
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
                    // VerdictsReadout runs twice per render of this cell, once for the title and
                    // once for the text.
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
                    // The markers readout uses the same title-plus-text layout as the verdicts
                    // column.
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
                    // The pill's style and text both follow ready: success with the ready text, or
                    // caution with the review text.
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
                    // The three buttons use sequence blocks 10, 20 and 30 inside this cell
                    // fragment, separate from the div's attributes at 0 to 3.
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
            /// <summary>
        /// Renders the selected command's inspector: what its kind and trigger do, its target,
        /// its verdicts, then its label markers, report delivery or database columns, and the
        /// remarks that still need review.
        /// </summary>
        private void RenderCommandInspector(RenderTreeBuilder builder)
        {
            // With no selected command the inspector renders nothing, not even its outer div.
            if (SelectedCommand is not { } command)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "as-inspector");

            // RenderField takes eight sequence numbers from its base, so the field at 10 uses 10
            // to 17 and the one at 20 uses 20 to 27, before the template block starts at 30.
            RenderField(builder, 10, L["Action_EmitsLabel"], KindConsequence(command));
            RenderField(builder, 20, L["Action_TriggerLabel"], TriggerConsequence(command));

            // Repeats the grid's template picker with the same options, value and handler, so a
            // change made in either place reaches ChangeTemplateAsync for the same command.
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ui-field-stack");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "input-label");
            // TemplateFieldLabel supplies both the visible label here and the picker's accessible
            // name below.
            builder.AddContent(34, TemplateFieldLabel(command));
            builder.CloseElement();
            builder.OpenComponent<ComboBox<TemplateOption, Guid?>>(35);
            builder.AddComponentParameter(36, "Items", TemplateOptions(command));
            builder.AddComponentParameter(37, "DisplaySelector", new Func<TemplateOption, string>(option => option.Name));
            builder.AddComponentParameter(38, "ValueSelector", new Func<TemplateOption, Guid?>(option => option.Id));
            builder.AddComponentParameter(39, "OptionDisabled", new Func<TemplateOption, bool>(option => option.Disabled));
            builder.AddComponentParameter(40, "Value", TemplateId(command));
            builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<Guid?>(this,
                new Func<Guid?, Task>(value => ChangeTemplateAsync(command, value))));
            builder.AddComponentParameter(42, "Disabled", !CanConfigure);
            builder.AddComponentParameter(43, "AriaLabel", TemplateFieldLabel(command));
            builder.CloseComponent();
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "field-description");
            // The note under the picker depends on the kind: Report, LogicAction and DatabaseRow
            // each have their own consequence text, and every other kind uses TemplateConsequence.
            builder.AddContent(46, command.Kind switch
            {
                ProcessActionKind.Report => ReportConsequence(command),
                ProcessActionKind.LogicAction => LogicActionConsequence(command),
                ProcessActionKind.DatabaseRow => DatabaseDeviceConsequence(command),
                _ => TemplateConsequence(command),
            });
            builder.CloseElement();
            builder.CloseElement();

            // Uses sequences 50 to 57, leaving 60 onward for the kind-specific block.
            RenderField(builder, 50, L["Action_VerdictFilterLabel"], VerdictsReadout(command));

            // Only Label, Report and DatabaseRow add a block here; any other kind goes straight
            // from the verdicts field to the review list.
            switch (command.Kind)
            {
                case ProcessActionKind.Label:
                    // Label and Report bind the same two properties, AutoPrint and FreezeInRun,
                    // but under different labels and with tooltips only for Report.
                    RenderToggle(builder, 60, L["Action_PrintAutomatically"], null, command.AutoPrint,
                        value => ChangeAutoPrintAsync(command, value));
                    RenderToggle(builder, 74, L["Action_KeepItInTheRun"], null, command.FreezeInRun,
                        value => ChangeFreezeInRunAsync(command, value));
                    RenderMarkers(builder, command);
                    break;
                case ProcessActionKind.Report:
                    // The toggle at 60 uses 60 to 65 and the field at 66 uses 66 to 73. The next
                    // toggle at 74 uses 74 to 79 and the field at 80 uses 80 to 87, so these
                    // blocks fit back to back.
                    RenderToggle(builder, 60, L["Action_ReportPrintingLabel"], ReportPrintLegend, command.AutoPrint,
                        value => ChangeAutoPrintAsync(command, value));
                    // An empty label makes RenderField drop its label span and render only the
                    // description.
                    RenderField(builder, 66, string.Empty, ReportPrintConsequence(command));
                    RenderToggle(builder, 74, L["Action_ReportCopyLabel"], ReportCopyLegend, command.FreezeInRun,
                        value => ChangeFreezeInRunAsync(command, value));
                    RenderField(builder, 80, string.Empty, ReportCopyConsequence(command));
                    break;
                case ProcessActionKind.DatabaseRow:
                    // RenderDatabase works in the 300 to 417 sequence range, clear of the shared
                    // fields above and of the review block at 500.
                    RenderDatabase(builder, command);
                    break;
            }

            // The review block starts at 500, above every sequence the kind-specific blocks use,
            // so adding or removing it does not disturb their diff.
            var diagnostics = CommandDiagnostics(command);
            if (diagnostics.Count > 0)
            {
                builder.OpenElement(500, "div");
                builder.AddAttribute(501, "class", "as-review");
                builder.OpenElement(502, "span");
                builder.AddAttribute(503, "class", "as-pill as-pill-caution");
                builder.AddContent(504, L["Action_NeedsReview"].Value);
                builder.CloseElement();
                builder.OpenElement(505, "ul");
                foreach (var message in diagnostics)
                {
                    // List items share one sequence and carry no key, so Blazor matches them by
                    // position between renders.
                    builder.OpenElement(506, "li");
                    builder.AddContent(507, message);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence through sequence + 7, so callers space their bases at least eight apart.
        /// The description span is always written, even when text is null or label is empty.
        /// </summary>
        private static void RenderField(RenderTreeBuilder builder, int sequence, string label, string? text)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "ui-field-stack");
            if (label.Length > 0)
            {
                builder.OpenElement(sequence + 2, "span");
                builder.AddAttribute(sequence + 3, "class", "input-label");
                builder.AddContent(sequence + 4, label);
                builder.CloseElement();
            }

            builder.OpenElement(sequence + 5, "span");
            builder.AddAttribute(sequence + 6, "class", "field-description");
            builder.AddContent(sequence + 7, text);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence through sequence + 5. A null tooltip is passed through as is, and the
        /// checkbox follows CanConfigure like every other control.
        /// </summary>
        private void RenderToggle(RenderTreeBuilder builder, int sequence, string label, string? tooltip, bool value,
            Func<bool, Task> changed)
        {
            builder.OpenComponent<Checkbox>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddComponentParameter(sequence + 2, "ValueChanged", EventCallback.Factory.Create<bool>(this, changed));
            builder.AddComponentParameter(sequence + 3, "Label", label);
            builder.AddComponentParameter(sequence + 4, "Tooltip", tooltip);
            builder.AddComponentParameter(sequence + 5, "Disabled", !CanConfigure);
            builder.CloseComponent();
        }

        /// <summary>
        /// One row per marker of the chosen template, then the mappings it no longer declares.
        /// </summary>
        private void RenderMarkers(RenderTreeBuilder builder, ProcessActionCommand command)
        {
            // The eyebrow title is always shown, even when no template is chosen and no rows
            // follow.
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "as-markers");
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "as-eyebrow");
            builder.AddContent(104, L["Action_MarkersEyebrow"].Value);
            builder.CloseElement();

            // When the command's LabelTemplateId finds no template, the marker list is empty and
            // only the prompt to choose a template appears.
            var template = FindLabelTemplate(command.LabelTemplateId);
            IReadOnlyList<string> markers = template is null ? [] : MarkerSnapshotFor(template).Markers;
            if (template is null)
            {
                RenderField(builder, 105, string.Empty, L["Action_ChooseTemplateForMarkers"]);
            }

            foreach (var marker in markers)
            {
                // mapping is null for a marker that has no mapping yet; the combo box then shows
                // LabelFieldSourceKind.None.
                var mapping = MappingFor(command, marker);
                builder.OpenElement(120, "div");
                // Rows are keyed by marker text, so a row keeps its component state when markers
                // move. Blazor requires keys to differ among siblings, so each marker appears once
                // in the list.
                builder.SetKey(marker);
                builder.AddAttribute(121, "class", "as-marker-row");
                builder.OpenElement(122, "code");
                builder.AddContent(123, MarkerText(marker));
                builder.CloseElement();

                builder.OpenComponent<ComboBox<SourceOption, LabelFieldSourceKind>>(124);
                // The source options are built per marker from both the command and its current
                // mapping, so rows may offer different choices.
                builder.AddComponentParameter(125, "Items", SourceOptions(command, mapping));
                builder.AddComponentParameter(126, "DisplaySelector", new Func<SourceOption, string>(option => option.Label));
                builder.AddComponentParameter(127, "ValueSelector", new Func<SourceOption, LabelFieldSourceKind>(option => option.Value));
                builder.AddComponentParameter(128, "OptionDisabled", new Func<SourceOption, bool>(option => option.Disabled));
                builder.AddComponentParameter(129, "Value", mapping?.SourceKind ?? LabelFieldSourceKind.None);
                builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<LabelFieldSourceKind>(this,
                    new Func<LabelFieldSourceKind, Task>(value => ChangeSourceKindAsync(command, marker, mapping, value))));
                builder.AddComponentParameter(131, "Disabled", !CanConfigure);
                builder.AddComponentParameter(132, "AriaLabel", MarkerText(marker));
                builder.CloseComponent();

                // Metadata, criterion and formatting choices appear only for a marker that already
                // has a mapping.
                if (mapping is not null)
                {
                    RenderMappingChoices(builder, mapping);
                }

                // The notes list is rendered even when MarkerDiagnostics yields nothing, leaving
                // an empty ul.
                builder.OpenElement(150, "ul");
                builder.AddAttribute(151, "class", "as-marker-notes");
                foreach (var message in MarkerDiagnostics(command, mapping))
                {
                    builder.OpenElement(152, "li");
                    builder.AddContent(153, message);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Stale mappings follow the marker rows, with the count text picked for one versus
            // many.
            var stale = StaleMappings(command);
            if (stale.Count > 0)
            {
                RenderField(builder, 160, stale.Count == 1 ? L["Action_StaleCountOne"] : L["Action_StaleCountMany", stale.Count],
                    L["Action_StaleNote"]);
                foreach (var mapping in stale)
                {
                    builder.OpenElement(170, "div");
                    // Stale rows are keyed by the mapping object itself, so removing one leaves
                    // the other rows' state in place.
                    builder.SetKey(mapping);
                    builder.AddAttribute(171, "class", "as-marker-row is-stale");
                    builder.OpenElement(172, "code");
                    builder.AddContent(173, MarkerText(mapping.Marker));
                    builder.CloseElement();
                    builder.OpenComponent<IconButton>(174);
                    builder.AddComponentParameter(175, "Glyph", RemoveGlyph);
                    builder.AddComponentParameter(176, "Tooltip", L["Action_RemoveStaleMapping"].Value);
                    builder.AddComponentParameter(177, "Danger", true);
                    builder.AddComponentParameter(178, "Disabled", !CanConfigure);
                    builder.AddComponentParameter(179, "OnClick",
                        EventCallback.Factory.Create(this, new Func<Task>(() => RemoveStaleMappingAsync(command, mapping))));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The binding and formatting a mapped marker's source asks for: a metadata field, a
        /// criterion and its cycle, a date format or decimal places.
        /// </summary>
        private void RenderMappingChoices(RenderTreeBuilder builder, LabelFieldMapping mapping)
        {
            // Metadata sources get a field picker at 200; criterion sources get a criterion picker
            // at 210 plus a cycle picker at 220. Any other source shows neither.
            if (mapping.SourceKind == LabelFieldSourceKind.Metadata)
            {
                RenderIdPicker(builder, 200, L["Action_CatalogueMetadataLabel"], MetadataOptions(mapping), mapping.SourceId,
                    value => ChangeMetadataAsync(mapping, value));
            }
            else if (IsCriterionSource(mapping.SourceKind))
            {
                RenderIdPicker(builder, 210, L["Action_CriterionLabel"], CriterionOptions(mapping), mapping.SourceId,
                    value => ChangeCriterionAsync(mapping, value));
                // Cycles are zero-based indices shown one-based: with AvailableCycleCount 3 the
                // items are 0, 1 and 2, labelled "1", "2" and "3". A count of zero gives an empty
                // list.
                var cycles = Enumerable.Range(0, AvailableCycleCount).Select(index => (int?)index).ToList();
                builder.OpenComponent<ComboBox<int?, int?>>(220);
                builder.AddComponentParameter(221, "Items", cycles);
                // A null index displays as an empty string, and the placeholder is shown while
                // SourceCycleIndex is null.
                builder.AddComponentParameter(222, "DisplaySelector", new Func<int?, string>(index => (index + 1)?.ToString() ?? string.Empty));
                builder.AddComponentParameter(223, "ValueSelector", new Func<int?, int?>(index => index));
                builder.AddComponentParameter(224, "Value", mapping.SourceCycleIndex);
                builder.AddComponentParameter(225, "ValueChanged", EventCallback.Factory.Create<int?>(this,
                    new Func<int?, Task>(value => ChangeCycleAsync(mapping, value))));
                builder.AddComponentParameter(226, "Placeholder", L["Action_CyclePlaceholder"].Value);
                builder.AddComponentParameter(227, "Disabled", !CanConfigure);
                builder.AddComponentParameter(228, "AriaLabel", L["Action_CycleLabel"].Value);
                builder.CloseComponent();
            }

            // Date format and decimal places are exclusive: when UsesDateFormat holds, the decimal
            // places field is not shown even if UsesDecimalPlaces would also hold.
            if (UsesDateFormat(mapping))
            {
                builder.OpenComponent<ComboBox<LabelValueFormat, LabelValueFormat>>(230);
                builder.AddComponentParameter(231, "Items", DateFormats);
                builder.AddComponentParameter(232, "DisplaySelector", new Func<LabelValueFormat, string>(DateFormatLabel));
                builder.AddComponentParameter(233, "ValueSelector", new Func<LabelValueFormat, LabelValueFormat>(format => format));
                builder.AddComponentParameter(234, "Value", mapping.ValueFormat);
                builder.AddComponentParameter(235, "ValueChanged", EventCallback.Factory.Create<LabelValueFormat>(this,
                    new Func<LabelValueFormat, Task>(value => ChangeValueFormatAsync(mapping, value))));
                builder.AddComponentParameter(236, "Disabled", !CanConfigure);
                builder.AddComponentParameter(237, "AriaLabel", L["Action_ValueFormatLabel"].Value);
                builder.CloseComponent();
            }
            else if (UsesDecimalPlaces(mapping))
            {
                builder.OpenComponent<NumberField<int?>>(240);
                builder.AddComponentParameter(241, "Value", mapping.DecimalPlaces);
                builder.AddComponentParameter(242, "ValueChanged", EventCallback.Factory.Create<int?>(this,
                    new Func<int?, Task>(value => ChangeDecimalPlacesAsync(mapping, value))));
                // Decimal places are limited to 0 through 9; the bounds are passed as doubles.
                builder.AddComponentParameter(243, "Min", 0d);
                builder.AddComponentParameter(244, "Max", 9d);
                builder.AddComponentParameter(245, "Placeholder", L["Action_DecimalPlacesPlaceholder"].Value);
                builder.AddComponentParameter(246, "Disabled", !CanConfigure);
                builder.AddComponentParameter(247, "AriaLabel", L["Action_DecimalPlacesLabel"].Value);
                builder.CloseComponent();
            }

            // The clear button appears whenever a format or a decimal count is set, including when
            // neither editor above is shown for the current source. This lets leftover formatting
            // still be cleared.
            if (mapping.ValueFormat != LabelValueFormat.Default || mapping.DecimalPlaces is not null)
            {
                builder.OpenComponent<Button>(250);
                builder.AddComponentParameter(251, "Tooltip", L["Action_ClearFormattingHint"].Value);
                builder.AddComponentParameter(252, "Disabled", !CanConfigure);
                builder.AddComponentParameter(253, "OnClick",
                    EventCallback.Factory.Create(this, new Func<Task>(() => ClearFormattingAsync(mapping))));
                builder.AddAttribute(254, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, L["Action_ClearInvalidFormatting"].Value)));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Uses sequence through sequence + 7. The label is used only as the combo box's accessible
        /// name, since no visible label is rendered.
        /// </summary>
        private void RenderIdPicker(RenderTreeBuilder builder, int sequence, string label, IReadOnlyList<IdOption> options,
            Guid? value, Func<Guid?, Task> changed)
        {
            builder.OpenComponent<ComboBox<IdOption, Guid?>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Items", options);
            builder.AddComponentParameter(sequence + 2, "DisplaySelector", new Func<IdOption, string>(option => option.Name));
            builder.AddComponentParameter(sequence + 3, "ValueSelector", new Func<IdOption, Guid?>(option => option.Id));
            builder.AddComponentParameter(sequence + 4, "Value", value);
            builder.AddComponentParameter(sequence + 5, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, changed));
            builder.AddComponentParameter(sequence + 6, "Disabled", !CanConfigure);
            builder.AddComponentParameter(sequence + 7, "AriaLabel", label);
            builder.CloseComponent();
        }

        /// <summary>
        /// The table the row is written to, what the station says about it, and one row per
        /// stored column with its value source.
        /// </summary>
        private void RenderDatabase(RenderTreeBuilder builder, ProcessActionCommand command)
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "as-database");
            builder.OpenComponent<ComboBox<TableOption, string>>(302);
            builder.AddComponentParameter(303, "Items", TableOptions(command));
            builder.AddComponentParameter(304, "DisplaySelector", new Func<TableOption, string>(option => option.Label));
            builder.AddComponentParameter(305, "ValueSelector", new Func<TableOption, string>(option => option.Value));
            builder.AddComponentParameter(306, "OptionDisabled", new Func<TableOption, bool>(option => option.Disabled));
            // A command with no stored table passes an empty string, so the string-typed combo box
            // always receives a value.
            builder.AddComponentParameter(307, "Value", StoredTable(command) ?? string.Empty);
            builder.AddComponentParameter(308, "ValueChanged", EventCallback.Factory.Create<string>(this,
                new Func<string, Task>(value => ChangeDatabaseTableAsync(command, value))));
            builder.AddComponentParameter(309, "Disabled", !CanConfigure);
            builder.AddComponentParameter(310, "AriaLabel", L["Action_DatabaseTableLabel"].Value);
            builder.CloseComponent();
            // The status field takes 311 to 318 and the consequence field 320 to 327.
            RenderField(builder, 311, string.Empty, DatabaseTablesStatus(command));
            RenderField(builder, 320, string.Empty, DatabaseTableConsequence(command));

            // A null reason means rereading is allowed. Any other value both disables the button
            // and replaces the purpose text in its tooltip.
            var rereadBlock = RereadBlockReason(command);
            builder.OpenComponent<Button>(330);
            builder.AddComponentParameter(331, "Tooltip", rereadBlock ?? L["Action_DatabaseReadColumnsPurpose"].Value);
            builder.AddComponentParameter(332, "Disabled", rereadBlock is not null);
            builder.AddComponentParameter(333, "OnClick",
                EventCallback.Factory.Create(this, new Func<Task>(() => RereadColumnsAsync(command))));
            builder.AddAttribute(334, "ChildContent", (RenderFragment)(content =>
                content.AddContent(0, L["Action_DatabaseReadColumnsPurpose"].Value)));
            builder.CloseComponent();

            builder.OpenElement(340, "span");
            builder.AddAttribute(341, "class", "as-eyebrow");
            builder.AddContent(342, L["Action_DatabaseColumnsEyebrow"].Value);
            builder.CloseElement();
            // The note appears only when a table is stored but has no columns. With no table at
            // all, the column list is simply empty.
            if (StoredTable(command) is not null && command.DatabaseColumns.Count == 0)
            {
                RenderField(builder, 343, string.Empty, L["Action_DatabaseNoColumns"]);
            }

            // Rows follow OrderedDatabaseColumns, while the empty check above counts
            // DatabaseColumns.
            foreach (var column in command.OrderedDatabaseColumns)
            {
                builder.OpenElement(360, "div");
                // Keyed by the column object, so each row keeps its own field state when columns
                // are reordered or removed.
                builder.SetKey(column);
                builder.AddAttribute(361, "class", "as-column-row");
                builder.OpenElement(362, "code");
                builder.AddContent(363, column.Column);
                builder.CloseElement();
                // Required columns get an extra pill between the column name and its source
                // picker.
                if (column.Required)
                {
                    builder.OpenElement(364, "span");
                    builder.AddAttribute(365, "class", "as-pill");
                    builder.AddContent(366, L["Action_DatabaseColumnRequiredPill"].Value);
                    builder.CloseElement();
                }

                builder.OpenComponent<ComboBox<ColumnSourceOption, DatabaseColumnSourceKind>>(370);
                builder.AddComponentParameter(371, "Items", ColumnSourceOptions(command, column));
                builder.AddComponentParameter(372, "DisplaySelector", new Func<ColumnSourceOption, string>(option => option.Label));
                builder.AddComponentParameter(373, "ValueSelector", new Func<ColumnSourceOption, DatabaseColumnSourceKind>(option => option.Value));
                builder.AddComponentParameter(374, "OptionDisabled", new Func<ColumnSourceOption, bool>(option => option.Disabled));
                builder.AddComponentParameter(375, "Value", column.SourceKind);
                builder.AddComponentParameter(376, "ValueChanged", EventCallback.Factory.Create<DatabaseColumnSourceKind>(this,
                    new Func<DatabaseColumnSourceKind, Task>(value => ChangeColumnSourceAsync(column, value))));
                builder.AddComponentParameter(377, "Disabled", !CanConfigure);
                builder.AddComponentParameter(378, "AriaLabel", L["Action_DatabaseColumnSourceLabel"].Value);
                builder.CloseComponent();

                // Only FixedText, Metadata and criterion sources get a second editor; other source
                // kinds show just the source picker and the remark.
                if (column.SourceKind == DatabaseColumnSourceKind.FixedText)
                {
                    builder.OpenComponent<TextField>(380);
                    // A null FixedText is shown as an empty string.
                    builder.AddComponentParameter(381, "Value", column.FixedText ?? string.Empty);
                    builder.AddComponentParameter(382, "ValueChanged", EventCallback.Factory.Create<string>(this,
                        new Func<string, Task>(value => ChangeColumnTextAsync(column, value))));
                    builder.AddComponentParameter(383, "CommitOnBlur", true);
                    builder.AddComponentParameter(384, "Disabled", !CanConfigure);
                    builder.AddComponentParameter(385, "AriaLabel", L["Action_DatabaseFixedTextLabel"].Value);
                    builder.CloseComponent();
                }
                else if (column.SourceKind == DatabaseColumnSourceKind.Metadata)
                {
                    // Metadata and criterion columns both write through ChangeColumnSourceIdAsync,
                    // each from its own option list.
                    RenderIdPicker(builder, 390, L["Action_CatalogueMetadataLabel"], ColumnMetadataOptions(column), column.SourceId,
                        value => ChangeColumnSourceIdAsync(column, value));
                }
                else if (IsCriterionColumn(column))
                {
                    RenderIdPicker(builder, 400, L["Action_CriterionLabel"], ColumnCriterionOptions(column), column.SourceId,
                        value => ChangeColumnSourceIdAsync(column, value));
                }

                // The remark at 410 to 417 comes last in every column row, whatever the source
                // kind.
                RenderField(builder, 410, string.Empty, ColumnRemark(command, column));
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
