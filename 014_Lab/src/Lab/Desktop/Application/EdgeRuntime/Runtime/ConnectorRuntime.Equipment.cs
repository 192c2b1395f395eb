/*
 * Serves the runtime's reads, writes and commands toward the equipment. Reads come from the sample
 * table, not from the device, and take their connection state from the asset installed in _assets.
 * Writes go through WriteTagCore: it resolves the tag to its device, checks that a live session
 * and a specification exist, calls the driver's WriteAsync synchronously inside a log scope,
 * records failures with the repeated-failure tracker, and maps the result to a TagDeliveryOutcome.
 * Commands are looked up in _commands by "asset:command" and run through ExecuteActionAsync, and
 * the driver's textual result is read as success or refusal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using App.Validation;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;
using Lab.Desktop.Application.EdgeRuntime.Common;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    // The outcome of one write transaction with the device. A write whose status is
    // anything but Delivered never reached the device.
    private readonly record struct TagDeliveryOutcome(
        EquipmentWriteStatus Status,
        string? Cause,
        WriteRefusal? CodedRefusal = null)
    {
        /// <summary>
        /// Accepted is the only outcome without a cause; every other factory carries one.
        /// </summary>
        public static TagDeliveryOutcome Accepted { get; } = new(EquipmentWriteStatus.Delivered, null);

        public bool Delivered => Status == EquipmentWriteStatus.Delivered;

        public static TagDeliveryOutcome Unknown(string cause) => new(EquipmentWriteStatus.UnknownTag, cause);

        public static TagDeliveryOutcome NotConnected(string cause) => new(EquipmentWriteStatus.Disconnected, cause);

        public static TagDeliveryOutcome Refused(string cause, WriteRefusal? coded) =>
            new(EquipmentWriteStatus.Refused, cause, coded);

        public static TagDeliveryOutcome Silent(string cause) => new(EquipmentWriteStatus.NoResponse, cause);
    }

    /// <summary>
    /// Returns true whenever the tag has a sample cell, whatever its status, so the value may be
    /// null for a tag not read yet. connected is the session liveness of the owning asset. It is
    /// false when the name has no "asset:" prefix or no asset is installed.
    /// </summary>
    public bool TryReadTag(string tagName, out object? value, out bool connected)
    {
        value = null;
        connected = false;
        if (string.IsNullOrEmpty(tagName))
        {
            return false;
        }

        if (!TryReadDeviceSample(
                tagName,
                out value,
                out var status,
                out _,
                out _))
        {
            return false;
        }

        var assetId = AssetIdFromTagName(tagName);
        connected = assetId is not null &&
                    _assets.TryGetValue(assetId, out var asset) &&
                    asset.IsConnected;

        return true;
    }

    /// <summary>
    /// Returns a tag's current value, whether its status is good, and when it was received.
    /// </summary>
    public bool TryReadTagReading(
        string tagName,
        out object? value,
        out bool good,
        out DateTime timestamp)
    {
        return TryReadTagReading(tagName, out value, out good, out _, out timestamp);
    }

    /// <summary>
    /// Returns true for any tag with a cell. good is true only for a Good status, so a cell still
    /// at its initial BadWaitingForInitialData returns true with good false.
    /// </summary>
    public bool TryReadTagReading(
        string tagName,
        out object? value,
        out bool good,
        out DateTime sourceTimestamp,
        out DateTime receivedAt)
    {
        // good is set first, so every early return reports false.
        good = false;
        if (string.IsNullOrEmpty(tagName))
        {
            value = null;
            sourceTimestamp = default;
            receivedAt = default;
            return false;
        }

        var readSucceeded = TryReadDeviceSample(
            tagName,
            out value,
            out var status,
            out sourceTimestamp,
            out receivedAt);

        if (!readSucceeded)
        {
            value = null;
            sourceTimestamp = default;
            receivedAt = default;
            return false;
        }

        good = StatusCode.IsGood(status);
        return true;
    }

    public bool IsAwaitingFirstDelivery(string tagName)
    {
        if (string.IsNullOrEmpty(tagName))
        {
            return false;
        }

        // True only when the driver said it is still waiting and the current connection has
        // delivered nothing yet. For example, after a reconnect BeginConnectionOf clears
        // DeliveredThisConnection, so a tag marked waiting reads as awaiting until the new
        // connection's first reading arrives.
        lock (_sampleGate)
        {
            return _samples.TryGetValue(tagName, out var cell) && cell.StillWaiting && !cell.DeliveredThisConnection;
        }
    }

    /// <summary>
    /// The runtime's liveness reading of one asset, or <c>null</c> when the runtime
    /// hosts no such asset.
    /// </summary>
    public bool? AssetConnectionState(string? assetName)
    {
        // Null for an empty or unknown name. Otherwise it is the session's own IsConnected, which
        // says nothing about the equipment behind it.
        return !string.IsNullOrEmpty(assetName) && _assets.TryGetValue(assetName, out var asset)
            ? asset.IsConnected
            : null;
    }

    /// <summary>
    /// Whether the equipment behind the asset's session has been observed to
    /// answer, or <c>null</c> when the asset is not onboarded or its driver cannot
    /// tell. The session's own liveness is <see cref="AssetConnectionState"/>.
    /// </summary>
    public bool? EquipmentConnectionState(string? assetName)
    {
        // Null also when the asset's driver does not implement IEquipmentConnectionAsset.
        return !string.IsNullOrEmpty(assetName) && _assets.TryGetValue(assetName, out var asset)
            ? (asset as IEquipmentConnectionAsset)?.EquipmentConnected
            : null;
    }

    /// <summary>
    /// Calls WriteTagCore directly on the caller's thread, outside the device's delivery queue, and
    /// returns only whether the write was delivered.
    /// </summary>
    public bool WriteTag(string tagName, object? value) =>
        WriteTagCore(tagName, value, publishNodeCache: true).Delivered;

    /// <summary>
    /// Writes to the device without notifying the publishers of the written value.
    /// </summary>
    public bool WriteTagToDevice(string tagName, object? value) =>
        WriteTagCore(tagName, value, publishNodeCache: false).Delivered;

    /// <summary>
    /// Executes the named action of one device through its driver and hands back
    /// the answer or the reason it was refused.
    /// </summary>
    public bool TryInvokeAssetCommand(
        string assetName,
        string commandName,
        IReadOnlyList<object?> commandInputs,
        out string? answer,
        out string? refusal)
    {
        answer = null;
        refusal = null;

        if (string.IsNullOrEmpty(assetName) || string.IsNullOrEmpty(commandName))
        {
            refusal = "No command was named.";
            return false;
        }

        // Commands are keyed "asset:command"; RegisterCommands fills the table at onboarding.
        if (!_commands.TryGetValue(assetName + ":" + commandName, out var method))
        {
            refusal = "The runtime carries no command called '" + commandName +
                      "' on this device. A command reaches the equipment once the configuration is applied.";
            return false;
        }

        ReadAssetContext(assetName, out var asyncAsset, out var specification);
        if (asyncAsset is null)
        {
            refusal = "This device is not onboarded in the running station.";
            return false;
        }

        if (!asyncAsset.IsConnected)
        {
            refusal = "This device is not connected, so nothing was sent to it.";
            return false;
        }

        // The inputs are copied into a new list because ExecuteActionAsync takes an IList.
        IList<object?> inputs = new List<object?>(commandInputs.Count);
        foreach (var input in commandInputs)
        {
            inputs.Add(input);
        }

        var driverAccount = new DiagnosticDetailEnricher();
        string? result;
        IList<object?>? outputs;
        try
        {
            using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
            using (LogContext.PushProperty("Component", specification?.Component ?? RuntimeComponent))
            using (LogContext.PushProperty("Device", assetName))
            using (LogContext.PushProperty("Operation", "Execute action"))
            using (LogContext.PushProperty("DiagnosticDetail", true))
            using (LogContext.Push(driverAccount))
            {
                // The command blocks this thread. Whatever the driver logs during the call is
                // collected in driverAccount.
                var result_ = Complete(asyncAsset.ExecuteActionAsync(method, inputs, CancellationToken.None));
                result = result_.Result;
                outputs = result_.Outputs;
            }
        }
        catch (Exception exception)
        {
            RuntimeLog(specification).ForContext("Device", assetName)
                .ForContext("Operation", "Execute action")
                .Error("Failed to execute action on asset: {AssetId}. {Error}", assetName, RedactDiagnostic(specification, exception.ToString()));
            refusal = "The driver failed while issuing the command. The journal carries the reason.";
            return false;
        }

        // The first output, if any, becomes the answer, even when the command is refused below.
        if (outputs is { Count: > 0 })
        {
            answer = outputs[0]?.ToString();
        }

        // A null result is a refusal that quotes whatever the driver logged.
        if (result is null)
        {
            refusal = WithDriverAccount(specification, "The driver answered nothing at all.", driverAccount);
            return false;
        }

        // Success words are compared without regard to case: "ok", "success", or any result ending
        // in ":ok", such as "start:ok". Any other text is returned as the refusal, word for word.
        if (string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(result, "success", StringComparison.OrdinalIgnoreCase) ||
            result.EndsWith(":ok", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        refusal = result;
        return false;
    }

    private TagDeliveryOutcome WriteTagCore(string tagName, object? value, bool publishNodeCache)
    {
        if (string.IsNullOrEmpty(tagName))
        {
            return TagDeliveryOutcome.Unknown("No point was named.");
        }

        // Only a point the runtime currently serves may move the equipment.
        if (publishNodeCache && !HasSampleCell(tagName))
        {
            return TagDeliveryOutcome.Unknown(
                "The runtime carries no point of that address. A point reaches the equipment once the " +
                "configuration is applied.");
        }

        // The device is the text before the tag's first ':'. A name without one is answered as an
        // unknown device.
        var assetId = AssetIdFromTagName(tagName);
        if (assetId is null || !_tags.TryGetValue(assetId, out var tags))
        {
            return TagDeliveryOutcome.Unknown("This device is not onboarded in the running station.");
        }

        IAsyncAsset? asset;
        AssetConnectionSpecification? specification;
        // The asset and the specification are read together under the gate, so both describe the
        // same moment. A device that is still connecting or is being reconnected is answered as
        // not connected, without calling the driver.
        lock (AssetLifecycleGate(assetId))
        {
            if (!_assets.TryGetValue(assetId, out asset) ||
                !_assetConnectionSpecifications.TryGetValue(assetId, out specification))
            {
                return TagDeliveryOutcome.NotConnected("This device holds no live connection, so nothing was sent to it.");
            }
        }

        AssetTag? assetTag = null;
        // The tag is found by a linear search on its exact name.
        foreach (var tag in tags)
        {
            if (string.Equals(tag.Name, tagName, StringComparison.Ordinal))
            {
                assetTag = tag;
                break;
            }
        }

        if (assetTag is null)
        {
            return TagDeliveryOutcome.Unknown("The runtime carries no point of that address on this device.");
        }

        // The per-tag "Write" key, which operators see as "In-process write".
        var operation = new RepeatedFailureOperation(specification.Component, assetId, assetTag.Name, "Write");
        _telemetry.TagWrites.Add(1);
        // A session that reports itself disconnected is refused before the driver is called, but
        // the failure still enters the tracker. TagWrites counts every write, whereas the error
        // counter moves only for writes that publish to the node cache.
        if (!asset.IsConnected)
        {
            if (publishNodeCache)
            {
                _telemetry.TagWriteErrors.Add(1);
            }

            WriteFailureNotices(
                operation,
                _repeatedFailures.Observe(
                    operation,
                    "The driver reported that the device is disconnected."));

            return TagDeliveryOutcome.NotConnected("The driver reported that the device is disconnected.");
        }

        try
        {
            var driverAccount = new DiagnosticDetailEnricher();
            bool outcome;
            string? driverExplanation;
            WriteRefusal? coded;
            using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
            using (LogContext.PushProperty("Component", operation.Component))
            using (LogContext.PushProperty("Device", assetId))
            using (LogContext.PushProperty("Tag", assetTag.Name))
            using (LogContext.PushProperty("Operation", "Write"))
            using (LogContext.PushProperty("DiagnosticDetail", true))
            using (LogContext.Push(driverAccount))
            {
                // The write blocks the calling thread. Driver log output during the call goes to
                // driverAccount.
                var writeAnswer = Complete(asset.WriteAsync(assetTag, value, CancellationToken.None));
                outcome = writeAnswer.Accepted;
                driverExplanation = writeAnswer.Refusal;
                coded = writeAnswer.CodedRefusal;
            }

            if (!outcome)
            {
                if (publishNodeCache)
                {
                    _telemetry.TagWriteErrors.Add(1);
                }

                // The driver's own explanation is used when it gave one; otherwise
                // whatever it logged during the call is appended.
                var fault = string.IsNullOrWhiteSpace(driverExplanation)
                    ? WithDriverAccount(specification, "The driver refused the write.", driverAccount)
                    : RedactDiagnostic(specification, driverExplanation);
                WriteFailureNotices(
                    operation,
                    _repeatedFailures.Observe(operation, fault));
                return TagDeliveryOutcome.Refused(fault, coded);
            }

            // Only a delivered write updates the sample cell. Publishers are told about the value
            // only when publishNodeCache is true.
            PublishWriteEcho(assetTag, value, publishNodeCache);
            // A delivered write closes the tag's write failure run, logging a recovery line once
            // if one was open.
            WriteRecoveryNotice(operation, _repeatedFailures.Recover(operation));
            return TagDeliveryOutcome.Accepted;
        }
        catch (Exception exception)
        {
            if (publishNodeCache)
            {
                _telemetry.TagWriteErrors.Add(1);
            }

            // The tracker records a line that names the exception type. The caller's cause comes
            // from WriteFailureCause, which drops the type for point configuration faults.
            var rawCause = RedactDiagnostic(specification, exception.Message);
            var line = ConnectorFailureLine.Thrown(exception, rawCause);
            var cause = WriteFailureCause(exception, rawCause);
            WriteFailureNotices(operation, _repeatedFailures.Observe(operation, line));

            // A write that got no answer is reported as such, not as a refusal.
            return WaitedInVain(exception)
                ? TagDeliveryOutcome.Silent(cause)
                : TagDeliveryOutcome.Refused(
                    cause,
                    ThrownWriteRefusal.Of(exception));
        }
    }

    /// <summary>
    /// The cause reported for a write whose driver call threw: a point configuration
    /// fault keeps the redacted message alone, anything else names the exception type.
    /// </summary>
    internal static string WriteFailureCause(Exception failure, string message)
    {
        // For example, a FormatException yields only its redacted message, while a thrown
        // IOException is formatted by ConnectorFailureLine.Thrown.
        return IsPointConfigurationFault(failure)
            ? message
            : ConnectorFailureLine.Thrown(failure, message);
    }
}
