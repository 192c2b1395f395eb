/*
 * Holds the runtime's shared state and the per-device delivery queues. Concurrent tables keyed by
 * asset name hold each device's installed asset, tags, entry, specification, connect loop and
 * lifecycle gate, the lock taken by every path that changes a session. Publishers sit in an array
 * replaced whole under _publishersGate. Writes, commands and rows for one device run on one
 * AssetDeliveryQueue thread in arrival order, and a later write supersedes pending writes to the
 * same point. Shutdown cancels everything, stops the queues, disconnects every asset, releases
 * every specification and throws the collected failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// Interprets Thing Descriptions into live <see cref="IAsyncAsset"/> instances, polls
/// their tags, delivers writes, commands and database rows through per-device queues,
/// and serves every sampled tag to each attached publisher.
/// </summary>
public sealed partial class ConnectorRuntime : IDisposable
{
    /// <summary>
    /// The component label used when no specification is at hand.
    /// </summary>
    private const string RuntimeComponent = "Connector runtime";

    private readonly ProtocolDriverRegistry _drivers;
    private readonly ConsoleTelemetry _telemetry;

    /// <summary>
    /// Set once the runtime refuses new deliveries and abandons whatever the queues
    /// were about to deliver.
    /// </summary>
    private int _deliveryShutdown;
    private const string DeliveryEndedCause = "This device's delivery queue ended before the value could be sent.";
    private const string DeliveryHostGoneCause = "The Connector runtime is shutting down, so nothing was sent to the equipment.";

    /// <summary>
    /// The first connect retry waits 1 s, each further failure doubles the wait up to 60 s, and a
    /// failed polling pass also pauses for the initial 1000 ms.
    /// </summary>
    private const int _reconnectInitialBackoffMs = 1000;
    private const int _reconnectMaxBackoffMs = 60000;

    /// <summary>
    /// Every connect loop's token is linked to this source, and polling loops wait on its handle.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Holds only published assets, one live session per device name.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAsyncAsset> _assets = new();
    private readonly ConcurrentDictionary<string, AssetTag[]> _tags = new();
    /// <summary>
    /// The presence of an entry here decides whether an import is a duplicate.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, MethodState> _commands = new(StringComparer.Ordinal);

    // The snapshot is an array swapped under the gate so readers iterate it without
    // taking the gate.
    private IConnectorPublisher[] _publishers = Array.Empty<IConnectorPublisher>();
    private readonly object _publishersGate = new();

    /// <summary>
    /// Settable only at construction; WithReachAsync calls it for the second look at a device's TCP
    /// port.
    /// </summary>
    internal Func<DnsEndPoint, TcpReachPeer, CancellationToken, Task<string>> ReachDiagnosis { get; init; } =
        TcpReachDiagnosis.ExplainAsync;

    private readonly ConcurrentDictionary<string, AssetDeliveryQueue> _deliveryQueues = new(StringComparer.Ordinal);
    private readonly RepeatedFailureTracker _repeatedFailures = new(null, default(TimeSpan?));
    private readonly ConcurrentDictionary<string, AssetConnectionSpecification> _assetConnectionSpecifications = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _connectionLoops = new();
    private readonly ConcurrentDictionary<string, object> _assetLifecycleGates = new();
    /// <summary>
    /// Reference equality tells retained candidates apart by instance, whatever Equals the driver
    /// defines.
    /// </summary>
    private readonly ConcurrentDictionary<IAsyncAsset, string> _retainedCandidates = new(ReferenceEqualityComparer.Instance);

    public ConnectorRuntime(ProtocolDriverRegistry drivers, ConsoleTelemetry telemetry)
    {
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
    }

    public ProtocolDriverRegistry Drivers => _drivers;

    /// <summary>
    /// Attaches a publisher and publishes every device the runtime already hosts into it.
    /// A publisher that is already attached is left as it is.
    /// </summary>
    public void AttachPublisher(IConnectorPublisher publisher)
    {
        ArgumentNullException.ThrowIfNull(publisher);

        // The array is replaced whole under the gate, and readers take it with Volatile.Read
        // without the gate.
        lock (_publishersGate)
        {
            if (_publishers.Contains(publisher))
            {
                return;
            }

            _publishers = [.. _publishers, publisher];
        }

        // Each device is handled under its own lifecycle gate, and PublishedTo is checked first. A
        // device that OnboardDevice already published to this publisher from the new snapshot is
        // therefore not published twice.
        foreach (var assetId in _devices.Keys)
        {
            lock (AssetLifecycleGate(assetId))
            {
                if (!_devices.TryGetValue(assetId, out var entry) || entry.PublishedTo.Contains(publisher))
                {
                    continue;
                }

                // The publisher is recorded before the call, so one that throws is still counted
                // as holding the device and receives a withdrawal on removal.
                entry.PublishedTo.Add(publisher);

                try
                {
                    publisher.PublishDevice(entry.Device);
                }
                catch (Exception exception)
                {
                    AppLog.For(LogSource.Connector).ForContext("Device", assetId).Warning(
                        "A server could not publish device {Device:l}; the device keeps reading and is " +
                        "left out of that server. {Error}",
                        assetId, RedactForDevice(assetId, exception.ToString()));
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds, in an attached publisher, the model of every device it holds that
    /// <paramref name="stale"/> selects.
    /// </summary>
    public void RepublishDevices(IConnectorPublisher publisher, Func<ConnectorDevice, bool> stale)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        ArgumentNullException.ThrowIfNull(stale);

        // Only a publisher this runtime knows is told to republish into itself.
        if (!IsAttached(publisher))
        {
            return;
        }

        foreach (var assetId in _devices.Keys)
        {
            lock (AssetLifecycleGate(assetId))
            {
                // Devices that this publisher does not hold, or that the predicate does not
                // select, are left untouched.
                if (!_devices.TryGetValue(assetId, out var entry) ||
                    !entry.PublishedTo.Contains(publisher) ||
                    !stale(entry.Device))
                {
                    continue;
                }

                try
                {
                    publisher.WithdrawDevice(assetId);
                    publisher.PublishDevice(entry.Device);
                }
                catch (Exception exception)
                {
                    AppLog.For(LogSource.Connector).ForContext("Device", assetId).Warning(
                        "A server could not build device {Device:l} again; the device keeps reading. {Error}",
                        assetId, RedactForDevice(assetId, exception.ToString()));
                }
            }
        }
    }

    /// <summary>Detaches a publisher.</summary>
    public void DetachPublisher(IConnectorPublisher publisher)
    {
        ArgumentNullException.ThrowIfNull(publisher);

        lock (_publishersGate)
        {
            // PublishedTo lists are not changed here. The IsAttached checks in withdrawal and
            // republishing keep a detached publisher from being called again.
            _publishers = _publishers.Where(attached => !ReferenceEquals(attached, publisher)).ToArray();
        }
    }

    private bool IsAttached(IConnectorPublisher publisher) =>
        Array.IndexOf(Volatile.Read(ref _publishers), publisher) >= 0;

    /// <summary>
    /// Disconnects every loaded asset once and cancels reconnect loops.
    /// Re-entrant: cleans up whatever is loaded; safe to call more than once.
    /// </summary>
    public void Shutdown()
    {
        var failures = new List<Exception>();

        // Cancelling first stops new connect attempts and wakes the polling waits before anything
        // is torn down. A source already disposed by Dispose is tolerated, so the call can be
        // repeated.
        try { _shutdownCts.Cancel(); }
        catch (ObjectDisposedException) { }

        // Queues are stopped before any gate is taken, as in RemoveAsset, because a delivery
        // worker may be waiting on a gate. This also sets _deliveryShutdown.
        StopAllDeliveryQueues();

        // Names are collected from every table, retained candidates included, so a device known
        // only to a loop or a candidate is still closed.
        var assetIdsToClose = _assetConnectionSpecifications.Keys
            .Concat(_connectionLoops.Keys)
            .Concat(_assets.Keys)
            .Concat(_retainedCandidates.Values)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The specifications are captured before their table is cleared, for the log scopes,
        // redaction and release below.
        var specificationsByAssetId = assetIdsToClose.ToDictionary(
            assetId => assetId,
            assetId => _assetConnectionSpecifications.TryGetValue(assetId, out var specification)
                ? specification
                : null,
            StringComparer.Ordinal);
        // Clearing the table makes every attempt still running fail IsCurrentSpecification, and
        // every polling loop ends at its next pass.
        _assetConnectionSpecifications.Clear();
        // Entries stay in _connectionLoops; each loop removes its own entry when it winds down.
        foreach (var connectionLoop in _connectionLoops.Values)
        {
            CancelConnectionLoop(connectionLoop);
        }

        foreach (var assetId in assetIdsToClose)
        {
            lock (AssetLifecycleGate(assetId))
            {
                if (_assets.TryGetValue(assetId, out var asset))
                {
                    specificationsByAssetId.TryGetValue(assetId, out var lifecycleSpecification);
                    using var area = LogContext.PushProperty(
                        "Area",
                        LogSource.Connector.ToString());
                    using var component = LogContext.PushProperty(
                        "Component",
                        lifecycleSpecification?.Component ?? asset.GetType().Name);
                    using var device = LogContext.PushProperty("Device", assetId);
                    using var operation = LogContext.PushProperty("Operation", "Disconnect");
                    try
                    {
                        Complete(asset.DisconnectAsync(CancellationToken.None));
                        _assets.TryRemove(new KeyValuePair<string, IAsyncAsset>(assetId, asset));
                    }
                    catch (Exception exception)
                    {
                        // Failed disconnects are collected instead of thrown, so the remaining
                        // devices still get closed.
                        failures.Add(new InvalidOperationException(
                            $"Could not disconnect asset '{assetId}' during runtime shutdown: " +
                            RedactDiagnostic(lifecycleSpecification, exception.ToString())));
                    }
                }
                specificationsByAssetId.TryGetValue(assetId, out var specification);
                RetryRetainedCandidates(assetId, specification, failures);
                // Without its tag list a polling loop that is still running finds nothing to read
                // and ends.
                _tags.TryRemove(assetId, out _);
            }
        }

        // Specifications are released only after every session has been handled. A null entry is a
        // name known only from loops, assets or candidates.
        foreach (var (assetId, specification) in specificationsByAssetId)
        {
            if (specification is null)
            {
                continue;
            }

            using var area = LogContext.PushProperty(
                "Area",
                LogSource.Connector.ToString());
            using var component = LogContext.PushProperty(
                "Component",
                specification.Component);
            using var device = LogContext.PushProperty("Device", assetId);
            using var operation = LogContext.PushProperty(
                "Operation",
                "Release configuration");

            try
            {
                specification.Dispose();
            }
            catch (Exception exception)
            {
                failures.Add(new InvalidOperationException(
                    $"Could not release configuration policy for asset '{assetId}' during runtime shutdown: " +
                    RedactDiagnostic(specification, exception.ToString())));
            }
        }

        // Throws only when something failed, so a clean shutdown returns normally.
        ThrowShutdownFailures(failures);
    }

    /// <summary>
    /// Disposes only the shutdown token source and does not run Shutdown.
    /// </summary>
    public void Dispose() => _shutdownCts.Dispose();

    /// <summary>
    /// One failure is wrapped in an InvalidOperationException, several in an AggregateException,
    /// and none throws nothing.
    /// </summary>
    private static void ThrowShutdownFailures(IReadOnlyList<Exception> failures)
    {
        if (failures.Count == 1)
        {
            throw new InvalidOperationException(
                "The connector runtime did not complete shutdown.",
                failures[0]);
        }

        if (failures.Count > 1)
        {
            throw new AggregateException(
                "The connector runtime did not complete shutdown.",
                failures);
        }
    }

    /// <summary>
    /// For example, "press-1.a" passes, while ".hidden", "a/b", "a:b", blank names and names over
    /// 128 characters fail. Rejecting ':' keeps every "&lt;asset&gt;:&lt;point&gt;" name splittable
    /// at its first colon. char.IsLetterOrDigit also accepts non-ASCII letters and digits.
    /// </summary>
    internal static bool IsSafeAssetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.Length > 128)
        {
            return false;
        }

        // Path.GetFileName strips directory parts, so a name containing a path separator differs
        // from its result and is rejected.
        if (!string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var ch in name)
        {
            if (!(char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-'))
            {
                return false;
            }
        }

        if (name[0] == '.')
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Delivers a write of one device point to the equipment, through that
    /// device's own serial queue. The answer comes when the write has been
    /// carried out, not when it was requested.
    /// </summary>
    public Task<EquipmentWriteResult> DeliverTagWriteAsync(EquipmentWriteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only the "asset:" prefix is checked here. Whether the point exists is decided by
        // WriteTagCore inside the queue.
        if (string.IsNullOrEmpty(request.TagKey) || AssetIdFromTagName(request.TagKey) is not { } assetId)
        {
            return Task.FromResult(new EquipmentWriteResult(
                EquipmentWriteStatus.UnknownTag,
                "The runtime carries no point of that address."));
        }

        // After shutdown a write is answered as Superseded. A queue that has already stopped
        // answers Disconnected instead.
        if (Volatile.Read(ref _deliveryShutdown) != 0)
        {
            return Task.FromResult(new EquipmentWriteResult(
                EquipmentWriteStatus.Superseded,
                DeliveryHostGoneCause));
        }

        return DeliveryQueue(assetId).EnqueueWriteAsync(request);
    }

    /// <summary>
    /// Issues one command of a device through that device's own serial queue, so a
    /// command never overlaps a tag write of the same device.
    /// </summary>
    public Task<DeviceCommandResult> IssueAssetCommandAsync(
        string assetName,
        string commandName,
        IReadOnlyList<object?> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        if (string.IsNullOrEmpty(assetName))
        {
            return Task.FromResult(DeviceCommandResult.Failed("No device was named."));
        }

        if (Volatile.Read(ref _deliveryShutdown) != 0)
        {
            return Task.FromResult(DeviceCommandResult.Failed(DeliveryHostGoneCause));
        }

        return DeliveryQueue(assetName).EnqueueCommandAsync(assetName, commandName, inputs);
    }

    /// <summary>Whether every write of that point must be delivered rather than superseded by a later one.</summary>
    private bool EveryWriteCounts(string tagKey)
    {
        // An unknown tag returns false, so pending writes to it are superseded by default.
        if (AssetIdFromTagName(tagKey) is not { } assetId || !_tags.TryGetValue(assetId, out var tags))
        {
            return false;
        }

        foreach (var tag in tags)
        {
            if (string.Equals(tag.Name, tagKey, StringComparison.Ordinal))
            {
                return tag.EveryWriteCounts;
            }
        }

        return false;
    }

    /// <summary>Takes the serial queue of a device, created with its first delivery request.</summary>
    private AssetDeliveryQueue DeliveryQueue(string assetId) =>
        _deliveryQueues.GetOrAdd(
            assetId,
            static (id, owner) => new AssetDeliveryQueue(owner, id),
            this);

    /// <summary>
    /// The queue is removed from the table before Stop, so a later request for the same device gets
    /// a fresh queue.
    /// </summary>
    private void StopDeliveryQueue(string assetId)
    {
        if (!string.IsNullOrEmpty(assetId) && _deliveryQueues.TryRemove(assetId, out var queue))
        {
            queue.Stop();
        }
    }

    private void StopAllDeliveryQueues()
    {
        // The flag is set first, so requests that arrive while the queues are stopping are
        // refused.
        Interlocked.Exchange(ref _deliveryShutdown, 1);

        foreach (var assetId in _deliveryQueues.Keys)
        {
            StopDeliveryQueue(assetId);
        }
    }

    /// <summary>Every delivery of a device runs here, one at a time, on a thread of its own.</summary>
    private sealed class AssetDeliveryQueue
    {
        private readonly object _gate = new();
        /// <summary>
        /// Items wait here in arrival order, and the semaphore is released once per enqueue plus
        /// once at Stop.
        /// </summary>
        private readonly LinkedList<DeliveryItem> _pending = new();
        private readonly SemaphoreSlim _signal = new(0);
        private Thread? _worker;
        private bool _stopped;
        private ConnectorRuntime _owner;
        private string _assetId;

        public AssetDeliveryQueue(ConnectorRuntime owner, string assetId)
        {
            _owner = owner;
            _assetId = assetId;
        }

        public Task<EquipmentWriteResult> EnqueueWriteAsync(EquipmentWriteRequest request)
        {
            var delivery = new WriteDelivery(request);
            // The tag list is consulted before the gate is taken.
            var everyWriteCounts = _owner.EveryWriteCounts(request.TagKey);
            lock (_gate)
            {
                if (_stopped)
                {
                    return Task.FromResult(new EquipmentWriteResult(
                        EquipmentWriteStatus.Disconnected,
                        DeliveryEndedCause));
                }

                if (!everyWriteCounts)
                {
                    // Earlier pending writes to the same point are removed and answered
                    // Superseded; a write already running is not affected. For example, if writes
                    // of 5, 7 and 9 to one point all wait behind a busy worker, only 9 is
                    // delivered. Commands and rows are never superseded.
                    SupersedePending(request.TagKey);
                }

                _pending.AddLast(delivery);
                EnsureWorker();
            }

            // Released outside the gate. If Stop takes the item first, the worker wakes to an
            // empty list and waits again.
            _signal.Release();
            return delivery.Receipt;
        }

        public Task<DeviceCommandResult> EnqueueCommandAsync(
            string deviceName,
            string commandName,
            IReadOnlyList<object?> inputs)
        {
            var delivery = new CommandDelivery(deviceName, commandName, inputs);

            lock (_gate)
            {
                if (_stopped)
                {
                    return Task.FromResult(DeviceCommandResult.Failed(DeliveryEndedCause));
                }

                _pending.AddLast(delivery);
                EnsureWorker();
            }

            _signal.Release();
            return delivery.Receipt;
        }

        public Task<DatabaseRowAnswer> EnqueueRowAsync(
            string deviceName,
            string table,
            IReadOnlyList<DatabaseRowValue> values)
        {
            var delivery = new RowDelivery(deviceName, table, values);

            lock (_gate)
            {
                if (_stopped)
                {
                    return Task.FromResult(DatabaseRowAnswer.Refused(DeliveryEndedCause));
                }

                _pending.AddLast(delivery);
                EnsureWorker();
            }

            _signal.Release();
            return delivery.Receipt;
        }

        /// <summary>
        /// Pending items are answered with DeliveryEndedCause outside the gate. The extra release
        /// wakes the worker, which finishes its current delivery and exits once the list is empty
        /// and the queue is stopped. Join waits for that delivery, and a queue whose worker never
        /// started returns at once.
        /// </summary>
        public void Stop()
        {
            List<DeliveryItem> abandoned = new();
            Thread? worker;
            lock (_gate)
            {
                _stopped = true;
                for (var current = _pending.First; current is not null; current = current.Next)
                {
                    abandoned.Add(current.Value);
                }

                _pending.Clear();
                worker = _worker;
            }

            foreach (var delivery in abandoned)
            {
                delivery.Abandon(DeliveryEndedCause);
            }

            _signal.Release();
            worker?.Join();
        }

        private void SupersedePending(string tagKey)
        {
            for (var current = _pending.First; current is not null;)
            {
                var next = current.Next;
                if (current.Value.WritesTo(tagKey))
                {
                    _pending.Remove(current);
                    current.Value.Supersede();
                }

                current = next;
            }
        }

        /// <summary>
        /// Always called under the gate, so each queue has at most one worker thread.
        /// </summary>
        private void EnsureWorker()
        {
            if (_worker is not null)
            {
                return;
            }

            _worker = new Thread(Run) { IsBackground = true, Name = $"Fentatia delivery · {_assetId}" };
            _worker.Start();
        }

        /// <summary>
        /// Each Wait consumes one release. Superseded or abandoned items leave releases behind, so
        /// the worker can wake to an empty list: it waits again, or ends the thread once the queue
        /// is stopped.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                _signal.Wait();

                DeliveryItem delivery;
                lock (_gate)
                {
                    if (_pending.First is not { } first)
                    {
                        if (_stopped)
                        {
                            break;
                        }

                        continue;
                    }

                    delivery = first.Value;
                    _pending.RemoveFirst();
                }

                try
                {
                    // Driver faults are normally turned into answers inside Execute. This catch
                    // handles failures outside the driver call and answers with the exception's
                    // type and message, so no receipt is left pending. TrySetResult keeps any
                    // answer that was already given.
                    delivery.Execute(_owner);
                }
                catch (Exception exception)
                {
                    delivery.Abandon(exception.GetType().Name + ": " + exception.Message);
                    AppLog.For(LogSource.Connector, "Equipment delivery")
                        .ForContext("Device", _assetId)
                        .ForContext("Operation", "Deliver")
                        .Error(exception, "The delivery worker for {Device:l} failed outside the driver call.", _assetId);
                }
            }
        }
    }

    private abstract class DeliveryItem
    {
        public abstract void Execute(ConnectorRuntime owner);

        public abstract void Abandon(string cause);

        public virtual void Supersede()
        {
        }

        public virtual bool WritesTo(string tagKey) => false;
    }

    private sealed class WriteDelivery : DeliveryItem
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps callers' continuations off the delivery thread, so
        /// a caller awaiting a receipt cannot stall the queue.
        /// </summary>
        private readonly TaskCompletionSource<EquipmentWriteResult> _receipt =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private EquipmentWriteRequest _request;

        public WriteDelivery(EquipmentWriteRequest request)
        {
            _request = request;
        }

        public Task<EquipmentWriteResult> Receipt => _receipt.Task;

        public override bool WritesTo(string tagKey) =>
            string.Equals(_request.TagKey, tagKey, StringComparison.Ordinal);

        public override void Execute(ConnectorRuntime owner)
        {
            // The outcome starts as Accepted and is replaced when the guard runs the delegate.
            // When the guard returns failure text, a HostUnavailable answer is sent instead of the
            // driver outcome.
            var outcome = TagDeliveryOutcome.Accepted;
            // The guard may decline or fail the request; its failure text becomes a HostUnavailable
            // answer in place of the driver outcome.
            var guardFailure = _request.ExecuteGuarded(() =>
            {
                outcome = owner.WriteTagCore(_request.TagKey, _request.Value, _request.PublishNodeCache);
                return outcome.Delivered;
            });
            _receipt.TrySetResult(guardFailure is not null
                ? new EquipmentWriteResult(EquipmentWriteStatus.HostUnavailable, guardFailure)
                : new EquipmentWriteResult(outcome.Status, outcome.Cause, outcome.CodedRefusal));
        }

        /// <summary>
        /// An abandoned write reports Disconnected with the cause, and a superseded one reports
        /// Superseded with no cause.
        /// </summary>
        public override void Abandon(string cause) =>
            _receipt.TrySetResult(new EquipmentWriteResult(EquipmentWriteStatus.Disconnected, cause));

        public override void Supersede() =>
            _receipt.TrySetResult(new EquipmentWriteResult(EquipmentWriteStatus.Superseded, null));
    }

    private sealed class CommandDelivery : DeliveryItem
    {
        private readonly TaskCompletionSource<DeviceCommandResult> _receipt =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private string _deviceName;
        private string _commandName;
        private IReadOnlyList<object?> _inputs;

        public CommandDelivery(string deviceName, string commandName, IReadOnlyList<object?> inputs)
        {
            _deviceName = deviceName;
            _commandName = commandName;
            _inputs = inputs;
        }

        public Task<DeviceCommandResult> Receipt => _receipt.Task;

        public override void Execute(ConnectorRuntime owner)
        {
            // A refusal without text gets a general wording.
            _receipt.TrySetResult(owner.TryInvokeAssetCommand(
                _deviceName,
                _commandName,
                _inputs,
                out var answer,
                out var refusal)
                    ? DeviceCommandResult.Answered(answer)
                    : DeviceCommandResult.Failed(refusal ?? "The equipment did not carry the command out."));
        }

        public override void Abandon(string cause) =>
            _receipt.TrySetResult(DeviceCommandResult.Failed(cause));
    }

    /// <summary>Delivers one database row; enqueued behind the device's writes and commands.</summary>
    private sealed class RowDelivery : DeliveryItem
    {
        private readonly TaskCompletionSource<DatabaseRowAnswer> _receipt =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private string _deviceName;
        private string _table;
        private IReadOnlyList<DatabaseRowValue> _values;

        public RowDelivery(
            string deviceName,
            string table,
            IReadOnlyList<DatabaseRowValue> values)
        {
            _deviceName = deviceName;
            _table = table;
            _values = values;
        }

        public Task<DatabaseRowAnswer> Receipt => _receipt.Task;

        /// <summary>
        /// The row is inserted on the delivery thread, after every earlier write, command and row
        /// of the device.
        /// </summary>
        public override void Execute(ConnectorRuntime owner) =>
            _receipt.TrySetResult(owner.InsertRowCore(_deviceName, _table, _values));

        public override void Abandon(string cause) =>
            _receipt.TrySetResult(DatabaseRowAnswer.Refused(cause));
    }
}
