/*
 * Builds the option lists, consequence texts and diagnostics that the action panel shows for each
 * command, and removes or reorders commands. On initialization it subscribes to change events from
 * the label template, report template and logic services, then loads both template libraries.
 * Dispose removes those subscriptions. Each event redraws the panel, and a label template change
 * also empties the marker cache that stale-mapping checks read. Template pickers start with an
 * empty choice, then a disabled entry for a selected id that is no longer in the library, then the
 * library sorted by name. Remove and move capture the command orders before changing anything, so
 * a failed save can restore them.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Action workspace table for a process action. The action may have any
/// number of independent ordered commands: print a label, render a report,
/// run a logic action, or write a database record.
/// </summary>
public partial class ActionPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Delegates to the shared presentation helper, passing this panel's layer text so the wording
    /// matches the run view.
    /// </summary>
    private string ReportCopyConsequence(ProcessActionCommand command) =>
        ProcedureRunPresentation.ReportCopyConsequence(command, LayerText);

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the awaits below means a change announced while the templates load
        // still reaches this panel.
        Labels.TemplatesChanged += OnLabelTemplatesChanged;
        ReportTemplates.TemplatesChanged += OnReportTemplatesChanged;
        Logic.Changed += OnLogicChanged;

        try
        {
            // The panel loads the templates when it first appears. A failure
            // here is kept and shown rather than thrown.
            await Labels.GetTemplatesAsync();
        }
        catch (Exception exception)
        {
            // Only the message is kept; OnLabelTemplatesChanged clears it once the library reports
            // a change.
            _labelTemplateError = exception.Message;
        }

        // A separate try lets the report library load even when the label library failed.
        try
        {
            await ReportTemplates.GetTemplatesAsync();
        }
        catch (Exception exception)
        {
            _reportTemplateError = exception.Message;
        }
    }

    /// <summary>
    /// Detaches exactly the handlers attached in OnInitializedAsync; otherwise the services would
    /// keep this panel reachable and keep redrawing it after it leaves the screen.
    /// </summary>
    public void Dispose()
    {
        Labels.TemplatesChanged -= OnLabelTemplatesChanged;
        ReportTemplates.TemplatesChanged -= OnReportTemplatesChanged;
        Logic.Changed -= OnLogicChanged;
    }

    // Logic is saved by the logic engine, not by this panel, so it announces
    // its own changes. Redraw, because this panel holds both a picker that can
    // disappear and a call target that can become stale while it is on screen.
    private void OnLogicChanged(object? sender, EventArgs e) => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// A null id skips the lookup and returns null; a set id is resolved through the logic engine,
    /// which may also return null.
    /// </summary>
    private ActionDefinition? FindLogicAction(Guid? id) =>
        id is not { } value ? null : Logic.ResolveActionById(value);

    /// <summary>
    /// Enabled actions show their folder path; disabled actions show that path wrapped in the
    /// disabled-option text.
    /// </summary>
    private string LogicActionName(ActionDefinition action)
    {
        var path = LogicFolderPath.DisplayName(Logic.Folders, action.FolderId, action.Name);
        return action.Enabled
            ? path
            : L["Action_LogicActionDisabledOption", path];
    }

    /// <summary>
    /// Four outcomes: no id asks for a choice, an unresolved id reports the action gone, a disabled
    /// action reports refusal with its bare name, and an enabled one reports that it runs with its
    /// full path.
    /// </summary>
    private string LogicActionConsequence(ProcessActionCommand command)
    {
        if (command.LogicActionId is null)
        {
            return L["Action_LogicActionChooseOne"];
        }

        var action = FindLogicAction(command.LogicActionId);
        return action is null
            ? L["Action_LogicActionGone"]
            : action.Enabled
                ? L["Action_LogicActionRuns", LogicActionName(action)]
                : L["Action_LogicActionRefused", action.Name];
    }

    /// <summary>
    /// Emptying the cache makes MarkerSnapshotFor read each template again, so markers from an
    /// edited template are not reused.
    /// </summary>
    private void OnLabelTemplatesChanged(object? sender, EventArgs e)
    {
        _markerCache.Clear();
        _labelTemplateError = null;
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnReportTemplatesChanged(object? sender, EventArgs e)
    {
        _reportTemplateError = null;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Searches only the already cached templates and never fetches; both a null id and an unknown
    /// id give null.
    /// </summary>
    private LabelTemplate? FindLabelTemplate(Guid? id)
    {
        if (id is not { } templateId)
        {
            return null;
        }

        return Labels.GetCachedTemplates().FirstOrDefault(template => template.Id == templateId);
    }

    private ReportTemplate? FindReportLayout(Guid? id)
    {
        if (id is not { } templateId)
        {
            return null;
        }

        return ReportTemplates.GetCachedTemplates().FirstOrDefault(template => template.Id == templateId);
    }

    /// <summary>
    /// Any kind not listed, including a label command, falls through to the label wording.
    /// </summary>
    private string TemplateFieldLabel(ProcessActionCommand command) => command.Kind switch
    {
        ProcessActionKind.Report => L["Action_TemplateFieldReport"],
        ProcessActionKind.LogicAction => L["Action_TemplateFieldLogic"],
        ProcessActionKind.DatabaseRow => L["Action_DatabaseDeviceLabel"],
        _ => L["Action_TemplateFieldLabel"]
    };

    /// <summary>
    /// Uses the same kind-to-field mapping as TemplateOptions, so the picker's selected value and
    /// its option list refer to the same field.
    /// </summary>
    private Guid? TemplateId(ProcessActionCommand command) => command.Kind switch
    {
        ProcessActionKind.Report => command.ReportTemplateId,
        ProcessActionKind.LogicAction => command.LogicActionId,
        ProcessActionKind.DatabaseRow => command.DatabaseDeviceId,
        _ => command.LabelTemplateId
    };

    private IReadOnlyList<TemplateOption> TemplateOptions(ProcessActionCommand command) => command.Kind switch
    {
        ProcessActionKind.Report => BuildTemplateOptions(command.ReportTemplateId, L["Action_SelectReport"], "Action_MissingReport",
            ReportTemplates.GetCachedTemplates().Select(template => (template.Id, template.Name))),
        ProcessActionKind.LogicAction => BuildTemplateOptions(command.LogicActionId, L["Action_SelectLogicAction"], "Action_MissingLogicAction",
            Logic.Actions.Select(action => (action.Id, LogicActionName(action)))),
        ProcessActionKind.DatabaseRow => BuildTemplateOptions(command.DatabaseDeviceId, L["Action_SelectDatabaseDevice"], "Action_MissingDatabaseDevice",
            DatabaseDevices().Select(device => (device.Id, device.Name))),
        _ => BuildTemplateOptions(command.LabelTemplateId, L["Action_SelectTemplate"], "Action_MissingTemplate",
            Labels.GetCachedTemplates().Select(template => (template.Id, template.Name)))
    };

    /// <summary>
    /// Example: with selected X absent from a library of "beta" and "Alpha", the result is the
    /// empty label, a disabled missing entry for X, then "Alpha" and "beta", because sorting
    /// ignores case.
    /// </summary>
    private IReadOnlyList<TemplateOption> BuildTemplateOptions(
        Guid? selected,
        string emptyLabel,
        string missingKey,
        IEnumerable<(Guid Id, string Name)> library)
    {
        // Materialized once because the list is searched for the selection and then sorted.
        var entries = library.ToList();
        var options = new List<TemplateOption> { new(null, emptyLabel) };
        if (selected is { } id && entries.All(entry => entry.Id != id))
        {
            // missingKey is a resource key, formatted with the id in hyphenated form so the user
            // can see which reference broke.
            options.Add(new TemplateOption(id, L[missingKey, id.ToString("D")], Disabled: true));
        }

        options.AddRange(entries
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new TemplateOption(entry.Id, entry.Name)));
        return options;
    }

    /// <summary>The cached reading for a template, reading it if it has never been read.</summary>
    private ActionCommandDiagnostics.MarkerSnapshot MarkerSnapshotFor(LabelTemplate template) =>
        ActionCommandDiagnostics.SnapshotFor(_markerCache, template);

    private static LabelFieldMapping? MappingFor(ProcessActionCommand command, string marker) =>
        command.Mappings.FirstOrDefault(mapping => string.Equals(mapping.Marker, marker, StringComparison.Ordinal));

    /// <summary>Mappings whose marker the chosen template no longer contains.</summary>
    private IReadOnlyList<LabelFieldMapping> StaleMappings(ProcessActionCommand command)
    {
        // With no resolvable template, no mapping is reported as stale.
        var template = FindLabelTemplate(command.LabelTemplateId);
        if (template is null)
        {
            return [];
        }

        var snapshot = MarkerSnapshotFor(template);
        if (snapshot.Error is not null)
        {
            return []; // An unreadable template strands nothing; say so instead.
        }

        // Ordinal matching, the same comparison MappingFor uses, so a marker differing only in
        // case counts as stale.
        var live = snapshot.Markers.ToHashSet(StringComparer.Ordinal);
        var stale = new List<LabelFieldMapping>();
        stale.AddRange(command.Mappings
            .Where(mapping => !live.Contains(mapping.Marker))
            .OrderBy(mapping => mapping.Marker, StringComparer.Ordinal));
        return stale;
    }

    private IReadOnlyList<SourceOption> SourceOptions(ProcessActionCommand command, LabelFieldMapping? mapping)
    {
        // The trigger chooses the catalogue, and criterion sources are dropped when the model has
        // no criteria.
        var options = ((command.Trigger == ProcessActionTrigger.Start) ? StartSourceCatalog : CompletionSourceCatalog)
            .Where(entry => !ActionCommandDiagnostics.IsCriterionSource(entry.Kind) || ModelCriteria.Count > 0)
            .Select(entry => new SourceOption(entry.Kind, L[entry.Key]))
            .ToList();

        if (CatalogueMetadata.Count > 0)
        {
            // Metadata appears second, after the first catalogue entry, and only when catalogue
            // metadata exists.
            options.Insert(1, new SourceOption(LabelFieldSourceKind.Metadata, L[MetadataSourceKey]));
        }

        // A saved source that is no longer offered stays visible as a disabled entry, so the
        // select does not silently show a different value.
        if (mapping is { SourceKind: not LabelFieldSourceKind.None } current &&
            options.All(option => option.Value != current.SourceKind))
        {
            options.Add(new SourceOption(
                current.SourceKind,
                L["Action_SourceUnavailable", SourceKindLabel(command.Trigger, current.SourceKind, L)],
                Disabled: true));
        }

        return options;
    }

    private IReadOnlyList<IdOption> MetadataOptions(LabelFieldMapping mapping) =>
        MetadataOptions(mapping.SourceId);

    private IReadOnlyList<IdOption> MetadataOptions(Guid? sourceId)
    {
        var options = new List<IdOption> { new(null, L["Action_SelectCatalogueMetadata"]) };

        // A selected field that no longer exists is kept as an entry showing its id; the fields
        // themselves keep catalogue order rather than being sorted.
        if (sourceId is { } selected && CatalogueMetadata.All(metadataField => metadataField.Id != selected))
        {
            options.Add(new IdOption(selected, L["Action_MissingField", selected.ToString("D")]));
        }

        options.AddRange(CatalogueMetadata.Select(metadataField => new IdOption(
            metadataField.Id,
            L["Action_MetadataOption", metadataField.Name, MetadataKindLabel(metadataField.Kind)])));
        return options;
    }

    private IReadOnlyList<IdOption> CriterionOptions(LabelFieldMapping mapping) =>
        CriterionOptions(mapping.SourceId);

    private IReadOnlyList<IdOption> CriterionOptions(Guid? sourceId)
    {
        var options = new List<IdOption> { new(null, L["Action_SelectCriterion"]) };
        // Same shape as MetadataOptions: empty choice, then any missing selected criterion, then
        // the model's criteria in their own order.
        if (sourceId is { } selected && ModelCriteria.All(entry => entry.Criterion.Id != selected))
        {
            options.Add(new IdOption(selected, L["Action_MissingCriterion", selected.ToString("D")]));
        }

        options.AddRange(ModelCriteria.Select(entry => new IdOption(entry.Criterion.Id, CriterionLabel(entry))));
        return options;
    }

    private IReadOnlyList<string> CommandDiagnostics(ProcessActionCommand command)
    {
        // The lookups are passed as delegates, so the shared diagnostics resolve templates, logic
        // actions and devices through this panel's caches.
        var messages = ActionCommandDiagnostics.CommandDiagnostics(
            Model,
            command,
            FindLabelTemplate,
            FindReportLayout,
            _markerCache,
            LayerText,
            FindLogicAction,
            FindDevice);

        var databaseLiveRemarks = DatabaseLiveRemarks(command);
        // Database remarks are appended after the shared messages, and the list is rebuilt only
        // when there is something to add.
        if (databaseLiveRemarks.Count > 0)
        {
            messages = [.. messages, .. databaseLiveRemarks];
        }

        return messages;
    }

    private IReadOnlyList<string> MappingDiagnostics(ProcessActionCommand command, LabelFieldMapping mapping) =>
        ActionCommandDiagnostics.MappingDiagnostics(Model, command, mapping, LayerText);

    private IReadOnlyList<string> MarkerDiagnostics(ProcessActionCommand command, LabelFieldMapping? mapping)
    {
        if (mapping is not null)
        {
            return MappingDiagnostics(command, mapping);
        }

        // A marker with no mapping yet gets a single prompt to choose a source instead of mapping
        // checks.
        IReadOnlyList<string> messages = [L["Action_ChooseASource"].Value];
        return messages;
    }

    private bool UsesDateFormat(LabelFieldMapping mapping) =>
        ActionCommandDiagnostics.UsesDateFormat(mapping);

    private bool UsesDecimalPlaces(LabelFieldMapping mapping) =>
        ActionCommandDiagnostics.UsesDecimalPlaces(Model, mapping);

    private async Task RemoveCommandAsync(ProcessActionCommand command)
    {
        // Both the permission check and the confirmation run before anything changes, so
        // cancelling leaves the model untouched.
        if (!EnsureCanConfigure())
        {
            return;
        }

        if (!await _confirm.ConfirmAsync(
                L["Action_DeleteCommandTitle"],
                ConfirmDialog.DeleteMessage(CommandLabel(command), L["Action_DeleteCommandNote"], SharedText)))
        {
            return;
        }

        // Orders are captured before removal, so a failed save can restore the original numbering.
        var orders = CaptureCommandOrders();
        // The collection change happens inside the workspace tree gate scope, and so does the
        // re-add on failure.
        using (Workspace.TreeGate.EnterScope())
        {
            Action.Commands.Remove(command);
        }

        // Renumbering before the save keeps the remaining orders contiguous.
        NormalizeCommandOrders();
        if (await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            // If the removed command was selected, the selection moves to the first remaining
            // command, or to none when the action is empty.
            if (_selectedCommandId == command.Id)
            {
                _selectedCommandId = OrderedCommands.Count > 0
                    ? OrderedCommands[0].Id
                    : null;
            }

            return;
        }

        // The save failed, so the command goes back into the action and the captured orders are
        // reapplied.
        using (Workspace.TreeGate.EnterScope())
        {
            Action.Commands.Add(command);
        }

        RestoreCommandOrders(orders);
    }

    private async Task MoveCommandAsync(ProcessActionCommand command, int offset)
    {
        if (!EnsureCanConfigure())
        {
            return;
        }

        // Works on a copy in display order; only each command's Order changes, and Action.Commands
        // keeps its members.
        var commands = OrderedCommands.ToList();
        var index = commands.IndexOf(command);
        var target = index + offset;
        // Out-of-range moves do nothing, for example moving the first command up. Example: for A,
        // B, C, moving C by -1 gives index 2 and target 1, producing A, C, B with orders 0, 1, 2.
        if (index < 0 || target < 0 || target >= commands.Count)
        {
            return;
        }

        var orders = CaptureCommandOrders();
        commands.RemoveAt(index);
        commands.Insert(target, command);
        for (var order = 0; order < commands.Count; order++)
        {
            commands[order].Order = order;
        }

        // Only the Order values changed, so restoring the captured orders is enough to undo a
        // failed save.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            RestoreCommandOrders(orders);
        }
    }
}
