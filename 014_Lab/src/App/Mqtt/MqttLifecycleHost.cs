/*
 * Keeps MQTT publication running on a one-second loop that the lifecycle methods start and stop.
 * Each pass rereads the broker list in a fresh service scope and groups the usable publication
 * rows by broker. It then drops links whose broker, rows or connection settings no longer fit, and
 * opens missing ones: a Sparkplug session for Sparkplug brokers, a plain publishing lease
 * otherwise. Plain links publish a row only when its message changed, and they subscribe to the
 * rows' write topics, passing inbound messages to the write service. Only the loop touches the
 * links dictionary, and Stop touches it only after the loop has ended.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace App.Mqtt;

/// <summary>
/// Runs the station's MQTT publication: once a second it publishes every publication row on its
/// broker — retained JSON messages on a plain broker, the Sparkplug B node and device metrics on a
/// Sparkplug broker — and hands what brokers send on the write topics to the write service.
/// </summary>
internal sealed class MqttLifecycleHost : IRuntimeMqttPublicationLifecycle, IAsyncDisposable
{
    /// <summary>
    /// Interval between publication passes; the first pass runs at once.
    /// </summary>
    private static readonly TimeSpan Pass = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Passed to every Sparkplug session this host opens.
    /// </summary>
    private static readonly TimeSpan SparkplugRetryDelay = TimeSpan.FromSeconds(5);

    private readonly MqttPublicationService _publication;
    private readonly IMqttPublishSource _transports;
    private readonly ICommunicationService _communication;
    private readonly ILogicVariableRegistry _variables;
    private readonly ILogicAlarmRegistry _alarms;
    private readonly ILogicFolderRegistry _folders;
    private readonly MqttPublicationLogger _journal;
    private readonly MqttWriteService _writer;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _cancellation and _loop together; a non-null _loop means the loop is running.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by broker id: one held link per enabled broker that has rows.
    /// </summary>
    private readonly Dictionary<Guid, BrokerLink> _links = [];
    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    public MqttLifecycleHost(
        MqttPublicationService publication,
        IMqttPublishSource transports,
        ICommunicationService communication,
        ILogicVariableRegistry variables,
        ILogicAlarmRegistry alarms,
        ILogicFolderRegistry folders,
        MqttPublicationLogger journal,
        MqttWriteService writer,
        IServiceScopeFactory scopes)
    {
        _publication = publication;
        _transports = transports;
        _communication = communication;
        _variables = variables;
        _alarms = alarms;
        _folders = folders;
        _journal = journal;
        _writer = writer;
        _scopes = scopes;
        // System clock, used for message timestamps and by the Sparkplug sessions.
        _time = TimeProvider.System;
    }

    /// <summary>Whether the publication loop runs.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_gate) return _loop is not null;
        }
    }

    /// <inheritdoc />
    public async Task StartRuntimeAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning) return;
        // Loading awaits, so it happens outside the lock. The lock below then checks _loop again
        // in case another start got there first.
        if (!_publication.IsLoaded)
            await _publication.LoadAsync(cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            if (_loop is not null) return;
            // The writer starts before the loop, so messages arriving on the first pass's
            // subscriptions already have a running writer.
            _writer.Start();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            // The loop is launched with no start token, so it always begins, and it ends only
            // through the token it watches.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
    }

    /// <inheritdoc />
    public async Task StopRuntimeAsync(CancellationToken cancellationToken = default)
    {
        Task? loop;
        CancellationTokenSource? cancellation;
        // Both fields are taken and cleared under the lock, so a second or concurrent stop finds
        // nothing and returns.
        lock (_gate)
        {
            loop = _loop;
            cancellation = _cancellation;
            _loop = null;
            _cancellation = null;
        }

        if (loop is null) return;
        cancellation!.Cancel();
        try
        {
            // A cancelled loop ends with OperationCanceledException, thrown during a pass or while
            // waiting for a tick; that ending is expected and swallowed.
            await loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cancellation.Dispose();
        }

        // Links are released only after the loop has finished, so no pass can still be using them;
        // the writer stops last.
        foreach (var link in _links.Values)
            await link.DisposeAsync().ConfigureAwait(false);
        _links.Clear();
        await _writer.StopAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() => await StopRuntimeAsync().ConfigureAwait(false);

    private async Task RunAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(Pass);
        // The do-while runs the first pass at once instead of after the first tick.
        do
        {
            try
            {
                await PublishPassAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector, "MQTT publication").Warning(exception, "MQTT publication pass failed.");
            }
        }
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
    }

    /// <summary>One pass over every broker that has publication rows.</summary>
    private async Task PublishPassAsync(CancellationToken token)
    {
        // With no transport, the whole pass is skipped and tried again on the next tick.
        var transport = _transports.Current;
        if (transport is null) return;

        IReadOnlyList<MqttBroker> brokers;
        IStationBrokerService? stationBroker;
        // Brokers are reread on every pass, so configuration edits take effect within a second.
        // The scope is disposed before any publishing starts.
        using (var scope = _scopes.CreateScope())
        {
            brokers = await MqttBroker.LoadAllAsync(scope.ServiceProvider.GetRequiredService<IConfigRepository>(), token).ConfigureAwait(false);
            stationBroker = scope.ServiceProvider.GetService<IStationBrokerService>();
        }

        // This station's broker entry points at the port its broker uses in this launch, a declared one too, as its devices do.
        if (stationBroker is not null && brokers.FirstOrDefault(broker => broker.Id == StationBroker.ThisStationEntryId) is { } thisStation)
            thisStation.Port = stationBroker.Configuration.Port;

        // Rows with no source or an empty topic are left out, so a broker with only such rows
        // counts as having none.
        var rowsByBroker = _publication.Entries.Where(entry => entry.HasSource && entry.Topic.Length > 0)
            .GroupBy(entry => entry.BrokerId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<MqttPublishEntry>)group.ToList());

        // Links whose broker left, was disabled, lost its rows or changed its address (publish format and Sparkplug group
        // included) or its account are let go.
        foreach (var (brokerId, link) in _links.ToList())
        {
            var broker = brokers.FirstOrDefault(candidate => candidate.Id == brokerId);
            // AddressOf builds the address string from the broker's connection settings, so a
            // change that alters it closes this link and a new one opens below on the same pass.
            if (broker is null || !broker.Enabled || !rowsByBroker.ContainsKey(brokerId) || link.Address != AddressOf(broker)
                || link.Credentials != CredentialsOf(broker))
            {
                await link.DisposeAsync().ConfigureAwait(false);
                _links.Remove(brokerId);
            }
        }

        foreach (var broker in brokers.Where(broker => broker.Enabled))
        {
            if (!rowsByBroker.TryGetValue(broker.Id, out var rows)) continue;
            // Links open lazily, on the first pass that finds the broker enabled with rows.
            if (!_links.TryGetValue(broker.Id, out var link))
            {
                link = OpenLink(transport, broker);
                _links[broker.Id] = link;
            }

            if (link.Sparkplug is { } session)
            {
                // The name is not part of the address, so it is refreshed every pass and a rename
                // does not reopen the link.
                session.BrokerName = broker.Name;
                await session.RunSessionAsync(rows, token).ConfigureAwait(false);
            }
            else
                await PublishPlainAsync(broker, link, rows, token).ConfigureAwait(false);
        }
    }

    private BrokerLink OpenLink(IMqttPublishTransport transport, MqttBroker broker)
    {
        var address = AddressOf(broker);
        var credentials = CredentialsOf(broker);
        if (broker.PublishFormat == MqttPublishFormat.SparkplugB)
        {
            // The transport is held as a Sparkplug edge node in the broker's group, under the
            // publication's edge node id, and the session takes that lease.
            var lease = transport.HoldAsSparkplugEdgeNode(address, credentials, broker.SparkplugGroupId, _publication.EdgeNodeId);
            var session = new SparkplugNodeSession(lease, broker.Id, broker.Name, _communication, _variables, _alarms, _folders,
                _journal, _writer, _time, SparkplugRetryDelay);
            return new BrokerLink(address, credentials, null, session);
        }

        // A plain link holds a publishing lease and no session; every link carries exactly one of
        // the two.
        return new BrokerLink(address, credentials, transport.HoldForPublishing(address, credentials), null);
    }

    /// <summary>
    /// The mode follows the publish format, so switching a broker between plain and Sparkplug B
    /// changes the address and forces a new link.
    /// </summary>
    private string AddressOf(MqttBroker broker) =>
        MqttEndpoint.Create(broker.Id, broker.Host, broker.Port, broker.UseTls, broker.ClientId, broker.KeepAliveSeconds,
            broker.PublishFormat == MqttPublishFormat.SparkplugB ? MqttDeviceMode.SparkplugB : MqttDeviceMode.Plain,
            broker.SparkplugGroupId, _publication.EdgeNodeId).ToString();

    /// <summary>
    /// Credentials exist only when a username or password is set, and a missing half becomes empty.
    /// For example, user "op" with no password gives "op" and an empty password.
    /// </summary>
    private static AssetCredentials? CredentialsOf(MqttBroker broker) =>
        string.IsNullOrEmpty(broker.Username) && string.IsNullOrEmpty(broker.Password)
            ? null
            : new AssetCredentials(broker.Username ?? string.Empty, broker.Password ?? string.Empty, string.Empty, null);

    /// <summary>Publishes each row whose message changed since it was last delivered, retained.</summary>
    private async Task PublishPlainAsync(MqttBroker broker, BrokerLink link, IReadOnlyList<MqttPublishEntry> rows, CancellationToken token)
    {
        var lease = link.Plain!;
        // A disconnected lease skips this broker for the whole pass. Nothing is marked sent, so
        // every row is tried again later.
        if (!lease.IsConnected) return;

        var writeTopics = MqttWriteService.IndexByWriteTopic(rows);
        // The subscription is identified by the write topics sorted and joined with newlines:
        // topics b and a give "a\nb". ListenAsync runs again only when that set changes.
        var topicKey = string.Join('\n', writeTopics.Keys.Order(StringComparer.Ordinal));
        if (!string.Equals(topicKey, link.ListeningTo, StringComparison.Ordinal))
        {
            await lease.ListenAsync(writeTopics.Keys.ToArray(),
                message => _writer.EnqueueMqttMessage(broker.Id, broker.Name, message), token).ConfigureAwait(false);
            link.ListeningTo = topicKey;
        }

        var now = _time.GetUtcNow();
        foreach (var row in rows)
        {
            // The value text last delivered for this row is passed back in; only tag rows use it.
            var message = MessageOf(row, now, link.Held.GetValueOrDefault(row.Id));
            if (message is null) continue;
            // A row whose change key equals the last delivered one is skipped, so an unchanged
            // retained message is not resent every second.
            if (link.Sent.TryGetValue(row.Id, out var sent) && sent == message.ChangeKey) continue;

            var receipt = await lease.PublishRetainedAsync(row.Topic, message.Payload, token).ConfigureAwait(false);
            if (receipt.Status == MqttPublishReceiptStatus.Delivered)
            {
                // Recovery is logged once, on the first delivery after a failure.
                if (link.Failing) _journal.LogPublishRecovered(broker.Name);
                link.Failing = false;
                link.Sent[row.Id] = message.ChangeKey;
                // The delivered value text is kept and passed back when this row's next message is
                // built.
                if (MessageBuilder.ExtractValueText(message) is { } held) link.Held[row.Id] = held;
            }
            else
            {
                // Sent is left unchanged, so the row is published again on the next pass; every
                // failure is logged.
                link.Failing = true;
                _journal.LogPublishFailures(broker.Name, row.Topic, receipt.Cause ?? receipt.Status.ToString());
            }
        }
    }

    /// <summary>The message a row publishes now; null when its source is gone.</summary>
    private MqttPublishMessage? MessageOf(MqttPublishEntry row, DateTimeOffset now, string? heldValue)
    {
        // Sources are tried in the order tag, variable, alarm, and the first id the row sets
        // decides. A missing source gives null, and the caller skips that row.
        if (row.SourceTagId is { } tagId)
            return _communication.ResolveTagById(tagId) is { } tag ? MessageBuilder.FromTagSnapshot(tag.Snapshot(), now, heldValue) : null;
        if (row.SourceVariableId is { } variableId)
            return _variables.Variables.FirstOrDefault(variable => variable.Id == variableId) is { } variable
                ? MessageBuilder.FromVariableSnapshot(variable.Snapshot(), now)
                : null;
        if (row.SourceAlarmId is { } alarmId)
            return _alarms.ResolveAlarmById(alarmId) is { } alarm ? MessageBuilder.FromAlarm(alarm, now) : null;
        return null;
    }

    /// <summary>One broker's held session and what was last delivered there.</summary>
    private sealed class BrokerLink(string address, AssetCredentials? credentials, IMqttPublishLease? plain, SparkplugNodeSession? sparkplug) : IAsyncDisposable
    {
        public string Address { get; } = address;
        public AssetCredentials? Credentials { get; } = credentials;
        public IMqttPublishLease? Plain { get; } = plain;
        public SparkplugNodeSession? Sparkplug { get; } = sparkplug;
        /// <summary>
        /// Row id mapped to the change key of its last delivered message.
        /// </summary>
        public Dictionary<Guid, string> Sent { get; } = [];
        /// <summary>
        /// Row id mapped to the value text of its last delivered message.
        /// </summary>
        public Dictionary<Guid, string> Held { get; } = [];
        /// <summary>
        /// The newline-joined write topics this lease listens on; null before the first
        /// subscription.
        /// </summary>
        public string? ListeningTo { get; set; }
        public bool Failing { get; set; }

        public async ValueTask DisposeAsync()
        {
            // A Sparkplug link releases only its session's lease; the session object itself is not
            // disposed here.
            Plain?.Dispose();
            if (Sparkplug is not null)
                await Sparkplug.Lease.DisposeAsync().ConfigureAwait(false);
        }
    }
}
