/*
 * Keeps a running count of configuration problems and re-scans whenever process models, user
 * assets, the logic runtime, dashboards, label or report templates, or the connector's shape
 * change. Change events restart a shared debounce timer, so a burst of edits leads to one
 * background scan. Each scan collects process, expression/action/alarm and dashboard findings in
 * that order, and repeats while the connector is transitioning. Every scan takes a generation
 * number, so a slower, older scan cannot overwrite a newer count. StartAsync must run before any
 * events trigger re-scans, and StopAsync unhooks the events and cancels pending work.
 */
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Reporting;

namespace App.Validation;

/// <summary>
/// Scans the configuration for references that no longer resolve and exposes the
/// count to the application shell. The scan covers the process units' channel bindings,
/// interlock and automation sources, the procedures and their occurrences, the action
/// commands, the addresses each expression, action script and alarm names, and the
/// dashboards' channel bindings.
/// </summary>
internal sealed class ConfigurationValidator(
    IServiceScopeFactory scopeFactory,
    ICommunicationService communication,
    ILogicRuntime runtime,
    IExpressionEvaluator evaluator,
    ActionScriptRunner actions,
    ILogicAddressSpace addressSpace,
    IDashboardService dashboards,
    IProcessService procedures,
    IProcessLabelService labels,
    IReportTemplateService reportLayouts,
    IUserAssetService userAssets,
    ComponentCatalog catalog,
    IStringLocalizer<ValidationStrings> text,
    IStringLocalizer<ProcessStrings> processText,
    IStringLocalizer<SharedStrings> vocabulary)
    : IConfigurationValidator
{
    /// <summary>Editor changes arrive in bursts. This margin collects a burst into one
    /// re-scan so the count settles once per edit.</summary>
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Guards the two token sources and _verdicts, so that scheduling, stopping and publishing
    /// never see each other half-finished.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Linked to the token given to StartAsync and set to null by StopAsync; ScheduleRecheck treats
    /// null as "not running" and schedules nothing.
    /// </summary>
    private CancellationTokenSource? _source;
    /// <summary>
    /// The token of the one pending debounced re-scan; it is replaced on every change event, which
    /// cancels the earlier delay or the scan it started.
    /// </summary>
    private CancellationTokenSource? _debouncing;
    /// <summary>
    /// Written only through Interlocked.Exchange in TryPublish and read through Volatile.Read, so
    /// readers on other threads see the latest published count.
    /// </summary>
    private int _issues;
    private bool _started;

    /// <summary>Sequence number handed to each scan as it starts.</summary>
    private long _generations;

    /// <summary>The newest scan generation that has reported its count. Scans that
    /// started earlier may not overwrite it.</summary>
    private long _verdicts;

    /// <summary>
    /// Only the number of findings is kept here; callers that need the findings themselves must
    /// call ScanAsync.
    /// </summary>
    public int IssueCount => Volatile.Read(ref _issues);

    /// <summary>
    /// ScanAsync raises this only when its count is accepted and differs from the previous one; a
    /// debounced re-scan raises it after every scan that completes.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// A second call while already started does nothing, so the handlers are never attached twice.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started) return Task.CompletedTask;
        _started = true;
        // Linking means that cancelling the caller's token also cancels every debounced re-scan
        // derived from _source.
        _source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Events with three different signatures all map to the Recheck overloads below, and each
        // one only schedules work.
        communication.Connector.ShapeChanged += Recheck;
        procedures.ModelsChanged += Recheck;
        userAssets.Changed += Recheck;
        runtime.Changed += Recheck;
        dashboards.Changed += Recheck;
        labels.TemplatesChanged += Recheck;
        reportLayouts.TemplatesChanged += Recheck;

        // The first scan also goes through the debounce, so IssueCount stays at zero until about
        // 750 ms after start.
        ScheduleRecheck();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping an instance that was never started, or stopping it twice, returns at once.
        if (!_started) return Task.CompletedTask;
        _started = false;

        // Handlers are removed before the tokens are cancelled, so no new re-scan can be scheduled
        // against a source that is being disposed.
        communication.Connector.ShapeChanged -= Recheck;
        procedures.ModelsChanged -= Recheck;
        userAssets.Changed -= Recheck;
        runtime.Changed -= Recheck;
        dashboards.Changed -= Recheck;
        labels.TemplatesChanged -= Recheck;
        reportLayouts.TemplatesChanged -= Recheck;
        lock (_gate)
        {
            // Cancelling _debouncing ends a pending delay or a running re-scan; cancelling _source
            // also covers tokens linked to it.
            _debouncing?.Cancel();
            _debouncing?.Dispose();
            _debouncing = null;
            _source?.Cancel();
            _source?.Dispose();
            // With _source null, any late ScheduleRecheck call returns without scheduling.
            _source = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>One pass over the whole graph.</summary>
    public async Task<IReadOnlyList<ValidationIssue>> ScanAsync(CancellationToken cancellationToken = default)
    {
        // The generation is taken before the scan starts. A scan that began later therefore always
        // wins, even if it finishes first.
        long generation = Interlocked.Increment(ref _generations);
        IReadOnlyList<ValidationIssue> issues = await SnapshotOnStableConnectorAsync(cancellationToken);
        // For example, if the stored count is 4 and this scan finds 4, TryPublish returns false
        // and no Changed event fires.
        if (TryPublish(generation, issues.Count))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return issues;
    }

    /// <summary>
    /// Returns true only when this generation is not stale and the stored count actually changed.
    /// Example: scans 5 and 6 overlap and 6 publishes first; then 5 finds 5 &lt; 6, is dropped and
    /// returns false.
    /// </summary>
    private bool TryPublish(long generation, int count)
    {
        lock (_gate)
        {
            // Generations are unique, so equality cannot occur here; only a strictly older scan is
            // rejected.
            if (generation < _verdicts) return false;
            _verdicts = generation;
            // The swap and the comparison use the value that was replaced, so "changed" is judged
            // against exactly what readers saw before.
            return Interlocked.Exchange(ref _issues, count) != count;
        }
    }

    /// <summary>
    /// Returns findings from one pass during which the connector stayed settled. Tag and device
    /// lookups made during a transition could report references as missing when they will reappear.
    /// </summary>
    private async Task<IReadOnlyList<ValidationIssue>> SnapshotOnStableConnectorAsync(
        CancellationToken cancellationToken)
    {
        // Retry only when the connector transitioned while the scan ran, so a steady
        // state costs one pass.
        Connector connector = communication.Connector;
        while (true)
        {
            // Both the transition counter and the busy flag are read before the scan. A transition
            // that starts and ends during the scan still shows up as a changed counter.
            long firstGeneration = connector.TransitionGeneration;
            bool firstState = !connector.IsTransitioning;

            List<ValidationIssue> issues = await EvaluateConfiguredScanAsync(cancellationToken);

            // The result is accepted only if the connector was idle before and after the scan and
            // no transition happened in between.
            if (firstState &&
                !connector.IsTransitioning && connector.TransitionGeneration == firstGeneration)
            {
                return issues;
            }

            // Waiting for the connector to settle first keeps the loop from re-scanning over and
            // over during a long transition. Cancellation from this wait or from the scan leaves
            // the loop by exception.
            await connector.WaitUntilSettledAsync(cancellationToken);
        }
    }

    /// <summary>
    /// The order of the calls fixes the order of the returned list: process findings first, then
    /// logic definitions, then dashboards.
    /// </summary>
    private async Task<List<ValidationIssue>> EvaluateConfiguredScanAsync(CancellationToken cancellationToken)
    {
        var issues = new List<ValidationIssue>();
        await AddProcessesAsync(issues, cancellationToken);
        AddExpressionsAndActions(issues);
        await AddDashboardsAsync(issues, cancellationToken);
        return issues;
    }

    /// <summary>
    /// Repositories are resolved from a fresh async scope for each scan, and the scope is disposed
    /// when the method returns. Each scan therefore reads from its own scoped repository instances.
    /// </summary>
    private async Task AddProcessesAsync(List<ValidationIssue> issues, CancellationToken cancellationToken)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IProcessModelRepository processes = scope.ServiceProvider.GetRequiredService<IProcessModelRepository>();
        ILabelTemplateRepository labelTemplates = scope.ServiceProvider.GetRequiredService<ILabelTemplateRepository>();
        // Label and report templates are loaded once per scan and shared by every action command
        // in every model, rather than fetched for each command.
        IReadOnlyList<LabelTemplate> labelKnown = await labelTemplates.GetAllAsync(cancellationToken);
        IReportTemplateRepository reportTemplateRepository =
            scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>();
        IReadOnlyList<ReportTemplate> reportKnown = await reportTemplateRepository.GetAllAsync(cancellationToken);
        // A null template id resolves to null; otherwise the lookup is a linear search of the
        // loaded list by id.
        Func<Guid?, LabelTemplate?> labelTemplate = id => id is { } known
            ? labelKnown.FirstOrDefault(template => template.Id == known)
            : null;
        Func<Guid?, ReportTemplate?> reportTemplate = id => id is { } known
            ? reportKnown.FirstOrDefault(template => template.Id == known)
            : null;

        // One marker dictionary is shared across all models and actions in this scan, so command
        // diagnostics can compare markers across commands.
        var actionMarkers = new Dictionary<Guid, ActionCommandDiagnostics.MarkerSnapshot>();
        IReadOnlyList<ProcessModel> models = await processes.GetAllAsync(cancellationToken);
        foreach (ProcessModel model in models)
        {
            foreach (Unit unit in model.Units)
            {
                foreach (ChannelBinding binding in unit.Bindings)
                {
                    // Returns the unresolved key, or null when the binding's tag or variable
                    // resolves through the given lookups.
                    string? lost = ChannelBindingSource.MissingKey(
                        binding, communication.ResolveTagByKey, runtime.ResolveVariableByKey);
                    if (lost == null) continue;

                    // A binding whose channel no longer exists on the model is still reported,
                    // under a placeholder channel name.
                    string channel = model.FindChannel(binding.ChannelId)?.Name
                                     ?? text["Channel_Removed"];
                    issues.Add(ValidationIssue.Missing(
                        ValidationIssueKind.Binding, text["Type_ChannelBinding"], channel,
                        ProcessLocation(model, unit),
                        binding.BindsToTag ? text["Field_Tag"] : text["Field_Variable"],
                        lost, model.Id, unit.Id, ProcessRepairScreen.Channels));
                }

                // Returns the unit's interlock source, which may be inherited from the model
                // (FromModel decides the wording of the detail).
                StopInterlockSource source = model.StopInterlockSourceFor(unit);
                // Because of the else-if, an enabled interlock with no source is reported only as
                // missing, and its well-formedness is not checked as well.
                if (model.StopInterlockEnabled && !source.HasSource)
                {
                    issues.Add(UnitWarning(model, unit, text["Field_Source"],
                        source.FromModel
                            ? text["Detail_InterlockFollowsModel"]
                            : text["Detail_NoBooleanSource"]));
                }
                else if (!source.IsWellFormed)
                {
                    issues.Add(UnitWarning(model, unit, text["Field_Source"],
                        text["Detail_BothSourcesSelected"]));
                }

                // The tag and the variable are checked one after the other. A source that names
                // both can therefore also produce a tag finding and a variable finding.
                if (source.TagId is { } interlockTag)
                {
                    Tag? tag = communication.ResolveTagById(interlockTag);
                    if (tag == null)
                    {
                        issues.Add(UnitWarning(model, unit, text["Field_Tag"],
                            text["Detail_InterlockTagRemoved"]));
                    }
                    else if (tag.OpcUaType is OpcUaDataType.DateTime or OpcUaDataType.Guid or OpcUaDataType.ByteString)
                    {
                        issues.Add(UnitWarning(model, unit, text["Field_Tag"],
                            text["Detail_TagNotBooleanConvertible", tag.OpcUaType]));
                    }
                }

                if (source.VariableId is { } interlockVariable)
                {
                    VariableDefinition? bound =
                        runtime.Variables.FirstOrDefault(candidate => candidate.Id == interlockVariable);
                    if (bound == null)
                    {
                        issues.Add(UnitWarning(model, unit, text["Field_Variable"],
                            text["Detail_InterlockVariableRemoved"]));
                    }
                    else if (bound.OutputType is not (ApplicationDataType.Bool or ApplicationDataType.Integer
                             or ApplicationDataType.Real or ApplicationDataType.String))
                    {
                        issues.Add(UnitWarning(model, unit, text["Field_Variable"],
                            text["Detail_VariableNotBooleanConvertible",
                                ValueCategoryNames.Lowercase(bound.OutputType, vocabulary)]));
                    }
                }

                AddAutomationIssues(model, unit, issues);
            }

            // Procedure and action checks run once per model, after all of its units.
            AddProcedureIssues(model, issues);
            AddActionIssues(model, labelTemplate, reportTemplate, actionMarkers, issues);
        }
    }

    /// <summary>Each procedure is checked as the editor checks it on save; a procedure
    /// whose armed occurrences carry a broken condition is reported on the first such
    /// occurrence, once per occurrence.</summary>
    private void AddProcedureIssues(ProcessModel model, List<ValidationIssue> issues)
    {
        var reported = new HashSet<Guid>();
        foreach (Procedure procedure in model.Procedures)
        {
            ProcedureRefusal? invalid = model.ValidateProcedure(procedure);
            if (invalid != null)
            {
                issues.Add(ProcedureIssue(model, procedure, Describe(invalid)));
            }

            ProcedureRefusal? conditionRefusal = ConditionEvaluator.CheckProcedure(model, procedure);
            if (conditionRefusal != null)
            {
                // Each armed occurrence is validated in turn, and the first one with an error is
                // kept. If none has an error, the tuple defaults to (null, null).
                var (occurrence, error) = model.ArmedOccurrences(procedure)
                    .Select(candidate => (candidate, ConditionEvaluator.ValidateOccurrence(candidate, model)))
                    .FirstOrDefault(candidate => candidate.Item2 != null);
                // The procedure's condition was refused, but no single armed occurrence explains
                // why, so the refusal is reported on the procedure itself.
                if (occurrence == null)
                {
                    issues.Add(ProcedureIssue(model, procedure, Describe(conditionRefusal)));
                }
                else if (reported.Add(occurrence.Id))
                {
                    // The error is non-null here because the occurrence was chosen only when its
                    // validation error was present.
                    issues.Add(ValidationIssue.Misconfigured(
                        ValidationIssueKind.Occurrence, text["Type_Occurrence"], occurrence.Name,
                        model.Name, text["Field_Condition"], OccurrenceConditionErrorText.For(error!, processText),
                        model.Id, occurrence.Id,
                        ProcessRepairScreen.Occurrence));
                }
            }
        }
    }

    private string Describe(ProcedureRefusal refusal) =>
        ProcedureRefusalText.For(refusal, processText, vocabulary);

    /// <summary>
    /// Procedure findings all point to the procedure composition field and open the procedure
    /// repair screen.
    /// </summary>
    private ValidationIssue ProcedureIssue(ProcessModel model, Procedure procedure, string detail) =>
        ValidationIssue.Misconfigured(
            ValidationIssueKind.Procedure, text["Type_Procedure"], procedure.Name, model.Name,
            text["Field_Composition"], detail, model.Id, procedure.Id, ProcessRepairScreen.Procedure);

    private void AddActionIssues(
        ProcessModel model,
        Func<Guid?, LabelTemplate?> labelTemplate,
        Func<Guid?, ReportTemplate?> reportLayout,
        IDictionary<Guid, ActionCommandDiagnostics.MarkerSnapshot> actionMarkers,
        List<ValidationIssue> gathered)
    {
        foreach (ProcessAction action in model.OrderedActions)
        {
            // Problems with the action as a whole come first, then one issue for each command that
            // has findings.
            string? diagnostic = ActionCommandDiagnostics.GroupDiagnostic(action, processText);
            if (diagnostic != null)
            {
                gathered.Add(ValidationIssue.Misconfigured(
                    ValidationIssueKind.Command, text["Type_Action"], action.Name,
                    model.Name, text["Field_Commands"], diagnostic, model.Id, action.Id,
                    ProcessRepairScreen.Action));
            }

            IReadOnlyList<ProcessActionCommand> commands = action.OrderedCommands;
            for (int index = 0; index < commands.Count; index++)
            {
                // Template, device and action lookups are passed in as delegates, so the
                // diagnostics resolve references against this scan's snapshot and the live
                // runtime.
                IReadOnlyList<string> findings = ActionCommandDiagnostics.CommandDiagnostics(
                    model, commands[index], labelTemplate, reportLayout, actionMarkers, processText,
                    ResolveAction, ResolveDevice);
                if (findings.Count == 0) continue;

                // The command index is passed to CommandLabel so that the issue can name the
                // command's position in the action.
                gathered.Add(ValidationIssue.Misconfigured(
                    ValidationIssueKind.Command, text["Type_Action"], action.Name,
                    model.Name, ActionCommandDiagnostics.CommandLabel(commands[index], index, processText),
                    Headline(findings), model.Id, action.Id, ProcessRepairScreen.Action));
            }
        }
    }

    /// <summary>One finding shows its own sentence; more show the first and how many more.</summary>
    private string Headline(IReadOnlyList<string> findings) =>
        findings.Count == 1
            ? findings[0]
            : text["Detail_AndMoreOnThisCommand", findings[0], findings.Count - 1];

    /// <summary>
    /// A null id short-circuits to null without asking the runtime.
    /// </summary>
    private ActionDefinition? ResolveAction(Guid? id) =>
        id is not { } known ? null : runtime.ResolveActionById(known);

    /// <summary>
    /// Devices are looked up on the connector as it is now, by a linear search on id.
    /// </summary>
    private Device? ResolveDevice(Guid? id) =>
        id is not { } known ? null : communication.Connector.Devices.FirstOrDefault(candidate => candidate.Id == known);

    /// <summary>
    /// Used as the location text of unit-level issues, for example "Mixer · Unit 2".
    /// </summary>
    private static string ProcessLocation(ProcessModel model, Unit unit) =>
        model.Name + " · " + unit.Name;

    /// <summary>
    /// All interlock warnings share the Binding kind and open the automation repair screen, just as
    /// automation issues do.
    /// </summary>
    private ValidationIssue UnitWarning(
        ProcessModel model, Unit unit, string field, string detail) => ValidationIssue.Misconfigured(
        ValidationIssueKind.Binding, text["Type_Interlock"], unit.Name,
        ProcessLocation(model, unit), field, detail, model.Id, unit.Id, ProcessRepairScreen.Automation);

    /// <summary>
    /// Checks a unit's automation settings against the model, tags and variables. Disabled or
    /// missing automation produces no findings at all.
    /// </summary>
    private void AddAutomationIssues(ProcessModel model, Unit unit, List<ValidationIssue> issues)
    {
        UnitAutomation? automation = unit.Automation;
        if (automation is not { Enabled: true }) return;

        // All() is true for an empty list, so automation with no command sources at all is also
        // reported as having no start source.
        if (automation.CommandSources.All(source => source.Command != ProcessRunCommand.Start))
        {
            AddAutomationIssue(text["Field_Commands"], text["Detail_NoStartSource"]);
        }

        if (automation.SelectionMode == UnitAutomationSelectionMode.Fixed)
        {
            // Fixed mode is reported when no procedure id is set or when the id no longer names a
            // procedure on the model.
            if (automation.FixedProcedureId is not { } fixedId || model.FindProcedure(fixedId) == null)
            {
                AddAutomationIssue(text["Field_Procedure"], text["Detail_FixedProcedureUnavailable"]);
            }
        }
        else
        {
            // In selection mode the selector must read exactly one integer tag or variable, and
            // each selection code must point at an existing procedure.
            AddReferenceIssue(text["Field_Selector"],
                automation.SelectorTagId, automation.SelectorVariableId, ValueKind.Integer);
            foreach (UnitAutomationProcedureSelection selection in automation.ProcedureSelections)
            {
                if (model.FindProcedure(selection.ProcedureId) == null)
                {
                    AddAutomationIssue(text["Field_SelectorCode", selection.Code],
                        text["Detail_SelectorProcedureRemoved"]);
                }
            }
        }

        // Every command source, whatever its command, must read one boolean tag or variable.
        foreach (UnitAutomationCommandSource source in automation.CommandSources)
        {
            AddReferenceIssue(text["Field_CommandSource", ProcessOptionNames.For(source.Command, processText)],
                source.TagId, source.VariableId, ValueKind.Boolean);
        }

        foreach (UnitAutomationMetadataMapping mapping in automation.MetadataMappings)
        {
            Procedure? procedure = model.FindProcedure(mapping.ProcedureId);
            MetadataField? field = model.FindMetadataField(mapping.MetadataFieldId);
            // The mapping is reported as removed if its procedure or field is gone, or if the
            // procedure no longer contains that field. The remaining checks are then skipped.
            if (procedure == null || field == null ||
                procedure.OrderedMetadataFields.All(current => current.Id != field.Id))
            {
                AddAutomationIssue(text["Field_Metadata"], text["Detail_MetadataMappingRemoved"]);
                continue;
            }

            if (mapping.SourceKind is UnitAutomationMetadataSourceKind.Tag or UnitAutomationMetadataSourceKind.Variable)
            {
                // For example, a numeric field accepts only integer or real sources, while any
                // other field also accepts bool, string or date-time sources.
                ValueKind expected = field.Kind == MetadataFieldKind.Numeric
                    ? ValueKind.Numeric
                    : ValueKind.Metadata;
                AddReferenceIssue(text["Field_MetadataNamed", field.Name],
                    mapping.TagId, mapping.VariableId, expected);
            }
            else if (mapping.SourceKind == UnitAutomationMetadataSourceKind.Automatic &&
                     field.Kind != MetadataFieldKind.Sequential)
            {
                AddAutomationIssue(text["Field_MetadataNamed", field.Name],
                    text["Detail_NoAutomaticGeneration"]);
            }
        }

        // Return tags are written to, so each must exist, be enabled and not be read-only before
        // its type is checked.
        foreach (UnitAutomationReturnMapping value in automation.Returns)
        {
            string field = text["Field_Return", ReturnName(value.Kind)].Value;
            Tag? tag = communication.ResolveTagById(value.TagId);
            if (tag == null)
            {
                AddAutomationIssue(field, text["Detail_ReturnTagRemoved"]);
            }
            else if (!tag.Enabled || tag.AccessType == TagAccessType.ReadOnly)
            {
                AddAutomationIssue(field, text["Detail_ReturnTagNotWritable"]);
            }
            else if (value.Kind is UnitAutomationReturnKind.Ready or UnitAutomationReturnKind.Active &&
                     tag.OpcUaType != OpcUaDataType.Boolean)
            {
                AddAutomationIssue(field, text["Detail_ReturnNeedsBooleanTag"]);
            }
            else if (value.Kind is UnitAutomationReturnKind.SelectedCode or UnitAutomationReturnKind.CommandResult &&
                     !IsInteger(tag.OpcUaType))
            {
                AddAutomationIssue(field, text["Detail_ReturnNeedsIntegerTag"]);
            }
        }

        // A local function, so that every automation issue carries the same unit, location and
        // repair screen.
        void AddAutomationIssue(string field, string detail) =>
            issues.Add(ValidationIssue.Misconfigured(
                ValidationIssueKind.Binding, text["Type_Automation"], unit.Name,
                ProcessLocation(model, unit), field, detail, model.Id, unit.Id, ProcessRepairScreen.Automation));

        // Adds an issue only when ReferenceIssue reports one; a valid reference adds nothing.
        void AddReferenceIssue(string field, Guid? tagId, Guid? variableId, ValueKind expected)
        {
            string? issue = ReferenceIssue(tagId, variableId, expected);
            if (issue != null) AddAutomationIssue(field, issue);
        }
    }

    private string ReturnName(UnitAutomationReturnKind kind) =>
        ProcessOptionNames.For(kind, processText);

    /// <summary>
    /// Returns null for a valid reference, otherwise the text of the first rule it breaks. Exactly
    /// one of the tag or the variable must be set; the rest of the checks apply to the one that is
    /// set.
    /// </summary>
    private string? ReferenceIssue(Guid? tagId, Guid? variableId, ValueKind expected)
    {
        if (tagId == null && variableId == null) return text["Detail_NoSource"];
        if (tagId != null && variableId != null) return text["Detail_BothSourcesSelected"];
        if (tagId is { } id)
        {
            Tag? tag = communication.ResolveTagById(id);
            if (tag == null) return text["Detail_SourceTagRemoved"];
            // A source is read from, so write-only or disabled tags fail here. The return tags
            // above reject read-only tags instead.
            if (!tag.Enabled || tag.AccessType == TagAccessType.WriteOnly)
            {
                return text["Detail_SourceTagNotReadable"];
            }
            // For example, an Int16 tag maps to Integer and fits an Integer selector, while a
            // Float maps to Real and is reported as incompatible.
            if (!IsExpected(expected, ToApplicationType(tag.OpcUaType)))
            {
                return text["Detail_SourceTagIncompatible", tag.OpcUaType];
            }
            return null;
        }

        // Reached only when variableId is set, because the cases with no id, two ids or a tag id
        // have already returned.
        VariableDefinition? variable = runtime.Variables.FirstOrDefault(candidate => candidate.Id == variableId);
        if (variable == null) return text["Detail_SourceVariableRemoved"];
        if (!IsExpected(expected, variable.OutputType))
        {
            return text["Detail_SourceVariableIncompatible",
                ValueCategoryNames.Lowercase(variable.OutputType, vocabulary)].Value;
        }
        return null;
    }

    /// <summary>
    /// A null found type, meaning a tag type with no mapping, never matches any expected kind.
    /// </summary>
    private static bool IsExpected(ValueKind expected, ApplicationDataType? found) => expected switch
    {
        ValueKind.Boolean => found == ApplicationDataType.Bool,
        ValueKind.Integer => found == ApplicationDataType.Integer,
        ValueKind.Numeric => found is ApplicationDataType.Integer or ApplicationDataType.Real,
        ValueKind.Metadata => found is
            ApplicationDataType.Bool or ApplicationDataType.Integer or ApplicationDataType.Real or
            ApplicationDataType.String or ApplicationDataType.DateTime,
        _ => false,
    };

    /// <summary>
    /// Guid tags count as strings here. Types not listed, such as ByteString, map to null and are
    /// always incompatible.
    /// </summary>
    private static ApplicationDataType? ToApplicationType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => ApplicationDataType.Bool,
        OpcUaDataType.SByte or OpcUaDataType.Byte or OpcUaDataType.Int16 or OpcUaDataType.UInt16 or
        OpcUaDataType.Int32 or OpcUaDataType.UInt32 or OpcUaDataType.Int64 or OpcUaDataType.UInt64 =>
            ApplicationDataType.Integer,
        OpcUaDataType.Float or OpcUaDataType.Double => ApplicationDataType.Real,
        OpcUaDataType.String or OpcUaDataType.Guid => ApplicationDataType.String,
        OpcUaDataType.DateTime => ApplicationDataType.DateTime,
        _ => null,
    };

    private static bool IsInteger(OpcUaDataType type) => type is
        OpcUaDataType.SByte or OpcUaDataType.Byte or OpcUaDataType.Int16 or OpcUaDataType.UInt16 or
        OpcUaDataType.Int32 or OpcUaDataType.UInt32 or OpcUaDataType.Int64 or OpcUaDataType.UInt64;

    /// <summary>
    /// Only expression variables are scanned. Other variable kinds carry no expression whose
    /// addresses could break.
    /// </summary>
    private void AddExpressionsAndActions(List<ValidationIssue> issues)
    {
        foreach (VariableDefinition variable in runtime.Variables)
        {
            if (variable.Kind != VariableKind.Expression) continue;
            AddAddresses(
                issues, evaluator.ReferencedAddresses(variable.Expression),
                ValidationIssueKind.Variable, text["Type_ExpressionVariable"],
                variable.Name, text["Field_Expression"], variable.Id);
        }

        foreach (ActionDefinition action in runtime.Actions)
        {
            AddAddresses(
                issues, actions.CollectAddresses(action.Script),
                ValidationIssueKind.Action, text["Type_Action"],
                action.Name, text["Field_Script"], action.Id);
        }

        foreach (AlarmDefinition alarm in runtime.Alarms)
        {
            AddAddresses(
                issues, evaluator.ReferencedAddresses(alarm.Condition),
                ValidationIssueKind.Alarm, text["Type_Alarm"],
                alarm.Name, text["Field_Condition"], alarm.Id);
        }
    }

    /// <summary>
    /// Each unresolved address in the list yields its own issue. These findings have no container
    /// id (Guid.Empty), no location and no repair screen.
    /// </summary>
    private void AddAddresses(
        List<ValidationIssue> issues, IReadOnlyList<LogicAddress> addresses,
        ValidationIssueKind kind, string type, string name, string field, Guid ownerId)
    {
        foreach (LogicAddress address in addresses)
        {
            if (addressSpace.Resolve(address) == null)
            {
                // The address is shown in the same text form used in expressions, so the user can
                // find it in the source.
                issues.Add(ValidationIssue.Missing(
                    kind, type, name, string.Empty, field, address.ToExpressionText(), Guid.Empty, ownerId,
                    ProcessRepairScreen.None));
            }
        }
    }

    /// <summary>
    /// Only components whose properties name at least one unresolved address are described and
    /// reported.
    /// </summary>
    private async Task AddDashboardsAsync(List<ValidationIssue> issues, CancellationToken cancellationToken)
    {
        IReadOnlyList<DashboardDefinition> screens = await dashboards.GetDashboardsAsync(cancellationToken);
        foreach (DashboardDefinition screen in screens)
        {
            foreach (DashboardComponent component in screen.Components)
            {
                var channels = ReferencedChannels(component.PropertiesJson);
                if (channels.Count == 0) continue;

                ComponentDescriptor? descriptor = catalog.Find(component.Kind);
                // Components of an unknown kind fall back to their raw kind string, and no view
                // model is built for them when the name is worked out.
                string kind = descriptor == null ? component.Kind : catalog.NameOf(descriptor);
                string name = DashboardComponentListProjection.Identify(
                    component,
                    descriptor == null ? null : catalog.CreateViewModel(component),
                    kind);
                // Each unresolved property and address pair becomes its own issue, with the
                // property key as the field.
                foreach ((string Channel, string Address) channel in channels)
                {
                    issues.Add(ValidationIssue.Missing(
                        ValidationIssueKind.Component, kind, name, screen.Name,
                        channel.Channel, channel.Address, screen.Id, component.Id,
                        ProcessRepairScreen.None));
                }
            }
        }
    }

    /// <summary>The unresolved logic addresses a component's properties name, each
    /// property and address pair once. Addresses with a unit placeholder are skipped.</summary>
    private IReadOnlyList<(string Channel, string Address)> ReferencedChannels(string propertiesJson)
    {
        var channels = new List<(string Channel, string Address)>();
        // The properties JSON is flattened into key and value pairs, and each value is tried as a
        // logic address.
        foreach ((string key, string value) in JsonFlattener.Flatten(propertiesJson, text))
        {
            string address = value.Trim();
            // Values holding the {unit} placeholder are filled in per unit elsewhere, so they
            // cannot be resolved here and are skipped.
            if (address.Contains("{unit}", StringComparison.Ordinal)) continue;

            LogicAddress? parsed = LogicAddress.TryParse(address);
            // Values that do not parse, or that parse with no segments, are treated as ordinary
            // text rather than addresses. The duplicate check compares the key and the trimmed
            // address together.
            if (parsed != null &&
                parsed.Segments is { Count: > 0 } &&
                addressSpace.Resolve(parsed) == null &&
                !channels.Any(seen => seen.Channel == key && seen.Address == address))
            {
                channels.Add((key, address));
            }
        }
        return channels;
    }

    /// <summary>
    /// Three overloads match the signatures of the subscribed events; the event arguments are
    /// ignored.
    /// </summary>
    private void Recheck(object? sender, EventArgs e) => ScheduleRecheck();

    private void Recheck(object? sender, DashboardDefinition dashboard) => ScheduleRecheck();

    private void Recheck(object? sender, ProcessModel model) => ScheduleRecheck();

    /// <summary>
    /// Each call restarts the debounce. For example, edits at 0, 300 and 600 ms cancel the first
    /// two delays, and one scan starts at about 1350 ms.
    /// </summary>
    private void ScheduleRecheck()
    {
        CancellationTokenSource pending;
        lock (_gate)
        {
            // Before start or after stop there is no source, so change events schedule nothing.
            if (_source == null) return;
            _debouncing?.Cancel();
            _debouncing?.Dispose();
            // Linking to _source lets StopAsync cancel the pending re-scan along with everything
            // else.
            _debouncing = CancellationTokenSource.CreateLinkedTokenSource(_source.Token);
            pending = _debouncing;
        }
        // Fire-and-forget: DebouncedRecheck catches its own exceptions, so the discarded task does
        // not fault.
        _ = DebouncedRecheck(pending.Token);
    }

    private async Task DebouncedRecheck(CancellationToken cancellationToken)
    {
        try
        {
            // The same token is used for the delay and for the scan, so a newer edit cancels a
            // scan that is already running, not just one that is waiting.
            await Task.Delay(DebounceWindow, cancellationToken);
            long generation = Interlocked.Increment(ref _generations);
            IReadOnlyList<ValidationIssue> scan = await SnapshotOnStableConnectorAsync(cancellationToken);
            // The result of TryPublish is ignored, so Changed fires on the next line even when the
            // count is unchanged or this scan was stale.
            TryPublish(generation, scan.Count);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) { AppLog.For(LogSource.App).Warning(exception, "Configuration validation re-scan failed"); }
    }

    /// <summary>
    /// The kind of value a tag or variable source must supply; IsExpected lists the data types each
    /// kind accepts.
    /// </summary>
    private enum ValueKind
    {
        Boolean = 0,
        Integer = 1,
        Numeric = 2,
        Metadata = 3,
    }
}
