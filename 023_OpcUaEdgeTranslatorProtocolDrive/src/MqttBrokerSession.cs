namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// The station's one connection to one broker, shared by every equipment, publisher and edge node on it
/// through their <see cref="MqttBrokerLease"/>s.
///
/// The session connects on <see cref="Start"/> and keeps connecting, with a doubling backoff, until it is
/// closed; each connection subscribes again to everything its holders watch or listen to. What arrives is
/// kept per watched topic (the last message), applied to the watched Sparkplug edge nodes, and handed to
/// the listeners whose filter matches.
/// </summary>
internal sealed class MqttBrokerSession : IAsyncDisposable
{
	private readonly MqttSessionTimings _timings;
	private readonly TimeProvider _time;
	private readonly IMqttClient _client;
	private readonly object _gate = new();
	private readonly CancellationTokenSource _stop = new();

	private readonly ConcurrentDictionary<string, MqttHeldMessage> _messages = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, string> _refusedSubscriptions = new(StringComparer.Ordinal);
	private readonly Dictionary<string, int> _watchedTopics = new(StringComparer.Ordinal);
	private readonly Dictionary<(string Group, string EdgeNode), (SparkplugEdgeNode Node, int Count)> _edgeNodes = new();
	private readonly Dictionary<string, List<Action<MqttInboundMessage>>> _listeners = new(StringComparer.Ordinal);

	private int _leases;
	private Task? _running;
	private TaskCompletionSource _ready = NewSignal();
	private TaskCompletionSource _lost = NewSignal();
	private bool _isReady;
	private DateTime? _connectedSinceUtc;
	private SharedTransportHealthState _state = SharedTransportHealthState.Connecting;
	private string? _diagnostic;
	private string? _certificateRefusal;
	private EquipmentSettingFinding? _refusedSetting;
	private (object Owner, Func<MqttWill> Next)? _willSource;
	private MqttWill? _connectedWill;
	private int _disposed;

	public MqttBrokerSession(MqttSessionSettings settings)
		: this(settings, MqttSessionTimings.Default, TimeProvider.System)
	{
	}

	internal MqttBrokerSession(MqttSessionSettings settings, MqttSessionTimings timings, TimeProvider time)
	{
		Settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_timings = timings ?? throw new ArgumentNullException(nameof(timings));
		_time = time ?? throw new ArgumentNullException(nameof(time));
		_client = new MqttClientFactory().CreateMqttClient();
		_client.ApplicationMessageReceivedAsync += OnMessageAsync;
		_client.DisconnectedAsync += OnDisconnectedAsync;
	}

	/// <summary>The settings the session connects with; a change of them is a new session.</summary>
	public MqttSessionSettings Settings { get; }

	public Guid BrokerId => Settings.BrokerId;

	/// <summary>How many leases hold the session now.</summary>
	public int LeaseCount => Volatile.Read(ref _leases);

	/// <summary>The session's clock, in UTC.</summary>
	public DateTime UtcNow => _time.GetUtcNow().UtcDateTime;

	/// <summary>Whether the broker connection is up.</summary>
	public bool IsConnected => _client.IsConnected;

	/// <summary>Whether the connection is up and carries again every subscription its holders asked for.</summary>
	public bool IsReady
	{
		get
		{
			lock (_gate) return _isReady && _client.IsConnected;
		}
	}

	/// <summary>When the connection now up was made; null while there is none.</summary>
	public DateTime? ConnectedSinceUtc
	{
		get
		{
			lock (_gate) return _connectedSinceUtc;
		}
	}

	/// <summary>The will the connection now up carries; null while there is none.</summary>
	public MqttWill? ConnectedWill
	{
		get
		{
			lock (_gate) return _client.IsConnected ? _connectedWill : null;
		}
	}

	/// <summary>The broker setting the last connect was refused over, or null.</summary>
	public EquipmentSettingFinding? RefusedSetting
	{
		get
		{
			lock (_gate) return _refusedSetting;
		}
	}

	public SharedTransportHealthSnapshot Health
	{
		get
		{
			lock (_gate)
			{
				return new SharedTransportHealthSnapshot(BrokerId, Settings.Authority,
					_isReady && _client.IsConnected ? SharedTransportHealthState.Online : _state, _diagnostic!);
			}
		}
	}

