/*
 * Validates and routes logic writes to equipment tags and memory variables, logs their results,
 * and persists retentive memory values through a delayed flush. A tag write runs WriteTag's checks
 * (finite value, gateway key, raw conversion, integer range, coercion, service availability,
 * device connection) before an EquipmentWriteRequest goes to the runtime write path, and
 * MapDeliveryResult turns equipment statuses into LogicWriteStatus values. Memory variable writes
 * pass through source locks. Retentive variables are then recorded in a dictionary guarded by
 * syncRoot, and ScheduleFlush restarts a single pending flush delay. Repeated action-write and
 * retention failures are folded by two debouncers into a start warning, summaries and one recovery
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace LogicRuntime;

internal sealed partial class LogicRuntimeHost
{
    /// <summary>
    /// ScheduleFlush uses these two values: the first pending write sets a flush due time 5 seconds
    /// ahead, and no single scheduled wait is longer than 1 second.
    /// </summary>
    private static readonly TimeSpan FlushMaxDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FlushInitialDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FlushRetryDelay = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ShutdownPollDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// One shared scope for every retention flush, so the debouncer treats all flush failures as a
    /// single streak.
    /// </summary>
    private static readonly RepeatedFailureOperation retentionScope = new("Logic retention", null, null, "Flush retained values");

    // A failing action write is reported once and then summarized, not logged per attempt.
    private void ReportWriteOutcome(string action, string device, string tag, LogicWriteOutcome outcome)
    {
        // A superseded write is not a failure because a newer value replaced it, so it goes down
        // the recovery path like a real success.
        if (outcome.Written || outcome.Status == LogicWriteStatus.Superseded)
        {
            LogRecoveredWrite(action, device, tag);
            return;
        }

        // The scope is keyed by device, tag and action, so failure streaks for different action
        // and tag pairs are counted separately.
        var operation = CreateFailureScope(action, device, tag);
        var logger = AppLog.For(LogSource.App, "Logic action runner")
            .ForContext("Device", device)
            .ForContext("Tag", tag)
            .ForContext("Operation", operation.Operation);
        // When Reason is null, the status name becomes the cause text.
        var cause = LogRedactor.RedactText(outcome.Reason ?? outcome.Status.ToString(), 512);

        // Observe can yield any number of notices, and only the Started and Summary kinds are
        // logged here.
        foreach (var notice in actionDebounce.Observe(operation, cause))
        {
            if (notice.Kind == RecoveryOutcome.Started)
            {
                // The cause is trimmed because the template adds its own period after it.
                logger.Warning(
                    "Logic action {Action:l} could not write {Tag:l}: {Cause:l}. The run itself was not affected; repeated equal failures will be summarized.",
                    action, tag, TrimTrailingPeriod(notice.Cause));
            }
            else if (notice.Kind == RecoveryOutcome.Summary)
            {
                logger.Warning(
                    "Logic action {Action:l} still cannot write {Tag:l}: {SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    action, tag, notice.SuppressedCount, notice.Duration.TotalSeconds, notice.TotalFailures, notice.Cause);
            }
        }
    }

    /// <summary>
    /// Trims trailing whitespace and drops one final period, but keeps endings of two or more
    /// periods. For example, "Timeout. " becomes "Timeout", "Waiting..." stays unchanged, and ""
    /// comes back empty.
    /// </summary>
    internal static string TrimTrailingPeriod(string text)
    {
        var trimmed = text.TrimEnd();
        if (!trimmed.EndsWith('.') || trimmed.EndsWith("..", StringComparison.Ordinal))
        {
            return trimmed;
        }

        return trimmed[..^1];
    }

    private void LogRecoveredWrite(string action, string device, string tag)
    {
        var operation = CreateFailureScope(action, device, tag);
        // A null notice means there is nothing to report, so ordinary successful writes log
        // nothing.
        var notice = actionDebounce.Recover(operation);
        if (notice is null)
        {
            return;
        }

        AppLog.For(LogSource.App, "Logic action runner")
            .ForContext("Device", device)
            .ForContext("Tag", tag)
            .ForContext("Operation", operation.Operation)
            .Information(
                "Logic action {Action:l} wrote {Tag:l} again after {FailureCount} failed write(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                action, tag, notice.TotalFailures, notice.Duration.TotalSeconds, notice.Cause);
    }

    /// <summary>
    /// Both the failure path and the recovery path build the scope here, so a recovery matches the
    /// streak it ends.
    /// </summary>
    private static RepeatedFailureOperation CreateFailureScope(string action, string device, string tag) =>
        new("Logic action runner", device, tag, "Action write · " + action);

    /// <summary>
    /// Each failed check returns an already completed task without contacting communication.
    /// Finiteness is checked three times: on the engineering value, after ReverseToRaw, and after
    /// CoerceForWrite, because either conversion could produce NaN or infinity. A null engineering
    /// value passes the first check.
    /// </summary>
    private Task<LogicWriteOutcome> WriteTag(Tag tag, object? engineering, string source, Guid? runId, LogicWriteKind kind = default)
    {
        // Messages use the alias when one is set.
        var name = tag.Alias ?? tag.Name;
        if (!IsFiniteNumber(engineering))
        {
            return FailWrite(LogicWriteStatus.InvalidValue, localizer["Write_NotFinite", name]);
        }

        if (string.IsNullOrEmpty(tag.GatewayKey))
        {
            return FailWrite(LogicWriteStatus.NotMaterialized, localizer["Write_NotMaterialized", name]);
        }

        var raw = tag.ReverseToRaw(engineering);
        if (!IsFiniteNumber(raw))
        {
            return FailWrite(LogicWriteStatus.InvalidValue, localizer["Write_NotFinite", name]);
        }

        // A range error is returned only when the type also has a known integer range to quote in
        // the message. Otherwise the value falls through to coercion.
        if (ValueConversion.IsOutsideIntegerRange(raw, tag.OpcUaType) &&
            ValueConversion.TryGetIntegerRange(tag.OpcUaType, out Int128 min, out Int128 max))
        {
            return FailWrite(LogicWriteStatus.InvalidValue, localizer[
                "Write_OutsideTypeRange",
                engineering ?? string.Empty,
                name,
                tag.OpcUaType,
                min.ToString(CultureInfo.InvariantCulture),
                max.ToString(CultureInfo.InvariantCulture)]);
        }

        // A null raw value skips coercion and is rejected as not convertible.
        object? coerced = raw is null ? null : tag.CoerceForWrite(raw);
        if (coerced is null)
        {
            return FailWrite(LogicWriteStatus.InvalidValue, localizer["Write_NotConvertible", engineering ?? string.Empty, name]);
        }

        if (!IsFiniteNumber(coerced))
        {
            return FailWrite(LogicWriteStatus.InvalidValue, localizer["Write_NotFinite", name]);
        }

        if (!communicationService.IsAvailable)
        {
            return FailWrite(LogicWriteStatus.Failed, localizer["Write_Failed", name]);
        }

        var device = tag.Device;
        // Only an explicit false blocks the write, and tags without a device skip this check.
        if (device is not null && communicationService.IsDeviceConnected(device) == false)
        {
            return FailWrite(LogicWriteStatus.Failed, localizer["Write_DeviceDisconnected", name]);
        }

        // The value is captured before delivery so the log can show Old → New.
        var oldValue = tag.Value;
        // The delivery path receives a callback that runs TryWriteTag with this run id.
        var request = new EquipmentWriteRequest(tag.GatewayKey, coerced, true, commit => TryWriteTag(tag, runId, commit));
        return AwaitDeliveryAsync(runtimeCommunicationWrite.DeliverRuntimeValueAsync(request), tag, engineering, oldValue, source, runId, kind);
    }

    /// <summary>
    /// Synchronous rejections share the async signature and never carry a coded refusal.
    /// </summary>
    private static Task<LogicWriteOutcome> FailWrite(LogicWriteStatus status, string reason) =>
        Task.FromResult(new LogicWriteOutcome(status, reason, null));

    private LogicWriteOutcome MapDeliveryResult(EquipmentWriteResult result, Tag tag)
    {
        var name = tag.Alias ?? tag.Name;
        // Only Refused passes along the device's own reason and coded refusal. HostUnavailable
        // maps to NotMaterialized, Disconnected maps to Failed, and any unlisted status falls back
        // to a generic Failed.
        switch (result.Status)
        {
            case EquipmentWriteStatus.Delivered:
                return LogicWriteOutcome.Success;
            case EquipmentWriteStatus.Refused:
                return new LogicWriteOutcome(LogicWriteStatus.Refused, result.Reason, result.CodedRefusal);
            case EquipmentWriteStatus.Superseded:
                return new LogicWriteOutcome(LogicWriteStatus.Superseded, localizer["Write_Superseded", name], null);
            case EquipmentWriteStatus.Disconnected:
                return new LogicWriteOutcome(LogicWriteStatus.Failed, localizer["Write_DeviceDisconnected", name], null);
            case EquipmentWriteStatus.HostUnavailable:
                return new LogicWriteOutcome(LogicWriteStatus.NotMaterialized, localizer["Write_NotMaterialized", name], null);
            case EquipmentWriteStatus.SourceProtected:
                return new LogicWriteOutcome(LogicWriteStatus.SourceProtected, localizer["Write_ProtectedBy", name, result.Reason ?? string.Empty], null);
            default:
                return new LogicWriteOutcome(LogicWriteStatus.Failed, localizer["Write_Failed", name], null);
        }
    }

    private static void LogTagWrite(Tag tag, object? engineering, object? oldValue, string source, Guid? runId, LogicWriteKind kind, LogicWriteOutcome outcome)
    {
        var name = tag.Alias ?? tag.Name;
        var logger = AppLog.For(LogSourceClassifier.ClassifyWriteSource(source))
            .ForContext("Component", "Logic write funnel")
            .ForContext("Device", tag.Device?.AssetName ?? tag.Device?.Name)
            .ForContext("Tag", name)
            .ForContext("Operation", "Write");
        // The run id is attached only when present, in the hyphenated "D" format.
        if (runId is { } id)
        {
            logger = logger.ForContext("RunId", id.ToString("D"));
        }

        // Superseded writes log at Debug, and every other unwritten outcome logs as a Warning.
        if (!outcome.Written)
        {
            if (outcome.Status == LogicWriteStatus.Superseded)
            {
                logger.ForContext("DiagnosticDetail", true).Debug(
                    "Logic write ({Source:l}) superseded on Connector.{Tag:l}: a newer value for the same point left instead.",
                    source, name);
                return;
            }

            logger.Warning(
                "Logic write ({Source:l}) refused on Connector.{Tag:l} ({Status}): {Reason:l}",
                source, name, outcome.Status, ReasonOrDefault(outcome.Reason));
            return;
        }

        // The logged new value is the requested engineering value clamped to the tag's write
        // limits, not a value read back from the device.
        var written = ClampToWriteLimits(tag, engineering);
        // Source is checked before kind, so a ramp step issued by an action is logged as an action
        // write.
        if (string.Equals(source, "Action", StringComparison.Ordinal))
        {
            logger.ForContext("DiagnosticDetail", true).Debug(
                "Logic action write ({Source:l}): Connector.{Tag:l} {Old} → {New}",
                source, name, oldValue ?? "—", written ?? "—");
            return;
        }

        if (kind == LogicWriteKind.RampStep)
        {
            logger.ForContext("DiagnosticDetail", true).Debug(
                "Recipe ramp step ({Source:l}): Connector.{Tag:l} {Old} → {New}",
                source, name, oldValue ?? "—", written ?? "—");
            return;
        }

        logger.Information(
            "Logic write ({Source:l}): Connector.{Tag:l} {Old} → {New}",
            source, name, oldValue ?? "—", written ?? "—");
    }

    /// <summary>
    /// Returns the input object unchanged, with its original type, when the tag has no write
    /// limits, the value has no real form, or it is already inside the limits. Otherwise the
    /// clamped double is coerced to the engineering type, or returned as a double if coercion
    /// yields null. With limits 0..100, 150 becomes 100 and 50 stays the original object.
    /// </summary>
    private static object? ClampToWriteLimits(Tag tag, object? value)
    {
        if (!tag.TryGetWriteLimits(out double min, out double max) || ValueConversion.ToReal(value) is not { } real)
        {
            return value;
        }

        var clamped = Math.Clamp(real, min, max);
        if (clamped == real)
        {
            return value;
        }

        return ValueConversion.CoerceToOpcUaType(clamped, tag.EngineeringType) ?? clamped;
    }

    /// <summary>
    /// Runs synchronously. Only Memory variables accept writes, and every other kind returns
    /// NotWritable.
    /// </summary>
    private LogicWriteOutcome WriteVariable(VariableDefinition variable, object? value, string source, Guid? runId, LogicWriteKind kind = default)
    {
        if (variable.Kind != VariableKind.Memory)
        {
            return new LogicWriteOutcome(LogicWriteStatus.NotWritable, localizer["Write_MemoryOnly", GetVariableAddress(variable)], null);
        }

        var coerced = variable.CoerceToOutputType(value);
        // A null value is allowed through. A non-null value that cannot be coerced to the output
        // type is rejected.
        if (value is not null && coerced is null)
        {
            return new LogicWriteOutcome(LogicWriteStatus.InvalidValue, localizer["Write_NotConvertible", value, GetVariableAddress(variable)], null);
        }

        if (!IsFiniteNumber(coerced))
        {
            return new LogicWriteOutcome(LogicWriteStatus.InvalidValue, localizer["Write_NotFinite", GetVariableAddress(variable)], null);
        }

        var oldValue = variable.Value;
        // A non-null protectedBy turns into SourceProtected and returns before the retention and
        // logging steps.
        sourceLocks.TryExecuteWrite(variable, runId, () => WriteVariableNow(variable, value), out var protectedBy);
        if (protectedBy is not null)
        {
            return new LogicWriteOutcome(LogicWriteStatus.SourceProtected, localizer["Write_ProtectedBy", GetVariableAddress(variable), protectedBy], null);
        }

        // A retentive variable is recorded only after the write got past the source lock, and
        // recording it schedules a flush.
        if (variable.Retentive)
        {
            StoreVariableDefinition(variable);
        }

        var logger = AppLog.For(LogSourceClassifier.ClassifyWriteSource(source))
            .ForContext("Component", "Logic write funnel")
            .ForContext("Operation", "Write memory variable");
        if (runId is { } id)
        {
            logger = logger.ForContext("RunId", id.ToString("D"));
        }

        // The log shows variable.Value as stored after the write, while tag logs show the clamped
        // request.
        if (string.Equals(source, "Action", StringComparison.Ordinal))
        {
            logger.ForContext("DiagnosticDetail", true).Debug(
                "Logic action write ({Source:l}): {Variable:l} {Old} → {New}",
                source, GetVariableAddress(variable), oldValue ?? "—", variable.Value ?? "—");
        }
        else if (kind == LogicWriteKind.RampStep)
        {
            logger.ForContext("DiagnosticDetail", true).Debug(
                "Recipe ramp step ({Source:l}): {Variable:l} {Old} → {New}",
                source, GetVariableAddress(variable), oldValue ?? "—", variable.Value ?? "—");
        }
        else
        {
            logger.Information(
                "Logic write ({Source:l}): {Variable:l} {Old} → {New}",
                source, GetVariableAddress(variable), oldValue ?? "—", variable.Value ?? "—");
        }

        return LogicWriteOutcome.Success;
    }

    /// <summary>
    /// Only double and float can be non-finite, so null, integers, decimals and strings all count
    /// as finite.
    /// </summary>
    private static bool IsFiniteNumber(object? value) => value switch
    {
        double d => double.IsFinite(d),
        float f => float.IsFinite(f),
        _ => true,
    };

    /// <summary>
    /// Non-memory variables are left untouched. A retentive variable with a stored string is parsed
    /// to its output type. A missing entry, a null parse result or a non-retentive variable falls
    /// back to the parsed initial value, and both paths write with the local time.
    /// </summary>
    private static void RestoreRetainedValue(VariableDefinition variable, IReadOnlyDictionary<Guid, string> retained)
    {
        if (variable.Kind != VariableKind.Memory)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        if (variable.Retentive && retained.TryGetValue(variable.Id, out var raw))
        {
            var restored = RetainedValueCodec.Parse(raw, variable.OutputType);
            if (restored is not null)
            {
                variable.Write(restored, now);
                return;
            }
        }

        variable.Write(variable.ParseInitialValue(), now);
    }

    private void StoreVariableDefinition(VariableDefinition variable)
    {
        lock (syncRoot)
        {
            // Keyed by Id, so repeated writes to one variable keep a single entry until the next
            // flush.
            retentiveVariables[variable.Id] = variable;
        }

        ScheduleFlush();
    }

    private void ScheduleFlush()
    {
        CancellationTokenSource cancellation;
        TimeSpan delay;
        lock (syncRoot)
        {
            var now = DateTimeOffset.UtcNow;
            // The due time is set only once per pending batch. For example, a write at t=0 sets
            // the due time to t=5 and waits 1s, while a write at t=4.5 waits 0.5s, and a past due
            // time gives zero.
            flushDueTime ??= now + FlushInitialDelay;
            var remaining = flushDueTime.Value - now;
            delay = remaining < FlushMaxDelay ? (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero) : FlushMaxDelay;
            // Cancelling the previous token and creating a new source leaves only the newest delay
            // live.
            flushCancellation?.Cancel();
            flushCancellation = new CancellationTokenSource();
            cancellation = flushCancellation;
        }

        // The delay task is started outside the lock and is not awaited here.
        _ = FlushAfterDelayAsync(delay, cancellation.Token);
    }

    // A durable failure is reported once and then summarized, not logged per attempt.
    private void LogRetentionFailure(Exception ex)
    {
        // Retention failures use folderDebounce, which is kept apart from the action-write
        // debouncer, and the cause text comes from the exception message.
        var cause = LogRedactor.RedactText(ex.Message, 512);
        var logger = AppLog.For(LogSource.App, "Logic retention").ForContext("Operation", retentionScope.Operation);

        foreach (var notice in folderDebounce.Observe(retentionScope, cause))
        {
            if (notice.Kind == RecoveryOutcome.Started)
            {
                logger.Warning(
                    "Retained variable values could not be persisted: {Cause:l}. The values stay pending and the next write or stop retries; repeated equal failures will be summarized.",
                    TrimTrailingPeriod(notice.Cause));
            }
            else if (notice.Kind == RecoveryOutcome.Summary)
            {
                logger.Warning(
                    "Retained variable values still cannot be persisted: {SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    notice.SuppressedCount, notice.Duration.TotalSeconds, notice.TotalFailures, notice.Cause);
            }
        }
    }

    private void LogRetentionRecovery()
    {
        // A null notice means there was no failure streak to close, so nothing is logged.
        var notice = folderDebounce.Recover(retentionScope);
        if (notice is not null)
        {
            AppLog.For(LogSource.App, "Logic retention")
                .ForContext("Operation", retentionScope.Operation)
                .Information(
                    "Retained variable values persisted again after {FailureCount} failed flush(es) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                    notice.TotalFailures, notice.Duration.TotalSeconds, notice.Cause);
        }
    }

    /// <summary>
    /// Drains the command channel by handing its reader to RunActionLoop.
    /// </summary>
    private Task DrainCommandsAsync() =>
        RunActionLoop(commandChannel.Reader);

    private void ResetDrainFlag()
    {
        // The flag is cleared atomically before RunSweeps runs, without taking syncRoot.
        Interlocked.Exchange(ref drainScheduled, 0);
        RunSweeps();
    }

    private void ForgetPendingTask(Task task)
    {
        // Uses the same syncRoot lock that guards the other shared collections in this class.
        lock (syncRoot)
        {
            pendingTasks.Remove(task);
        }
    }

    /// <summary>
    /// Pairs a command outcome with its delivery task, which is null when no delivery was started.
    /// </summary>
    private readonly record struct CommandTicket(LogicCommandOutcome Outcome, Task<DeviceCommandResult>? Delivery = null);
}
