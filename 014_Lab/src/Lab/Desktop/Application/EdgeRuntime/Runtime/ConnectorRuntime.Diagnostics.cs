/*
 * Turns failure tracking into log lines for the operator. WriteFailureNotices and
 * WriteRecoveryNotice render the notices from the repeated-failure tracker. A run of equal
 * failures therefore yields a first warning, periodic summaries and one recovery line, not one
 * line per failure. OperationLog gives each line its operation, device and tag properties. The
 * remaining helpers shape refusal sentences, redact driver text with the device's credentials, and
 * classify point configuration faults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using App.Validation;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    /// <summary>
    /// An empty notice list logs nothing. A retry delay is passed only by the connect loop: the
    /// first warning then names the next attempt and omits the tag suffix, and otherwise it says
    /// that equal failures will be summarized.
    /// </summary>
    private static void WriteFailureNotices(
        RepeatedFailureOperation failureOperation,
        IReadOnlyList<RepeatedFailureNotice> notices,
        int? nextRetryMs = null)
    {
        if (notices.Count == 0)
        {
            return;
        }

        var log = OperationLog(failureOperation);
        var operation = OperationLabel(failureOperation);

        foreach (var notice in notices)
        {
            // Notice kinds other than Started and Summary produce no line here.
            switch (notice.Kind)
            {
                case RecoveryOutcome.Started:
                    if (nextRetryMs is { } retryMs)
                    {
                        log.Warning(
                            "{Operation:l} failed for device {Device:l}: {Cause:l} " +
                            "Retrying in the background (next attempt in {RetryMs} ms).",
                            operation,
                            failureOperation.Device,
                            notice.CauseSentence,
                            retryMs);
                    }
                    else
                    {
                        log.Warning(
                            "{Operation:l} failed for device {Device:l}{TagSuffix:l}: {Cause:l} " +
                            "Repeated equal failures will be summarized.",
                            operation,
                            failureOperation.Device,
                            failureOperation.Tag is null ? string.Empty : ", tag " + failureOperation.Tag,
                            notice.CauseSentence);
                    }

                    break;

                case RecoveryOutcome.Summary:
                    log.Warning(
                        "{Operation:l} is still failing for device {Device:l}{TagSuffix:l}: " +
                        "{SuppressedCount} equal failure(s) suppressed over {DurationSeconds:F1}s " +
                        "({TotalFailures} total). Cause: {Cause:l}",
                        operation,
                        failureOperation.Device,
                        failureOperation.Tag is null ? string.Empty : ", tag " + failureOperation.Tag,
                        notice.SuppressedCount,
                        notice.Duration.TotalSeconds,
                        notice.TotalFailures,
                        notice.Cause);
                    break;
            }
        }
    }

    // A refusal sentence ends with a full stop; an empty one gets a general wording.
    private static string ConfigurationRefusal(
        AssetConnectionSpecification specification,
        ValidationException refused)
    {
        // The message is redacted and trimmed before the test. For example, "Port out of range "
        // becomes "Port out of range.", and a message of only spaces gets the general wording.
        var refusal = RedactDiagnostic(specification, refused.Message).Trim();
        if (refusal.Length == 0)
        {
            return "The driver refused the device's configuration.";
        }

        return refusal[^1] is '.' or '!' or '?'
            ? refusal
            : refusal + ".";
    }

    private static void JournalConfigurationRefusal(
        RepeatedFailureOperation failureOperation,
        AssetConnectionSpecification specification,
        string refusal)
    {
        // The device is named by its title when it has one.
        var thingDescription = specification.Description;
        // A blank title falls back to the device's name.
        var deviceName = string.IsNullOrWhiteSpace(thingDescription.Title)
            ? thingDescription.Name
            : thingDescription.Title;
        OperationLog(failureOperation).Warning(
            "{Cause:l} Device '{DeviceName:l}' stays disconnected until its configuration changes.",
            refusal,
            deviceName);
    }

    private static ILogger OperationLog(RepeatedFailureOperation failureOperation)
    {
        // DiagnosticDetail is false here, which sets these operator lines apart from the
        // driver-scope lines pushed with true.
        var log = AppLog.For(LogSource.Connector, failureOperation.Component)
            .ForContext("Operation", failureOperation.Operation)
            .ForContext("DiagnosticDetail", false);

        if (failureOperation.Device is { } device)
        {
            log = log.ForContext("Device", device);
        }

        // The Tag property is added only for per-tag operations such as Read and Write.
        return failureOperation.Tag is { } tag
            ? log.ForContext("Tag", tag)
            : log;
    }

    // "Write" is reported to the operator as an in-process write.
    private static string OperationLabel(RepeatedFailureOperation failureOperation) =>
        string.Equals(failureOperation.Operation, "Write", StringComparison.Ordinal)
            ? "In-process write"
            : failureOperation.Operation;

    private static void WriteRecoveryNotice(
        RepeatedFailureOperation failureOperation,
        RepeatedFailureNotice? notice)
    {
        // A null notice means no failure run was open, so there is nothing to report.
        if (notice is null)
        {
            return;
        }

        OperationLog(failureOperation).Information(
            "{Operation:l} recovered for device {Device:l}{TagSuffix:l} after {FailureCount} failed attempt(s) " +
            "over {DurationSeconds:F1}s. Last cause: {Cause:l}",
            OperationLabel(failureOperation),
            failureOperation.Device,
            failureOperation.Tag is null ? string.Empty : ", tag " + failureOperation.Tag,
            notice.TotalFailures,
            notice.Duration.TotalSeconds,
            notice.Cause);
    }

    private static ILogger RuntimeLog(AssetConnectionSpecification? specification) =>
        AppLog.For(LogSource.Connector, specification?.Component ?? RuntimeComponent);

    /// <summary>
    /// Without a specification, driver text is never shown, only a fixed notice. With one, its
    /// credentials redact the text. Without credentials the text passes through unchanged, and a
    /// null text becomes empty.
    /// </summary>
    private static string RedactDiagnostic(AssetConnectionSpecification? specification, string? text) =>
        specification is null
            ? "Driver diagnostic suppressed because its credential context is unavailable."
            : specification.Credentials?.Redact(text) ?? text ?? string.Empty;

    // Faults that come from a point's own configuration rather than from the session.
    private static bool IsPointConfigurationFault(Exception failure) =>
        failure is FormatException or OverflowException or NotSupportedException;
}