	internal void AddLease() => Interlocked.Increment(ref _leases);

	/// <summary>Gives one lease back; the count left.</summary>
	internal int RemoveLease() => Interlocked.Decrement(ref _leases);

	/// <summary>Starts connecting once <paramref name="previousClose"/> (the close of the session this one
	/// replaces) has ended, so two connections with one client id never overlap.</summary>
	public void Start(Task? previousClose)
	{
		lock (_gate)
		{
			_running ??= Task.Run(() => RunAsync(previousClose));
		}
	}

	/// <summary>Whether the session becomes ready within <paramref name="timeout"/>.</summary>
	public async Task<bool> WaitUntilConnectedAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		Task ready;
		lock (_gate)
		{
			if (_isReady && _client.IsConnected) return true;
			ready = _ready.Task;
		}

		try
		{
			await ready.WaitAsync(timeout, _time, cancellationToken).ConfigureAwait(false);
			return true;
		}
		catch (TimeoutException)
		{
			return false;
		}
	}

	/// <summary>Watches plain topics (each holder counted) and a Sparkplug edge node, subscribing to what was
	/// not watched yet when the connection is up.</summary>
	public async Task WatchAsync(IReadOnlyList<string> plainTopics, (string Group, string EdgeNode)? edgeNode,
		CancellationToken cancellationToken)
	{
		var added = new List<string>();
		SparkplugEdgeNode? newNode = null;
		lock (_gate)
		{
			foreach (var topic in plainTopics.Distinct(StringComparer.Ordinal))
			{
				var count = _watchedTopics.GetValueOrDefault(topic);
				_watchedTopics[topic] = count + 1;
				if (count == 0) added.Add(topic);
			}

			if (edgeNode is { } key)
			{
				if (_edgeNodes.TryGetValue(key, out var held))
				{
					_edgeNodes[key] = (held.Node, held.Count + 1);
				}
				else
				{
					newNode = new SparkplugEdgeNode(key.Group, key.EdgeNode);
					_edgeNodes[key] = (newNode, 1);
					added.Add(MqttTopic.SparkplugEdgeNodeFilter(key.Group, key.EdgeNode));
				}
			}
		}

		if (added.Count > 0 && _client.IsConnected)
		{
			await SubscribeAsync(added, cancellationToken).ConfigureAwait(false);
			// An edge node first watched on an open connection is asked to announce itself, since its
			// last birth went out before the subscription.
			if (newNode is not null) await RequestRebirthAsync(newNode, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>Retracts one holder's watch; a topic or node no holder watches any more is unsubscribed.</summary>
	public void Unwatch(IReadOnlyList<string> plainTopics, (string Group, string EdgeNode)? edgeNode)
	{
		var removed = new List<string>();
		lock (_gate)
		{
			foreach (var topic in plainTopics.Distinct(StringComparer.Ordinal))
			{
				if (!_watchedTopics.TryGetValue(topic, out var count)) continue;
				if (count > 1)
				{
					_watchedTopics[topic] = count - 1;
					continue;
				}

				_watchedTopics.Remove(topic);
				_messages.TryRemove(topic, out _);
				if (!_listeners.ContainsKey(topic)) removed.Add(topic);
			}

			if (edgeNode is { } key && _edgeNodes.TryGetValue(key, out var held))
			{
				if (held.Count > 1)
				{
					_edgeNodes[key] = (held.Node, held.Count - 1);
				}
				else
				{
					_edgeNodes.Remove(key);
					removed.Add(MqttTopic.SparkplugEdgeNodeFilter(key.Group, key.EdgeNode));
				}
			}
		}

		Unsubscribe(removed);
	}

	/// <summary>The watched edge node of a group, or null when none watches it.</summary>
	public SparkplugEdgeNode? EdgeNode(string group, string edgeNode)
	{
		lock (_gate) return _edgeNodes.TryGetValue((group, edgeNode), out var held) ? held.Node : null;
	}

	/// <summary>The last message that arrived on a watched topic, or null.</summary>
	public MqttHeldMessage? LastMessage(string topic) => _messages.TryGetValue(topic, out var message) ? message : null;

	/// <summary>Why the broker refused the subscription to a topic, or null when it did not.</summary>
	public string? RefusedSubscription(string topic) => _refusedSubscriptions.TryGetValue(topic, out var refusal) ? refusal : null;

	/// <summary>Adds a listener to the filters in <paramref name="added"/> and takes it off those in
	/// <paramref name="removed"/>, subscribing and unsubscribing the filters that change hands.</summary>
	public async Task ListenAsync(IReadOnlyCollection<string> added, IReadOnlyCollection<string> removed,
		Action<MqttInboundMessage> dispatch, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(dispatch);
		var subscribe = new List<string>();
		lock (_gate)
		{
			foreach (var filter in added)
			{
				if (!_listeners.TryGetValue(filter, out var list))
				{
					_listeners[filter] = list = [];
					if (!_watchedTopics.ContainsKey(filter)) subscribe.Add(filter);
				}

				if (!list.Contains(dispatch)) list.Add(dispatch);
			}
		}

		Unlisten(removed, dispatch);
		if (subscribe.Count > 0 && _client.IsConnected)
			await SubscribeAsync(subscribe, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Takes a listener off filters; a filter nobody listens to or watches any more is unsubscribed.</summary>
	public void Unlisten(IEnumerable<string> filters, Action<MqttInboundMessage> dispatch)
	{
		var removed = new List<string>();
		lock (_gate)
		{
			foreach (var filter in filters)
			{
				if (!_listeners.TryGetValue(filter, out var list) || !list.Remove(dispatch) || list.Count > 0) continue;
				_listeners.Remove(filter);
				if (!_watchedTopics.ContainsKey(filter)) removed.Add(filter);
			}
		}

		Unsubscribe(removed);
	}

	/// <summary>Makes <paramref name="owner"/>'s will the one every connection from now on carries; the
	/// connection now up, made without it, is made again.</summary>
	public void UseWill(object owner, Func<MqttWill> nextWill)
	{
		ArgumentNullException.ThrowIfNull(owner);
		ArgumentNullException.ThrowIfNull(nextWill);
		lock (_gate)
		{
			_willSource = (owner, nextWill);
		}

		Reconnect();
	}

	/// <summary>Drops <paramref name="owner"/>'s will; a connection carrying it is closed cleanly (so the
	/// broker discards it) and made again without it.</summary>
	public void ClearWill(object owner)
	{
		bool carried;
		lock (_gate)
		{
			if (_willSource is { } source && ReferenceEquals(source.Owner, owner)) _willSource = null;
			carried = _connectedWill is { } will && ReferenceEquals(will.Owner, owner);
		}

		if (carried) Reconnect();
	}

	/// <summary>Publishes a tag's value; a session that is down, or a broker that refuses it, is the refusal.</summary>
	public async Task<MqttPublishOutcome> PublishValueAsync(string topic, byte[] payload,
		MqttQualityOfServiceLevel quality, CancellationToken cancellationToken)
	{
		var receipt = await PublishAsync(topic, payload, quality, false, cancellationToken).ConfigureAwait(false);
		return receipt.Status switch
		{
			MqttPublishReceiptStatus.Delivered or MqttPublishReceiptStatus.Downgraded => MqttPublishOutcome.Accepted,
			MqttPublishReceiptStatus.SkippedDisconnected => MqttPublishOutcome.Refused(receipt.Cause!, WriteRefusal.For(WriteRefusalReason.NotConnected)),
			_ => MqttPublishOutcome.Refused(receipt.Cause!, WriteRefusal.For(WriteRefusalReason.AccessRefused)),
		};
	}

	/// <summary>Publishes a retained message with at-least-once delivery.</summary>
	public Task<MqttPublishReceipt> PublishRetainedAsync(string topic, ReadOnlyMemory<byte> payload,
		CancellationToken cancellationToken) =>
		PublishAsync(topic, payload.ToArray(), MqttQualityOfServiceLevel.AtLeastOnce, true, cancellationToken);

	/// <summary>Publishes one message; nothing is sent while the session is down.</summary>
	public async Task<MqttPublishReceipt> PublishAsync(string topic, byte[] payload,
		MqttQualityOfServiceLevel quality, bool retain, CancellationToken cancellationToken)
	{
		if (!_client.IsConnected)
		{
			return new MqttPublishReceipt(MqttPublishReceiptStatus.SkippedDisconnected,
				$"The station is not connected to the broker at {Settings.Authority}, so nothing was published.");
		}

		var message = new MqttApplicationMessageBuilder()
			.WithTopic(topic)
			.WithPayload(payload)
			.WithQualityOfServiceLevel(quality)
			.WithRetainFlag(retain)
			.Build();
		try
		{
			var result = await _client.PublishAsync(message, cancellationToken).ConfigureAwait(false);
			return result.IsSuccess
				? MqttPublishReceipt.Delivered
				: new MqttPublishReceipt(MqttPublishReceiptStatus.Refused,
					$"The broker at {Settings.Authority} refused the message on '{topic}' ({result.ReasonCode}).");
		}
		catch (Exception failure) when (failure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
		{
			return new MqttPublishReceipt(MqttPublishReceiptStatus.SkippedDisconnected,
				MqttFailureText.Of(failure, Settings.Authority, Settings.UseTls));
		}
	}

	/// <summary>Stops connecting and closes the connection cleanly; the broker then discards its will.</summary>
	public async Task CloseAsync()
	{
		_stop.Cancel();
		Task? running;
		lock (_gate) running = _running;
		if (running is not null)
		{
			// A connect cut short by the stop ends in whatever the client makes of it (a cancellation, a closed channel).
			try { await running.ConfigureAwait(false); }
			catch (Exception) when (_stop.IsCancellationRequested) { }
		}

		await DisconnectCleanlyAsync().ConfigureAwait(false);
	}

	public async ValueTask DisposeAsync()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		await CloseAsync().ConfigureAwait(false);
		_client.Dispose();
	}

	private async Task RunAsync(Task? previousClose)
	{
		if (previousClose is not null)
		{
			try { await previousClose.ConfigureAwait(false); }
			catch (Exception) { }
		}

		var delay = _timings.FirstRetryDelay;
		var protocol = MqttProtocolVersion.V500;
		var token = _stop.Token;
		while (!token.IsCancellationRequested)
		{
			MqttWill? will;
			lock (_gate)
			{
				will = _willSource?.Next();
				_state = SharedTransportHealthState.Connecting;
				_certificateRefusal = null;
			}

			if (await TryConnectAsync(protocol, will, token).ConfigureAwait(false) is { } refused)
			{
				will?.NotSent?.Invoke();
				// A broker that speaks only MQTT 3.1.1 is asked again in its own version at once.
				if (refused == MqttClientConnectResultCode.UnsupportedProtocolVersion && protocol == MqttProtocolVersion.V500)
				{
					protocol = MqttProtocolVersion.V311;
					continue;
				}

				try { await Task.Delay(delay, _time, token).ConfigureAwait(false); }
				catch (OperationCanceledException) { return; }
				delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, _timings.LongestRetryDelay.Ticks));
				continue;
			}

			delay = _timings.FirstRetryDelay;
			Task lost;
			lock (_gate) lost = _lost.Task;
			try { await lost.WaitAsync(token).ConfigureAwait(false); }
			catch (OperationCanceledException) { return; }
		}
	}

	/// <summary>One connect and the subscriptions after it; null when the session is up, else the broker's
	/// answer (<see cref="MqttClientConnectResultCode.UnspecifiedError"/> for a connection that failed).</summary>
	private async Task<MqttClientConnectResultCode?> TryConnectAsync(MqttProtocolVersion protocol, MqttWill? will,
		CancellationToken token)
	{
		var options = MqttClientOptionsFactory.Build(Settings, Settings.ClientId, protocol,
			_timings.CommunicationTimeout, refusal => { lock (_gate) _certificateRefusal = refusal; }, will);
		try
		{
			lock (_gate) _lost = NewSignal();
			var result = await _client.ConnectAsync(options, token).ConfigureAwait(false);
			if (result.ResultCode != MqttClientConnectResultCode.Success)
				return Refuse(result.ResultCode);
		}
		catch (Exception failure) when (!token.IsCancellationRequested)
		{
			lock (_gate)
			{
				_state = SharedTransportHealthState.Faulted;
				_diagnostic = _certificateRefusal ?? MqttFailureText.Of(failure, Settings.Authority, Settings.UseTls);
			}

			return MqttClientConnectResultCode.UnspecifiedError;
		}

		lock (_gate)
		{
			_connectedSinceUtc = UtcNow;
			_connectedWill = will;
			_refusedSetting = null;
		}

		List<string> filters;
		SparkplugEdgeNode[] nodes;
		lock (_gate)
		{
			filters = [.. _watchedTopics.Keys, .. _listeners.Keys.Where(filter => !_watchedTopics.ContainsKey(filter)),
				.. _edgeNodes.Keys.Select(key => MqttTopic.SparkplugEdgeNodeFilter(key.Group, key.EdgeNode))];
			nodes = [.. _edgeNodes.Values.Select(held => held.Node)];
		}

		try
		{
			if (filters.Count > 0) await SubscribeAsync(filters, token).ConfigureAwait(false);
			// Every edge node is asked to announce itself again, since its birth may have gone out while the
			// station was away.
			foreach (var node in nodes) await RequestRebirthAsync(node, token).ConfigureAwait(false);
		}
		catch (Exception failure) when (!token.IsCancellationRequested)
		{
			lock (_gate) _diagnostic = MqttFailureText.Of(failure, Settings.Authority, Settings.UseTls);
			await DisconnectCleanlyAsync().ConfigureAwait(false);
			return MqttClientConnectResultCode.UnspecifiedError;
		}

		TaskCompletionSource ready;
		lock (_gate)
		{
			_isReady = true;
			_state = SharedTransportHealthState.Online;
			_diagnostic = null;
			ready = _ready;
		}

		ready.TrySetResult();
		AppLog.For(LogSource.Connector, "MQTT").Information("Connected to the broker at {Broker}", Settings.Authority);
		// A will given while this connect was under way found no connection to make again: this one is.
		bool withoutWill;
		lock (_gate) withoutWill = _willSource is { } source && !ReferenceEquals(will?.Owner, source.Owner);
		if (withoutWill) Reconnect();
		return null;

		MqttClientConnectResultCode Refuse(MqttClientConnectResultCode code)
		{
			lock (_gate)
			{
				_state = SharedTransportHealthState.Faulted;
				_diagnostic = MqttFailureText.Refused(code, Settings.Authority, Settings.Username is not null);
				_refusedSetting = code switch
				{
					MqttClientConnectResultCode.BadUserNameOrPassword or MqttClientConnectResultCode.NotAuthorized =>
						new EquipmentSettingFinding(DriverKind.Mqtt, "Username", []) { Facts = [_diagnostic] },
					MqttClientConnectResultCode.ClientIdentifierNotValid =>
						new EquipmentSettingFinding(DriverKind.Mqtt, "ClientId", []) { Facts = [_diagnostic] },
					_ => null,
				};
			}

			return code;
		}
	}

	private async Task SubscribeAsync(IReadOnlyList<string> filters, CancellationToken cancellationToken)
	{
		var builder = new MqttClientSubscribeOptionsBuilder();
		foreach (var filter in filters)
			builder = builder.WithTopicFilter(filter, MqttQualityOfServiceLevel.AtLeastOnce);

		var result = await _client.SubscribeAsync(builder.Build(), cancellationToken).ConfigureAwait(false);
		foreach (var item in result.Items)
		{
			var filter = item.TopicFilter.Topic;
			if (item.ResultCode is MqttClientSubscribeResultCode.GrantedQoS0 or MqttClientSubscribeResultCode.GrantedQoS1
				or MqttClientSubscribeResultCode.GrantedQoS2)
				_refusedSubscriptions.TryRemove(filter, out _);
			else
				_refusedSubscriptions[filter] = item.ResultCode.ToString();
		}
	}

	private void Unsubscribe(IReadOnlyList<string> filters)
	{
		if (filters.Count == 0 || !_client.IsConnected) return;
		var builder = new MqttClientUnsubscribeOptionsBuilder();
		foreach (var filter in filters)
		{
			builder = builder.WithTopicFilter(filter);
			_refusedSubscriptions.TryRemove(filter, out _);
		}

		// Not awaited: a holder letting go does not wait on the broker.
		_ = _client.UnsubscribeAsync(builder.Build(), CancellationToken.None).ContinueWith(
			static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
	}

	/// <summary>Asks an edge node for its birth again (NCMD "Node Control/Rebirth"), at most once per rebirth
	/// interval.</summary>
	private async Task RequestRebirthAsync(SparkplugEdgeNode node, CancellationToken cancellationToken)
	{
		if (!node.TryClaimRebirth(UtcNow, _timings.RebirthInterval)) return;
		var timestamp = SparkplugValues.ToMilliseconds(UtcNow);
		var rebirth = SparkplugValues.ForWrite("Node Control/Rebirth", SparkplugDataType.Boolean, true, timestamp);
		await PublishAsync(MqttTopic.Sparkplug(node.GroupId, "NCMD", node.EdgeNodeId),
			SparkplugPayloadCodec.Encode(timestamp, [rebirth]), MqttQualityOfServiceLevel.AtMostOnce, false,
			cancellationToken).ConfigureAwait(false);
	}

	private async Task OnMessageAsync(MqttApplicationMessageReceivedEventArgs received)
	{
		var message = received.ApplicationMessage;
		var topic = message.Topic;
		var payload = message.Payload.ToArray();
		var arrived = UtcNow;

		bool watched;
		SparkplugEdgeNode? node = null;
		Action<MqttInboundMessage>[] listeners;
		lock (_gate)
		{
			watched = _watchedTopics.ContainsKey(topic);
			if (SparkplugTopicName.TryParse(topic, out var name)
				&& _edgeNodes.TryGetValue((name.GroupId, name.EdgeNodeId), out var held))
				node = held.Node;
			listeners = [.. _listeners.Where(entry => MqttTopic.Matches(entry.Key, topic)).SelectMany(entry => entry.Value).Distinct()];
		}

		if (watched)
			_messages[topic] = new MqttHeldMessage(payload, arrived, message.Retain);

		if (node is not null && SparkplugTopicName.TryParse(topic, out var sparkplug))
		{
			try
			{
				if (node.Accept(sparkplug, SparkplugPayloadCodec.Decode(payload), arrived))
					await RequestRebirthAsync(node, CancellationToken.None).ConfigureAwait(false);
			}
			catch (InvalidProtocolBufferException)
			{
				// Not a Sparkplug B payload: the node's state stays as it was.
			}
		}

		foreach (var listener in listeners)
			listener(new MqttInboundMessage(topic, payload, message.Retain, arrived));
	}

	private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs disconnected)
	{
		TaskCompletionSource lost;
		lock (_gate)
		{
			var wasUp = _isReady;
			_isReady = false;
			_connectedSinceUtc = null;
			_connectedWill = null;
			if (_ready.Task.IsCompleted) _ready = NewSignal();
			lost = _lost;
			if (wasUp && !_stop.IsCancellationRequested)
			{
				_state = SharedTransportHealthState.Faulted;
				_diagnostic = MqttFailureText.Lost(disconnected, Settings.Authority);
			}
		}

		lost.TrySetResult();
		return Task.CompletedTask;
	}

	/// <summary>Closes the connection now up so that the run loop connects again (with the will now wanted).</summary>
	private void Reconnect()
	{
		if (!_client.IsConnected) return;
		_ = DisconnectCleanlyAsync();
	}

	private async Task DisconnectCleanlyAsync()
	{
		MqttWill? will;
		lock (_gate) will = _connectedWill;
		if (!_client.IsConnected) return;
		try
		{
			await _client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder()
				.WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection).Build(), CancellationToken.None)
				.ConfigureAwait(false);
			// A clean close makes the broker discard the will, so it was never sent.
			will?.NotSent?.Invoke();
		}
		catch (Exception)
		{
			// A connection that broke while closing is closed all the same.
		}
	}

	private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
