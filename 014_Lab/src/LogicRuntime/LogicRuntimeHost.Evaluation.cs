/*
 * Evaluates expression variables and alarm conditions on each sweep, and bridges public OPC UA
 * commands and writes into the runtime's Tag and memory-variable write paths. A Tag write is
 * checked for existence, access, value type and communication availability before a request goes
 * to the runtime communication path. The public write then awaits the equipment's answer and maps
 * it to the smaller public status vocabulary. Each public write outcome is logged through a scoped
 * logger carrying sanitized device, point, client and session details but not the written value.
 * Logic actions are queued either to a channel drained by an async loop or to a blocking queue
 * served by a dedicated background thread, and alarm transitions are logged and then fanned out to
 * subscribers of a lock-free event.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Reporting;
using Serilog;
using LabOpcUaClrType = Lab.Desktop.Domain.Components.Communication.Configuration.OpcUaClrType;
using LabLogSource = Lab.Desktop.Domain.Components.Communication.Primitives.LogSource;
using LabLogSourceClassifier = Lab.Desktop.Domain.Components.Communication.Primitives.LogSourceClassifier;

namespace LogicRuntime;

internal sealed partial class LogicRuntimeHost : ILogicRuntime, ILogicLifecycle, ILogicDefinitionChanges,
    ILogicFolderRegistry, ILogicVariableRegistry, ILogicWriteFunnel, ILogicActionRegistry,
    ILogicTriggerRegistry, ILogicAlarmRegistry, IRuntimeLogicLifecycle, IProcessLogicWriteSink,
    ILogicWriter, IPublicEquipmentHandler, IPublicEquipmentPort
{
    /// <summary>
    /// Resolves an imported Tag by key, checks its declared access and value
    /// type, and hands the value to the runtime communication path.
    /// </summary>
    private LogicWriteResult WriteValueToTag(string tagKey, object? value, bool force)
    {
        // The attempt object carries the resolved Tag together with this host, and its TryWrite
        // callback is handed to the equipment request further down.
        var attempt = new TagWriteAttempt
        {
            Owner = this,
            Tag = communicationService.ResolveTagByKey(tagKey),
        };
        Tag? tag = attempt.Tag;
        // Checks run in a fixed order: missing Tag, read-only access, value type, then
        // communication availability. The first failing check decides the status, so a read-only
        // Tag that also receives a wrong type reports NotWritable.
        if (tag is null)
            return new(LogicWriteStatus.UnknownTag, "the materialized Tag no longer exists",
                null, null, null, null, null);
        if (tag.AccessType == TagAccessType.ReadOnly)
            return new(LogicWriteStatus.NotWritable, "the Tag is configured read-only",
                tag, null, null, null, null);

        // The Tag's configured OPC UA type is converted to a CLR type, and the value must be an
        // instance of it. Because IsInstanceOfType accepts derived types, a subclass instance also
        // passes.
        Type type = LabOpcUaClrType.ClrType(tag.OpcUaType);
        // A null value is always a type mismatch, and its reported actual type is the text "null".
        if (value is null || !type.IsInstanceOfType(value))
        {
            string actual = value?.GetType().Name ?? "null";
            return new(LogicWriteStatus.TypeMismatch, "expected " + type.Name + ", received " + actual,
                tag, null, null, null, null);
        }

        // A Tag without a gateway key has no device route, so it is treated the same as an
        // unavailable communication host.
        if (!communicationService.IsAvailable || string.IsNullOrWhiteSpace(tag.GatewayKey))
            return new(LogicWriteStatus.CommunicationUnavailable, "the communication host is unavailable",
                tag, null, null, null, null);
        try
        {
            // The write is forwarded with the force flag and the attempt's TryWrite callback. Only
            // a synchronous exception is caught here; the returned task is stored as the delivery.
            var request = new EquipmentWriteRequest(
                tag.GatewayKey, value, force, attempt.TryWrite);
            // Written at this point only means the value was handed off. The delivery task in the
            // sixth slot carries the equipment's actual answer, which MapEquipmentWriteResult
            // translates once a caller awaits it.
            return new(LogicWriteStatus.Written, null, tag, null, null,
                runtimeCommunicationWrite.DeliverRuntimeValueAsync(request), null);
        }
        catch (Exception exception)
        {
            // The exception is kept in the result's failure slot, so ReportTagWriteResult logs it
            // as an error rather than as a refusal.
            return new(LogicWriteStatus.CommunicationUnavailable, "the device path failed",
                tag, exception, null, null, null);
        }
    }

    /// <summary>
    /// Converts the equipment's answer into the logic write vocabulary. The fifth slot carries a
    /// localized message where one exists, and the seventh carries the coded refusal. The public
    /// status can be coarser still: Superseded and NoResponse have no public mapping and end up as
    /// CommunicationUnavailable.
    /// </summary>
    private LogicWriteResult MapEquipmentWriteResult(EquipmentWriteResult result, Tag? tag)
    {
        switch (result.Status)
        {
            case EquipmentWriteStatus.Delivered:
                return new(LogicWriteStatus.Written, null, tag, null, null, null, null);
            // A protected source maps to NotWritable rather than SourceProtected, so the public
            // caller sees NotWritable and not AccessDenied.
            case EquipmentWriteStatus.SourceProtected:
                return new(LogicWriteStatus.NotWritable, "source is protected by " + result.Reason, tag, null,
                    localizer["Write_DeviceSourceProtected", result.Reason ?? string.Empty], null, null);
            case EquipmentWriteStatus.Refused:
                return new(LogicWriteStatus.DeviceRefused, result.Reason ?? "the equipment refused the write",
                    tag, null, null, null, result.CodedRefusal);
            case EquipmentWriteStatus.NoResponse:
                return new(LogicWriteStatus.NoResponse, result.Reason ?? "the equipment did not answer in time",
                    tag, null, null, null, null);
            case EquipmentWriteStatus.Superseded:
                return new(LogicWriteStatus.Superseded, "a newer value for the same point left instead", tag, null,
                    localizer["Write_Superseded",
                        tag is null ? string.Empty : tag.Alias ?? tag.Name], null, null);
            case EquipmentWriteStatus.UnknownTag:
                return new(LogicWriteStatus.UnknownTag, "the materialized Tag no longer exists",
                    tag, null, null, null, null);
            // Any unlisted equipment status is reported as CommunicationUnavailable, with the
            // equipment's reason when it gives one.
            default:
                return new(LogicWriteStatus.CommunicationUnavailable, result.Reason ?? "the communication host is unavailable",
                    tag, null, null, null, null);
        }
    }

    /// <summary>
    /// Returns the part of a gateway key before the first colon. For example, "gw1:40001" gives
    /// "gw1". A key with no colon, or with a colon in the first position such as ":x", is returned
    /// whole, and a blank key gives null.
    /// </summary>
    private static string? ExtractGatewayName(string? gatewayKey)
    {
        if (string.IsNullOrWhiteSpace(gatewayKey)) return null;
        int separator = gatewayKey.IndexOf(':', StringComparison.Ordinal);
        return separator > 0 ? gatewayKey[..separator] : gatewayKey;
    }

    /// <summary>
    /// Bounds values obtained from OPC UA clients before they are used in
    /// diagnostic properties.
    /// </summary>
    /// <param name="value">The caller-supplied diagnostic value, if any.</param>
    /// <param name="maximumLength">The maximum number of characters to retain.</param>
    /// <returns>A single-line, bounded value, or <see langword="null"/> when empty.</returns>
    private static string? SanitizeForLog(string? value, int maximumLength = 128)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Line breaks become spaces so a client-supplied value cannot split a log line. For
        // example, "ab\r\ncd" becomes "ab  cd".
        string text = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // With the default limit of 128, a 130-character value keeps its first 128 characters and
        // gains an ellipsis, giving 129 characters in total.
        return text.Length <= maximumLength
            ? text
            : text[..maximumLength] + "…";
    }

    /// <summary>
    /// Refusal reasons are allowed 256 characters. A blank or null reason is replaced by fixed text
    /// so the log template always has a value.
    /// </summary>
    private static string ReasonOrDefault(string? value)
    {
        return SanitizeForLog(value, 256) ?? "Reason unavailable";
    }

    /// <summary>
    /// Issues one public OPC UA command on an imported device.
    /// </summary>
    async Task<PublicCommandResult> IPublicEquipmentPort.CallAsync(
        PublicCommandRequest request, CancellationToken cancellationToken)
    {
        // Fails fast if the caller has already given up, before any device command is issued.
        cancellationToken.ThrowIfCancellationRequested();
        LogicCommandOutcome outcome = await ExecuteDeviceCommandAsync(request.DeviceName,
            request.CommandName, request.Inputs, cancellationToken);
        // A Cancelled outcome means the command may still have been issued after the caller
        // stopped waiting, so it is recorded first. The rethrow happens only if the token is
        // actually cancelled; otherwise a Cancelled status is returned normally.
        if (outcome.Status == LogicCommandStatus.Cancelled)
        {
            LogLateCommandOutcome(request, outcome);
            cancellationToken.ThrowIfCancellationRequested();
        }

        return new PublicCommandResult(ToPublicCommandStatus(outcome.Status));
    }

    /// <summary>
    /// Maps the shared command outcome to the smaller public OPC UA
    /// operational vocabulary.
    /// </summary>
    private static PublicCommandStatus ToPublicCommandStatus(LogicCommandStatus status)
    {
        // Statuses without a public counterpart collapse to Refused. For example, any
        // LogicCommandStatus other than Issued, RuntimeUnavailable, Cancelled or Failed reaches
        // the caller as Refused.
        return status switch
        {
            LogicCommandStatus.Issued => PublicCommandStatus.Issued,
            LogicCommandStatus.RuntimeUnavailable => PublicCommandStatus.ServiceUnavailable,
            LogicCommandStatus.Cancelled => PublicCommandStatus.Cancelled,
            LogicCommandStatus.Failed => PublicCommandStatus.Failed,
            _ => PublicCommandStatus.Refused,
        };
    }

    /// <summary>
    /// Records a command that was issued after its OPC UA caller stopped
    /// waiting. The record identifies only the endpoint identity visible to OPC UA.
    /// </summary>
    private static void LogLateCommandOutcome(
        PublicCommandRequest request, LogicCommandOutcome outcome)
    {
        // The false argument stops Serilog from destructuring the operation value, so it is stored
        // as a plain scalar.
        ILogger diagnostics = AppLog
            .For(LabLogSource.Server, "OPC UA command bridge")
            .ForContext("Operation", "Command", false);
        const string detailName = "Device";
        string? deviceName = SanitizeForLog(request.DeviceName);
        string? applicationName = SanitizeForLog(request.Client.ApplicationName);
        string? sessionName = SanitizeForLog(request.Client.SessionName);
        // Context properties are added only when the sanitized value is non-blank, so absent
        // client details leave no empty properties.
        if (deviceName is not null)
            diagnostics = diagnostics.ForContext(detailName, deviceName);
        if (applicationName is not null)
            diagnostics = diagnostics.ForContext("Client", applicationName);
        if (sessionName is not null)
            diagnostics = diagnostics.ForContext("Session", sessionName);

        string? outcomeAnswer = SanitizeForLog(outcome.Answer, 256);
        // The :l format writes the strings without quotes. The raw command and device names are
        // used only when their sanitized forms are null, which happens when they are blank.
        diagnostics.Information(
            "OPC UA command {Command:l} was issued on {Device:l} after the caller stopped waiting for it. Answer: {Answer:l}",
            SanitizeForLog(request.CommandName) ?? request.CommandName,
            deviceName ?? request.DeviceName,
            outcomeAnswer ?? "none");
    }

    /// <summary>
    /// Performs one OPC UA variable write and reports its outcome.
    /// </summary>
    async Task<PublicTagWriteResult> IPublicEquipmentPort.WriteVariableAsync(
        PublicVariableWriteRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The variable write runs on the thread pool so the OPC UA caller is not blocked, through
        // the memory variable write as the Modbus server's. The token only stops the work before
        // it starts and cannot abort a write that is already running.
        VariableDefinition? variable = Variables.FirstOrDefault(candidate => candidate.Id == request.VariableId);
        LogicWriteOutcome outcome = variable is null
            ? new(LogicWriteStatus.UnknownTag, "the variable no longer exists")
            : await Task.Run(() => WriteMemoryCore(variable, request.Value, DescribeClient(request.Client), null), cancellationToken);
        // The outcome is rewrapped with status and reason only, so this path goes through the same
        // status mapping used for Tag writes.
        LogicWriteResult attempt = new(outcome.Status, outcome.Reason);
        PublicTagWriteStatus status = ToPublicTagWriteStatus(attempt.Status);
        // Only Written becomes Success; every other status is logged as a failure or a refusal
        // before returning.
        if (status == PublicTagWriteStatus.Success)
        {
            CreateVariableWriteLogger(request).Information("OPC UA write accepted.");
            return PublicTagWriteResult.Success;
        }

        if (attempt.Failure is { } failure)
        {
            CreateVariableWriteLogger(request).Error(
                "OPC UA write failed ({Status}) with {ExceptionType}.", status, failure.GetType().Name);
            return new PublicTagWriteResult(status);
        }

        return RefuseVariableWrite(request, status, attempt.Reason);
    }

    /// <summary>
    /// Produces the source description passed to the memory write. The application name is
    /// preferred, then the session name, then "unnamed". For example, a blank application name with
    /// session "S1" gives "OPC UA client S1".
    /// </summary>
    internal static string DescribeClient(PublicEquipmentClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        string name = SanitizeForLog(client.ApplicationName)
            ?? SanitizeForLog(client.SessionName)
            ?? "unnamed";
        return "OPC UA client " + name;
    }

    private static PublicTagWriteResult RefuseVariableWrite(
        PublicVariableWriteRequest request, PublicTagWriteStatus status, string? reason)
    {
        CreateVariableWriteLogger(request).Warning(
            "OPC UA write refused ({Status}): {Reason:l}", status, ReasonOrDefault(reason));
        return new PublicTagWriteResult(status);
    }

    /// <summary>
    /// Builds a diagnostic scope for an OPC UA variable write. Missing
    /// optional detail is omitted, and no value is recorded.
    /// </summary>
    private static ILogger CreateVariableWriteLogger(PublicVariableWriteRequest request)
    {
        ILogger diagnostics = AppLog
            .For(LabLogSource.Server, "OPC UA write bridge")
            .ForContext("Operation", "Write", false);
        // When the address is blank, the variable's Guid in hyphenated "D" format identifies the
        // point in the log.
        string variableName = SanitizeForLog(request.VariableAddress)
            ?? request.VariableId.ToString("D");
        diagnostics = diagnostics.ForContext("Tag", variableName);
        string? applicationName = SanitizeForLog(request.Client.ApplicationName);
        string? sessionName = SanitizeForLog(request.Client.SessionName);
        if (applicationName is not null)
            diagnostics = diagnostics.ForContext("Client", applicationName);
        if (sessionName is not null)
            diagnostics = diagnostics.ForContext("Session", sessionName);
        return diagnostics;
    }

    /// <summary>
    /// Writes one imported Tag identity for the public OPC UA server.
    /// </summary>
    async Task<PublicTagWriteResult> IPublicEquipmentPort.WriteAsync(
        PublicTagWriteRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token only prevents the synchronous checks from starting; once WriteValueToTag runs,
        // it completes.
        LogicWriteResult attempt = await Task.Run(
            () => WriteValueToTag(request.TagKey, request.Value, false),
            cancellationToken);
        // A write handed to the equipment is reported by the equipment's answer; the token no longer
        // ends this wait.
        if (attempt.Delivery is not null)
            attempt = MapEquipmentWriteResult(await attempt.Delivery, attempt.Tag);
        // Every path, including the mapped equipment answer, ends in a single report that both
        // logs the outcome and converts it to the public result.
        return ReportTagWriteResult(request, attempt);
    }

    private static PublicTagWriteResult ReportTagWriteResult(
        PublicTagWriteRequest request, LogicWriteResult attempt)
    {
        PublicTagWriteStatus status = ToPublicTagWriteStatus(attempt.Status);
        if (status == PublicTagWriteStatus.Success)
        {
            CreateTagWriteLogger(request, attempt.Tag).Information("OPC UA write accepted.");
            return PublicTagWriteResult.Success;
        }

        // An attached exception marks a failure of the device path, which is logged at error level
        // with only the exception's type name, not its message.
        if (attempt.Failure is { } failure)
        {
            CreateTagWriteLogger(request, attempt.Tag).Error(
                "OPC UA write failed ({Status}) with {ExceptionType}.", status, failure.GetType().Name);
            return new PublicTagWriteResult(status);
        }

        return RefuseTagWrite(request, attempt.Tag, status, attempt.Reason);
    }

    private static PublicTagWriteResult RefuseTagWrite(
        PublicTagWriteRequest request, Tag? tag, PublicTagWriteStatus status, string? reason)
    {
        CreateTagWriteLogger(request, tag).Warning(
            "OPC UA write refused ({Status}): {Reason:l}", status, ReasonOrDefault(reason));
        return new PublicTagWriteResult(status);
    }

    /// <summary>
    /// Translates the shared write result into the small stable outcome
    /// returned by an OPC UA Tag write.
    /// </summary>
    internal static PublicTagWriteStatus ToPublicTagWriteStatus(LogicWriteStatus status)
    {
        // Statuses not listed, such as Superseded or NoResponse, fall to CommunicationUnavailable.
        return status switch
        {
            LogicWriteStatus.Written => PublicTagWriteStatus.Success,
            LogicWriteStatus.UnknownTag => PublicTagWriteStatus.UnknownTag,
            LogicWriteStatus.NotWritable => PublicTagWriteStatus.NotWritable,
            LogicWriteStatus.TypeMismatch => PublicTagWriteStatus.TypeMismatch,
            LogicWriteStatus.SourceProtected => PublicTagWriteStatus.AccessDenied,
            LogicWriteStatus.Cancelled => PublicTagWriteStatus.Cancelled,
            LogicWriteStatus.RuntimeUnavailable =>
                PublicTagWriteStatus.ServiceUnavailable,
            LogicWriteStatus.DeviceRefused => PublicTagWriteStatus.DeviceRefused,
            _ => PublicTagWriteStatus.CommunicationUnavailable,
        };
    }

    /// <summary>
    /// Builds a diagnostic scope for an OPC UA write using imported
    /// identities. Missing optional detail is omitted, and no value is recorded.
    /// </summary>
    private static ILogger CreateTagWriteLogger(
        PublicTagWriteRequest request, Tag? tag = null)
    {
        ILogger diagnostics = AppLog
            .For(LabLogSource.Server, "OPC UA write bridge")
            .ForContext("Operation", "Write", false);
        const string detailName = "Device";
        // The device name falls back in order: the Tag's device asset name, then the gateway part
        // of the Tag's gateway key, then of the requested key. For example, with no Tag and key
        // "gw1:pt", Device is "gw1" and the Tag property is "gw1:pt".
        string? deviceName = SanitizeForLog(
            tag?.Device?.AssetName ?? ExtractGatewayName(tag?.GatewayKey ?? request.TagKey));
        string? pointName = SanitizeForLog(tag?.Name ?? request.TagKey);
        string? applicationName = SanitizeForLog(request.Client.ApplicationName);
        string? sessionName = SanitizeForLog(request.Client.SessionName);
        if (deviceName is not null)
            diagnostics = diagnostics.ForContext(detailName, deviceName);
        if (pointName is not null)
            diagnostics = diagnostics.ForContext("Tag", pointName);
        if (applicationName is not null)
            diagnostics = diagnostics.ForContext("Client", applicationName);
        if (sessionName is not null)
            diagnostics = diagnostics.ForContext("Session", sessionName);
        return diagnostics;
    }

    private bool TryEnqueueAction(Action action)
    {
        // The synchronous action is adapted to the channel's Func<ValueTask> item shape through
        // the closure's InvokeAction.
        var closure = new ActionClosure { action = action };
        return TryEnqueueToChannel(closure.InvokeAction);
    }

    private bool TryEnqueueToChannel(Func<ValueTask> action)
    {
        // When no command channel exists the action is not queued and false is returned. A full or
        // completed channel also makes TryWrite return false.
        return commandChannel?.Writer.TryWrite(RemoteDeviceJournal.Carry(action)) ?? false;
    }

    private static async Task RunActionLoop(ChannelReader<Func<ValueTask>> reader)
    {
        // The loop ends when the channel is completed and drained. A failing action is logged and
        // the loop moves on to the next one, but an OperationCanceledException is not caught and
        // ends the loop.
        await foreach (var command in reader.ReadAllAsync())
        {
            try { await command(); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                AppLog.For(LabLogSource.Logic, "Logic actions").Warning("A logic action failed: {Cause}", exception.Message);
            }
        }
    }

    private void StartActionThread()
    {
        // The completion source runs its continuations asynchronously, so code awaiting the action
        // queue's task does not resume inline on the action thread.
        var closure = new ActionThreadClosure
        {
            queue = new BlockingCollection<Func<ValueTask>>(),
            finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
        };
        actionQueue = closure.queue;
        actionQueueTask = closure.finished.Task;
        // A background thread does not keep the process alive at shutdown.
        new Thread(closure.ProcessQueue) { IsBackground = true, Name = "Fentatia Lab logic actions" }.Start();
    }

    private bool TryEnqueueToActionQueue(Func<ValueTask> action)
    {
        // The field is read once so a concurrent reset cannot change the queue between the null
        // check and the Add.
        var queue = actionQueue;
        if (queue is null) return false;
        try
        {
            queue.Add(RemoteDeviceJournal.Carry(action));
            return true;
        }
        catch (InvalidOperationException)
        {
            // BlockingCollection.Add throws InvalidOperationException once adding has been
            // completed, so a queue that is shutting down refuses the action instead of throwing.
            return false;
        }
    }

    private void RunSweeps()
    {
        // Variables are evaluated before alarms, so alarm conditions in the same sweep can see the
        // freshly stored variable values.
        EvaluateVariables();
        EvaluateAlarms();
    }

    private void EvaluateVariables()
    {
        var evaluator = GetExpressionEvaluator();
        // One timestamp is used for every variable in the sweep, so all values evaluated together
        // carry the same time.
        var now = DateTimeOffset.UtcNow;
        foreach (var variable in LiveVariables)
        {
            if (variable.Kind != VariableKind.Expression) continue;
            ExpressionEvaluation evaluation;
            try
            {
                evaluation = evaluator.Evaluate(variable, now);
                // Called after every successful evaluation, but it logs only for a point currently
                // recorded as failing.
                ReportEvaluationRecovery(variable.Id, GetVariableAddress(variable));
            }
            catch (Exception exception)
            {
                // A failed evaluation still stores a gap result, so the variable's value and
                // quality are updated rather than left stale.
                evaluation = ExpressionEvaluation.Gap();
                ReportEvaluationFailure(variable.Id, GetVariableAddress(variable), exception);
            }
            variable.SetEvaluation(evaluation.Value, evaluation.Good, now);
        }
    }

    private void EvaluateAlarms()
    {
        var evaluator = GetExpressionEvaluator();
        var now = DateTimeOffset.UtcNow;
        foreach (var alarm in LiveAlarms)
        {
            if (!alarm.Enabled) continue;
            try
            {
                var result = evaluator.EvaluateCondition(alarm.Condition, now);
                // A non-boolean condition value becomes null through the as cast. A non-null
                // transition means the alarm changed state and must be announced.
                var transition = alarm.ApplyCondition(
                    result.Value as bool?, result.Good, now);
                if (transition is { } state)
                    RaiseAlarmTransition(alarm, state, now, "Logic", false);
                ReportEvaluationRecovery(alarm.Id, GetAlarmAddress(alarm));
            }
            catch (Exception exception)
            {
                // Keep the last observable condition, but make an evaluation
                // fault visible; repeated equal failures are summarized.
                alarm.ApplyCondition(null, false, now);
                // Any transition returned by the failure update above is discarded, so an
                // evaluation fault never raises an alarm notification.
                ReportEvaluationFailure(alarm.Id, GetAlarmAddress(alarm), exception);
            }
        }
    }

    private void ReportEvaluationFailure(Guid pointId, string pointName, Exception exception)
    {
        // Records the point so the next successful evaluation knows to report a recovery.
        failingPoints.Add(pointId);
        var burstOperation = "Evaluate · " + pointName;
        string cause = LogRedactor.RedactText(exception.Message, 512);
        var diagnostics = AppLog.For(LabLogSource.Logic, "Logic sweep")
            .ForContext("Operation", burstOperation);
        // The journal is keyed by the operation text built from the point name and may yield
        // several records. Only Started, for the first failure, and Summary, for suppressed
        // repeats, are logged; other kinds are ignored.
        foreach (var record in failureJournal.Observe(new RepeatedFailureOperation(
            "Logic sweep", null, null, burstOperation), cause))
        {
            if (record.Kind == RecoveryOutcome.Started)
            {
                diagnostics.Warning(
                    "Logic sweep could not evaluate {Point:l}: {Cause:l}. The point reads as a gap; repeated equal failures will be summarized.",
                    pointName, TrimTrailingPeriod(record.Cause));
            }
            else if (record.Kind == RecoveryOutcome.Summary)
            {
                diagnostics.Warning(
                    "Logic sweep still cannot evaluate {Point:l}: {SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                    pointName, record.SuppressedCount, record.Duration.TotalSeconds,
                    record.TotalFailures, record.Cause);
            }
        }
    }

    private void ReportEvaluationRecovery(Guid pointId, string pointName)
    {
        // Remove returns false for points that were not failing, which keeps the normal successful
        // path free of journal work.
        if (!failingPoints.Remove(pointId)) return;
        var burstOperation = "Evaluate · " + pointName;
        var record = failureJournal.Recover(new RepeatedFailureOperation(
            "Logic sweep", null, null, burstOperation));
        if (record is not null)
        {
            AppLog.For(LabLogSource.Logic, "Logic sweep")
                .ForContext("Operation", burstOperation)
                .Information(
                    "Logic sweep recovered {Point:l} after {FailureCount} failed evaluation(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                    pointName, record.TotalFailures, record.Duration.TotalSeconds,
                    record.Cause);
        }
    }

    /// <summary>Raised after each committed alarm state change.</summary>
    public event EventHandler<AlarmTransitionEvent>? AlarmTransitioned
    {
        add
        {
            // Subscription uses a compare-and-swap loop instead of a lock. If another thread
            // changes the handler field between the read and the exchange, the combine is retried
            // on the newer list.
            EventHandler<AlarmTransitionEvent>? current = alarmTransitionedHandlers;
            EventHandler<AlarmTransitionEvent>? previous;
            do
            {
                previous = current;
                var combined = (EventHandler<AlarmTransitionEvent>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref alarmTransitionedHandlers, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            EventHandler<AlarmTransitionEvent>? current = alarmTransitionedHandlers;
            EventHandler<AlarmTransitionEvent>? previous;
            do
            {
                previous = current;
                // Removal follows the same retry pattern; removing a handler that is not
                // subscribed leaves the list unchanged.
                var remaining = (EventHandler<AlarmTransitionEvent>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref alarmTransitionedHandlers, remaining, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    private void RaiseAlarmTransition(AlarmDefinition alarm, AlarmTransition transition,
        DateTimeOffset transitionTime, string acknowledgementSource,
        bool isAcknowledgement = false)
    {
        LogAlarmTransition(alarm, transition, acknowledgementSource,
            isAcknowledgement);
        // The handler list is read once, so subscribers added or removed during dispatch do not
        // affect this notification.
        var handler = alarmTransitionedHandlers;
        if (handler is null) return;
        var notification = new AlarmTransitionEvent(
            alarm, transition, transitionTime, acknowledgementSource);
        // Each subscriber is invoked separately, so one that throws is logged and the remaining
        // subscribers still receive the notification.
        foreach (EventHandler<AlarmTransitionEvent> subscriber in
            handler.GetInvocationList())
        {
            try { subscriber(this, notification); }
            catch (Exception exception)
            {
                AppLog.For(LabLogSource.Logic, "Alarm evaluator")
                    .ForContext("Operation", "Alarm transition")
                    .Warning(
                        "An alarm transition subscriber failed for {Alarm:l} ({From} → {To}): {Cause:l}",
                        alarm.Name, transition.From, transition.To, exception.Message);
            }
        }
    }

    /// <summary>
    /// Writes the diagnostic-detail record of an alarm transition or acknowledgement.
    /// </summary>
    private static void LogAlarmTransition(AlarmDefinition alarm,
        AlarmTransition transition, string acknowledgementSource,
        bool isAcknowledgement)
    {
        // Acknowledgements are logged under a source classified from who acknowledged them, while
        // evaluator transitions use the logic source. The DiagnosticDetail flag marks these
        // records as detail-level.
        var diagnostics = AppLog.For(isAcknowledgement
                ? LabLogSourceClassifier.ClassifyWriteSource(acknowledgementSource)
                : LabLogSource.Logic, "Alarm evaluator")
            .ForContext("Operation", "Alarm transition")
            .ForContext("DiagnosticDetail", true);
        if (isAcknowledgement)
        {
            diagnostics.Debug(
                "Alarm {Alarm:l} acknowledged ({Source:l}): {From} → {To}",
                alarm.Name, acknowledgementSource,
                transition.From, transition.To);
        }
        else if (transition.To is AlarmState.ActiveUnacked or
            AlarmState.ActiveUnacked)
        {
            // The alarm message is appended after ". " only when it is non-blank.
            diagnostics.Debug("Alarm {Alarm:l} ({Priority}): ACTIVE{Message:l}",
                alarm.Name, alarm.Priority,
                string.IsNullOrWhiteSpace(alarm.Message)
                    ? string.Empty : ". " + alarm.Message);
        }
        else
            diagnostics.Debug("Alarm {Alarm:l} ({Priority}): {From} → {To}",
                alarm.Name, alarm.Priority, transition.From, transition.To);
    }

    private IExpressionEvaluator GetExpressionEvaluator()
    {
        // The evaluator is resolved on first use and cached in the field for later sweeps.
        return expressionEvaluator ??= ResolveService<IExpressionEvaluator>();
    }

    private ActionScriptRunner GetRuntimeServices()
    {
        // Resolved on first use and cached in the alarmSink field.
        return alarmSink ??= ResolveService<ActionScriptRunner>();
    }
}
