/*
 * Builds the inspector for the process action selected in the process editor by writing it
 * directly into a RenderTreeBuilder. All data comes through the Controller parameter. The action
 * editor supplies the selection and applies edits, storage supplies label templates, report
 * templates and tables, and the editor's run lock and the run loop decide whether inputs are
 * enabled. RenderSelectedAction writes three common parts: the emittance and trigger fields, one
 * block chosen by action kind, and a verdict filter for run-completed triggers. After these come a
 * review banner and then either per-marker mapping rows for label actions or per-column rows for
 * database actions. Edits go back through ActionEditor calls, and any diagnostic they return goes
 * to applyDiagnostics or, after a column reread, into a save request.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Collections.ObjectModel;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Inspector for the selected action: emittance, trigger, then labels/markers or database columns.
/// </summary>
public partial class ActionPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by the parent component. Every helper below dereferences it without a null check, so the
    /// component must not render before it is assigned.
    /// </summary>
    [Parameter, EditorRequired] public ProcessEditorController Controller { get; set; } = null!;
    [Parameter, EditorRequired] public IProcessEditorNotifier Notifier { get; set; } = null!;

    /// <summary>
    /// These shortcuts read the controller's fields on each access, so they always follow whatever
    /// service instances the controller holds at that moment.
    /// </summary>
    ProcessActionEditorService ActionEditor => Controller.actionEditor;
    ConnectionExplorerService ConnectionExplorer => Controller.connectionExplorer;
    ProcessRunLoopService RunLoop => Controller.runLoop;
    LabelMarkerCatalogueService MarkerCatalogue => Controller.markerCatalogue;
    /// <summary>
    /// Editing is allowed only when the action editor is not run-locked and the run loop is not
    /// live. Every checkbox, repair button and remove button in the inspector passes the negation
    /// of this as its Disabled value.
    /// </summary>
    bool CanConfigure => !ActionEditor.editorRunLocked() && !RunLoop.isLive;
    /// <summary>
    /// Evaluated on every access. RenderSelectedAction reads it once into a local and passes that
    /// same action object to every helper and callback it creates.
    /// </summary>
    ProcessAction? SelectedCommand => ActionEditor.selectedCommand();
    /// <summary>
    /// With no selection these fall back to empty lists, so callers can enumerate them without a
    /// null check.
    /// </summary>
    IReadOnlyList<LabelFieldMapping> MarkerMappings =>
        SelectedCommand?.markerMappings() ?? [];
    IReadOnlyList<LabelFieldMapping> CriterionMappings =>
        SelectedCommand?.criterionMappings() ?? [];
    IReadOnlyList<DatabaseColumnMapping> DatabaseColumns =>
        SelectedCommand?.OrderedDatabaseColumns ?? [];

    /// <summary>
    /// Label templates from the storage catalogue, sorted by display name with ordinal comparison.
    /// When the selected action names a template id, only the label with that id passes. With no
    /// selection, or a selection without a template id, every label passes. The list is empty until
    /// storage reports ready.
    /// </summary>
    IReadOnlyList<StoredLabelTemplate> Templates =>
        Controller.storage.isReady()
            ? Controller.storage.catalogue().Labels.Where(
                lab =>
                    SelectedCommand?.LabelTemplateId == null
                    || lab.Id == SelectedCommand?.LabelTemplateId)
                .OrderBy(lab => lab.displayName(), StringComparer.Ordinal).ToList()
            : [];

    /// <summary>
    /// True when the action's filter shares any bit with v. For example, a filter holding Ok and
    /// Nok gives true for Ok and false for Indeterminate.
    /// </summary>
    bool VerdictSelected(ProcessAction command, RunVerdictFilter v) =>
        (command.VerdictFilter & v) != 0;

    /// <summary>
    /// The editor returns either a diagnostic or null. A diagnostic is forwarded to notify;
    /// otherwise the returned task is already complete.
    /// </summary>
    Task ToggleVerdict(ProcessAction command, RunVerdictFilter v, bool on) =>
        ActionEditor.setVerdictFilter(command.Id, v, on) is { } diagnostic
            ? notify(diagnostic) : Task.CompletedTask;

    /// <summary>
    /// Null when no id is given or storage is not ready. Otherwise returns the first catalogue
    /// label whose id matches, or null when none does.
    /// </summary>
    StoredLabelTemplate? FindLabelTemplate(Guid? templateId) =>
        !templateId.HasValue ? null
        : Controller.storage.isReady()
            ? Controller.storage.catalogue().Labels.FirstOrDefault(lab => lab.Id == templateId.Value)
            : null;

    /// <summary>
    /// Columns of the stored table the action points at. The result is empty when the action has no
    /// table id, storage is not ready, or no table has that id.
    /// </summary>
    IReadOnlyList<DatabaseColumn> SelectedTableColumns(ProcessAction command) =>
        command.DatabaseTableId is { } tableId && Controller.storage.isReady()
            ? Controller.storage.tables().FirstOrDefault(table => table.Id == tableId)?.Columns
                ?? []
            : [];

    /// <summary>
    /// Report templates that may serve as layouts are those with no layout program or one holding
    /// zero jobs. They are sorted by name with ordinal comparison, and the list is empty before
    /// storage is ready.
    /// </summary>
    IReadOnlyList<StoredReportTemplate> Layouts =>
        Controller.storage.isReady()
            ? Controller.storage.catalogue().ReportTemplates.Where(
                report => report.Template.LayoutProgram == null
                    || report.Template.LayoutProgram.Jobs.Count == 0)
                .OrderBy(report => report.Name, StringComparer.Ordinal).ToList()
            : [];

    /// <summary>
    /// Applies the same rule as Layouts to one id. The template must exist in a ready catalogue and
    /// must not have a layout program with one or more jobs. Any failed condition yields null, and
    /// RenderSelectedAction then leaves out the printing and copy toggles.
    /// </summary>
    StoredReportTemplate? FindReportLayout(Guid? templateId) =>
        templateId.HasValue
        && Controller.storage.isReady()
        && Controller.storage.catalogue().TryFindReportTemplate(templateId.Value, out var l) &&
        l?.Template.LayoutProgram is not { Jobs.Count: > 0 }
            ? l
            : null;

    /// <summary>
    /// Kind checks on the current selection. Each is false when nothing is selected, because the
    /// null-conditional comparison then compares null against the enum value.
    /// </summary>
    bool IsReportTrigger =>
        SelectedCommand?.Kind == ProcessActionKind.PrintReport;
    bool IsLogicAction =>
        SelectedCommand?.Kind == ProcessActionKind.LogicAction;
    bool IsDatabaseCommand =>
        SelectedCommand?.Kind == ProcessActionKind.DatabaseCommand;

    /// <summary>
    /// Gives the reason the column reread button is blocked. It is null when the current selection
    /// is not a database action or when the editor allows configuration; otherwise it is the
    /// localized lock message. The kind test reads SelectedCommand, not the command argument.
    /// </summary>
    string? RereadBlockReason(ProcessAction? command) =>
        !IsDatabaseCommand ? null
        : ActionEditor.canConfigure()
            ? null
            : L["Action_DatabaseConfigurationLocked"].Value;

    /// <summary>
    /// Uses only the action editor's own configuration check, whereas CanConfigure tests the run
    /// lock and the live run state.
    /// </summary>
    bool MayConfigure =>
        ActionEditor.canConfigure();

    /// <summary>
    /// Asks the editor to reread the table's columns and dispatches on the result type. An update
    /// saves the draft while keeping the change's diagnostic, a failure reports its diagnostic, and
    /// any other result completes at once.
    /// </summary>
    Task RereadDatabaseColumns(ProcessAction command) =>
        ActionEditor.rereadDatabaseColumns(command.Id) switch
        {
            DatabaseColumnRereadResult.Updated u => notifyRefreshed(u.Change.Diagnostic),
            DatabaseColumnRereadResult.Failed f => notify(f.Diagnostic),
            _ => Task.CompletedTask
        };

    /// <summary>
    /// Registers a save request that carries the diagnostic as the message to preserve, then starts
    /// saving the current draft. The returned task is that save, so the reread callback finishes
    /// only when the save does.
    /// </summary>
    Task notifyRefreshed(NoteDiagnostic diagnostic)
    {
        ActionEditor.requestSave(new ProcessEditorSaveRequest(
            preserveMessage: diagnostic));
        return ActionEditor.saveCurrentDraftAsync();
    }

    /// <summary>
    /// Wraps one diagnostic in a single-element collection for the editor's batch method.
    /// </summary>
    Task notify(NoteDiagnostic diagnostic) => ActionEditor.applyDiagnostics([diagnostic]);

    /// <summary>
    /// Falls back to the localized unavailable text when the id is null, storage is not ready, or
    /// no label has that id.
    /// </summary>
    string LabelDisplayName(Guid? id) =>
        FindLabelTemplate(id)?.displayName()
        ?? L["Action_TemplateUnavailable"].Value;

    /// <summary>
    /// Every catalogue label sorted by display name, but only when a report action is selected and
    /// storage is ready. In all other cases it is null rather than an empty list.
    /// </summary>
    IReadOnlyList<StoredLabelTemplate>? ReportPrintTargets =>
        IsReportTrigger && Controller.storage.isReady()
            ? Controller.storage.catalogue().Labels.OrderBy(
                lab => lab.displayName(), StringComparer.Ordinal).ToList()
            : null;

    /// <summary>Sentence shown next to the report printing toggle.</summary>
    string ReportPrintLegend
    {
        // Builds the legend from command text names. The current template's names come first, and
        // names from a different template the action points at are added after them.
        get
        {
            // With no current template there are no own names, and hasOwn stays false.
            var own = CurrentTemplate?.commandTexts() ?? [];
            var names = own.Select(text => text.Name).ToList();
            bool hasOwn = names.Count > 0;
            // A second template is used only when the action's template id is set, differs from
            // CurrentTemplateId, and resolves in the catalogue.
            if (SelectedCommand?.LabelTemplateId is { } target
                && target != CurrentTemplateId
                && FindLabelTemplate(target) is { } template)
            {
                var overrides = template.commandTexts();
                names.AddRange(overrides.Select(text => text.Name));
                // Collision is tested only against the first own name, and only when own names
                // exist. For example, own names [A, B] with override names [C] compare A with C
                // alone.
                bool collides = hasOwn && overrides.Any(other => IdleOperationCommand.namesCollide(
                    own[0].Name, other.Name));
                // In this branch even the zero case names the other template. With names, the
                // joined list (for example "A + C") goes into the override wording when the names
                // collide and into the add wording otherwise.
                return names.Count switch
                {
                    0 => string.Format(L["Action_Report_PrintingNoSequence"], template.displayName()),
                    _ => string.Format(
                        L[collides
                            ? "Action_Report_PrintingSequencesOverride"
                            : "Action_Report_PrintingSequencesAdd"],
                        string.Join(" + ", names),
                        template.displayName())
                };
            }
            // Without a second template the legend lists just the gathered names, or gives the
            // no-sequence message when there are none.
            return names.Count switch
            {
                0 => L["Action_Report_PrintingNoSequence"].Value,
                _ => string.Format(L["Action_Report_PrintingSequences"], string.Join(" + ", names))
            };
        }
    }

    /// <summary>Effect text shown for the report printing toggle.</summary>
    string ReportPrintConsequence(ProcessAction? command) => command switch
    {
        null => L["Action_Report_PrintingEffect"].Value,
        { AutoPrint: true } =>
            string.Format(L["Action_Report_PrintingOnEffect"], csvChoiceName(command)),
        _ => string.Format(L["Action_Report_PrintingOffEffect"], csvChoiceName(command))
    };

    /// <summary>Sentence shown next to the keep-in-run toggle.</summary>
    string ReportCopyLegend
    {
        // Chooses between three wordings from the destination that applies to the current
        // template.
        get
        {
            var destinations = CommandCsvDestinations();
            // The command-level destination's choice for the template's csv name wins. The
            // template's own csv destination is used only when that choice is null or no
            // command-level destinations exist.
            var effective = destinations?.effective(CurrentTemplate?.csvName)
                ?? CurrentTemplate?.csvDestination();
            // Offer mode has its own wording; any other non-null destination uses the directed
            // wording. Both wordings receive the file name and the folder name.
            return effective switch
            {
                null => L["Action_Report_CopyNoFile"].Value,
                { Mode: CsvMode.Offer } =>
                    string.Format(L["Action_Report_CopyOfferFile"], effective.FileName, effective.FolderName),
                { } => string.Format(L["Action_Report_CopyDirectedFile"], effective.FileName, effective.FolderName)
            };
        }
    }

    /// <summary>
    /// Follows the same pattern as ReportPrintConsequence but for the keep-in-run flag. It names
    /// the target file, or the localized fallback when no file can be resolved.
    /// </summary>
    string ReportCopyConsequence(ProcessAction? command) => command switch
    {
        null => L["Action_Report_CopyEffect"].Value,
        { FreezeInRun: true } =>
            string.Format(L["Action_Report_CopyOnEffect"], csvFileTarget(command, L["Action_Report_DestinationFallback"].Value)),
        _ => string.Format(L["Action_Report_CopyOffEffect"], csvFileTarget(command, L["Action_Report_DestinationFallback"].Value))
    };

    /// <summary>
    /// Combines the default csv folder from the report print settings with the current template's
    /// csv name. The settings are read only when they report that they can load.
    /// </summary>
    CommandCsvDestination? CommandCsvDestinations()
    {
        // When the settings cannot load or hold no default folder, the file and folder names are
        // passed on as null.
        var baseCsv = (Controller.reportPrintSettings.CanLoad
            ? Controller.reportPrintSettings.Value
            : null)?.DefaultCsvDestinationFolder;
        return CommandCsvDestination.fromSavedNames(
            baseCsv?.FileName, baseCsv?.FolderName, CurrentTemplate?.csvName);
    }

    /// <summary>
    /// Returns the file name of the slot that the current template's csv role gives for the
    /// action's point value. The fallback text is used when no destinations exist, the template has
    /// no csv role, or the role yields no slot.
    /// </summary>
    string csvFileTarget(ProcessAction command, string fallback) =>
        CommandCsvDestinations() is { } destinations
        && CurrentTemplate?.csvRole() is { } role
        && role.effective(command.point.Value) is { } slot
        ? slot.FileName
        : fallback;

    /// <summary>
    /// Returns the effective destination's mode label, or the fallback text when there is no
    /// destination, lower-cased with invariant rules for use inside the consequence sentence.
    /// </summary>
    string csvChoiceName(ProcessAction command)
    {
        var destinations = CommandCsvDestinations();
        return destinations?.effective(CurrentTemplate?.csvName) is { } effective
            ? effective.ModeLabel(L).ToLowerInvariant()
            : L["Action_Report_DestinationFallback"].Value.ToLowerInvariant();
    }

    LabelFieldMapping? MappingFor(ProcessAction command, string marker) =>
        command.labelMapping(marker);

    /// <summary>
    /// Queues the given change on the thread pool and returns that task. The change receives the
    /// action editor and the action's id, so callers pass a lambda that takes both.
    /// </summary>
    Task set(ProcessAction command, Action<ProcessActionEditorService, Guid> change) =>
        Task.Run(() => change(ActionEditor, command.Id));

    /// <summary>
    /// Markers of the current template, or an empty list when there is no current template.
    /// </summary>
    IReadOnlyList<string> allMarkers =>
        CurrentTemplate?.Markers ?? [];

    /// <summary>
    /// Clock sources take a date format, while system counters and criterion values take a number
    /// of decimal places. RenderSelectedAction shows at most one of these two editors per marker.
    /// </summary>
    bool UsesDateFormat(LabelFieldMapping mapping) =>
        mapping.SourceKind is LabelFieldSourceKind.ClockClock;

    bool UsesDecimalPlaces(LabelFieldMapping mapping) =>
        mapping.SourceKind is LabelFieldSourceKind.SystemCounter
            or LabelFieldSourceKind.CriterionValue;

    /// <summary>
    /// Shows the mapping's format text after normalization, so the input reflects the form the
    /// binding would use.
    /// </summary>
    string DateValueText(LabelFieldMapping mapping) =>
        ClockMarkerBinding.normalizedFormat(mapping.Formatting);

    /// <summary>
    /// The hint text gets the supported placeholders joined with commas as its single argument.
    /// </summary>
    string DateValueHint =>
        String.Format(L["Action_DateValueHint"], string.Join(", ", ClockMarkerBinding.Placeholders));

    /// <summary>
    /// Uses the normalized decimal places from the mapping's formatting, or the default when none
    /// can be derived. The number is printed with invariant culture, so the digits do not depend on
    /// the user's locale.
    /// </summary>
    string DecimalValueText(LabelFieldMapping mapping) =>
        (SystemMarkerBinding.normalizedDecimalPlaces(mapping.Formatting)
         ?? SystemMarkerBinding.DefaultDecimalPlaces).ToString(System.Globalization.CultureInfo.InvariantCulture);

    IReadOnlyList<string> clockFormatPreview =>
        ClockMarkerBinding.previewValues();

    IReadOnlyList<decimal> systemDecimalPreview =>
        SystemMarkerBinding.previewValues();

    IReadOnlyList<decimal> criterionDecimalPreview =>
        CriterionMarkerBinding.previewValues();

    /// <summary>
    /// Built from the controller's catalogue on every access. When there is no catalogue, an empty
    /// cycle set is returned.
    /// </summary>
    ReadOnlyCollection<CriterionMarkerBinding.CriterionCycleDefinition> availableCriterionCycles =>
        Controller.catalogue == null
            ? CriterionMarkerBinding.emptyCycles()
            : CriterionMarkerBinding.cycles(Controller.catalogue);

    /// <summary>
    /// The command argument is not consulted; the choice depends only on the available cycles and
    /// the mapping.
    /// </summary>
    CriterionMarkerBinding.CriterionCycleDefinition? selectedCriterionCycle(ProcessAction command,
        LabelFieldMapping mapping) =>
        CriterionMarkerBinding.selectedOrDefault(availableCriterionCycles, mapping);

    /// <summary>
    /// Keeps only the chosen cycle's commands that have printer commands. The result is null when
    /// no cycle is selected.
    /// </summary>
    IReadOnlyList<StoredOperationCommand>? selectedCycleCommands(ProcessAction command,
        LabelFieldMapping mapping) =>
        selectedCriterionCycle(command, mapping)?.Commands.Where(text => text.HasPrinterCommands)
            .ToArray();

    IReadOnlyList<ClockFormatDefinition> availableClockFormats =>
        ClockFormatDefinition.builtIns;

    /// <summary>
    /// A mapping needs repair only when its source kind uses a value formatter and its formatting
    /// is not confirmed valid. A null validity answer counts as invalid.
    /// </summary>
    bool NeedsFormattingRepair(LabelFieldMapping mapping) =>
        IdleOperationCommand.usesValueFormatter(mapping.SourceKind)
        && !(IdleOperationCommand.validFormatting(mapping) ?? false);

    /// <summary>
    /// Collects the review messages for one marker in a fixed order: unavailable source, missing
    /// criterion, invalid cycle, invalid formatting. RenderSelectedAction treats an empty list as
    /// mapped.
    /// </summary>
    IReadOnlyList<string> MarkerDiagnostics(ProcessAction command, LabelFieldMapping? mapping)
    {
        var actions = new List<string>();
        // A null mapping passes all four checks, so a marker with no mapping produces an empty
        // list.
        if (HasUnavailableSource(mapping))
            actions.Add(Localized(mapping, "Action_Diagnostic_UnavailableSource"));
        if (HasMissingCriterion(command, mapping))
            actions.Add(Localized(mapping, "Action_Diagnostic_MissingCriterion"));
        if (HasInvalidCycle(mapping))
            actions.Add(Localized(mapping, "Action_Diagnostic_InvalidCycle"));
        if (mapping is not null && NeedsFormattingRepair(mapping))
            actions.Add(Localized(mapping, "Action_Diagnostic_InvalidFormatting"));
        return actions;
    }

    /// <summary>
    /// Checks that each source kind carries what it needs. Catalogue metadata needs a plate source,
    /// a clock needs a non-empty normalized format, and every criterion kind needs a criterion id.
    /// A cycle additionally needs both command ids. Fixed values and counters never fail; an
    /// unrecognised kind always fails.
    /// </summary>
    bool HasUnavailableSource(LabelFieldMapping? mapping) =>
        mapping is not null && (mapping.SourceKind switch
        {
            LabelFieldSourceKind.FixedValue => false,
            LabelFieldSourceKind.CatalogueMetadata => !mapping.PlateSource.HasValue,
            LabelFieldSourceKind.ClockClock => string.IsNullOrEmpty(ClockMarkerBinding.normalizedFormat(mapping.Formatting)),
            LabelFieldSourceKind.SystemCounter => false,
            LabelFieldSourceKind.CriterionEvaluationCount => mapping.CriterionId is null,
            LabelFieldSourceKind.CriterionValue => mapping.CriterionId is null,
            LabelFieldSourceKind.CriterionPassNokTag => mapping.CriterionId is null,
            LabelFieldSourceKind.CriterionCycle => mapping.CriterionId is null || mapping.CycleTriggerCommandId is null || mapping.CycleCommandId is null,
            _ => true
        });

    /// <summary>
    /// Flags a criterion id that the controller's catalogue cannot resolve. It is also true when
    /// the controller has no catalogue, because the null-conditional lookup then yields null.
    /// </summary>
    bool HasMissingCriterion(ProcessAction? command, LabelFieldMapping? mapping) =>
        command is not null && mapping is not null && IsCriterionSource(mapping.SourceKind)
        && mapping.CriterionId is Guid id
        && Controller.catalogue?.FindReferenceCriterion(id) is null;

    /// <summary>
    /// For a cycle source missing a cycle or trigger command id, HasUnavailableSource is also true,
    /// so such a marker shows two messages.
    /// </summary>
    static bool HasInvalidCycle(LabelFieldMapping? mapping) =>
        mapping?.SourceKind == LabelFieldSourceKind.CriterionCycle
        && (mapping.CycleCommandId is null || mapping.CycleTriggerCommandId is null);

    /// <summary>
    /// Criterion-based kinds look up the key with a "_Criterion" suffix, for example
    /// "Action_Diagnostic_InvalidCycle_Criterion". The other known kinds and any unknown kind use
    /// the bare key.
    /// </summary>
    string Localized(LabelFieldMapping mapping, string key) =>
        mapping.SourceKind switch
        {
            LabelFieldSourceKind.FixedValue or LabelFieldSourceKind.CatalogueMetadata or LabelFieldSourceKind.ClockClock or LabelFieldSourceKind.SystemCounter => L[key].Value,
            LabelFieldSourceKind.CriterionEvaluationCount or LabelFieldSourceKind.CriterionValue or LabelFieldSourceKind.CriterionPassNokTag or LabelFieldSourceKind.CriterionCycle => L[key + "_Criterion"],
            _ => L[key].Value
        };

    /// <summary>
    /// Writes nothing when no action is selected. Each builder call takes a sequence number, which
    /// Blazor uses to match output between renders, so each call site keeps its own fixed number
    /// even inside loops.
    /// </summary>
    void RenderSelectedAction(RenderTreeBuilder builder)
    {
        var command = SelectedCommand;
        if (command is null)
            return;

        // Diagnostics are computed before any output, but their banner is written only after the
        // inspector block closes.
        var commandDiagnostics = CommandDiagnostics(command);
        bool isReport = command.Kind == ProcessActionKind.PrintReport;
        bool isLogic = command.Kind == ProcessActionKind.LogicAction;
        bool isDatabase = command.Kind == ProcessActionKind.DatabaseCommand;
        bool isLabel = command.Kind == ProcessActionKind.PrintLabel;
        // The template and marker snapshot exist only for label actions whose template resolves;
        // the label section below branches on both.
        var template = isLabel ? FindLabelTemplate(command.LabelTemplateId) : null;
        var snapshot = template is null ? null : MarkerSnapshotFor(template);

        // The emittance and trigger fields come first for every kind, each with its content built
        // by a separate fragment method.
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "ui-inspector");
        builder.OpenComponent<LabelledField>(158);
        builder.AddComponentParameter(159, "Label", L["Action_EmitsLabel"].Value);
        builder.AddComponentParameter(160, "Class", "ui-inspector-field");
        builder.AddAttribute(161, "ChildContent", EmitsFieldContent(command));
        builder.CloseComponent();
        builder.OpenComponent<LabelledField>(174);
        builder.AddComponentParameter(175, "Label", L["Action_TriggerLabel"].Value);
        builder.AddComponentParameter(176, "Class", "ui-inspector-field");
        builder.AddAttribute(177, "ChildContent", TriggerFieldContent(command));
        builder.CloseComponent();

        // Exactly one kind-specific block follows: report, logic action, database, or otherwise
        // the global template field. That last branch includes label actions.
        if (isReport)
        {
            builder.OpenComponent<LabelledField>(189);
            builder.AddComponentParameter(190, "Label", L["Action_ReportLabel"].Value);
            builder.AddComponentParameter(191, "Class", "ui-inspector-field");
            builder.AddAttribute(192, "ChildContent", ReportFieldContent(command));
            builder.CloseComponent();
            // The printing and copy toggles appear only when the report template resolves under
            // FindReportLayout; otherwise only the report picker is shown.
            if (FindReportLayout(command.ReportTemplateId) is not null)
            {
                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "ui-inspector-field");
                builder.OpenElement(207, "span");
                builder.AddAttribute(208, "class", "input-label");
                builder.AddContent(209, L["Action_ReportPrintingLabel"].Value);
                builder.CloseElement();
                builder.OpenComponent<Checkbox>(211);
                builder.AddComponentParameter(212, "Value", command.AutoPrint);
                // The callback captures the action object read at render time and passes it to
                // SetAutoPrint together with the new value.
                builder.AddComponentParameter(213, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, on => SetAutoPrint(command, on)));
                builder.AddComponentParameter(214, "Label", L["Action_PrintAutomatically"].Value);
                builder.AddComponentParameter(215, "Disabled", !CanConfigure);
                builder.CloseComponent();
                builder.OpenComponent<FieldLegend>(217);
                builder.AddComponentParameter(218, "Text", ReportPrintLegend);
                builder.AddComponentParameter(219, "Effect", ReportPrintConsequence(command));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "ui-inspector-field");
                builder.OpenElement(223, "span");
                builder.AddAttribute(224, "class", "input-label");
                builder.AddContent(225, L["Action_ReportCopyLabel"].Value);
                builder.CloseElement();
                builder.OpenComponent<Checkbox>(227);
                // Same layout as the printing toggle, driven by the action's FreezeInRun flag and
                // described by the copy legend and consequence.
                builder.AddComponentParameter(228, "Value", command.FreezeInRun);
                builder.AddComponentParameter(229, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, on => SetFreezeInRun(command, on)));
                builder.AddComponentParameter(230, "Label", L["Action_KeepItInTheRun"].Value);
                builder.AddComponentParameter(231, "Disabled", !CanConfigure);
                builder.CloseComponent();
                builder.OpenComponent<FieldLegend>(233);
                builder.AddComponentParameter(234, "Text", ReportCopyLegend);
                builder.AddComponentParameter(235, "Effect", ReportCopyConsequence(command));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        else if (isLogic)
        {
            builder.OpenComponent<LabelledField>(236);
            builder.AddComponentParameter(237, "Label", L["Action_LogicActionLabel"].Value);
            builder.AddComponentParameter(238, "Class", "ui-inspector-field");
            builder.AddAttribute(239, "ChildContent", LogicActionFieldContent(command));
            builder.CloseComponent();
        }
        else if (isDatabase)
        {
            builder.OpenComponent<LabelledField>(252);
            builder.AddComponentParameter(253, "Label", L["Action_DatabaseDeviceLabel"].Value);
            builder.AddComponentParameter(254, "Class", "ui-inspector-field");
            builder.AddAttribute(255, "ChildContent", DatabaseDeviceFieldContent(command));
            builder.CloseComponent();
            builder.OpenComponent<LabelledField>(269);
            builder.AddComponentParameter(270, "Label", L["Action_DatabaseTableLabel"].Value);
            builder.AddComponentParameter(271, "Class", "ui-inspector-field");
            builder.AddAttribute(272, "ChildContent", DatabaseTableFieldContent(command));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<LabelledField>(288);
            builder.AddComponentParameter(289, "Label", L["Action_GlobalTemplateLabel"].Value);
            builder.AddComponentParameter(290, "Class", "ui-inspector-field");
            builder.AddAttribute(291, "ChildContent", GlobalTemplateFieldContent(command));
            builder.CloseComponent();
        }

        // Only run-completed triggers get a verdict filter. Each of the four checkboxes toggles
        // its own flag through ToggleVerdict.
        if (command.Trigger == ProcessActionTrigger.RunCompleted)
        {
            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "ui-inspector-field");
            builder.OpenElement(306, "span");
            builder.AddAttribute(307, "class", "input-label");
            builder.AddContent(308, L["Action_VerdictFilterLabel"].Value);
            builder.CloseElement();
            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "as-marker-verdicts");
            builder.OpenComponent<Checkbox>(312);
            builder.AddComponentParameter(313, "Value", VerdictSelected(command, RunVerdictFilter.Ok));
            builder.AddComponentParameter(314, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, on => ToggleVerdict(command, RunVerdictFilter.Ok, on)));
            builder.AddComponentParameter(315, "Label", L["Action_VerdictOk"].Value);
            builder.AddComponentParameter(316, "Disabled", !CanConfigure);
            builder.CloseComponent();
            builder.OpenComponent<Checkbox>(318);
            builder.AddComponentParameter(319, "Value", VerdictSelected(command, RunVerdictFilter.Nok));
            builder.AddComponentParameter(320, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, on => ToggleVerdict(command, RunVerdictFilter.Nok, on)));
            builder.AddComponentParameter(321, "Label", L["Action_VerdictNok"].Value);
            builder.AddComponentParameter(322, "Disabled", !CanConfigure);
            builder.CloseComponent();
            builder.OpenComponent<Checkbox>(324);
            builder.AddComponentParameter(325, "Value", VerdictSelected(command, RunVerdictFilter.Indeterminate));
            builder.AddComponentParameter(326, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, on => ToggleVerdict(command, RunVerdictFilter.Indeterminate, on)));
            builder.AddComponentParameter(327, "Label", L["Action_VerdictIndeterminate"].Value);
            builder.AddComponentParameter(328, "Disabled", !CanConfigure);
            builder.CloseComponent();
            builder.OpenComponent<Checkbox>(330);
            builder.AddComponentParameter(331, "Value", VerdictSelected(command, RunVerdictFilter.NoVerdict));
            builder.AddComponentParameter(332, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, on => ToggleVerdict(command, RunVerdictFilter.NoVerdict, on)));
            builder.AddComponentParameter(333, "Label", L["Action_VerdictNone"].Value);
            builder.AddComponentParameter(334, "Disabled", !CanConfigure);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the inspector container, so the banner and the sections below are siblings of it,
        // not children.
        builder.CloseElement();

        // The caution banner appears only when the action has at least one diagnostic.
        if (commandDiagnostics.Count > 0)
        {
            builder.OpenComponent<Banner>(335);
            builder.AddComponentParameter(336, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(337, "Title", L["Action_NeedsReview"].Value);
            builder.AddComponentParameter(338, "Class", "as-mt");
            builder.AddAttribute(339, "ChildContent", DiagnosticsContent(commandDiagnostics));
            builder.CloseComponent();
        }

        // The label section shows exactly one of: a missing-template note, a no-printer-commands
        // banner, a snapshot error, a fixed-template note, or the marker list.
        if (isLabel)
        {
            builder.OpenElement(343, "span");
            builder.AddAttribute(344, "class", "eyebrow as-mt");
            builder.AddContent(345, L["Action_MarkersEyebrow"].Value);
            builder.CloseElement();

            // The message depends on whether the action has no template id at all or names one
            // that cannot be found. Existing mappings are then listed by marker, sorted ordinally.
            if (template is null)
            {
                builder.OpenElement(346, "div");
                builder.AddAttribute(347, "class", "as-marker-preserved");
                builder.OpenElement(348, "strong");
                builder.AddContent(349, L[!command.LabelTemplateId.HasValue
                    ? "Action_ChooseTemplateForMarkers"
                    : "Action_TemplateUnavailable"].Value);
                builder.CloseElement();
                if (command.Mappings.Count > 0)
                {
                    builder.OpenElement(350, "span");
                    builder.AddContent(351, L["Action_MappingsPreserved"].Value);
                    builder.CloseElement();
                    builder.OpenElement(353, "div");
                    builder.AddAttribute(354, "class", "as-marker-preserved-list");
                    foreach (var preserved in command.Mappings.OrderBy(mapping => mapping.Marker, StringComparer.Ordinal))
                    {
                        builder.OpenElement(355, "code");
                        builder.AddContent(356, MarkerText(preserved.Marker));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (!template.HasPrinterCommands)
            {
                builder.OpenComponent<Banner>(357);
                builder.AddComponentParameter(358, "Severity", Banner.BannerSeverity.Caution);
                builder.AddAttribute(359, "ChildContent", NoPrinterCommandsContent(template));
                builder.CloseComponent();
            }
            else if (snapshot!.Error != null)
            {
                builder.OpenComponent<Banner>(361);
                builder.AddComponentParameter(362, "Severity", Banner.BannerSeverity.Caution);
                builder.AddAttribute(363, "ChildContent", SnapshotErrorContent(snapshot));
                builder.CloseComponent();
                // When the snapshot has an error, existing mappings are listed by marker in
                // ordinal order, as in the missing-template case.
                if (command.Mappings.Count > 0)
                {
                    builder.OpenElement(365, "div");
                    builder.AddAttribute(366, "class", "as-marker-preserved");
                    builder.OpenElement(367, "strong");
                    builder.AddContent(368, L["Action_MappingsKept"].Value);
                    builder.CloseElement();
                    builder.OpenElement(370, "span");
                    builder.AddContent(371, L["Action_RepairTemplateFirst"].Value);
                    builder.CloseElement();
                    builder.OpenElement(373, "div");
                    builder.AddAttribute(374, "class", "as-marker-preserved-list");
                    foreach (var kept in command.Mappings.OrderBy(mapping => mapping.Marker, StringComparer.Ordinal))
                    {
                        builder.OpenElement(375, "code");
                        builder.AddContent(376, MarkerText(kept.Marker));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else if (snapshot.Markers.Count == 0)
            {
                // A template with an empty marker list is shown as fixed, with nothing to map.
                builder.OpenElement(377, "div");
                builder.AddAttribute(378, "class", "as-marker-preserved");
                builder.OpenElement(379, "strong");
                builder.AddContent(380, L["Action_FixedTemplate"].Value);
                builder.CloseElement();
                builder.OpenElement(382, "span");
                builder.AddContent(383, L["Action_FixedTemplateNote"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(384, "div");
                builder.AddAttribute(385, "class", "as-marker-list");
                // One row per marker in snapshot order. SetKey on the marker lets Blazor keep each
                // row's elements matched to the same marker across renders.
                foreach (var marker in snapshot.Markers)
                {
                    var mapping = MappingFor(command, marker);
                    var diagnostics = MarkerDiagnostics(command, mapping);
                    // A marker counts as mapped exactly when it has no diagnostics. This one flag
                    // drives the row class, the pill text and style, and the note below the
                    // fields.
                    bool mapped = diagnostics.Count == 0;

                    builder.OpenElement(386, "div");
                    // For a mapped row the null concatenates as empty, leaving only a trailing
                    // space after the base class.
                    builder.AddAttribute(387, "class", "as-marker-row " + (mapped ? null : "is-review"));
                    builder.SetKey(marker);
                    builder.OpenElement(388, "div");
                    builder.AddAttribute(389, "class", "as-marker-head");
                    builder.OpenElement(390, "code");
                    builder.AddContent(391, MarkerText(marker));
                    builder.CloseElement();
                    builder.OpenElement(393, "span");
                    builder.AddAttribute(394, "class", "as-pill " + (mapped ? "as-pill-success" : "as-pill-caution"));
                    builder.AddContent(395, L[mapped ? "Action_MarkerMapped" : "Action_MarkerRequired"].Value);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(397, "div");
                    builder.AddAttribute(398, "class", "as-marker-fields");
                    builder.OpenComponent<LabelledField>(399);
                    builder.AddComponentParameter(400, "Label", L["Action_FrozenSourceLabel"].Value);
                    builder.AddComponentParameter(401, "Class", "ui-field-stack as-marker-source");
                    builder.AddAttribute(402, "ChildContent", MarkerSourceContent(command, marker, mapping));
                    builder.CloseComponent();
                    // Catalogue metadata sources get a metadata picker. Criterion sources instead
                    // get a criterion picker followed by a cycle picker.
                    if (mapping is not null && mapping.SourceKind == LabelFieldSourceKind.CatalogueMetadata)
                    {
                        builder.OpenComponent<LabelledField>(412);
                        builder.AddComponentParameter(413, "Label", L["Action_CatalogueMetadataLabel"].Value);
                        builder.AddComponentParameter(414, "Class", "ui-field-stack as-marker-source");
                        builder.AddAttribute(415, "ChildContent", MarkerCatalogueMetadataContent(command, marker, mapping));
                        builder.CloseComponent();
                    }
                    else if (mapping is not null && IsCriterionSource(mapping.SourceKind))
                    {
                        builder.OpenComponent<LabelledField>(423);
                        builder.AddComponentParameter(424, "Label", L["Action_CriterionLabel"].Value);
                        builder.AddComponentParameter(425, "Class", "ui-field-stack as-marker-source");
                        builder.AddAttribute(426, "ChildContent", MarkerCriterionContent(command, marker, mapping));
                        builder.CloseComponent();
                        builder.OpenComponent<LabelledField>(435);
                        builder.AddComponentParameter(436, "Label", L["Action_CycleLabel"].Value);
                        builder.AddComponentParameter(437, "Class", "ui-field-stack as-marker-narrow");
                        builder.AddAttribute(438, "ChildContent", MarkerCycleContent(command, marker, mapping));
                        builder.CloseComponent();
                    }
                    // The format editors are chosen separately from the pickers above, so a
                    // criterion value gets both criterion pickers and a decimal-places field.
                    if (mapping is not null && UsesDateFormat(mapping))
                    {
                        builder.OpenComponent<LabelledField>(446);
                        builder.AddComponentParameter(447, "Label", L["Action_ValueFormatLabel"].Value);
                        builder.AddComponentParameter(448, "Class", "ui-field-stack as-marker-source");
                        builder.AddAttribute(449, "ChildContent", MarkerValueFormatContent(command, marker, mapping));
                        builder.CloseComponent();
                    }
                    else if (mapping is not null && UsesDecimalPlaces(mapping))
                    {
                        builder.OpenComponent<LabelledField>(457);
                        builder.AddComponentParameter(458, "Label", L["Action_DecimalPlacesLabel"].Value);
                        builder.AddComponentParameter(459, "Class", "ui-field-stack as-marker-narrow");
                        builder.AddAttribute(460, "ChildContent", MarkerDecimalPlacesContent(command, marker, mapping));
                        builder.CloseComponent();
                    }
                    // The repair button appears only when the formatting needs repair and is
                    // disabled when editing is locked.
                    if (mapping is not null && NeedsFormattingRepair(mapping))
                    {
                        builder.OpenElement(468, "button");
                        builder.AddAttribute(469, "type", "button");
                        builder.AddAttribute(470, "class", "ui-btn ui-btn-default as-marker-repair");
                        builder.AddAttribute(471, "disabled", !CanConfigure);
                        builder.AddAttribute(472, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearInvalidFormatting(command, marker)));
                        builder.AddContent(473, L["Action_ClearInvalidFormatting"].Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    if (!mapped)
                    {
                        builder.OpenElement(474, "div");
                        builder.AddAttribute(475, "class", "as-marker-note");
                        // All messages for the marker are joined with a middle dot into a single
                        // note.
                        builder.AddContent(476, string.Join(" · ", diagnostics));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Stale mappings are listed after whichever label branch ran, including the
            // missing-template and error cases.
            var staleMappings = StaleMappings(command);
            if (staleMappings is { Count: > 0 })
            {
                builder.OpenElement(477, "div");
                builder.AddAttribute(478, "class", "as-marker-stale");
                builder.OpenElement(479, "div");
                builder.AddAttribute(480, "class", "as-marker-stale-head");
                builder.OpenElement(481, "strong");
                builder.AddContent(482, L["Action_RemovedMarkers"].Value);
                builder.CloseElement();
                builder.OpenElement(484, "span");
                builder.AddAttribute(485, "class", "as-pill as-pill-caution");
                // A count of one uses a fixed string; larger counts pass the count as a format
                // argument to the localized text.
                builder.AddContent(486, (staleMappings.Count == 1
                    ? L["Action_StaleCountOne"]
                    : L["Action_StaleCountMany", staleMappings.Count]).Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(488, "div");
                builder.AddAttribute(489, "class", "field-description");
                builder.AddContent(490, L["Action_StaleNote"].Value);
                builder.CloseElement();
                foreach (var stale in staleMappings)
                {
                    builder.OpenElement(491, "div");
                    builder.AddAttribute(492, "class", "as-marker-stale-row");
                    // Rows are keyed by mapping id, so removing one stale mapping does not disturb
                    // the elements of the others.
                    builder.SetKey(stale.Id);
                    builder.OpenElement(493, "code");
                    builder.AddContent(494, MarkerText(stale.Marker));
                    builder.CloseElement();
                    builder.OpenElement(496, "span");
                    builder.AddContent(497, SourceKindLabel(command.Trigger, stale.SourceKind, L));
                    builder.CloseElement();
                    builder.OpenComponent<IconButton>(499);
                    builder.AddComponentParameter(500, "Glyph", RemoveGlyph);
                    builder.AddComponentParameter(501, "Tooltip", L["Action_RemoveStaleMapping"].Value);
                    builder.AddComponentParameter(502, "Danger", true);
                    builder.AddComponentParameter(503, "Disabled", !CanConfigure);
                    builder.AddComponentParameter(504, "OnClick",
                        EventCallback.Factory.Create(this, () => RemoveStaleMapping(command, stale)));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // The database section is the last output of the method, so the early return below skips
        // nothing else.
        if (isDatabase)
        {
            builder.OpenElement(505, "div");
            builder.AddAttribute(506, "class", "as-db-columns-head as-mt");
            builder.OpenElement(507, "span");
            builder.AddAttribute(508, "class", "eyebrow");
            builder.AddContent(509, L["Action_DatabaseColumnsEyebrow"].Value);
            builder.CloseElement();
            builder.OpenComponent<Button>(511);
            builder.AddComponentParameter(512, "OnClick",
                EventCallback.Factory.Create(this, () => RereadDatabaseColumns(command)));
            builder.AddComponentParameter(513, "Permitted", MayConfigure);
            // Both the Disabled flag and the tooltip come from RereadBlockReason. When it is null,
            // the tooltip explains what reading the columns does.
            builder.AddComponentParameter(514, "Disabled", RereadBlockReason(command) != null);
            builder.AddComponentParameter(515, "Tooltip",
                RereadBlockReason(command) ?? L["Action_DatabaseReadColumnsPurpose"].Value);
            builder.AddAttribute(516, "ChildContent", ReadColumnsButtonContent(command));
            builder.CloseComponent();
            builder.CloseElement();

            // With no columns the section shows a single note and the method returns.
            if (command.DatabaseColumns.Count == 0)
            {
                builder.OpenElement(518, "div");
                builder.AddAttribute(519, "class", "as-marker-preserved");
                builder.OpenElement(520, "span");
                builder.AddContent(521, L["Action_DatabaseNoColumns"].Value);
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(522, "div");
            builder.AddAttribute(523, "class", "as-db-column-list");
            // Rows follow OrderedDatabaseColumns and are keyed by column id. A non-null remark
            // marks the row for review and adds a note below its fields.
            foreach (var column in command.OrderedDatabaseColumns)
            {
                string? remark = ColumnRemark(command, column);
                builder.OpenElement(524, "div");
                builder.AddAttribute(525, "class", "as-marker-row " + (remark == null ? null : "is-review"));
                builder.SetKey(column.Id);
                builder.OpenElement(526, "div");
                builder.AddAttribute(527, "class", "as-marker-head");
                builder.OpenElement(528, "code");
                builder.AddContent(529, column.Column);
                builder.CloseElement();
                builder.OpenElement(531, "span");
                builder.AddAttribute(532, "class", "as-db-column-type");
                builder.AddContent(533, column.TypeName);
                builder.CloseElement();
                // The required pill uses caution style while the column has no source and success
                // style once a source is set.
                if (column.Required)
                {
                    builder.OpenElement(534, "span");
                    builder.AddAttribute(535, "class", "as-pill " + (column.SourceKind == DatabaseColumnSourceKind.None
                        ? "as-pill-caution"
                        : "as-pill-success"));
                    builder.AddContent(536, L["Action_DatabaseColumnRequiredPill"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(538, "div");
                builder.AddAttribute(539, "class", "as-marker-fields");
                builder.OpenComponent<LabelledField>(540);
                builder.AddComponentParameter(541, "Label", L["Action_DatabaseColumnSourceLabel"].Value);
                builder.AddComponentParameter(542, "Class", "ui-field-stack as-marker-source");
                builder.AddAttribute(543, "ChildContent", ColumnSourceContent(command, column));
                builder.CloseComponent();
                // The extra picker depends on the column's source: catalogue metadata, a
                // criterion, or fixed text. Any other source shows only the source field.
                if (column.SourceKind == DatabaseColumnSourceKind.CatalogueMetadata)
                {
                    builder.OpenComponent<LabelledField>(553);
                    builder.AddComponentParameter(554, "Label", L["Action_CatalogueMetadataLabel"].Value);
                    builder.AddComponentParameter(555, "Class", "ui-field-stack as-marker-source");
                    builder.AddAttribute(556, "ChildContent", ColumnCatalogueMetadataContent(command, column));
                    builder.CloseComponent();
                }
                else if (IsCriterionColumn(column))
                {
                    builder.OpenComponent<LabelledField>(564);
                    builder.AddComponentParameter(565, "Label", L["Action_CriterionLabel"].Value);
                    builder.AddComponentParameter(566, "Class", "ui-field-stack as-marker-source");
                    builder.AddAttribute(567, "ChildContent", ColumnCriterionContent(command, column));
                    builder.CloseComponent();
                }
                else if (column.SourceKind == DatabaseColumnSourceKind.FixedText)
                {
                    builder.OpenComponent<LabelledField>(575);
                    builder.AddComponentParameter(576, "Label", L["Action_DatabaseFixedTextLabel"].Value);
                    builder.AddComponentParameter(577, "Class", "ui-field-stack as-marker-source");
                    builder.AddAttribute(578, "ChildContent", ColumnFixedTextContent(command, column));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                if (remark != null)
                {
                    builder.OpenElement(585, "div");
                    builder.AddAttribute(586, "class", "as-marker-note");
                    builder.AddContent(587, remark);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
