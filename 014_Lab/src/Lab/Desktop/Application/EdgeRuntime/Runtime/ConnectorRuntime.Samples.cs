using System;
using System.Collections.Generic;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    // One cell of the runtime's published-sample table: the sample every consumer reads.
    private sealed class TagSampleCell
    {
        public TagSampleCell(AssetTag tag, DateTime established)
        {
            Tag = tag;
            // A new cell reads as "waiting for initial data", stamped with its registration time.
            Status = StatusCodes.BadWaitingForInitialData;
            SourceTimestamp = established;
            ReceivedAt = established;
        }

        public AssetTag Tag { get; }

        public object? Value { get; set; }

        public StatusCode Status { get; set; }

        public DateTime SourceTimestamp { get; set; }

        public DateTime ReceivedAt { get; set; }

        public PresentedSample? Presented { get; set; }

        /// <summary>
        /// The tag has no reading yet and the driver is still asking for one.
        /// </summary>
        public bool StillWaiting { get; set; }

        /// <summary>
        /// The value in this cell was delivered by the current connection, not left
        /// behind by an earlier one.
        /// </summary>
        public bool DeliveredThisConnection { get; set; }
    }

    // A value presented in place of the reading, with its own status and time.
    private sealed record PresentedSample(object? Value, StatusCode Status, DateTime Timestamp);

    private readonly object _sampleGate = new();
    private readonly Dictionary<string, TagSampleCell> _samples = new(StringComparer.Ordinal);

    private void AddSampleCells(IReadOnlyList<AssetTag> tags)
    {
        var established = DateTime.UtcNow;
        lock (_sampleGate)
        {
            foreach (var tag in tags)
            {
                // Re-registering a tag replaces its cell and discards its previous value.
                _samples[tag.Name] = new TagSampleCell(tag, established);
            }
        }
    }

    /// <summary>
    /// Forgets every sample cell under the device's tag name prefix.
    /// </summary>
    private void ForgetSampleCells(string prefix)
    {
        lock (_sampleGate)
        {
            var forgotten = new List<string>();
            foreach (var key in _samples.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    forgotten.Add(key);
                }
            }

            foreach (var key in forgotten)
            {
                _samples.Remove(key);
            }
        }
    }

    /// <summary>
    /// A failed read becomes a BadDataUnavailable sample.
    /// </summary>
    private void PublishReading(AssetTag tag, object? value, bool readSucceeded, DateTime? deviceTimestamp = null)
    {
        if (!readSucceeded)
        {
            PublishNoSample(tag.Name, StatusCodes.BadDataUnavailable);
            return;
        }

        var receivedAt = DateTime.UtcNow;
        // Without a device time, the time of receipt is used.
        var sourceTimestamp = SourceStampOf(deviceTimestamp) ?? receivedAt;
        var sampleValue = SampleValue(value);
        lock (_sampleGate)
        {
            if (!_samples.TryGetValue(tag.Name, out var cell))
            {
                // The tag left the runtime's model while this read was in flight.
                return;
            }

            // A reading replaces any presented stand-in.
            cell.Presented = null;
            cell.Value = sampleValue;
            cell.Status = StatusCodes.Good;
            cell.SourceTimestamp = sourceTimestamp;
            cell.ReceivedAt = receivedAt;
            cell.StillWaiting = false;
            cell.DeliveredThisConnection = true;
        }

        Mirror(tag, new PublishedTagSample(
            sampleValue,
            StatusCodes.Good,
            sourceTimestamp,
            PublishedSampleKind.Reading,
            PresentationPreferred: false));
    }

    private void MarkStillWaiting(string tagName)
    {
        lock (_sampleGate)
        {
            if (_samples.TryGetValue(tagName, out var cell))
            {
                cell.StillWaiting = true;
            }
        }
    }

    // A new connection of a device marks every sample of that device as not yet
    // delivered by it.
    private void BeginConnectionOf(string assetId)
    {
        var prefix = assetId + ":";
        lock (_sampleGate)
        {
            foreach (var entry in _samples)
            {
                if (entry.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    entry.Value.DeliveredThisConnection = false;
                }
            }
        }
    }

    // A lost connection no longer vouches for the tag's last value; the value itself stays.
    private void EndConnectionOf(string tagName)
    {
        lock (_sampleGate)
        {
            if (_samples.TryGetValue(tagName, out var cell))
            {
                cell.DeliveredThisConnection = false;
            }
        }
    }

    private void PublishNoSample(string tagName, StatusCode status)
    {
        var now = DateTime.UtcNow;
        TagSampleCell cell;
        bool suppressByPresentation;
        lock (_sampleGate)
        {
            if (!_samples.TryGetValue(tagName, out cell!))
            {
                return;
            }

            cell.Value = null;
            cell.Status = status;
            cell.SourceTimestamp = now;
            cell.ReceivedAt = now;
            cell.StillWaiting = false;
            suppressByPresentation = cell.Presented is not null;
        }

        // A presented value keeps answering instead of the miss.
        if (!suppressByPresentation)
        {
            Mirror(cell.Tag, new PublishedTagSample(
                null,
                status,
                now,
                PublishedSampleKind.Absence,
                PresentationPreferred: false));
        }
    }

    // A write delivered to the device is recorded as the tag's current value.
    private void PublishWriteEcho(AssetTag tag, object? value, bool notifyPublishers)
    {
        var now = DateTime.UtcNow;
        var sampleValue = SampleValue(value);
        lock (_sampleGate)
        {
            if (!_samples.TryGetValue(tag.Name, out var cell))
            {
                return;
            }

            cell.Presented = null;
            cell.Value = sampleValue;
            cell.Status = StatusCodes.Good;
            cell.SourceTimestamp = now;
            cell.ReceivedAt = now;
            cell.StillWaiting = false;
            cell.DeliveredThisConnection = true;
        }

        if (notifyPublishers)
        {
            Mirror(tag, new PublishedTagSample(
                sampleValue,
                StatusCodes.Good,
                now,
                PublishedSampleKind.Reading,
                PresentationPreferred: true));
        }
    }

    /// <summary>
    /// Publishes a stand-in value with its own status and time on the tag's consumer
    /// nodes. The runtime's own reading is kept for when the stand-in is withdrawn.
    /// </summary>
    public bool PublishPresentedTag(
        string tagName,
        object? value,
        StatusCode status,
        DateTimeOffset? measuredAt = null)
    {
        if (string.IsNullOrEmpty(tagName))
        {
            return false;
        }

        var moment = measuredAt?.UtcDateTime ?? DateTime.UtcNow;
        TagSampleCell cell;
        lock (_sampleGate)
        {
            if (!_samples.TryGetValue(tagName, out cell!))
            {
                return false;
            }
            cell.Presented = new PresentedSample(value, status, moment);
        }

        Mirror(cell.Tag, new PublishedTagSample(
            value,
            status,
            moment,
            PublishedSampleKind.StandIn,
            PresentationPreferred: true));
        return true;
    }

    /// <summary>
    /// Presents a tag's last good value under the given status, keeping its value and
    /// source time. A tag whose current status is not good is left as it is.
    /// </summary>
    public bool PublishLastUsableTag(string tagName, StatusCode status)
    {
        if (string.IsNullOrEmpty(tagName))
        {
            return false;
        }

        PresentedSample presented;
        TagSampleCell cell;
        lock (_sampleGate)
        {
            // A bad or waiting tag has no usable value to present.
            if (!_samples.TryGetValue(tagName, out cell!) ||
                !StatusCode.IsGood(cell.Status))
            {
                return false;
            }
            var existing = cell.Presented;
            // Repeating the same status pushes nothing again.
            if (existing is not null && existing.Status == status)
            {
                return true;
            }

            // Keeps the reading's source time, not the present time.
            presented = new PresentedSample(cell.Value, status, cell.SourceTimestamp);
            cell.Presented = presented;
        }

        Mirror(cell.Tag, new PublishedTagSample(
            presented.Value,
            status,
            presented.Timestamp,
            PublishedSampleKind.StandIn,
            PresentationPreferred: true));
        return true;
    }

    /// <summary>
    /// Withdraws a presented value: the tag's consumer nodes answer with the runtime's
    /// own sample again.
    /// </summary>
    public bool WithdrawPresentedTag(string tagName)
    {
        if (string.IsNullOrEmpty(tagName))
        {
            return false;
        }

        TagSampleCell cell;
        PublishedTagSample freeze;
        lock (_sampleGate)
        {
            if (!_samples.TryGetValue(tagName, out cell!) || cell.Presented is null)
            {
                return false;
            }
            cell.Presented = null;
            // Marked deferred so publishers can treat it as the return to the plain reading.
            freeze = PublishedSampleOf(cell, deferred: true);
        }

        Mirror(cell.Tag, freeze);
        return true;
    }

    public bool TryReadPublishedSample(string tagName, out PublishedTagSample sample)
    {
        lock (_sampleGate)
        {
            if (string.IsNullOrEmpty(tagName) || !_samples.TryGetValue(tagName, out var cell))
            {
                sample = default;
                return false;
            }

            var presented = cell.Presented;
            sample = presented is not null
                ? new PublishedTagSample(
                    presented.Value,
                    presented.Status,
                    presented.Timestamp,
                    PublishedSampleKind.StandIn,
                    PresentationPreferred: false)
                : PublishedSampleOf(cell, deferred: false);
            return true;
        }
    }

    private static PublishedTagSample PublishedSampleOf(TagSampleCell cell, bool deferred) =>
        new(cell.Value, cell.Status, cell.SourceTimestamp,
            StatusCode.IsGood(cell.Status)
                ? PublishedSampleKind.Reading
                : PublishedSampleKind.Absence,
            deferred);

    private bool TryReadDeviceSample(
        string tagName,
        out object? value,
        out StatusCode status,
        out DateTime sourceTimestamp,
        out DateTime receivedAt)
    {
        lock (_sampleGate)
        {
            if (_samples.TryGetValue(tagName, out var cell))
            {
                value = cell.Value;
                status = cell.Status;
                sourceTimestamp = cell.SourceTimestamp;
                receivedAt = cell.ReceivedAt;
                return true;
            }
        }

        value = null;
        status = StatusCodes.BadNodeIdUnknown;
        sourceTimestamp = default;
        receivedAt = default;
        return false;
    }

    private bool HasSampleCell(string tagName)
    {
        lock (_sampleGate)
        {
            return _samples.ContainsKey(tagName);
        }
    }

    // The device's own timestamp, in UTC, or null when the device delivered none.
    private static DateTime? SourceStampOf(DateTime? deviceTimestamp)
    {
        // MinValue is taken as "no timestamp from the device".
        if (deviceTimestamp is not { } stamp || stamp == DateTime.MinValue)
        {
            return null;
        }

        // Unspecified times are treated as UTC, not converted.
        return stamp.Kind == DateTimeKind.Local
            ? stamp.ToUniversalTime()
            : DateTime.SpecifyKind(stamp, DateTimeKind.Utc);
    }

    private static object? SampleValue(object? value) =>
        value switch
        {
            // Durations are published as milliseconds, time points as UTC.
            TimeSpan duration => duration.TotalMilliseconds,
            DateTimeOffset instant => instant.UtcDateTime,
            _ => value,
        };

    /// <summary>
    /// Pushes one sample to every attached publisher. A publisher that fails is
    /// logged and does not affect the others.
    /// </summary>
    private void Mirror(AssetTag tag, PublishedTagSample sample)
    {
        // Iterates the snapshot; attach and detach during the loop affect only later samples.
        foreach (var publisher in Volatile.Read(ref _publishers))
        {
            try
            {
                publisher.PublishSample(tag, sample);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector).Warning(
                    exception,
                    "A server could not publish the sample of tag {TagName}.",
                    tag.Name);
            }
        }
    }
}
