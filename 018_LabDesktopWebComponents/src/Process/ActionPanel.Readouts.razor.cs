/*
 * Backs the panel that configures one process action's commands: it keeps a command selected, puts
 * the action's name into effect, and turns each command into short localized readouts.
 * OnParametersSet compares the command ids it saw last time with the current ones to pick a new or
 * handed-in command, and OnAfterRender clears the one-shot reveal and passes the selected command
 * to EnsureDatabaseFacts. The readouts work from a command's kind, trigger, verdict filters, label
 * template markers and database column mappings. Database remarks compare the stored mappings with
 * a table description cached in _tableDescriptions. A name edit is written to the action and node,
 * then undone if saving the model fails.
 */
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Configures what an action does when it runs.
/// </summary>
public partial class ActionPanel : ComponentBase, IDisposable
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;
    [Inject] private IProcessLabelService Labels { get; set; } = default!;
    [Inject] private IReportTemplateService ReportTemplates { get; set; } = default!;
    [Inject] private ILogicRuntime Logic { get; set; } = default!;
    [Inject] private ICommunicationService Communication { get; set; } = default!;
    [Inject] private IDatabaseTableService DatabaseTables { get; set; } = default!;
    [Inject] private WebCommandGate Gate { get; set; } = default!;
    [Inject] private IEngineeringLockService EngineeringLock { get; set; } = default!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    /// <summary>
    /// L and SharedText read the web layer's resources, while LayerText and Vocabulary read the
    /// application layer's, so words shared with the runtime's presentation come from LayerText.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;
    [Inject] private Lab.Desktop.Application.Shell.IActionFeed Feed { get; set; } = default!;
    /// <summary>
    /// Action and Model are both read through this node, so they follow whichever node the parent
    /// passes.
    /// </summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = default!;
    /// <summary>
    /// Acted on only when it differs from _pickedCreated, so the same id selects and reveals its
    /// command once and not on every later parameter set.
    /// </summary>
    [Parameter] public Guid? CreatedRow { get; set; }

    /// <summary>
    /// What the table read back says about a database action's stored columns.
    /// </summary>
    private IReadOnlyList<string> DatabaseLiveRemarks(ProcessActionCommand command)
    {
        // Gives no remarks until a description has been cached for this exact (device, table)
        // pair, and none for commands that are not database rows.
        if (command is null
            || command.Kind != ProcessActionKind.DatabaseRow
            || command.DatabaseDeviceId is not { } device
            || StoredTable(command) is not { } table
            || !_tableDescriptions.TryGetValue((device, table), out var description))
        {
            return [];
        }

        // A refusal from the read replaces every other remark, since the columns could not be
        // compared.
        if (description.Refusal is { } refusal)
        {
            return [L["Action_DatabaseTableUnread", refusal].Value];
        }

        if (!description.Found)
        {
            return [L["Action_DatabaseTableGone", table].Value];
        }

        var remarks = new List<string>();
        // Column lookups are exact and case-sensitive, so "Serial" and "serial" count as different
        // columns.
        var columns = description.Columns.ToDictionary(column => column.Name, StringComparer.Ordinal);

        // Each stored mapping is checked in order. A column the table lacks gives a "gone" remark.
        // A column the table requires gives a "required" remark only when the mapping neither
        // marks it required nor has a source.
        foreach (var mapping in command.OrderedDatabaseColumns)
        {
            if (!columns.TryGetValue(mapping.Column, out var column))
            {
                remarks.Add(L["Action_DatabaseColumnGone", mapping.Column]);
            }
            else if (column.Required && !mapping.Required && mapping.SourceKind == DatabaseColumnSourceKind.None)
            {
                remarks.Add(LayerText["ActionRemark_DatabaseColumnRequired", mapping.Column]);
            }
        }

        // Table columns with no stored mapping are listed in table order in one remark. For
        // example, stored {A, B} against table {A, B, C, D} gives "C, D".
        var stored = command.DatabaseColumns.Select(column => column.Column).ToHashSet(StringComparer.Ordinal);
        var added = description.Columns.Where(column => !stored.Contains(column.Name)).Select(column => column.Name).ToList();

        if (added.Count > 0)
        {
            remarks.Add(L["Action_DatabaseColumnsNew", string.Join(", ", added)]);
        }

        return remarks;
    }

    private static bool IsCriterionColumn(DatabaseColumnMapping column)
        => DatabaseRowValueResolver.IsCriterionSource(column.SourceKind);
    /// <summary>
    /// Checks only the role, unlike CanConfigure, which also needs no engineering lock and a
    /// writable station.
    /// </summary>
    private bool MayConfigure => Gate.Can(LocalPermission.ProcessManage);
    private ProcessAction Action => Node.Action;
    private ProcessModel Model => Node.Model;

    private bool CanConfigure => Gate.Can(LocalPermission.ProcessManage)
        && !EngineeringLock.IsEngineeringLocked
        && !StationMutations.IsReadOnly;

    /// <summary>
    /// With the role granted, the station's mutation reason is shown, or the engineering-lock text
    /// when there is none. Without the role, the role message is shown.
    /// </summary>
    private string? ConfigurationBlockText => Gate.Can(LocalPermission.ProcessManage)
        ? StationMutations.MutationBlockReason ?? Lab.Desktop.Application.Shell.StationLockRefusalText.EngineeringLocked(Vocabulary)
        : L["Actions_RoleBlocks"].Value;

    private IReadOnlyList<ProcessActionCommand> OrderedCommands => Action.OrderedCommands;

    /// <summary>
    /// The model's own metadata fields, in their order and then by name.
    /// </summary>
    private IReadOnlyList<MetadataField> CatalogueMetadata
        => new List<MetadataField>(Model.MetadataFields.OrderBy(metadataField => metadataField.Order)
            .ThenBy(metadataField => metadataField.Name, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Every criterion of the model's evaluations, the evaluations ordered by name.
    /// </summary>
    private IReadOnlyList<CriterionEntry> ModelCriteria
    {
        get
        {
            var criteria = new List<CriterionEntry>();

            // Evaluations are sorted by name without regard to case, and criteria keep each
            // evaluation's own order, each paired with its evaluation.
            foreach (var evaluation in Model.Evaluations.OrderBy(
                evaluation => evaluation.Name, StringComparer.OrdinalIgnoreCase))
            {
                criteria.AddRange(evaluation.OrderedCriteria.Select(
                    criterion => new CriterionEntry(evaluation, criterion)));
            }

            return new List<CriterionEntry>(criteria);
        }
    }

    private int AvailableCycleCount => ActionCommandDiagnostics.AvailableCycleCount(Model);

    protected override void OnParametersSet()
    {
        // Resets the edited name from the action on every parameter set, so unsaved text in the
        // field is replaced.
        _name = Action.Name;
        var ordered = OrderedCommands;

        // A command that appeared between renders is the one the designer just added.
        var created = _seenCommandIds.Count == 0
            ? null
            : ordered.FirstOrDefault(command => !_seenCommandIds.Contains(command.Id));
        // On the first call the set is empty, so the commands present from the start are not
        // treated as new. The set is then rebuilt so the next call compares against this one.
        _seenCommandIds.Clear();

        foreach (var command in ordered)
        {
            _seenCommandIds.Add(command.Id);
        }

        // A newly handed-in created row is selected and revealed once.
        if (CreatedRow != _pickedCreated)
        {
            // A handed-in row that is found overrides a command detected as new in the same pass.
            _pickedCreated = CreatedRow;

            if (CreatedRow is { } picked
                && ordered.FirstOrDefault(command => command.Id == picked) is { } reveal)
            {
                created = reveal;
            }
        }

        // A created command is both selected and revealed. Otherwise a selection that is missing
        // or no longer exists falls back to the first command, or to null when there are none.
        if (created is not null)
        {
            _selectedCommandId = created.Id;
            _revealCommandId = created.Id;
        }
        else if (_selectedCommandId is not { } chosen || ordered.All(command => command.Id != chosen))
        {
            _selectedCommandId = ordered.Count > 0 ? ordered[0].Id : null;
        }
    }

    private void SelectCommand(ProcessActionCommand command) => _selectedCommandId = command.Id;
    /// <summary>
    /// Looks up by id in Action.Commands, so a deleted command yields null rather than a stale
    /// object.
    /// </summary>
    private ProcessActionCommand? SelectedCommand => _selectedCommandId is { } id
        ? Action.Commands.FirstOrDefault(command => command.Id == id)
        : null;

    private ProcessActionCommand? RevealCommand => _revealCommandId is { } id
        ? Action.Commands.FirstOrDefault(command => command.Id == id)
        : null;

    /// <summary>
    /// The reveal id lasts for one render only. EnsureDatabaseFacts runs after every render, even
    /// when nothing is selected.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        _revealCommandId = null;
        EnsureDatabaseFacts(SelectedCommand);
    }
    /// <summary>
    /// Linear scan by id over the ordered list; -1 means the command is not in it.
    /// </summary>
    private int CommandIndex(ProcessActionCommand command)
    {
        var ordered = OrderedCommands;
        for (var index = 0; index < ordered.Count; index++)
        {
            if (ordered[index].Id == command.Id)
            {
                return index;
            }
        }

        return -1;
    }

    // The ordinal is written the same in every language.
    private string CommandOrdinal(ProcessActionCommand command)
    {
        var index = CommandIndex(command);
        // Shows positions counting from one, so index 0 becomes "1", and a command not found
        // yields an empty string.
        return index < 0 ? string.Empty : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // What the command says when its name is blank, shared so its tile and its tab agree.
    private string CommandLabel(ProcessActionCommand command)
        => ActionCommandDiagnostics.CommandLabel(command, CommandIndex(command), LayerText);

    /// <summary>
    /// A command that is not found (index -1) also counts as first.
    /// </summary>
    private bool IsFirstCommand(ProcessActionCommand command) => CommandIndex(command) <= 0;
    private bool IsLastCommand(ProcessActionCommand command) => CommandIndex(command) == OrderedCommands.Count - 1;

    // ---- The action's name, saved with the model.
    private async Task OnNameChanged(string value)
    {
        // Refuses the edit before anything changes when configuring is not allowed.
        if (!EnsureCanConfigure())
        {
            return;
        }

        // Surrounding whitespace is dropped. A blank result reports an error and restores the
        // field to the current name without saving.
        var name = value.Trim();

        if (name.Length == 0)
        {
            Feed.Report(L["Action_NameRequired"], isError: true);
            _name = Action.Name;
            return;
        }

        // The previous name is kept so the field, the action and the node can all be rolled back
        // together if the save is refused.
        var previous = Action.Name;
        _name = name;
        Action.Name = name;
        Node.Name = name;

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            _name = previous;
            Action.Name = previous;
            Node.Name = previous;
        }
    }

    /// <summary>
    /// Which verdicts the command fires on at the end of a run; at the start there
    /// is nothing to filter on.
    /// </summary>
    private string VerdictsReadout(ProcessActionCommand command)
    {
        // Any trigger other than Completion has no verdict to filter on.
        if (command.Trigger != ProcessActionTrigger.Completion)
        {
            return L["Action_VerdictsNotAtStart"];
        }

        // Words always come in the order Ok, Nok, Indeterminate, NoVerdict. For example, selecting
        // Ok and NoVerdict gives the Ok word, a comma, then the none word.
        var words = new List<string>(4);

        if (VerdictSelected(command, RunVerdictFilter.Ok))
        {
            words.Add(L["Action_VerdictOk"]);
        }

        if (VerdictSelected(command, RunVerdictFilter.Nok))
        {
            words.Add(L["Action_VerdictNok"]);
        }

        if (VerdictSelected(command, RunVerdictFilter.Indeterminate))
        {
            words.Add(L["Action_VerdictIndeterminate"]);
        }

        if (VerdictSelected(command, RunVerdictFilter.NoVerdict))
        {
            words.Add(L["Action_VerdictNone"]);
        }

        return words.Count == 0 ? L["Action_VerdictsNoneSelected"] : string.Join(", ", words);
    }

    /// <summary>
    /// How many of the label template's markers the command fills, or why there are
    /// none to fill.
    /// </summary>
    private string MarkersReadout(ProcessActionCommand command)
    {
        // Report, logic and database kinds are checked first. Only the remaining kinds reach the
        // label template checks below.
        if (command.Kind == ProcessActionKind.Report)
        {
            return L["Action_MarkersNotForReport"];
        }

        if (command.Kind == ProcessActionKind.LogicAction)
        {
            return L["Action_MarkersNotForLogic"];
        }

        if (command.Kind == ProcessActionKind.DatabaseRow)
        {
            var mappings = command.DatabaseColumns;

            // Without a table or any mappings there is nothing to count. Otherwise it gives mapped
            // against total, e.g. 5 mappings, 3 with a source, gives (3, 5).
            return string.IsNullOrWhiteSpace(command.DatabaseTable) || mappings.Count == 0
                ? L["Action_ColumnsNoTable"]
                : L["Action_ColumnsWithValue", mappings.Count(column => column.SourceKind
                    != DatabaseColumnSourceKind.None), mappings.Count];
        }

        // No template id chosen and an id whose template cannot be found get different texts.
        if (FindLabelTemplate(command.LabelTemplateId) is not { } template)
        {
            return L[command.LabelTemplateId is null ? "Action_MarkersNoTemplate" : "Action_MarkersTemplateMissing"];
        }

        if (!template.HasPrinterCommands)
        {
            return L["Action_MarkersNoCommands"];
        }

        var snapshot = MarkerSnapshotFor(template);

        if (snapshot.Error is not null)
        {
            return L["Action_MarkersUnreadableShort"];
        }

        if (snapshot.Markers.Count == 0)
        {
            return L["Action_MarkersFixed"];
        }

        // A marker counts as bound only if it has a mapping with no diagnostics. For example, 4
        // markers with 3 mapped and one of those flagged gives 2 of 4.
        var bound = snapshot.Markers.Count(marker => MappingFor(command, marker) is { } mapping && MappingDiagnostics(command, mapping).Count == 0);

        return L["Action_MarkersBound", bound, snapshot.Markers.Count];
    }
    /// <summary>
    /// Every kind other than report, logic or database is described as a label.
    /// </summary>
    private string KindConsequence(ProcessActionCommand command) => command.Kind switch
    {
        ProcessActionKind.Report => L["Action_KindReportResult"],
        ProcessActionKind.LogicAction => L["Action_KindLogicResult"],
        ProcessActionKind.DatabaseRow => L["Action_KindDatabaseResult"],
        _ => L["Action_KindLabelResult"]
    };

    /// <summary>
    /// Matches kind and trigger together, and label kinds fall through to the last two arms by
    /// trigger alone.
    /// </summary>
    private string TriggerConsequence(ProcessActionCommand command) => (command.Kind, command.Trigger) switch
    {
        (ProcessActionKind.Report, ProcessActionTrigger.Start) => L["Action_TriggerReportAtStart"],
        (ProcessActionKind.Report, _) => L["Action_TriggerReportAtEnd"],
        (ProcessActionKind.LogicAction, ProcessActionTrigger.Start) => L["Action_TriggerLogicAtStart"],
        (ProcessActionKind.LogicAction, _) => L["Action_TriggerLogicAtEnd"],
        (ProcessActionKind.DatabaseRow, ProcessActionTrigger.Start) => L["Action_TriggerDatabaseAtStart"],
        (ProcessActionKind.DatabaseRow, _) => L["Action_TriggerDatabaseAtEnd"],
        (_, ProcessActionTrigger.Start) => L["Action_TriggerLabelAtStart"],
        _ => L["Action_TriggerLabelAtEnd"]
    };
    /// <summary>
    /// Follows the same checks as MarkersReadout but describes the template itself, with a separate
    /// text for exactly one marker.
    /// </summary>
    private string TemplateConsequence(ProcessActionCommand command)
    {
        if (FindLabelTemplate(command.LabelTemplateId) is not { } template)
        {
            return L[command.LabelTemplateId is null ? "Action_TemplateChooseOne" : "Action_TemplateGone"];
        }

        if (!template.HasPrinterCommands)
        {
            return L["Action_TemplateNothingToSend"];
        }

        var snapshot = MarkerSnapshotFor(template);

        if (snapshot.Error is not null)
        {
            return L["Action_TemplateMarkersUnreadable"];
        }

        return snapshot.Markers.Count == 0
            ? L["Action_TemplateNoMarkers"]
            : snapshot.Markers.Count == 1 ? L["Action_TemplateOneMarker"] : L["Action_TemplateManyMarkers", snapshot.Markers.Count];
    }

    /// <summary>
    /// What a report command would deliver, in the runtime's own words.
    /// </summary>
    private string ReportConsequence(ProcessActionCommand command)
        => ProcedureRunPresentation.ReportResult(
            command,
            FindReportLayout(command.ReportTemplateId),
            LayerText);

    /// <summary>
    /// What the printed delivery says, in the same runtime-owned words.
    /// </summary>
    private string ReportPrintLegend => ProcedureRunPresentation.ReportPrintLegend(LayerText);
    /// <summary>
    /// Delegates to the runtime's presentation so the panel and a run describe printing the same
    /// way.
    /// </summary>
    private string ReportPrintConsequence(ProcessActionCommand command)
        => ProcedureRunPresentation.ReportPrintConsequence(command, LayerText);

    private string ReportCopyLegend => ProcedureRunPresentation.ReportCopyLegend(LayerText);
}
