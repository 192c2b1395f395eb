/*
 * Backs a Blazor panel that edits a single process action command. It keeps printer and format
 * edits as drafts, localizes enum values into labels and consequence texts, builds the option
 * lists for label field mappings, and re-runs device rule checking or label classification in the
 * background. Drafts are kept per id in `_printerDrafts` and `_formatDrafts`. Each change is
 * handed to `ApplyDraft` together with a function that rebuilds the current command. A recheck
 * records the lifecycle version and starts a form operation, then resolves off the UI thread. It
 * returns through `InvokeAsync`, where results that are stale by version are dropped. `Dispose`
 * cancels the token source that all rechecks share.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class ActionPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Required from the parent and declared non-null with `null!`, so it is dereferenced without
    /// checks, for example by the recheck methods.
    /// </summary>
    [Parameter, EditorRequired]
    public ProcessActionCommand Command { get; set; } = null!;

    /// <summary>
    /// Marked required but nullable, and handed as is to `IrrelevantDraftCleanup.Synchronize`.
    /// </summary>
    [Parameter, EditorRequired]
    public ProcessActionPresenter? Presenter { get; set; }

    [Parameter, EditorRequired]
    public ActionCommandValidation Validation { get; set; } = null!;

    /// <summary>
    /// Optional for the parent even though it is declared non-null.
    /// </summary>
    [Parameter]
    public AppConfirmDialog ConfirmDialog { get; set; } = null!;

    /// <summary>
    /// Falls back to an empty list while `ReferenceCatalog` is null.
    /// </summary>
    private IReadOnlyList<string> ConnectionStates => ReferenceCatalog?.ConnectionStates ?? [];

    /// <summary>
    /// Every read builds a new array of item ids, which is empty when no catalog is loaded.
    /// </summary>
    private IReadOnlyList<string> ConnectionItemIds =>
        ReferenceCatalog?.ConnectionItems.Select(x => x.Id).ToArray() ?? [];

    /// <summary>
    /// Returns null when no draft is stored under the command's id, and every printer editor below
    /// treats that as nothing to edit.
    /// </summary>
    private ApplicationPrinter? PrinterDraftFor(PrintCommand command)
        => _printerDrafts.GetValueOrDefault(command.Id);

    /// <summary>
    /// Turns the draft's name and copy count into one `PrinterBinding`. Each printer entry whose
    /// `Id` matches the draft is replaced by a copy of `command` that carries only that binding,
    /// and all other entries stay as they are.
    /// </summary>
    private void ApplyPrinter(PrintCommand command)
    {
        var draft = PrinterDraftFor(command);
        if (draft is null) return;

        var binding = new PrinterBinding(draft.Name.Name, draft.Copies);
        ApplyDraft(command, draft, current => current with
        {
            Printers = current.Printers
                .Select(x => x.Id == draft.Id ? command with { Printers = [binding] } : x)
                .ToArray()
        });
    }

    private void SetPrinterName(PrintCommand command, string value)
    {
        var draft = PrinterDraftFor(command);
        if (draft is null) return;

        // An invalid name leaves the stored draft and the command unchanged and only records the
        // parse message on the print field.
        PrinterName name;
        try
        {
            name = PrinterName.Parse(value);
        }
        catch (ArgumentException exception)
        {
            SetFieldError(command, PrintCommand.FieldName, exception.Message);
            return;
        }

        var updated = draft with { Name = name };
        // The draft is stored before it is applied, so later copy changes and `ApplyPrinter` start
        // from the new name.
        _printerDrafts[command.Id] = updated;
        ApplyDraft(command, updated, current => current with
        {
            Printers = current.Printers
                .Select(x => x.Id == updated.Id
                    ? command with { Printers = [new PrinterBinding(name.Name, updated.Copies)] }
                    : x)
                .ToArray()
        });
    }

    /// <summary>
    /// Throws away unsaved printer edits by rebuilding the draft from the command as it is now.
    /// </summary>
    private void DiscardPrinterDraft(PrintCommand command)
        => _printerDrafts[command.Id] = PrintCommand.From(command);

    /// <summary>
    /// Changes only the draft, unlike `SetPrinterName`. The command picks up the new count when
    /// `ApplyPrinter` runs.
    /// </summary>
    private void ChangePrinterCopies(PrintCommand command, int copies)
    {
        var draft = PrinterDraftFor(command);
        if (draft is null) return;

        try
        {
            // If building the updated draft throws `ArgumentException`, the previous draft remains
            // and the message goes to the field. On success any earlier field error is cleared.
            _printerDrafts[command.Id] = draft with { Copies = copies };
            ClearError(command, PrintCommand.FieldName);
        }
        catch (ArgumentException exception)
        {
            SetFieldError(command, PrintCommand.FieldName, exception.Message);
        }
    }

    /// <summary>
    /// The new draft is only stored, not applied to the command. The appended error marks it as
    /// incomplete until a template and quantity are chosen.
    /// </summary>
    private void AddFormat(PrintCommand command)
    {
        var draft = new FormatDraft { TemplateId = PrintCommand.None };
        _formatDrafts[draft.Id] = draft;
        AppendError(command, PrintCommand.FieldName, L["Action_AddFormat_Incomplete"]);
    }

    private void RemoveFormat(PrintCommand command, FormatDraft format)
    {
        // The result of the lookup is ignored. When no error sink exists `errors` is null and
        // nothing is cleared.
        _ = TryGetErrorSink(command, out var errors);
        errors?.Clear();

        _formatDrafts.TryRemove(format.Id, out _);
        // Only drafts that have a template and a quantity of at least 1 survive. With A(template,
        // 2), B(no template) and C(template, 0), removing A leaves an empty format list.
        var formats = _formatDrafts.Values.Where(x => x.TemplateId.HasValue && x.Quantity >= 1).ToArray();
        ApplyDraft(command, formats, current => current with { Formats = formats });
    }

    private void ChangeFormatTemplate(PrintCommand command, FormatDraft format, Guid? value)
    {
        // The chosen id goes through `PrintCommand.NormalizeId` before it is stored, and then the
        // whole format list is rebuilt.
        _formatDrafts[format.Id] = format with { TemplateId = PrintCommand.NormalizeId(value) };
        ApplyFormats(command);
    }

    private void ChangeFormatQuantity(PrintCommand command, FormatDraft format, int quantity)
    {
        // A rejected quantity leaves the stored draft and the formats as they were and records the
        // message on the print field.
        try
        {
            _formatDrafts[format.Id] = format with { Quantity = quantity };
            ApplyFormats(command);
        }
        catch (ArgumentException exception)
        {
            SetFieldError(command, PrintCommand.FieldName, exception.Message);
        }
    }

    /// <summary>
    /// `_formatDrafts` is keyed by format id and not by command. Every complete draft in it is
    /// therefore written into the given command's `Formats`.
    /// </summary>
    private void ApplyFormats(PrintCommand command)
    {
        var formats = _formatDrafts.Values
            .Where(x => x.TemplateId.HasValue && x.Quantity >= 1)
            .ToArray();
        ApplyDraft(command, formats, current => current with { Formats = formats });
    }

    /// <summary>
    /// Returns an empty list when no columns are recorded for the command. Otherwise it returns a
    /// copy sorted by ascending `Ordinal`.
    /// </summary>
    private IReadOnlyList<DatabaseReadingColumnSnapshot> DatabaseColumnsFor(DatabaseLogicCommand command)
        => _readingColumns.GetValueOrDefault(command.Id, [])
            .OrderBy(x => x.Ordinal)
            .ToArray();

    /// <summary>
    /// Enum values with no localized arm fall back to their enum name. The same rule holds for the
    /// label switches below.
    /// </summary>
    private string KindLabel(ProcessActionKind value) => value switch
    {
        ProcessActionKind.Print => L["Action_Print"],
        ProcessActionKind.Database => L["Action_DatabaseLogs"],
        ProcessActionKind.Alarm => L["Action_Alarm"],
        ProcessActionKind.DatabaseLogic => L["Action_DatabaseLogic"],
        ProcessActionKind.Logic => L["Action_ProcessLogic"],
        ProcessActionKind.SelectGlobalTemplate => L["Action_SelectGlobalTemplate"],
        _ => value.ToString()
    };

    private string TriggerLabel(ProcessActionTrigger value) => value switch
    {
        ProcessActionTrigger.ProductPassed => L["Action_TriggerProductPassed"],
        ProcessActionTrigger.ProductFailed => L["Action_TriggerProductFailed"],
        ProcessActionTrigger.ModeIdle => L["Mode_Idle"],
        ProcessActionTrigger.ModeRunning => L["Mode_Running"],
        ProcessActionTrigger.ModePause => L["Mode_Pause"],
        ProcessActionTrigger.ModeStopped => L["Mode_Stopped"],
        ProcessActionTrigger.ModeError => L["Mode_Error"],
        ProcessActionTrigger.ConnectionChange => L["Action_TriggerConnectionChanged"],
        ProcessActionTrigger.Variable => L["Action_TriggerVariable"],
        ProcessActionTrigger.Poll => L["Action_TriggerPolled"],
        ProcessActionTrigger.StopFromPlc => L["Action_TriggerStopFromPlc"],
        _ => value.ToString()
    };

    private string SourceLabel(LabelFieldSourceKind value) => value switch
    {
        LabelFieldSourceKind.SerialNumber => L["Key_SerialNumber"],
        LabelFieldSourceKind.ProductRecipe => L["Key_ProductRecipe"],
        LabelFieldSourceKind.Process => L["Action_Source_Process"],
        LabelFieldSourceKind.Connection => L["Action_Source_Connection"],
        LabelFieldSourceKind.Variable => L["Action_Source_Variable"],
        LabelFieldSourceKind.ResultSetting => L["Action_Source_ResultSetting"],
        LabelFieldSourceKind.Measurement => L["Action_Source_Measurement"],
        LabelFieldSourceKind.DatabaseLogic => L["Action_Source_DatabaseDevice"],
        LabelFieldSourceKind.DatabaseFieldValue => L["Action_Source_DatabaseFieldValue"],
        LabelFieldSourceKind.IntegratedProcessLogic => L["Action_Source_ProcessLogic"],
        _ => value.ToString()
    };

    private string FormatLabel(LabelValueFormat value) => value switch
    {
        LabelValueFormat.Text => L["Action_Format_Text"],
        LabelValueFormat.RawCharacters => L["Action_Format_RawCharacters"],
        LabelValueFormat.Boolean => L["Action_Format_Boolean"],
        LabelValueFormat.Number => L["Action_Format_Number"],
        _ => value.ToString()
    };

    /// <summary>
    /// A new dictionary is built on each read, so the texts follow the current localizer culture.
    /// </summary>
    private IReadOnlyDictionary<RunVerdictFilter, string> VerdictNames => new Dictionary<RunVerdictFilter, string>
    {
        [RunVerdictFilter.Passed] = L["Action_Database_VerdictPass"],
        [RunVerdictFilter.Failed] = L["Action_Database_VerdictFail"],
        [RunVerdictFilter.Aborted] = L["Database_VerdictAborted"],
        [RunVerdictFilter.Incomplete] = L["Database_VerdictIncomplete"],
    };

    /// <summary>
    /// The interpolated string wraps the marker in single braces, so "Serial" becomes "{Serial}".
    /// </summary>
    private static string MarkerText(string marker) => $"{{{marker}}}";

    /// <summary>
    /// Does nothing when no catalog is loaded. Otherwise the catalog syncs the command's
    /// identities.
    /// </summary>
    private void Validate(ProcessActionCommand command, bool touch)
        => ReferenceCatalog?.SyncActionCommandIdentities(command);

    /// <summary>
    /// The switch tests types in order and the first match wins. Commands that match none of the
    /// listed types get the generic template text.
    /// </summary>
    private string TemplateConsequence(ProcessActionCommand command) => command switch
    {
        PrintCommand => L["Consequence_FormatTemplate"],
        AlarmCommand => L["Consequence_AlarmTemplate"],
        DatabaseLogCommand => L["Consequence_DatabaseTemplate"],
        LogicActionCommand => L["Consequence_LogicActionTemplate"],
        _ => L["Consequence_ApplyTemplate"]
    };

    private string LogicActionConsequence(ProcessActionCommand command) => command switch
    {
        DatabaseLogicCommand => L["Consequence_DatabaseLogicTemplate"],
        ProcessLogicCommand => L["Consequence_ProcessLogicTemplate"],
        _ => L["Consequence_LogicTemplate"]
    };

    /// <summary>
    /// The default arm covers `StopFromPlc` and any trigger value not listed.
    /// </summary>
    private string TriggerConsequence(ProcessActionCommand command) => command.Trigger switch
    {
        ProcessActionTrigger.ProductPassed or ProcessActionTrigger.ProductFailed
            => L["Consequence_LabelTrigger"],
        ProcessActionTrigger.ModeIdle or ProcessActionTrigger.ModeRunning or ProcessActionTrigger.ModePause or
            ProcessActionTrigger.ModeStopped or ProcessActionTrigger.ModeError
            => L["Consequence_ModeTrigger"],
        ProcessActionTrigger.ConnectionChange
            => L["Consequence_ConnectionTrigger"],
        ProcessActionTrigger.Variable
            => L["Consequence_VariableTrigger"],
        ProcessActionTrigger.Poll
            => L["Consequence_PollTrigger"],
        _ => L["Consequence_StopTrigger"]
    };

    private string DatabaseDeviceConsequence(ProcessActionCommand command)
    {
        // The registration warning takes priority over the commit setting. It applies only to
        // database log commands on a pass or fail trigger, after diagnostics are ready, while no
        // write registration exists.
        if (command is DatabaseLogCommand && _diagnosticsReady &&
            command.Trigger is ProcessActionTrigger.ProductPassed or ProcessActionTrigger.ProductFailed &&
            DatabaseWriteRegistration is null)
            return L["Consequence_DatabaseRegistrationBlocks"];

        return command.RequireForCommit
            ? L["Consequence_DatabaseRequiredBlocksCommit"]
            : L["Consequence_DatabaseContinues"];
    }

    /// <summary>
    /// The validation error is mapped to a resource key by the schema service, and that key is then
    /// localized.
    /// </summary>
    private string DatabaseTableValidationText
        => L[DatabaseActionSchemaService.ValidationMessageKey(_databaseValidationError)];

    /// <summary>
    /// Any `ActionIfTrue` other than the two stop behaviors shows the text for running and aborting
    /// the pass.
    /// </summary>
    private string ProcessLogicBreakpoint(ProcessActionCommand command) => command.ActionIfTrue switch
    {
        ConditionalBehavior.StopTest => L["Action_BreakpointStopTest"],
        ConditionalBehavior.StopWhenIdle => L["Action_BreakpointStopWhenIdle"],
        _ => L["Action_BreakpointRunningAbortsPass"]
    };

    private string LogicActionSummary(LogicActionCommand command)
    {
        // Alarm summaries depend on `Turn`. Database summaries name the logic command only when
        // the write sink is a `ProcessDatabaseLogicSink`. The selected template id is passed to
        // the localizer as a format argument.
        return command switch
        {
            AlarmCommand alarm => alarm.Turn is AlarmState.On
                ? L["Action_AlarmSummaryOn", alarm.Action.Sink.Alarm]
                : L["Action_AlarmSummaryOff", alarm.Action.Sink.Alarm],
            DatabaseLogCommand database => database.Action.WriteSink is ProcessDatabaseLogicSink logic
                ? L["Action_DatabaseSummaryLogic", logic.CommandName]
                : L["Action_DatabaseSummaryDevice"],
            DatabaseLogicCommand => L["Action_DatabaseLogicSummary"],
            ProcessLogicCommand process => L["Action_ProcessLogicSummary"],
            SelectGlobalTemplateCommand selection => L["Action_SelectGlobalTemplateSummary", selection.TemplateId],
            _ => L["Action_TemplateSummary"]
        };
    }

    /// <summary>
    /// Format tabs are in use only while a template is loaded.
    /// </summary>
    private bool UsesFormatTabs => _template is not null;

    private IReadOnlyList<SourceOption> SourceOptions(ProcessActionCommand command, LabelFieldMapping? mapping)
    {
        var result = new List<SourceOption>();
        // Commands that select a global template can only map static text.
        if (command is SelectGlobalTemplateCommand)
        {
            result.Add(new SourceOption(LabelFieldSourceKind.StaticText, L["Action_Source_StaticText"]));
            return result;
        }

        // Sources that come from the marker are used only with format tabs, a selected marker and
        // a compatible snapshot. Here only `ResultSetting` is disabled when the package has no
        // result criteria.
        var marker = UsesFormatTabs ? _selectedMarker : null;
        var snapshot = _markerSnapshot;
        if (marker is not null && snapshot is { IsCompatible: true })
            result.AddRange(snapshot.Value.SourcesBy(marker).Select(kind =>
                new SourceOption(kind, SourceLabel(kind), kind is LabelFieldSourceKind.ResultSetting
                    && !ProcessActionMetadata.HasResultCriteria(_package))));

        // This fallback applies when the marker gives no sources. It disables both `ResultSetting`
        // and `Measurement` when the package lacks result criteria.
        if (result.Count == 0)
            result = ProcessActionMetadata.AvailableSources(command, _package).Select(kind =>
                    new SourceOption(kind, SourceLabel(kind), kind is LabelFieldSourceKind.ResultSetting or LabelFieldSourceKind.Measurement
                        && !ProcessActionMetadata.HasResultCriteria(_package)))
                .ToList();

        // The mapping's current source is appended as an enabled option when no enabled entry
        // already has it, so a saved choice can still be displayed. A source that appears only as
        // disabled therefore shows up twice. The resolver's display name is used when it is
        // non-empty.
        if (mapping is not null && result.Any(x => x.Value == mapping.SourceKind && !x.Disabled) is false)
            result.Add(new SourceOption(mapping.SourceKind,
                sourceResolver?.DisplayName(mapping, GlobalVariableNames) is { Length: > 0 } normalized
                    ? normalized : SourceLabel(mapping.SourceKind), false));

        return result;
    }

    private IReadOnlyList<IdOption> MetadataOptions(LabelFieldMapping? mapping)
    {
        var result = new List<IdOption>();
        // Source kinds with no case, and a null mapping, start from an empty list.
        switch (mapping?.SourceKind)
        {
            case LabelFieldSourceKind.Process:
                // `IsActive` becomes the third `IdOption` argument, and an empty list is used when
                // no catalog is loaded.
                result.AddRange(ReferenceCatalog?.Processes
                    .Select(x => new IdOption(x.Id, x.Name, x.IsActive)) ?? []);
                break;
            case LabelFieldSourceKind.Connection:
                result.AddRange(ConnectionItemOptions());
                break;
            case LabelFieldSourceKind.ResultSetting:
                result.AddRange(ReferenceCatalog?.VariableOptions ?? []);
                break;
            case LabelFieldSourceKind.Variable:
                result.AddRange(ReferenceCatalog?.PackageVariableOptions(_package) ?? []);
                break;
            case LabelFieldSourceKind.Measurement:
                result.AddRange(ReferenceCatalog?.MeasurementOptions ?? []);
                break;
            case LabelFieldSourceKind.DatabaseLogic:
                result.AddRange(ReferenceCatalog?.ActiveDatabaseLogicOptions ?? []);
                break;
            case LabelFieldSourceKind.DatabaseFieldValue:
                result.AddRange(ReferenceCatalog?.DatabaseFieldOptions ?? []);
                break;
            case LabelFieldSourceKind.IntegratedProcessLogic:
                result.AddRange(ReferenceCatalog?.IntegratedProcessLogicOptions ?? []);
                break;
        }

        // A saved source id that is no longer offered is appended as a disabled entry with the
        // missing prefix. The id is formatted with "D" as 32 hex digits with hyphens.
        if (mapping?.SourceId.HasValue == true &&
            result.Any(x => x.Id == mapping.SourceId.Value) is false)
            result.Add(new IdOption(mapping.SourceId.Value, $"{L["Source_MissingPrefix"]} {mapping.SourceId.Value:D}", false));

        return result;
    }

    private IEnumerable<IdOption> ConnectionItemOptions() =>
        ReferenceCatalog?.ConnectionItems.Select(x => x.ToUi()) ?? [];

    private IEnumerable<UiOptionDescriptor> ConnectionPropertyOptions(string? item) =>
        ReferenceCatalog?.Properties.Select(x => x.ToUi(item)) ?? [];

    /// <summary>
    /// Criteria exist only for result setting and measurement sources. Every other source, and a
    /// null mapping, gets an empty list.
    /// </summary>
    private IReadOnlyList<IdOption> CriterionOptions(LabelFieldMapping? mapping)
    {
        if (mapping?.SourceKind == LabelFieldSourceKind.ResultSetting)
            return ReferenceCatalog?.VariableOptions ?? [];

        return mapping?.SourceKind is LabelFieldSourceKind.Measurement
            ? ReferenceCatalog?.MeasurementOptions ?? []
            : [];
    }

    private void OnLogicSettingsStateChanged()
    {
        // Changes are ignored until loading finishes, and for good once loading has faulted.
        if (!_loaded || _load.IsFaulted) return;
        // Irrelevant drafts are synchronized first, so validation and the re-render see the
        // cleaned-up state.
        IrrelevantDraftCleanup.Synchronize(Presenter, this);
        Validate(Command, false);
        StateChanged();
    }

    private void ApplyRuleCheckerResult(DeviceRuleCheckerResult result)
    {
        // The cast throws unless the command's logic settings are a `DeviceRuleCheckerDefinition`.
        var definition = (DeviceRuleCheckerDefinition)Command.LogicSettings;
        var resolved = ApplicationSettings.Devices is { } devices
            ? result.With(devices)
            : result;
        // In simple mode the primary parameters are chosen again from the resolved flow methods
        // and the definition's parameters, replacing those in the result.
        if (definition.Mode is DeviceRuleCheckerMode.Simple)
        {
            var selected = DeviceRuleCheckerFlow.SelectPrimaryParameters(
                resolved.Flow.Methods,
                definition.Parameters,
                resolved);
            resolved = resolved with { Parameters = selected };
        }

        // Applying a result always marks the definition as configured.
        var updated = resolved.ApplyTo(definition with { IsConfigured = true });
        SetLogicSettings(Command, updated);
    }

    private void RecheckDeviceRule()
    {
        // The label classification recheck uses the same lifecycle and operation keys, so both
        // drive the same form operation.
        const string lifecycleKey = "logic-settings";
        const string operationKey = "update";
        var definition = (DeviceRuleCheckerDefinition)Command.LogicSettings;
        var request = ApplicationSettings.Devices is { } devices
            ? definition.CreateRequest(devices)
            : DeviceRuleCheckerRequest.From(definition, null);
        // The version is captured before the async work starts. A result is applied only if the
        // command's lifecycle version is still the same when it returns.
        var version = ActionSettingsPanel.LifecycleVersion(Command);
        // The operation begins before the background task starts, and every path in `Run`
        // completes it.
        ActionSettingsPanel.EnsureForm(lifecycleKey).Begin(operationKey);
        StateChanged();

        async Task Run()
        {
            DeviceRuleCheckerResult result;
            try
            {
                // Resolution runs on a thread-pool task. Both exceptions and results are passed
                // back through `InvokeAsync` so they are handled on the renderer's context.
                result = await RuleChecker.ResolveAsync(request, _cts.Token);
            }
            catch (Exception exception)
            {
                _ = InvokeAsync(() => FailRecheck(lifecycleKey, operationKey, exception));
                return;
            }
            _ = InvokeAsync(() =>
            {
                var form = ActionSettingsPanel.EnsureForm(lifecycleKey);
                // A stale result still completes the operation but does not touch the settings.
                if (version != ActionSettingsPanel.LifecycleVersion(Command))
                {
                    form.Complete(operationKey);
                    return;
                }

                // The result is applied before `CompleteSuccess`. If that throws
                // `AppResultException`, the applied settings stay and the error is reported as a
                // business error.
                ApplyRuleCheckerResult(result);
                try
                {
                    form.CompleteSuccess(operationKey, "DeviceRuleChecker.ValidationPassed");
                }
                catch (AppResultException exception)
                {
                    form.Complete(operationKey);
                    OnBusinessError(exception.Result);
                }
            });
        }

        // Fire-and-forget. The same token cancels both the start of the task and the resolve call.
        _ = Task.Run(Run, _cts.Token);
    }

    private void ApplyClassificationResult(LabelClassificationResult result)
    {
        // With no device settings loaded, the result is applied as it arrived.
        var resolved = result;
        if (ApplicationSettings.Devices is { } devices)
        {
            // Re-resolves the device and each parameter device against the current devices. The
            // parameter map is rebuilt with case-insensitive keys.
            resolved = resolved with
            {
                Device = resolved.Device.With(devices),
                Parameters = resolved.Parameters with
                {
                    ParameterDevices = resolved.Parameters.ParameterDevices.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value.With(devices),
                        StringComparer.OrdinalIgnoreCase)
                }
            };
            // Outcomes are rebuilt from static drafts of the current definition's outcomes. Each
            // draft is replaced by the resolved outcome with the same group and the same bound
            // primary value, compared without case. Drafts with no match are kept, so "ok" in
            // group 1 reuses a resolved "OK" in group 1.
            resolved = resolved with
            {
                Outcomes = LabelClassificationResult.StaticDrafts(
                        ((LabelClassificationDefinition)Command.LogicSettings).Outcomes, resolved.Parameters)
                    .Select(outcome => resolved.Outcomes.FirstOrDefault(
                        existing => existing.GroupId == outcome.GroupId &&
                                    StringComparer.OrdinalIgnoreCase.Equals(existing.BoundPrimaryValue,
                                        outcome.BoundPrimaryValue)) ?? outcome)
                    .ToArray()
            };
        }

        // The cast throws unless the command's logic settings are a
        // `LabelClassificationDefinition`, and the result is applied with the definition marked as
        // configured.
        var definition = resolved.ApplyTo((LabelClassificationDefinition)Command.LogicSettings with
        {
            IsConfigured = true
        });
        SetLogicSettings(Command, definition);
    }

    private void RecheckLabelClassification()
    {
        const string lifecycleKey = "logic-settings";
        const string operationKey = "update";
        var definition = (LabelClassificationDefinition)Command.LogicSettings;
        var request = ApplicationSettings.Devices is { } devices
            ? definition.CreateRequest(devices)
            : LabelClassificationRequest.From(definition, null);
        // Follows the same version, begin and complete protocol as `RecheckDeviceRule`, including
        // dropping results that are stale by version.
        var version = ActionSettingsPanel.LifecycleVersion(Command);
        ActionSettingsPanel.EnsureForm(lifecycleKey).Begin(operationKey);
        StateChanged();

        async Task Run()
        {
            LabelClassificationResult result;
            try
            {
                result = await Classification.ResolveAsync(request, _cts.Token);
            }
            catch (Exception exception)
            {
                _ = InvokeAsync(() => FailRecheck(lifecycleKey, operationKey, exception));
                return;
            }
            _ = InvokeAsync(() =>
            {
                var form = ActionSettingsPanel.EnsureForm(lifecycleKey);
                if (version != ActionSettingsPanel.LifecycleVersion(Command))
                {
                    form.Complete(operationKey);
                    return;
                }

                ApplyClassificationResult(result);
                try
                {
                    form.CompleteSuccess(operationKey, "LabelClassification.ValidationPassed");
                }
                catch (AppResultException exception)
                {
                    form.Complete(operationKey);
                    OnBusinessError(exception.Result);
                }
            });
        }

        _ = Task.Run(Run, _cts.Token);
    }

    /// <summary>
    /// The form operation is completed first so it never stays busy. App result errors become
    /// business errors, cancellation is silent and other exceptions go to the component's error
    /// handling through `DispatchExceptionAsync`.
    /// </summary>
    private async Task FailRecheck(string lifecycleKey, string operationKey, Exception exception)
    {
        ActionSettingsPanel.EnsureForm(lifecycleKey).Complete(operationKey);
        if (exception is AppResultException appResult)
            OnBusinessError(appResult.Result);
        else if (exception is not OperationCanceledException)
            await DispatchExceptionAsync(exception);
        StateChanged();
    }

    /// <summary>
    /// Goes through `InvokeAsync`, so it can be called from background threads. The render is not
    /// awaited.
    /// </summary>
    private void StateChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Cancels any rechecks still running before the token source is disposed.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Holds the panel through a weak reference, so the host does not keep the panel alive. `Panel`
    /// returns null once the panel has been collected.
    /// </summary>
    private sealed class MarkerSnapshotHost
    {
        private readonly WeakReference<ActionPanel> _panel;

        public MarkerSnapshotHost(ActionPanel panel) => _panel = new WeakReference<ActionPanel>(panel);

        public ActionPanel? Panel => _panel.TryGetTarget(out var panel) ? panel : null;
    }

    private sealed record TemplateOption(Guid? Id, string Name, bool Disabled);

    /// <summary>
    /// Options are enabled unless `Disabled` is passed.
    /// </summary>
    private sealed record SourceOption(LabelFieldSourceKind Value, string Label, bool Disabled = false);
}
