namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Serilog;

/// <summary>
/// One MQTT device: a plain topic, a Sparkplug edge node, or a Sparkplug device,
/// decided by the endpoint.
///
/// It holds a lease on its broker's <see cref="MqttBrokerSession"/>, never a
/// connection of its own. Every equipment on a broker shares one connection,
/// so starting one is the lease and ending one is giving it back; the channel
/// closes only with its last user.
///
/// Two readings reach it from that one session: a topic's last payload, or a
/// Sparkplug metric named in the birth certificate of the station's own edge
/// node or device.
/// </summary>
internal sealed class MqttDeviceAsset(
	MqttBrokerLease lease,
	MqttEndpoint endpoint,
	IReadOnlyList<string> plainTopics)
	: IAsyncAsset, IAssetReadDiagnostics, ISelfRecoveringAsset
{
	private readonly MqttBrokerLease _lease = lease ?? throw new ArgumentNullException(nameof(lease));
	private readonly MqttEndpoint _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
	/// <summary>
	/// A Sparkplug device reads through its edge node, so any plain topics passed in are ignored
	/// and never subscribed.
	/// </summary>
	private readonly IReadOnlyList<string> _plainTopics = endpoint.IsSparkplug
		? Array.Empty<string>()
		: plainTopics ?? Array.Empty<string>();
	private readonly (string Group, string EdgeNode)? _edgeNodeKey = endpoint.IsSparkplug
		? (endpoint.GroupId, endpoint.EdgeNodeId)
		: null;
	/// <summary>
	/// Taken from the session clock at construction, so the silence limit can count from the moment
	/// this device began listening.
	/// </summary>
	private readonly DateTime _watchingSinceUtc = lease.Session.UtcNow;

	private SparkplugEdgeNode? _edgeNode;
	private int _watching;
	private int _released;

	/// <summary>
	/// The failures an MQTT read has refused about a tag address, so
	/// the first occurrence is logged once and repeats are counted; later
	/// passes that repeat the same problem return the stored explanation.
	/// </summary>
	private readonly RefusedTagAddressLog _refusedAddresses = new("MQTT");

	/// <summary>What each missing value is missing, keyed by the tag's name.</summary>
	private readonly ConcurrentDictionary<string, AssetReadRefusal> _missing = new(StringComparer.Ordinal);

	private MqttBrokerSession Session => _lease.Session;

	/// <summary>
	/// A device is disconnected once released, when the shared session is down, or when its
	/// Sparkplug node or device has announced its death.
	/// </summary>
	public bool IsConnected => Volatile.Read(ref _released) == 0
		&& Session.IsConnected
		&& !(_edgeNode?.IsDead(_endpoint.DeviceId) ?? false);

	/// <summary>Attaches this device to its broker session and holds the stream open until cancelled.</summary>
	public Task WatchAsync(CancellationToken cancellationToken)
	{
		// Only the first call attaches a watch; a repeat returns a completed task, so the session
		// never counts the same device twice.
		if (Interlocked.Exchange(ref _watching, 1) != 0)
		{
			return Task.CompletedTask;
		}

		var watch = Session.WatchAsync(_plainTopics, _edgeNodeKey, cancellationToken);

		// A Sparkplug device reads through the edge node the session holds for it.
		_edgeNode = _edgeNodeKey is { } key ? Session.EdgeNode(key.Group, key.EdgeNode) : null;
		return watch;
	}

	/// <summary>
	/// Joins the session the lease already holds.
	///
	/// The broker connection is shared, so it is opened once, by acquiring this
	/// equipment's lease on it. The last equipment using a broker returns its
	/// lease, and that is what releases the connection.
	/// </summary>
	public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) => Task.CompletedTask;

	/// <summary>
	/// Releases this device's lease on its broker session.
	///
	/// The broker connection is shared with every other device of the same
	/// broker, so only the watch this device started is retracted. The broker
	/// session itself is released when no equipment uses it any more.
	/// </summary>
	public async Task DisconnectAsync(CancellationToken cancellationToken)
	{
		// Only the first disconnect unwatches and returns the lease; repeats, including disposal
		// after disconnect, do nothing.
		if (Interlocked.Exchange(ref _released, 1) != 0)
		{
			return;
		}

		// A device that never watched has no watch to retract; unwatching it would remove another
		// device's count.
		if (Volatile.Read(ref _watching) != 0)
		{
			Session.Unwatch(_plainTopics, _edgeNodeKey);
		}

		await _lease.DisposeAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Releases the lease as <see cref="DisconnectAsync"/> does; a device already
	/// disconnected is left as it is.
	/// </summary>
	public ValueTask DisposeAsync() => new(DisconnectAsync(CancellationToken.None));

	public ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(tag);

		// The address is parsed once per tag and cached, so a bad address is refused on every read
		// without parsing again.
		var parsed = tag.ReadAddressOnce(MqttParsedTagAddress.Read);
		if (parsed.Error is { } error)
		{
			_refusedAddresses.RefuseRead(tag, error);
			return ValueTask.FromResult(
				new AssetReading(Missing(tag, _refusedAddresses.Explain(tag))));
		}

		var value = _endpoint.IsSparkplug
			? ReadMetric(tag, parsed.Address, out var timestamp)
			: ReadTopic(tag, parsed.Address, out timestamp);
		return ValueTask.FromResult(new AssetReading(value, timestamp));
	}

	/// <summary>
	/// What the session is saying about why a read returned nothing.
	///
	/// The base station only learns that a value is absent; the session is where
	/// the subscription's refusal, the configured silence limit, and the station's
	/// Sparkplug liveness are known.
	/// </summary>
	public AssetReadRefusal? ExplainMissingValue(AssetTag tag)
	{
		ArgumentNullException.ThrowIfNull(tag);

		// Only the latest reason per tag is kept; a successful read removes it, so a tag that
		// recovers explains nothing.
		return _missing.TryGetValue(tag.Name, out var refusal) ? refusal : null;
	}

	private object? ReadTopic(AssetTag tag, MqttTagAddress address, out DateTime? sourceTimestamp)
	{
		sourceTimestamp = null;

		var topic = address.Subject;
		var message = Session.LastMessage(topic);
		if (message is null)
		{
			// A refused subscription is reported before silence, as no message will ever arrive
			// while the refusal stands.
			if (Session.RefusedSubscription(topic) is { } refusal)
			{
				return Missing(tag, $"The broker refused the subscription to topic '{topic}' ({refusal}).", isWaiting: false);
			}

			if (Silent(topic, null) is { } stillSilent)
			{
				return Missing(tag, stillSilent, isWaiting: false);
			}

			// No message and no refusal and no elapsed limit is simply the
			// common case: a topic that is not retained has nothing to give
			// until its publisher speaks again.
			return Missing(tag,
				$"Waiting for the first message on topic '{topic}'. A topic the publisher does not retain has no value until it publishes again.",
				isWaiting: true);
		}

		if (Silent(topic, message) is { } elapsed)
		{
			// A retained message is already stored, so a limit elapsed since its
			// arrival means the publisher has stopped, which is exactly what the
			// limit measures.
			return Missing(tag, elapsed, isWaiting: false);
		}

		// An empty payload is reported on its own, as it is commonly used to clear a retained
		// value.
		if (message.Payload.Length == 0)
		{
			return Missing(tag, $"The last message on topic '{topic}' was empty.", isWaiting: false);
		}

		object? value;
		string? reason;
		if (address.ValuePath.IsWholePayload)
		{
			MqttValueConversion.TryFromText(message.Text, tag.Type, out value, out reason);
		}
		else
		{
			if (message.Json is not { } document)
			{
				return Missing(tag,
					$"The last message on topic '{topic}' is not JSON, so the value path '{address.ValuePath}' leads nowhere.", isWaiting: false);
			}

			if (!TryFollow(document, address.ValuePath, out var element))
			{
				return Missing(tag,
					$"The last message on topic '{topic}' holds nothing at '{address.ValuePath}'.", isWaiting: false);
			}

			MqttValueConversion.TryFromJson(element, tag.Type, out value, out reason);
		}

		// A conversion that gives null is reported as missing, even without a reason, so null
		// never reaches the tag as a value.
		if (reason is not null || value is null)
		{
			var where = address.ValuePath.IsWholePayload
				? $"topic '{topic}'"
				: $"'{address.ValuePath}' of topic '{topic}'";
			return Missing(tag, $"The value at {where} cannot be read as {TypeName(tag)}: {reason}.", isWaiting: false);
		}

		_missing.TryRemove(tag.Name, out _);
		// The timestamp is when the message reached the session, not a time carried in the
		// payload.
		sourceTimestamp = message.ArrivedUtc;
		return value;
	}

	private object? ReadMetric(AssetTag tag, MqttTagAddress address, out DateTime? sourceTimestamp)
	{
		sourceTimestamp = null;

		var metric = address.Subject;
		var scope = _endpoint.SparkplugScope;

		if (_edgeNode is null)
		{
			return Missing(tag, $"The session does not watch {scope}.", isWaiting: false);
		}

		var read = _edgeNode.Read(_endpoint.DeviceId, metric);
		// Liveness comes first: before a birth or after a death, a metric's declaration or last
		// value is not trusted.
		switch (read.Liveness)
		{
			case SparkplugLiveness.AwaitingBirth:
				// No birth has arrived since the session opened; the station
				// waits for it rather than guessing a shape.
				return Missing(tag,
					$"Waiting for the birth certificate of {scope}; the station asked the edge node to announce itself again.",
					isWaiting: true);

			case SparkplugLiveness.Dead:
				return Missing(tag, read.DiedAtUtc is { } died
					? $"{scope} announced its death at {died.ToString("u", CultureInfo.InvariantCulture)} and has not been born again."
					: $"{scope} announced its death and has not been born again.", isWaiting: false);
		}

		if (!read.Declared)
		{
			return Missing(tag, $"The birth certificate of {scope} declares no metric '{metric}'.", isWaiting: false);
		}

		var found = read.Value;
		// A metric declared in the birth but sent as null is reported missing rather than as a
		// default value.
		if (found is null || found.Value is null)
		{
			return Missing(tag, $"{scope} reports no value for metric '{metric}' (null).", isWaiting: false);
		}

		if (!MqttValueConversion.TryFromClr(found.Value, tag.Type, out var value, out var reason)
			|| value is null)
		{
			return Missing(tag,
				$"Metric '{metric}' of {scope}, which is {found.DataType}, cannot be read as {TypeName(tag)}: {reason}.", isWaiting: false);
		}

		_missing.TryRemove(tag.Name, out _);
		sourceTimestamp = found.TimestampUtc;
		return value;
	}

	/// <summary>
	/// The reason, when the device's message limit has passed with nothing arrived.
	///
	/// A measure of silence rather than of one message's age. The clock runs from
	/// the last arrival on the open connection, or from the moment this device
	/// began listening when nothing retained has arrived yet, so a topic that died
	/// is reported rather than waited on.
	/// </summary>
	private string? Silent(string topic, MqttHeldMessage? message)
	{
		var limit = _endpoint.SilenceTimeoutSeconds;
		// A limit of zero or less turns the silence check off, so such a topic waits for its first
		// message indefinitely.
		if (limit <= 0)
		{
			return null;
		}

		// With a message, silence counts from its arrival; without one, from when listening began.
		// For example, a 30 s limit, attached at 10:00:00 with nothing received, reports silence
		// from 10:00:31.
		var since = message?.ArrivedUtc ?? ListeningSinceUtc;
		var silence = Session.UtcNow - since;
		if (silence.TotalSeconds <= limit)
		{
			return null;
		}

		return message is null
			? string.Create(CultureInfo.InvariantCulture, $"No message has arrived on topic '{topic}' in the {silence.TotalSeconds:0} s the station has listened, past the device's maximum time without a message of {limit} s.")
			: string.Create(CultureInfo.InvariantCulture, $"Nothing has arrived on topic '{topic}' for {silence.TotalSeconds:0} s, past the device's maximum time without a message of {limit} s.");
	}

	/// <summary>
	/// The later of this device's own attach and the session's last connection.
	/// </summary>
	private DateTime ListeningSinceUtc =>
		Session.ConnectedSinceUtc is { } connectedAt && connectedAt > _watchingSinceUtc
			? connectedAt
			: _watchingSinceUtc;

	private object? Missing(AssetTag tag, string cause, bool isWaiting)
		=> Missing(tag, new(cause, isWaiting));

	private object? Missing(AssetTag tag, AssetReadRefusal refusal)
	{
		_missing[tag.Name] = refusal;
		return null;
	}

	private static bool TryFollow(JsonElement root, MqttValuePath path, out JsonElement found)
	{
		found = root;
		foreach (var step in path.Steps)
		{
			if (step.IsIndex)
			{
				// A negative index is not checked here; only an index at or past the array's end
				// is refused.
				if (found.ValueKind != JsonValueKind.Array || step.Index >= found.GetArrayLength())
				{
					return false;
				}

				found = found[step.Index];
				continue;
			}

			// On failure TryGetProperty overwrites the element, but false is returned at once so
			// that value is never used.
			if (found.ValueKind != JsonValueKind.Object || !found.TryGetProperty(step.Member, out found))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>Publishes the tag's value to its command topic, or refuses with the reason.</summary>
	public Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(tag);
		ArgumentNullException.ThrowIfNull(value);

		var parsed = tag.ReadAddressOnce(MqttParsedTagAddress.Read);
		if (parsed.Error is { } error)
		{
			return Task.FromResult(AssetWriteAnswer.Refused(_refusedAddresses.RefuseWrite(tag, error), WriteRefusal.For(WriteRefusalReason.AddressNotWritable)));
		}

		return _endpoint.IsSparkplug
			? WriteMetricAsync(tag, parsed.Address, value, cancellationToken)
			: WriteTopicAsync(parsed.Address, value, cancellationToken);
	}

	private async Task<AssetWriteAnswer> WriteTopicAsync(MqttTagAddress address, object value, CancellationToken cancellationToken)
	{
		// A tag without a command topic has nowhere to publish its value.
		if (address.CommandTopic is null)
		{
			return AssetWriteAnswer.Refused(
				"The tag names no command topic, so there is nowhere to publish the value.",
				WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
		}

		string payload;
		try
		{
			payload = MqttWritePayload.Render(address.PayloadTemplate, value);
		}
		catch (ArgumentException loose)
		{
			return AssetWriteAnswer.Refused(loose.Message, WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
		}

		return Answer(await Session.PublishValueAsync(
			address.CommandTopic,
			Encoding.UTF8.GetBytes(payload),
			MqttQualityOfServiceLevel.AtLeastOnce,
			cancellationToken).ConfigureAwait(false));
	}

	/// <summary>
	/// Publishes one metric of the Sparkplug address this device is scoped to.
	///
	/// A device scope publishes DCMD; an edge node scope publishes NCMD.
	/// Sparkplug has no write receipt, so an acceptance is a published packet
	/// and nothing more.
	/// </summary>
	private async Task<AssetWriteAnswer> WriteMetricAsync(
		AssetTag tag, MqttTagAddress address, object value, CancellationToken cancellationToken)
	{
		var metric = address.Subject;
		var scope = _endpoint.SparkplugScope;

		if (_edgeNode is null)
		{
			return AssetWriteAnswer.Refused($"The session does not watch {scope}.");
		}

		var read = _edgeNode.Read(_endpoint.DeviceId, metric);
		// Before a birth, or after a death, the write is still attempted, since the declared shape
		// is not yet known.
		if (read.Liveness == SparkplugLiveness.Alive && !read.Declared)
		{
			// The birth certificate is already known, so a name it does not
			// declare cannot be sent.
			return AssetWriteAnswer.Refused(
				$"The birth certificate of {scope} declares no metric '{metric}', so the edge node would not take it.",
				WriteRefusal.For(WriteRefusalReason.TargetMissing));
		}

		// A declared metric keeps its Sparkplug type from the birth; only an undeclared one falls
		// back to the tag's type.
		var dataType = _edgeNode.DeclaredType(_endpoint.DeviceId, metric) ?? SparkplugValues.ForTagType(tag.Type);
		// The same millisecond timestamp is written into the metric and the payload.
		var timestamp = SparkplugValues.ToMilliseconds(DateTime.UtcNow);

		SparkplugMetric outbound;
		try
		{
			outbound = SparkplugValues.ForWrite(metric, dataType, value, timestamp);
		}
		catch (ArgumentException loose)
		{
			return AssetWriteAnswer.Refused(loose.Message, WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
		}

		// A null device id means the scope is the edge node itself, so the command goes out as
		// NCMD rather than DCMD.
		var topic = _endpoint.DeviceId is null
			? MqttTopic.Sparkplug(_endpoint.GroupId, "NCMD", _endpoint.EdgeNodeId)
			: MqttTopic.Sparkplug(_endpoint.GroupId, "DCMD", _endpoint.EdgeNodeId, _endpoint.DeviceId);

		return Answer(await Session.PublishValueAsync(
			topic,
			SparkplugPayloadCodec.Encode(timestamp, [outbound]),
			MqttQualityOfServiceLevel.AtMostOnce,
			cancellationToken).ConfigureAwait(false));
	}

	private static AssetWriteAnswer Answer(MqttPublishOutcome outcome) => outcome.Delivered
		? AssetWriteAnswer.Delivered
		: AssetWriteAnswer.Refused(outcome.Refusal, outcome.Coded);

	/// <summary>An MQTT device has no commands; its writes are its actions.</summary>
	public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
		=> Task.FromResult(new AssetActionAnswer(
			"An MQTT device carries no commands. Write the tag whose command topic the equipment listens on.",
			new List<object>()));

	/// <summary>
	/// Only the three integer aliases are renamed for messages; any other type name is shown as
	/// configured.
	/// </summary>
	private static string TypeName(AssetTag tag) => tag.Type switch
	{
		"Short" => "Int16",
		"Integer" => "Int32",
		"Long" => "Int64",
		_ => tag.Type
	};
}
