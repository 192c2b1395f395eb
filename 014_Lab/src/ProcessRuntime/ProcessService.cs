/*
 * Checks a unit's automation setup and runs its outputs. For the selected procedure it resolves
 * each metadata field from a fixed value, a communication tag or a logic variable into a snapshot
 * of values and per-field statuses. It also writes the unit's return values (Ready, Active,
 * SelectedCode, CommandResult) to their mapped tags. Each return kind keeps a reconciliation entry
 * in the unit state, which holds back unchanged writes, waits one second after a failure and
 * tracks writes still in flight. Failures go through a shared tracker that logs the first one,
 * sums up repeats and logs recovery. Helpers build display statuses for the returns and compare
 * statuses field by field.
 */
using System.Globalization;
using System.Text.Json;
using Serilog;
using Microsoft.Extensions.Localization;
using Admission;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService,
    IOccurrenceEpisodeReader, IRuntimeProcessLifecycle, IOccurrenceWatcher,
    IAsyncDisposable
{
    #region Unit automation evaluation

    /// <summary>
    /// Walks the procedure's ordered metadata fields and fills five collections: values keyed by
    /// field name, ids of automatically sequenced fields, one status per field, problems and
    /// warnings. The snapshot is usable only when no problem was recorded. For example, a required
    /// numeric field mapped to a tag reading "abc" has good quality but is incompatible, so it adds
    /// a problem and the snapshot is not usable.
    /// </summary>
    private AutomationMetadataSnapshot ResolveMetadata(
        ProcessModel model, Procedure? procedure, UnitAutomation automation)
    {
        // With no procedure there are no fields to check, so only a reason is returned.
        if (procedure is null)
            return AutomationMetadataSnapshot.FromReason(
                localizer["Automation_NoProcedureSelected"]);
        // Keys compare ordinally, so "Batch" and "batch" are distinct, and a later field with the
        // same name overwrites an earlier value.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var automaticIds = new List<Guid>();
        var statuses =
            new List<UnitAutomationMetadataStatus>();
        var problems = new List<string>();
        var warnings = new List<string>();
        foreach (var field in procedure.OrderedMetadataFields)
            {
            // If several mappings match the same procedure and field, only the first one is used.
            var mapping = automation.MetadataMappings.FirstOrDefault(m =>
                m.ProcedureId == procedure.Id && m.MetadataFieldId == field.Id);
            // Sequential fields take no direct value. An AutomaticOccurrence mapping records
            // the field id for later filling; otherwise a required field is a problem and an
            // optional one is omitted.
            if (field.Kind == MetadataFieldKind.Sequential)
                {
                if (mapping?.SourceKind ==
                    UnitAutomationMetadataSourceKind.Automatic)
                    {
                    automaticIds.Add(field.Id);
                    statuses.Add(new UnitAutomationMetadataStatus(
                        field.Id, field.Name,
                        localizer["Automation_MetadataAutomaticSequence"], null,
                        true, true, null));
                    continue;
                    }
                if (field.Required)
                    {
                    var problem = localizer["Automation_MetadataNeedsAutomatic",
                        field.Name].Value;
                    problems.Add(problem);
                    statuses.Add(new UnitAutomationMetadataStatus(
                        field.Id, field.Name,
                        localizer["Automation_MetadataNotConfigured"], null,
                        false, false, problem));
                    continue;
                    }
                statuses.Add(new UnitAutomationMetadataStatus(
                    field.Id, field.Name, localizer["Automation_MetadataOmitted"], null,
                    true, true, null));
                continue;
                }
            // An unmapped field, or one whose mapping is set to None, yields no value. It is a
            // problem only when the field is required, and an optional one still counts as
            // acceptable.
            if (mapping is null || mapping.SourceKind ==
                UnitAutomationMetadataSourceKind.None)
            {
                var required = field.Required;
                var statusProblem = required
                    ? localizer["Automation_MetadataRequired", field.Name].Value
                    : null;
                if (statusProblem is not null) problems.Add(statusProblem);
                statuses.Add(new UnitAutomationMetadataStatus(
                    field.Id, field.Name, localizer["Automation_MetadataNotConfigured"],
                    null, !required, !required, statusProblem));
                continue;
            }
            string source;
            string? raw;
            bool quality;
            switch (mapping.SourceKind)
            {
                case UnitAutomationMetadataSourceKind.Fixed:
                    source = localizer["Automation_MetadataFixedValue"];
                    // A fixed value is taken as good quality. Only its trimmed text is checked
                    // further.
                    raw = mapping.FixedValue?.Trim();
                    quality = true;
                    break;
                case UnitAutomationMetadataSourceKind.Tag:
                case UnitAutomationMetadataSourceKind.Variable:
                    // Tag and Variable mappings both go through ResolveSource, which looks at the
                    // tag id first.
                    var current = ResolveSource(
                        mapping.TagId, mapping.VariableId);
                    source = current.Name;
                    quality = current.QualityGood;
                    // The value is formatted only when the source quality is good, so a bad
                    // reading never lands in the values.
                    raw = quality
                        ? FormatMetadataValue(field, current)
                        : null;
                    break;
                default:
                    source = localizer["Automation_MetadataInvalidMapping"];
                    raw = null;
                    quality = false;
                    break;
            }
            // Blank or whitespace-only text becomes null, which then counts as incompatible.
            raw = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
            // Numeric fields must parse as an invariant-culture float. "1.5e3" passes, while "1,5"
            // fails because NumberStyles.Float allows no group separators.
            var compatible = raw is not null &&
                (field.Kind != MetadataFieldKind.Numeric ||
                 double.TryParse(raw, NumberStyles.Float,
                     CultureInfo.InvariantCulture, out _));
            var valid = quality && compatible;
            string? failureReason = null;
            if (!valid)
            {
                // A bad quality is reported before an incompatible value, so a field fails with
                // only one reason.
                failureReason = !quality
                    ? localizer["Automation_MetadataQuality", field.Name].Value
                    : localizer["Automation_MetadataIncompatible", field.Name].Value;
                // A failure on a required field blocks the snapshot. On an optional field it is
                // only a warning.
                if (field.Required) problems.Add(failureReason);
                else warnings.Add(failureReason);
            }
            else values[field.Name] = raw!;
            // The acceptable flag is true when the value is valid or the field is optional.
            statuses.Add(new UnitAutomationMetadataStatus(
                field.Id, field.Name, source, raw, quality,
                valid || !field.Required, failureReason));
            }
        // Only the first problem and first warning are carried as messages. The full set stays
        // visible through the statuses.
        var firstProblem = problems.FirstOrDefault();
        var firstWarning = warnings.FirstOrDefault();
        return new AutomationMetadataSnapshot(values, automaticIds,
            statuses, problems.Count == 0, firstProblem, firstWarning);
    }

    /// <summary>
    /// Numeric fields need a source declared numeric and a value that converts to a real. The "R"
    /// format keeps full precision, so 0.1 stays "0.1". Other values use invariant, culture-free
    /// text. DateTimeOffset and DateTime are matched before IFormattable because both are
    /// IFormattable and would otherwise lose the "O" round-trip format.
    /// </summary>
    private static string? FormatMetadataValue(
        MetadataField field, CommandSourceItem value)
    {
        if (field.Kind == MetadataFieldKind.Numeric)
        {
            if (!value.NumericDeclared) return null;
            var number = ValueConversion.ToReal(value.Value);
            return number is null
                ? null
                : number.Value.ToString("R", CultureInfo.InvariantCulture);
        }
        return value.Value switch
        {
            DateTimeOffset timestamp => timestamp.ToString(
                "O", CultureInfo.InvariantCulture),
            DateTime utc => utc.ToUniversalTime().ToString(
                "O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(
                null, CultureInfo.InvariantCulture),
            { } other => other.ToString(),
            null => null
        };
    }

    /// <summary>Reads a configured metadata source Point or Variable.</summary>
    private CommandSourceItem ResolveSource(
        Guid? tagId, Guid? variableId)
    {
        // A tag id takes precedence, and the variable id is read only when no tag id is set.
        try
        {
            if (tagId is { } sourceTagId)
            {
                var tag = communicationService.ResolveTagById(sourceTagId);
                if (tag is null)
                    return CommandSourceItem.FromName(
                        localizer["Source_RemovedTag"]);
                // The tag is refreshed before its snapshot is taken, so the value read is the
                // refreshed one.
                communicationService.RefreshTag(tag);
                var snapshot = tag.Snapshot();
                // Quality counts as good only when the snapshot is good and has a non-null value.
                return CommandSourceItem.FromTag(tag, snapshot.Value,
                    snapshot.Good && snapshot.Value is not null);
            }
            if (variableId is { } sourceVariableId)
            {
                var variable = logicRuntime.ResolveVariableByKey(
                    sourceVariableId.ToString());
                if (variable is null)
                    return CommandSourceItem.FromName(
                        localizer["Source_RemovedVariable"]);
                var snapshot = variable.Snapshot();
                return CommandSourceItem.FromVariable(variable,
                    snapshot.Value, snapshot.Good && snapshot.Value is not null);
            }
        }
        catch (Exception ex)
        {
            // Any failure while resolving becomes a source named by the exception message, which
            // is shown as the metadata source.
            return CommandSourceItem.FromName(ex.Message);
        }
        // Reached when neither a tag id nor a variable id is set.
        return CommandSourceItem.FromName(
            localizer["Source_NotConfigured"]);
    }

    /// <summary>
    /// Runs the unit's return mappings against the current status. It first prunes state for kinds
    /// no longer configured. Each allowed mapping then starts at most one asynchronous tag write,
    /// and the waiter task is kept in pendingTasks under pendingSync.
    /// </summary>
    private void WriteReturns(AutomationContext unit, UnitAutomationStatus status,
        CancellationToken stop)
    {
        var (model, item, automation, state) = unit;
        var configured = automation.Returns
            .Select(mapping => mapping.Kind)
            .ToHashSet();
        // The keys are copied with ToList because removing from the dictionary while enumerating
        // its live key collection would throw.
        foreach (var kind in state.ReturnWrites.Keys
            .Where(kind => !configured.Contains(kind)).ToList())
        {
            state.ReturnWrites.Remove(kind);
        }
        foreach (var mapping in automation.Returns)
        {
            if (!IsReturnAllowed(automation, mapping.Kind)) continue;
            // SelectedCode is written only while the selector quality is good. Otherwise the value
            // is null and the tag keeps whatever was last written. CommandResult is written as its
            // int value.
            object? value = mapping.Kind switch
            {
                UnitAutomationReturnKind.Ready => status.Ready,
                UnitAutomationReturnKind.Active => status.Active,
                UnitAutomationReturnKind.SelectedCode when
                    status.SelectorQualityGood => status.SelectedCode,
                UnitAutomationReturnKind.CommandResult =>
                    (int)status.CommandResult,
                _ => null
            };
            if (value is null) continue;
            if (!state.ReturnWrites.TryGetValue(mapping.Kind, out var reconciliation))
            {
                reconciliation = new ReturnWriteState();
                state.ReturnWrites[mapping.Kind] = reconciliation;
            }
            // Skips a write that is still pending, or one that would repeat a healthy write of the
            // same value to the same tag. For example, after Ready=true succeeds on a tag, later
            // evaluations with Ready=true do nothing until the mapping points at another tag or a
            // failure clears Healthy.
            if (reconciliation.Pending ||
                (reconciliation.TagId == mapping.TagId &&
                 Equals(reconciliation.LastValue, value) &&
                 reconciliation.Healthy)) continue;
            var observedAt = timeProvider.GetUtcNow();
            // After a failure, MarkReturnFailed sets NextAttemptAt one second ahead, so retries
            // run at most about once a second per kind.
            if (reconciliation.NextAttemptAt is { } next &&
                observedAt < next) continue;
            var tag = communicationService.ResolveTagById(mapping.TagId);
            var problem = ValidateReturnTag(mapping.Kind, tag, localizer);
            if (problem is not null)
            {
                MarkReturnFailed(reconciliation, mapping.TagId, problem, observedAt,
                    localizer, tag?.Alias ?? tag?.Name);
                LogWriteFailure(item, mapping.Kind, problem);
                continue;
            }
            try
            {
                var writeTask = logicRuntime.WriteTagAsync(
                    tag!, value, "Automation", cancellationToken: stop);
                // Pending is set before the waiter is created, so later evaluations skip this kind
                // while it stays set.
                reconciliation.Pending = true;
                var waiter = WriteReturnAsync(unit, mapping.Kind,
                    mapping.TagId, tag!.Alias ?? tag.Name, value,
                    reconciliation, writeTask, stop);
                // Finished tasks are pruned on each add, and a waiter that already finished is not
                // stored, so the list holds only in-flight writes.
                lock (pendingSync)
                {
                    pendingTasks.RemoveAll(task => task.IsCompleted);
                    if (!waiter.IsCompleted) pendingTasks.Add(waiter);
                }
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException ||
                !stop.IsCancellationRequested)
            {
                // Cancellation caused by the stop token is allowed to propagate. Any other
                // exception, including a cancellation while stop is not requested, is recorded as
                // a failed write and logged.
                MarkReturnFailed(reconciliation, mapping.TagId,
                    localizer["Automation_ReturnWriteFailed"],
                    observedAt, localizer, tag?.Alias ?? tag?.Name);
                LogWriteFailure(item, mapping.Kind, exception.Message);
            }
        }
    }


    /// <summary>
    /// Records a failed attempt on the reconciliation entry and schedules the next try at
    /// observedAt plus one second. When no tag name is known, the label falls back to localized
    /// text containing the tag id in "D" format.
    /// </summary>
    private static void MarkReturnFailed(
        ReturnWriteState reconciliation, Guid tagId,
        string error, DateTimeOffset observedAt,
        IStringLocalizer strings, string? tagName = null)
    {
        reconciliation.TagId = tagId;
        reconciliation.TagName = tagName
            ?? strings["Automation_ReturnTagFallback", $"{tagId:D}"].Value;
        reconciliation.Healthy = false;
        reconciliation.Error = error;
        reconciliation.NextAttemptAt = observedAt.AddSeconds(1);
    }

    /// <summary>
    /// Maps device refusal and no response to fixed messages. Any other status uses the outcome's
    /// own reason, or a generic write-failed text when there is none.
    /// </summary>
    internal static string DescribeWriteOutcome(LogicWriteOutcome outcome,
        IStringLocalizer strings) => outcome.Status switch
        {
            LogicWriteStatus.DeviceRefused => strings["Automation_ReturnDeviceRefused"],
            LogicWriteStatus.NoResponse => strings["Automation_ReturnNoResponse"],
            _ => outcome.Reason ?? strings["Automation_ReturnWriteFailed"]
        };

    /// <summary>
    /// Returns null when the tag can take the write, otherwise the first failing check in order:
    /// tag removed, tag disabled or read-only, then a type mismatch. Ready and Active need a
    /// Boolean tag, and SelectedCode and CommandResult need one of the integer types.
    /// </summary>
    private static string? ValidateReturnTag(
        UnitAutomationReturnKind kind, Tag? tag, IStringLocalizer text) =>
        tag is null
            ? text["Automation_ReturnTagRemoved"]
            : !tag.Enabled || tag.AccessType == TagAccessType.ReadOnly
                ? text["Automation_ReturnTagNotWritable"]
                : kind switch
                {
                    UnitAutomationReturnKind.Ready or UnitAutomationReturnKind.Active
                        when tag.OpcUaType != OpcUaDataType.Boolean =>
                        text["Automation_ReturnNeedsBoolean"],
                    UnitAutomationReturnKind.SelectedCode or
                    UnitAutomationReturnKind.CommandResult when
                        !IsIntegerType(tag.OpcUaType) =>
                        text["Automation_ReturnNeedsInteger"],
                    _ => null
                };

    /// <summary>
    /// The operation identity combines unit name and return kind, so each return of each unit has
    /// its own failure run in the tracker.
    /// </summary>
    private static RepeatedFailureOperation CreateFailureOperation(
        Unit unit, UnitAutomationReturnKind kind) =>
        new RepeatedFailureOperation(
            "Unit automation", unit.Name, kind.ToString(),
            "Write automation return");

    /// <summary>
    /// The problem text is redacted before it reaches the tracker. Only Started notifications, for
    /// the first failure of a run, and Summary notifications, for repeated equal failures, are
    /// logged. Other notification kinds are skipped.
    /// </summary>
    private void LogWriteFailure(Unit unit,
        UnitAutomationReturnKind kind, string problem)
    {
        var identity = CreateFailureOperation(unit, kind);
        var log = AppLog.For(LogSource.Process, "Unit automation")
            .ForContext("Operation", identity.Operation);
        foreach (var notification in failureTracker.Observe(
            identity, LogRedactor.RedactText(problem, 512)))
        {
            if (notification.Kind == RecoveryOutcome.Started)
            {
                log.Warning(
                    "Automation return {Return} for Unit {Unit} could not be written: {Cause:l}. It is retried every second and repeated equal failures will be summarized.",
                    kind, unit.Name, notification.Cause);
                continue;
            }
            if (notification.Kind !=
                RecoveryOutcome.Summary) continue;
            log.Warning(
                "Automation return {Return} for Unit {Unit} still cannot be written: {SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                kind, unit.Name, notification.SuppressedCount,
                notification.Duration.TotalSeconds, notification.TotalFailures,
                notification.Cause);
        }
    }

    /// <summary>
    /// Logs only when the tracker reports that an open failure run for this unit and kind was
    /// resolved. A success with no earlier failures stays silent.
    /// </summary>
    private void LogWriteRecovered(Unit unit, UnitAutomationReturnKind kind)
    {
        var identity = CreateFailureOperation(unit, kind);
        if (failureTracker.Recover(identity) is not { } resolved)
            return;
        AppLog.For(LogSource.Process, "Unit automation")
            .ForContext("Operation", identity.Operation)
            .Information(
                "Automation return {Return} for Unit {Unit} was written again after {FailureCount} failed attempt(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                kind, unit.Name, resolved.TotalFailures,
                resolved.Duration.TotalSeconds, resolved.Cause);
    }

    /// <summary>
    /// Builds one display status per allowed return mapping, ordered by kind. Ready and Active get
    /// an empty, non-null value, so their ok flag depends only on tag validation. SelectedCode is
    /// null while selector quality is bad or no code is set. CommandResult is shown as its long
    /// value in invariant culture.
    /// </summary>
    private IReadOnlyList<UnitAutomationReturnStatus> BuildReturnStatuses(
        UnitAutomation automation, AutomationRuntime runtime)
    {
        var statuses = new List<UnitAutomationReturnStatus>();
        statuses.AddRange(automation.Returns
            .Where(mapping => IsReturnAllowed(
                automation, mapping.Kind))
            .OrderBy(mapping => mapping.Kind)
            .Select(mapping =>
            {
                var tag = communicationService.ResolveTagById(mapping.TagId);
                var value = mapping.Kind switch
                {
                    UnitAutomationReturnKind.Ready => "",
                    UnitAutomationReturnKind.Active => "",
                    UnitAutomationReturnKind.SelectedCode
                        when runtime.Status.SelectorQualityGood =>
                            runtime.Status.SelectedCode?.ToString(
                                CultureInfo.InvariantCulture),
                    UnitAutomationReturnKind.CommandResult =>
                        ((long)runtime.CommandResult).ToString(
                            CultureInfo.InvariantCulture),
                    _ => null
                };
                var error = ValidateReturnTag(mapping.Kind, tag, localizer);
                return new UnitAutomationReturnStatus(
                    mapping.Kind,
                    tag?.Alias ?? tag?.Name ?? string.Empty,
                    value is not null && error is null,
                    error,
                    null);
            }));
        return new ListReadOnlyWrapper<UnitAutomationReturnStatus>(statuses);
    }

    /// <summary>
    /// Every kind is allowed except SelectedCode, which applies only to units using a numeric
    /// selector.
    /// </summary>
    private static bool IsReturnAllowed(
        UnitAutomation automation, UnitAutomationReturnKind kind) =>
        kind != UnitAutomationReturnKind.SelectedCode ||
        automation.SelectionMode ==
            UnitAutomationSelectionMode.NumericSelector;

    /// <summary>
    /// Accepts signed and unsigned OPC UA integers from 8 to 64 bits.
    /// </summary>
    private static bool IsIntegerType(OpcUaDataType type) => type is
        OpcUaDataType.SByte or OpcUaDataType.Byte or OpcUaDataType.Int16 or
        OpcUaDataType.UInt16 or OpcUaDataType.Int32 or OpcUaDataType.UInt32 or
        OpcUaDataType.Int64 or OpcUaDataType.UInt64;

    /// <summary>
    /// Prefers the tag alias over its name, and uses localized removed-point text when the tag id
    /// no longer resolves.
    /// </summary>
    private string GetPointLabel(Guid tagId)
    {
        var tag = communicationService.ResolveTagById(tagId);
        return tag is null
            ? localizer["Automation_RemovedPoint"]
            : tag.Alias ?? tag.Name;
    }

    /// <summary>
    /// Accepts only finite whole numbers in the long range, then converts with a checked cast. For
    /// example, 3.0 gives 3, while 3.5, NaN and null return false with code left at 0.
    /// </summary>
    private static bool TryGetInteger(object? raw, out long code)
    {
        code = 0;
        var number = ValueConversion.ToReal(raw);
        if (number is null || !double.IsFinite(number.Value) ||
            number.Value != Math.Truncate(number.Value) ||
            number.Value is < long.MinValue or > long.MaxValue)
            return false;
        code = checked((long)number.Value);
        return true;
    }

    /// <summary>
    /// Compares every status field. Text compares ordinally, and the signal, metadata and return
    /// lists compare element by element in order, so the same items in a different order count as a
    /// change.
    /// </summary>
    private static bool AreStatusesEqual(
        UnitAutomationStatus current, UnitAutomationStatus next) =>
        current.Enabled == next.Enabled &&
        current.Monitoring == next.Monitoring &&
        current.Ready == next.Ready && current.Active == next.Active &&
        current.SelectorQualityGood == next.SelectorQualityGood &&
        current.SelectedCode == next.SelectedCode &&
        current.SelectedProcedureId == next.SelectedProcedureId &&
        current.CommandResult == next.CommandResult &&
        current.LastCommand == next.LastCommand &&
        current.LastCommandAt == next.LastCommandAt &&
        string.Equals(
            current.ReadyReason, next.ReadyReason, StringComparison.Ordinal) &&
        string.Equals(current.LastDiagnostic, next.LastDiagnostic,
            StringComparison.Ordinal) &&
        current.Signals.SequenceEqual(next.Signals) &&
        current.Metadata.SequenceEqual(next.Metadata) &&
        current.Returns.SequenceEqual(next.Returns);

    #endregion
}
