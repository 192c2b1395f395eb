/*
 * Runs one long-lived polling loop per device and turns each read into a published sample or an
 * unavailable marker. ReadAssetTags repeats PollAssetTagsOnce until shutdown, a replaced
 * specification or a missing tag list ends it. Each pass takes the current asset under the
 * lifecycle gate, reads every observable tag whose booking in the TagPollSchedule is due,
 * refreshes the asset's status, and sleeps until the next booking. Failed reads feed the
 * repeated-failure tracker and, for session faults, hand the asset to TryReconnect. Failures
 * outside the reads are absorbed by SurvivePollBeatFailure, and a loop that dies anyway is
 * reported by OnPollingLoopFaulted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Newtonsoft.Json;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;
using Lab.Desktop.Application.EdgeRuntime.Common;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    /// <summary>
    /// The parameter is typed object because it arrives as the state argument of
    /// Task.Factory.StartNew, and it carries the connection specification, not a name. The loop
    /// watches _shutdownCts and not any connect loop's token, so it survives reconnects and ends
    /// only at shutdown or when a pass returns false.
    /// </summary>
    private void ReadAssetTags(object assetNameObject)
    {
        var specification = (AssetConnectionSpecification)assetNameObject;
        var assetId = specification.Description.Name;
        var token = _shutdownCts.Token;

        // One stopwatch serves the loop's whole lifetime. Its elapsed milliseconds are the clock
        // against which every tag booking is compared.
        var stopwatch = Stopwatch.StartNew();
        var schedule = new TagPollSchedule();

        // This failure key has no tag and covers the pass as a whole, separately from the per-tag
        // "Read" keys.
        var pollOperation = new RepeatedFailureOperation(
            specification.Component,
            assetId,
            null,
            "Poll");
        // One log scope per tag, created once and reused on every pass.
        var readScopes = new Dictionary<string, ReadScope>(StringComparer.Ordinal);

        while (!token.IsCancellationRequested)
        {
            try
            {
                // A test hook that may throw before the pass, so the loop's failure handling can
                // be exercised.
                PollingBeatFaultInjection?.Invoke(assetId);
                // A false result ends the loop for good; it is not restarted here.
                if (!PollAssetTagsOnce(specification, assetId, stopwatch, schedule, readScopes, token))
                {
                    break;
                }

                // A completed pass closes any run of pass failures, and a recovery line is logged
                // once if a run was open.
                WriteRecoveryNotice(pollOperation, _repeatedFailures.Recover(pollOperation));
            }
            catch (ObjectDisposedException)
            {
                // Shutdown disposed the token source between two passes.
                break;
            }
            catch (Exception failure)
            {
                // Any other exception is absorbed here. The loop then waits and tries the next
                // pass.
                SurvivePollBeatFailure(specification, assetId, schedule, pollOperation, failure, token);
            }
        }
    }

    /// <summary>
    /// One pass over a device's current tag list, including the asset's status refresh.
    /// Returns <c>false</c> when the loop must end.
    /// </summary>
    private bool PollAssetTagsOnce(
        AssetConnectionSpecification specification,
        string assetId,
        Stopwatch stopwatch,
        TagPollSchedule schedule,
        Dictionary<string, ReadScope> readScopes,
        CancellationToken shutdownToken)
    {
        // A missing tag list means the device was removed or the runtime shut down, since both
        // take the asset out of _tags. The loop ends.
        if (string.IsNullOrEmpty(assetId) || !_tags.TryGetValue(assetId, out var tags))
        {
            return false;
        }

        IAsyncAsset? asset;
        // The specification check and the asset lookup happen together under the gate, so the
        // asset taken belongs to the specification this loop serves at that moment.
        lock (AssetLifecycleGate(assetId))
        {
            if (!IsCurrentSpecification(assetId, specification))
            {
                return false;
            }

            // The asset may be absent while the device is still connecting. Due tags are then
            // published as unavailable below.
            _assets.TryGetValue(assetId, out asset);
        }

        if (asset is not null)
        {
            schedule.ForgetBookingsMadeWithoutDevice();
        }

        schedule.ForgetBookingsWipedByBeatFailure();

        // readCompleted records whether any tag was due in this pass, even one whose read failed.
        // Only then are the beat counter and its observers notified.
        var readCompleted = false;
        // Set once this pass has handed the asset to TryReconnect. Later tags in the same pass
        // then skip the replacement test in AssetRetiredUnderRead, because the asset is expected
        // to have left _assets by then.
        var disconnectedAfterFailedRead = false;

        foreach (var tag in tags)
        {
            // Tags that are not observable are never read here. A due tag is read at most once per
            // pass.
            if (tag.IsObservable && schedule.IsDue(tag.Name, stopwatch.ElapsedMilliseconds))
            {
                readCompleted = true;

                // A per-tag key, so each tag's failures are counted and summarized separately.
                var readOperation = new RepeatedFailureOperation(
                    specification.Component,
                    assetId,
                    tag.Name,
                    "Read");

                try
                {
                    if (asset is null)
                    {
                        // No session: the tag is published as unavailable and booked
                        // again at its own interval.
                        schedule.MarkBookingMadeWithoutDevice(tag.Name);
                        PublishReading(tag, value: null, readSucceeded: false);
                        continue;
                    }

                    _telemetry.TagReads.Add(1);
                    object? value = null;
                    DateTime? deviceTimestamp = null;

                    var readScope = ReadLogScope(readScopes, specification, assetId, tag.Name);
                    // The scope stays pushed only for the read, so anything the driver logs during
                    // ReadAsync lands in this tag's account.
                    using (LogContext.Push(readScope.Marks))
                    {
                        var fault = TagReadFaultInjection?.Invoke(assetId, tag.Name);
                        if (fault is not null)
                        {
                            throw fault;
                        }

                        // The read blocks this loop's thread. Shutdown cancels it through the
                        // token, and the catch below ends the pass silently.
                        var sample = Complete(asset.ReadAsync(tag, shutdownToken));
                        value = sample.Value;
                        deviceTimestamp = sample.SourceTimestamp;
                    }

                    // A reading counts as delivered only when the session is connected and the
                    // value is not null. A null value from a connected driver counts as a miss.
                    var connected = asset.IsConnected;
                    var delivered = connected && value is not null;
                    // On a miss, the code first checks whether the asset was retired or replaced
                    // during the read. Only when it was not is the miss charged to this tag.
                    if (!delivered && AssetRetiredUnderRead(
                            specification,
                            assetId,
                            asset,
                            disconnectedAfterFailedRead,
                            shutdownToken,
                            out var retired))
                    {
                        if (retired)
                        {
                            return false;
                        }

                        // The asset was replaced during the read; the answer belongs to
                        // the old session and is not published.
                        schedule.MarkBookingMadeWithoutDevice(tag.Name);
                        continue;
                    }

                    // A connected driver that returned no value may explain why.
                    AssetReadRefusal? missAccount = !delivered && connected
                        ? (asset as IAssetReadDiagnostics)?.ExplainMissingValue(tag)
                        : null;
                    // A disconnected session, or a refusal marked ConnectionLost, stops the tag's
                    // last value counting as delivered by the current connection. The value itself
                    // stays in the cell.
                    if (!connected || (missAccount is not null && missAccount.ConnectionLost))
                    {
                        EndConnectionOf(tag.Name);
                    }

                    // A driver still waiting for a first value makes the tag waiting, logged at
                    // debug level. Nothing is published, so the cell keeps its status and no
                    // failure is counted.
                    if (missAccount is { StillWaiting: true })
                    {
                        MarkStillWaiting(tag.Name);
                        using var wait = LogContext.Push(readScope.Marks);
                        AppLog.For(LogSource.Connector, specification.Component).Debug(
                            "{TagName} has no reading yet: {WaitingCause}",
                            tag.Name, missAccount.Cause);
                        continue;
                    }

                    // For a miss this publishes BadDataUnavailable. For a delivery it publishes
                    // the value with the device's own timestamp when one was given.
                    PublishReading(tag, value, readSucceeded: delivered, deviceTimestamp);

                    if (delivered)
                    {
                        // The account is cleared after a good read, so older driver output is not
                        // quoted in a later failure of this tag.
                        readScope.Account.ClearAccount();
                        WriteRecoveryNotice(
                            readOperation,
                            _repeatedFailures.Recover(readOperation));
                        continue;
                    }

                    _telemetry.TagReadErrors.Add(1);

                    // The cause depends on the case. A disconnected session gives a fixed sentence
                    // plus the driver's account. A connected miss uses the driver's explanation
                    // when it gave one, and otherwise "returned no value" plus the account.
                    var cause = !connected
                        ? WithDriverAccount(
                            specification,
                            "The driver reported that the device is disconnected.",
                            readScope.Account)
                        : missAccount?.Cause
                            ?? WithDriverAccount(specification, "The driver returned no value.", readScope.Account);

                    WriteFailureNotices(
                        readOperation,
                        _repeatedFailures.Observe(readOperation, cause));

                    // Only a session that reports itself disconnected triggers a reconnect here. A
                    // connected driver that merely returned nothing does not.
                    if (!connected)
                    {
                        disconnectedAfterFailedRead = true;
                        TryReconnect(assetId, asset);
                    }
                }
                catch (OperationCanceledException canceled) when (
                    canceled.CancellationToken == shutdownToken &&
                    shutdownToken.IsCancellationRequested)
                {
                    // Runtime shutdown, not a device fault: the pass ends silently.
                    return false;
                }
                catch (Exception failure)
                {
                    // The same retirement test as above, applied to exceptions. A fault raised by
                    // an asset that was already replaced or retired is not charged to this tag.
                    if (asset is not null && AssetRetiredUnderRead(
                            specification,
                            assetId,
                            asset,
                            disconnectedAfterFailedRead,
                            shutdownToken,
                            out var retiredByFailure))
                    {
                        if (retiredByFailure)
                        {
                            return false;
                        }

                        schedule.MarkBookingMadeWithoutDevice(tag.Name);
                        continue;
                    }

                    _telemetry.TagReadErrors.Add(1);

                    // The tag is marked unavailable before the failure is logged.
                    PublishReading(tag, value: null, readSucceeded: false);

                    var line = ConnectorFailureLine.Thrown(failure, RedactDiagnostic(specification, failure.Message));
                    WriteFailureNotices(
                        readOperation,
                        _repeatedFailures.Observe(readOperation, line));

                    // A point configuration fault says nothing about the session, so
                    // it does not trigger a reconnect.
                    if (asset is not null && !IsPointConfigurationFault(failure))
                    {
                        disconnectedAfterFailedRead = true;
                        // The asset is handed over once per failure. TryReconnect ignores it if it
                        // is no longer the installed instance.
                        TryReconnect(assetId, asset);
                    }
                }
                finally
                {
                    // Book the next reading whatever the outcome.
                    schedule.BookNextReading(
                        tag.Name,
                        tag.PollingInterval,
                        stopwatch.ElapsedMilliseconds);
                }
            }
        }

        // The counter and observers run on this polling thread, once per pass with at least one
        // due tag, even when every read failed.
        if (readCompleted)
        {
            CompleteAssetPollBeat();
        }

        // The status refresh runs after the tag reads, and only while the asset reports itself
        // connected.
        if (asset is IStatusRefreshingAsset statusRefresher &&
            asset.IsConnected)
        {
            RefreshAssetStatus(specification, assetId, statusRefresher, shutdownToken);
        }

        // The pass sleeps until the earliest booking. A value of zero or less starts the next pass
        // at once, and a shutdown signal during the wait ends the loop.
        var millisecondsUntilNextReading =
            schedule.MillisecondsUntilNextReading(tags, stopwatch.ElapsedMilliseconds);
        if (millisecondsUntilNextReading > 0 && shutdownToken.WaitHandle.WaitOne(millisecondsUntilNextReading))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Whether the read's asset no longer belongs to this loop: the runtime is shutting
    /// down, the specification was replaced (<paramref name="loopEnds"/>), or, unless the
    /// loop already handed it to a reconnect, another asset took its place.
    /// </summary>
    private bool AssetRetiredUnderRead(
        AssetConnectionSpecification specification,
        string assetId,
        IAsyncAsset asset,
        bool handedToReconnect,
        CancellationToken shutdownToken,
        out bool loopEnds)
    {
        // The test runs under the gate, so its answer matches the state that TryReconnect, a
        // reimport or a removal leaves. For example, with handedToReconnect false and a different
        // instance now in _assets, it returns true with loopEnds false. The tag is then rebooked
        // without a device and the pass continues.
        lock (AssetLifecycleGate(assetId))
        {
            loopEnds = shutdownToken.IsCancellationRequested ||
                !IsCurrentSpecification(assetId, specification);
            return loopEnds ||
                (!handedToReconnect &&
                    (!_assets.TryGetValue(assetId, out var current) || !ReferenceEquals(current, asset)));
        }
    }

    /// <summary>The device's own status refresh; a failure is logged at debug level only.</summary>
    private static void RefreshAssetStatus(
        AssetConnectionSpecification specification,
        string assetId,
        IStatusRefreshingAsset asset,
        CancellationToken shutdownToken)
    {
        try
        {
            // The refresh blocks the polling thread. Cancellation at shutdown is swallowed without
            // a log line.
            Complete(asset.RefreshStatusAsync(shutdownToken));
        }
        catch (OperationCanceledException) when (shutdownToken.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // Other failures are logged at debug level with the exception type name and the
            // redacted message, and the pass goes on.
            RuntimeLog(specification).ForContext("Device", assetId).Debug(
                "The status of device {Device} could not be looked at: {Error}",
                assetId, RedactDiagnostic(specification, failure.GetType().Name + ": " + failure.Message));
        }
    }

    /// <summary>
    /// A failed pass outside the tag reads: every tag of the device is published as
    /// unavailable, the failure is logged, and the loop waits before the next pass.
    /// </summary>
    private void SurvivePollBeatFailure(
        AssetConnectionSpecification specification,
        string assetId,
        TagPollSchedule schedule,
        RepeatedFailureOperation beatFailure,
        Exception failure,
        CancellationToken shutdownToken)
    {
        // Publishing and logging are guarded themselves, so a failure inside them cannot escape
        // into the loop.
        try
        {
            PublishAssetTagsUnavailable(assetId, schedule);
            var line = ConnectorFailureLine.Thrown(failure, RedactDiagnostic(specification, failure.Message));
            WriteFailureNotices(beatFailure, _repeatedFailures.Observe(beatFailure, line));
        }
        catch
        {
            // The next pass tries again.
        }

        // Waiting keeps a repeating failure from becoming a hot loop.
        try
        {
            // The wait lasts the initial reconnect backoff, 1000 ms. A shutdown signal cuts it
            // short, and the loop condition then ends the loop; a disposed token source is
            // ignored.
            shutdownToken.WaitHandle.WaitOne(_reconnectInitialBackoffMs);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Publishes every tag of the device as unavailable and, when a schedule is given,
    /// marks each tag's booking as wiped so it is read on the next pass.
    /// </summary>
    private void PublishAssetTagsUnavailable(string assetId, TagPollSchedule? wipedByBeatFailure = null)
    {
        // An empty name or a device whose tag list is gone publishes nothing.
        if (string.IsNullOrEmpty(assetId) || !_tags.TryGetValue(assetId, out var tags))
        {
            return;
        }

        foreach (var tag in tags)
        {
            // Without a schedule, as from OnPollingLoopFaulted, only the unavailable samples are
            // published.
            wipedByBeatFailure?.MarkBookingWipedByBeatFailure(tag.Name);
            PublishReading(tag, value: null, readSucceeded: false);
        }
    }

    /// <summary>
    /// Reacts to a polling loop that ended with an unhandled fault: the device's tags
    /// are published as unavailable and the fault is logged. The loop is not restarted
    /// here.
    /// </summary>
    private void OnPollingLoopFaulted(string assetId, AggregateException? failure)
    {
        // A failure while publishing is swallowed, so the error line below is still written.
        try
        {
            PublishAssetTagsUnavailable(assetId);
        }
        catch
        {
        }

        // The specification may already be gone. The component then falls back to "Connector", and
        // RedactDiagnostic replaces the error text with a suppression notice.
        _assetConnectionSpecifications.TryGetValue(assetId, out var specification);
        AppLog.For(LogSource.Connector, specification?.Component ?? "Connector")
            .ForContext("Device", assetId)
            .ForContext("Operation", "Poll")
            .Error(
                "The polling loop for device {AssetId:l} stopped unexpectedly; its tags read as " +
                "unavailable until the device is imported again. {Error}",
                assetId, RedactDiagnostic(specification, failure?.GetBaseException().ToString()));
    }
}
