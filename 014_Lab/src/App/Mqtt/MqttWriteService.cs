using System.Threading.Channels;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>
/// Receives the values brokers send on the write topics of the publication rows, plain MQTT
/// messages and Sparkplug commands alike, and writes each one to the tag or memory variable
/// its row publishes through the logic write funnel.
/// </summary>
internal sealed class MqttWriteService(
    MqttPublicationService list,
    ICommunicationService communication,
    ILogicVariableRegistry variables,
    ILogicWriteFunnel funnel,
    MqttPublicationLogger journal,
    ILogicAlarmRegistry? alarms = null,
    ILogicFolderRegistry? folders = null)
{
    /// <summary>
    /// How many arrivals may wait to be written; one more is logged and dropped.
    /// </summary>
    private const int ChannelCapacity = 256;

    /// <summary>
    /// The most writes that run at once.
    /// </summary>
    private const int MaxConcurrentWrites = 32;

    private readonly SemaphoreSlim _writes = new(MaxConcurrentWrites, MaxConcurrentWrites);
    private readonly object _gate = new();

    private Channel<BrokerArrival>? _channel;
    private CancellationTokenSource? _cancellation;
    private Task? _task;

    /// <summary>
    /// The name a write is made under on behalf of a broker.
    /// </summary>
    public static string WithMqttPrefix(string name) =>
        "MQTT " + name;

    /// <summary>
    /// The writable rows of one broker, keyed by their write topic. A write topic that is also
    /// the publish topic of a row, or that is not well formed, takes no write; of two rows with
    /// the same write topic the first one wins.
    /// </summary>
    public static IReadOnlyDictionary<string, MqttPublishEntry> IndexByWriteTopic(
        IReadOnlyList<MqttPublishEntry> rowsOfBroker)
    {
        ArgumentNullException.ThrowIfNull(rowsOfBroker);

        // The topics the rows publish to.
        var seen = rowsOfBroker
            .Where(static row => row.Topic.Length > 0)
            .Select(static row => row.Topic)
            .ToHashSet(StringComparer.Ordinal);

        var passages = new Dictionary<string, MqttPublishEntry>(StringComparer.Ordinal);

        foreach (var row in rowsOfBroker)
        {
            // Rows that do not take writes, and rows with an empty publish topic, are left out
            // before any write topic is checked.
            if (row is not { Writable: true, KindTakesWrites: true, Topic.Length: > 0 })
            {
                continue;
            }
            var way = row.WriteTopic;
            // A write topic equal to any row's publish topic is refused, so the station never
            // takes its own published values back as writes.
            if (seen.Contains(way) ||
                !MqttTopic.IsWellFormed(way))
            {
                continue;
            }
            // TryAdd keeps the first row for a topic, and later duplicates are ignored in row
            // order.
            passages.TryAdd(way, row);
        }
        return passages;
    }

    /// <summary>
    /// Whether the service is receiving, from <see cref="Start"/> until <see cref="StopAsync"/>.
    /// </summary>
    internal bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _task is not null;
            }
        }
    }

    /// <summary>
    /// Starts receiving arrivals; does nothing if already started.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_task is not null)
            {
                return;
            }

            // FullMode Wait makes no producer block here, since every producer calls TryWrite,
            // which returns false when the queue is full. A 257th waiting arrival is therefore
            // logged and dropped, and the receive path never stalls behind slow writes.
            var channel = Channel.CreateBounded<BrokerArrival>(new BoundedChannelOptions(ChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
            var cancellation = new CancellationTokenSource();
            _channel = channel;
            _cancellation = cancellation;

            var reader = channel.Reader;
            var token = cancellation.Token;
            // The reader and token are taken from locals, not from the fields, so a later
            // StopAsync that clears the fields cannot pull them from under the running loop.
            // CancellationToken.None lets Task.Run start the drain even when the token is already
            // cancelled.
            _task = Task.Run(() => DrainAsync(reader, token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Stops receiving and waits for the reader to end.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cancellation;
        Task? task;

        lock (_gate)
        {
            task = _task;
            cancellation = _cancellation;
            // The writer is completed inside the lock, so an enqueue that read the channel earlier
            // meets a completed writer, and TryWrite returns false. Arrivals still queued are cut
            // off by the cancellation that follows rather than drained.
            _channel?.Writer.TryComplete();
            _channel = null;
            _task = null;
            _cancellation = null;
        }

        // A second StopAsync, or one without Start, finds the fields cleared and returns. Only the
        // first caller cancels, awaits and disposes.
        if (task is null || cancellation is null)
        {
            return;
        }
        await cancellation.CancelAsync().ConfigureAwait(false);
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The cancellation this method asked for.
        }
        finally
        {
            // Disposing comes only after the drain has ended, so the loop never touches a disposed
            // token source. Writes already handed to the funnel may still hold the token when it
            // is disposed.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Queues one MQTT message a broker sent. Nothing is queued while the service is stopped;
    /// a message that finds the queue full is logged and dropped.
    /// </summary>
    public void EnqueueMqttMessage(Guid brokerId, string brokerName, MqttInboundMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var channel = CurrentChannel();
        if (channel is null)
        {
            return;
        }

        if (!channel.Writer.TryWrite(new MqttArrival(brokerId, brokerName, message)))
        {
            journal.LogWriteFailures(
                brokerName,
                message.Topic,
                $"more than {ChannelCapacity} messages were waiting to be written, so this one was dropped");
        }
    }

    /// <summary>
    /// The Sparkplug counterpart of <see cref="EnqueueMqttMessage"/>: each metric of the command
    /// is queued on its own.
    /// </summary>
    public void EnqueueSparkplugCommand(Guid brokerId, string brokerName, SparkplugInboundCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        var channel = CurrentChannel();
        if (channel is null)
        {
            return;
        }

        foreach (var metric in command.Metrics)
        {
            if (!channel.Writer.TryWrite(new SparkplugArrival(
                    brokerId,
                    brokerName,
                    command.Topic,
                    command.DeviceId,
                    metric,
                    command.Retained)))
            {
                journal.LogMetricCommandFailures(
                    brokerName,
                    command.Topic,
                    metric.Name,
                    $"more than {ChannelCapacity} values were waiting to be written, so this one was dropped");
            }
        }
    }

    private Channel<BrokerArrival>? CurrentChannel()
    {
        lock (_gate)
        {
            return _channel;
        }
    }

    private async Task DrainAsync(ChannelReader<BrokerArrival> reader, CancellationToken token)
    {
        try
        {
            await foreach (var incoming in reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                try
                {
                    switch (incoming)
                    {
                        case MqttArrival plain:
                            await ProcessMqttArrival(plain, token).ConfigureAwait(false);
                            break;

                        case SparkplugArrival spark:
                            await ProcessSparkplugArrival(spark, token).ConfigureAwait(false);
                            break;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // A cancellation raised by Stop ends the drain. A cancellation from anything
                    // else falls to the handler below and is logged as a failure of that one
                    // arrival.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other fault is logged against its arrival and the loop goes on, so one
                    // bad arrival never stops later ones.
                    switch (incoming)
                    {
                        case MqttArrival plain:
                            journal.LogWriteFailures(plain.BrokerName, plain.Message.Topic, ex.Message);
                            break;

                        case SparkplugArrival spark:
                            journal.LogMetricCommandFailures(
                                spark.BrokerName, spark.Topic, spark.Metric.Name, ex.Message);
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // StopAsync asked for it.
        }
    }

    /// <summary>
    /// Writes an MQTT arrival to the target of the broker's row whose write topic it came on.
    /// A retained message is never written.
    /// </summary>
    internal async Task ProcessMqttArrival(MqttArrival arrival, CancellationToken token)
    {
        var (brokerId, brokerName, message) = arrival;

        // Retained messages are refused because the broker replays the kept value on every
        // subscribe. Writing them would push a stale value into the device at each reconnect.
        if (message.Retained)
        {
            journal.LogWriteFailures(
                brokerName,
                message.Topic,
                "the broker handed over the message it keeps for the topic, which is never written: only a value published while the station listens is");
            return;
        }

        // The index is rebuilt from the current rows on every arrival, so row edits take effect at
        // once without restarting the service.
        var rows = list.Rows.Where(row => row.BrokerId == brokerId).ToArray();
        var writable = IndexByWriteTopic(rows);
        // A topic that matches no writable row is dropped without a log entry.
        if (!writable.TryGetValue(message.Topic, out var row))
        {
            return;
        }

        if (!PayloadReader.TryParsePayload(message.Payload, out var value, out var failure))
        {
            // When the parser gives no reason, a default text is logged so the entry never carries
            // a null message.
            journal.LogWriteFailures(brokerName, message.Topic, failure ?? "the message carries no value");
            return;
        }

        var address = ResolveTarget(row, out var target);
        if (address is not null)
        {
            journal.LogWriteFailures(brokerName, message.Topic, address);
            return;
        }

        var topic = message.Topic;
        await SubmitAsync(
                target!,
                value!,
                brokerName,
                () => journal.LogWriteRecovered(brokerName, topic),
                refusal => journal.LogWriteFailures(brokerName, topic, refusal),
                token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Sparkplug metric to the target of the broker's row that publishes it.
    /// A retained command is never written.
    /// </summary>
    internal async Task ProcessSparkplugArrival(SparkplugArrival arrival, CancellationToken token)
    {
        var (brokerId, brokerName, topic, deviceId, metric, retained) = arrival;

        if (retained)
        {
            journal.LogMetricCommandFailures(
                brokerName,
                topic,
                metric.Name,
                "the broker handed over a command it retained, which is never written: only a command sent while the station listens is");
            return;
        }

        // The metric tree is rebuilt for each metric from the live rows, devices, variables,
        // alarms and folders. A missing alarm or folder registry counts as empty.
        var resolved = MetricTree.Build(
                list.Rows.Where(row => row.BrokerId == brokerId).ToArray(),
                communication.Connector.Devices,
                variables.Variables,
                alarms?.Alarms ?? Array.Empty<AlarmDefinition>(),
                folders?.Folders ?? Array.Empty<LogicFolder>())
            .FindMetric(deviceId, metric.Name);
        if (resolved is null)
        {
            journal.LogMetricCommandFailures(
                brokerName,
                topic,
                metric.Name,
                "no row of the broker set to Read and write publishes this metric");
            return;
        }
        if (metric.Value is null)
        {
            journal.LogMetricCommandFailures(
                brokerName,
                topic,
                metric.Name,
                "the command carries no value");
            return;
        }

        var address = ResolveTarget(resolved.Row, out var target);
        if (address is not null)
        {
            journal.LogMetricCommandFailures(brokerName, topic, metric.Name, address);
            return;
        }

        await SubmitAsync(
                target!,
                metric.Value,
                brokerName,
                () => journal.LogMetricCommandRecovered(brokerName, topic, metric.Name),
                refusal => journal.LogMetricCommandFailures(brokerName, topic, metric.Name, refusal),
                token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the one tag or variable a row publishes, and whether it exists and may be written.
    /// </summary>
    /// <param name="row">A write row.</param>
    /// <param name="target">The tag or the variable a write reaches.</param>
    /// <returns>Why there is nothing to write to, or null when there is.</returns>
    private string? ResolveTarget(MqttPublishEntry row, out object? target)
    {
        target = null;
        switch (row.Kind)
        {
            case ServedSourceKind.Tag:
            {
                // The Tag kind is taken to always carry a source tag id. A row without one throws
                // here, and the drain logs that as the arrival's failure.
                var tagId = row.SourceTagId!.Value;
                if (communication.ResolveTagById(tagId) is not { } tag)
                {
                    return "the tag the row publishes is not live";
                }
                // When the tag holds no device reference, the device whose tag list contains this
                // id is searched for instead.
                var device = tag.Device
                             ?? communication.Connector.Devices.FirstOrDefault(
                                 candidate => candidate.Tags.Any(existing => existing.Id == tagId));
                if (device is null || !DeviceTagLocator.CanWriteTag(device, tag))
                {
                    return "the tag the row publishes takes no write: it is read only, or its driver writes nothing";
                }
                target = tag;
                return null;
            }

            case ServedSourceKind.Variable:
            {
                if (variables.Variables.FirstOrDefault(
                        variable => variable.Id == row.SourceVariableId) is not { } variable)
                {
                    return "the variable the row publishes no longer exists";
                }
                if (variable.Kind != VariableKind.Memory)
                {
                    return "the variable the row publishes is an expression, computed and never written";
                }
                target = variable;
                return null;
            }

            default:
                // Every kind other than Tag and Variable falls here, and the message names it an
                // alarm.
                return "the row publishes an alarm, which takes no write";
        }
    }

    /// <summary>
    /// Waits for a free write slot, starts the write of one arrived value to a tag or a memory
    /// variable through the funnel, and leaves the outcome to be reported once it completes.
    /// </summary>
    private async Task SubmitAsync(
        object target,
        object value,
        string brokerName,
        Action accepted,
        Action<string> refused,
        CancellationToken stop)
    {
        // A write slot is taken before the write starts. This caps writes in flight at 32, and the
        // drain waits here while all slots are busy.
        await _writes.WaitAsync(stop).ConfigureAwait(false);
        // SubmitAsync does not await the write. The drain moves on at once, and several writes may
        // be in flight together, each reporting on its own.
        Task<LogicWriteOutcome> submission;
        try
        {
            var component = WithMqttPrefix(brokerName);
            submission = target switch
            {
                Tag tag => funnel.WriteTagAsync(tag, value, component, null, LogicWriteKind.Ordinary, stop),
                VariableDefinition variable => funnel.WriteMemoryAsync(variable, value, component, null, LogicWriteKind.Ordinary, stop),
                _ => Task.FromResult(new LogicWriteOutcome(LogicWriteStatus.DeviceRefused))
            };
        }
        catch
        {
            // The slot is given back here only when starting the write throws. Otherwise
            // ReportOutcomeAsync owns the release, and every taken slot is released exactly once.
            _writes.Release();
            throw;
        }
        // The returned task is discarded on purpose. ReportOutcomeAsync catches every exception
        // itself, so nothing goes unobserved.
        _ = ReportOutcomeAsync(submission, accepted, refused);
    }

    /// <summary>
    /// Reports how a started write went and frees its write slot.
    /// </summary>
    private async Task ReportOutcomeAsync(
        Task<LogicWriteOutcome> submission,
        Action accepted,
        Action<string> refused)
    {
        try
        {
            var outcome = await submission.ConfigureAwait(false);
            if (outcome.Status is LogicWriteStatus.Written)
            {
                accepted();
                return;
            }
            // A cancelled outcome is left unreported, the same as a thrown cancellation below.
            // Stopping does not flood the log with failures.
            if (outcome.Status is LogicWriteStatus.Cancelled)
            {
                return;
            }
            // When the outcome gives no reason, the status name alone is logged, for example
            // "Rejected". Otherwise it reads "Rejected: reason".
            refused(string.IsNullOrEmpty(outcome.Reason)
                ? outcome.Status.ToString()
                : $"{outcome.Status}: {outcome.Reason}");
        }
        catch (OperationCanceledException)
        {
            // A cancelled write is not reported.
        }
        catch (Exception ex)
        {
            refused(ex.Message);
        }
        finally
        {
            // The release is in finally, so the slot comes back whether the write is accepted,
            // refused, cancelled or throws.
            _writes.Release();
        }
    }

    internal abstract record BrokerArrival(Guid BrokerId, string BrokerName);

    internal sealed record MqttArrival(Guid BrokerId, string BrokerName, MqttInboundMessage Message)
        : BrokerArrival(BrokerId, BrokerName);

    internal sealed record SparkplugArrival(
        Guid BrokerId,
        string BrokerName,
        string Topic,
        string DeviceId,
        SparkplugInboundMetric Metric,
        bool Retained)
        : BrokerArrival(BrokerId, BrokerName);
}
