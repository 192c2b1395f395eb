using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using MQTTnet;
using MQTTnet.Adapter;
using MQTTnet.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The protocol driver for MQTT brokers: it discovers Sparkplug B edge nodes and devices on a broker,
    /// connects assets over pooled broker sessions and publishes through those sessions.
    /// </summary>
    public sealed class MqttProtocolDriver : IProtocolDriver, ISharedTransportHealthProvider, IMqttPublishTransport,
        IDiscoveryEndpointIdentityComparer, IBrowsedChannelRefusals, IBrokerSettingProvider
    {
        private readonly MqttBrokerSessionPool _pool;
        private readonly MqttSessionTimings _timings;
        private readonly TimeProvider _time;

        public MqttProtocolDriver() : this(new MqttBrokerSessionPool(), MqttSessionTimings.Default, TimeProvider.System)
        {
        }

        /// <summary>
        /// Every broker session this driver opens is held by the pool and stops when the pool is disposed.
        /// </summary>
        internal MqttProtocolDriver(MqttBrokerSessionPool pool, MqttSessionTimings timings, TimeProvider time)
        {
            // All three dependencies are required; a null fails at construction rather than at
            // first use.
            _pool = pool ?? throw new ArgumentNullException(nameof(pool));
            _timings = timings ?? throw new ArgumentNullException(nameof(timings));
            _time = time ?? throw new ArgumentNullException(nameof(time));
        }

        public string Scheme => "mqtt";

        /// <summary>
        /// The binding of MQTT that this implementation exposes in a Thing Description.
        /// </summary>
        public string WoTBindingUri => "https://www.w3.org/2019/wot/mqtt";

        /// <summary>The pool of the broker sessions this driver holds.</summary>
        internal MqttBrokerSessionPool Pool => _pool;

        /// <summary>
        /// The synchronous form finds nothing for any target.
        /// </summary>
        public IEnumerable<string> Discover(string target) => Array.Empty<string>();

        /// <summary>
        /// Listens on the broker the validated scan plan names and yields each candidate found there,
        /// recording the refusals of the candidate last read for <see cref="DrainBrowseRefusals"/>.
        /// </summary>
        public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(
            DeviceDiscoveryRequest request,
            IProgress<DiscoveryProgress>? progress,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Any other options type is refused before anything connects to the broker.
            if (request.Options is not MqttDiscoveryPlan plan)
                throw new ProtocolDiscoveryException("MQTT discovery requires a validated broker scan plan.");

            var candidates = await MqttDiscoveryScan
                .ListenAsync(plan, progress, _timings, _time, cancellationToken).ConfigureAwait(false);
            foreach (var candidate in candidates)
            {
                // Listening has finished by this point. Cancellation is checked between candidates
                // so a cancelled caller stops before the next yield.
                cancellationToken.ThrowIfCancellationRequested();
                // Each candidate overwrites the refusals instead of adding to them, so a caller
                // sees a candidate's refusals only by draining before asking for the next result.
                // Draining after the loop gives only the last candidate's.
                lock (_refusalsGate) _pendingRefusals = candidate.Refused;
                yield return candidate.Result;
            }
        }

        /// <summary>
        /// Returns the refusals recorded by the last discovery pass and empties them.
        /// </summary>
        public IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Discovery.DiscoveryRefusal> DrainBrowseRefusals()
        {
            lock (_refusalsGate)
            {
                // Draining hands over the recorded list and resets it, so a second drain without
                // new discovery returns an empty list.
                var drained = _pendingRefusals;
                _pendingRefusals = Array.Empty<Lab.Desktop.Domain.Components.Communication.Discovery.DiscoveryRefusal>();
                return drained;
            }
        }

        /// <summary>
        /// Guards the refusals of the last discovery pass, which discovery writes and
        /// <see cref="DrainBrowseRefusals"/> reads on another thread.
        /// </summary>
        private readonly object _refusalsGate = new();
        private IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Discovery.DiscoveryRefusal> _pendingRefusals
            = Array.Empty<Lab.Desktop.Domain.Components.Communication.Discovery.DiscoveryRefusal>();

        public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint) =>
            new()
            {
                Context = ["https://www.w3.org/2022/wot/td/v1.1"],
                Id = $"urn:{assetName}",
                SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
                Security = ["nosec_sc"],
                Type = ["Thing"],
                Name = assetName,
                Base = assetEndpoint,
                Title = assetName,
                Properties = new Dictionary<string, Property>(),
                Actions = new Dictionary<string, TDAction>()
            };

        /// <summary>
        /// Connects an asset over the pooled session of its broker and waits until the broker has answered.
        /// </summary>
        public async Task<IAsyncAsset> CreateAndConnectAssetAsync(
            ThingDescription td,
            AssetCredentials? credentials,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(td);
            MqttEndpoint endpoint;
            // A malformed base address is reported as a validation failure, with the parse failure
            // kept as the inner exception.
            try { endpoint = MqttEndpoint.Parse(td.Base); }
            catch (FormatException failure) { throw new ValidationException(failure.Message, failure); }

            // Cancellation is checked before Acquire, so a call cancelled in time never takes a
            // lease from the pool.
            cancellationToken.ThrowIfCancellationRequested();
            var lease = _pool.Acquire(MqttSessionSettings.From(endpoint, credentials));
            MqttDeviceAsset? asset = null;
            try
            {
                asset = new MqttDeviceAsset(lease, endpoint, ReadableTopics(td, endpoint));
                await asset.WatchAsync(cancellationToken).ConfigureAwait(false);
                // A false result means the broker did not connect within the communication
                // timeout. The session's own diagnostic is preferred because it names the cause,
                // and the generic sentence is used only when the session has none.
                if (!await lease.Session.WaitUntilConnectedAsync(_timings.CommunicationTimeout, cancellationToken).ConfigureAwait(false))
                    throw new InvalidOperationException(lease.Session.Health.Diagnostic
                        ?? $"The broker at {endpoint.BrokerAuthority} did not answer.");
                return asset;
            }
            catch
            {
                // Once the asset exists, disconnecting it is the one cleanup done here. Only when
                // construction itself failed is the lease disposed directly, so the pooled session
                // is never left acquired by a failed connect. CancellationToken.None keeps that
                // cleanup from being cut short by the token that may have caused the failure.
                if (asset != null) await asset.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                else await lease.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        public AssetTag CreateTag(
            ThingDescription td,
            object form,
            string assetId,
            byte unitId,
            string variableId,
            string? mappedUAExpandedNodeId,
            string? mappedUAFieldPath)
        {
            // An empty or null form text deserializes to null and so ends in the
            // ArgumentException, as does JSON that yields no object.
            var typedForm = JsonConvert.DeserializeObject<GenericForm>(form.ToString() ?? string.Empty)
                ?? throw new ArgumentException("Invalid MQTT form definition.", nameof(form));

            return new AssetTag
            {
                Name = variableId,
                Address = typedForm.Href ?? string.Empty,
                UnitID = unitId,
                Type = typedForm.Type.ToString(),
                PollingInterval = 1000,
                MappedUAExpandedNodeID = mappedUAExpandedNodeId,
                MappedUAFieldPath = mappedUAFieldPath
            };
        }

        /// <summary>
        /// The health of the broker sessions this driver holds, one entry per broker.
        /// </summary>
        public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth() => _pool.GetSharedTransportHealth();

        /// <summary>
        /// The setting the session of the given broker refused, if any.
        /// </summary>
        public IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOfBroker(Guid brokerId)
        {
            var session = _pool.SessionOf(brokerId);
            // A broker the pool holds no session for, or one that refused nothing, gives an empty
            // list; otherwise the list holds exactly one finding.
            return session?.RefusedSetting is { } refused ? new[] { refused } : [];
        }

        /// <summary>
        /// Holds a pooled session on the given broker for publishing.
        /// </summary>
        public IMqttPublishLease HoldForPublishing(string brokerAddress, AssetCredentials? credentials)
        {
            var endpoint = MqttEndpoint.Parse(brokerAddress);
            var lease = _pool.Acquire(MqttSessionSettings.From(endpoint, credentials));
            return new MqttPublishLease(lease);
        }

        /// <summary>
        /// Holds a pooled session on the given broker as the Sparkplug B edge node the group and node ids name.
        /// </summary>
        public ISparkplugEdgeNodeLease HoldAsSparkplugEdgeNode(
            string brokerAddress, AssetCredentials? credentials, string groupId, string edgeNodeId)
        {
            // Both ids are checked before any session is acquired, so a bad id costs no broker
            // connection.
            if (!MqttTopic.IsSparkplugId(groupId) || !MqttTopic.IsSparkplugId(edgeNodeId))
                throw new ArgumentException($"'{groupId}/{edgeNodeId}' does not name a Sparkplug B edge node.", nameof(groupId));

            var endpoint = MqttEndpoint.Parse(brokerAddress);
            var broker = _pool.Acquire(MqttSessionSettings.From(endpoint, credentials));
            // If the edge node lease cannot be built, the broker lease just acquired is disposed
            // so the pool does not keep the session counted as held.
            try { return new MqttSparkplugEdgeNodeLease(broker, groupId, edgeNodeId, _time, _timings.CommunicationTimeout); }
            catch { broker.Dispose(); throw; }
        }

        /// <summary>
        /// Two endpoints match when both are Sparkplug B endpoints on the same broker naming the same group,
        /// edge node and device.
        /// </summary>
        public bool MatchesConfiguredEndpoint(string discoveredEndpoint, string configuredEndpoint)
            => MqttEndpoint.TryParse(discoveredEndpoint, out var discovered)
               && MqttEndpoint.TryParse(configuredEndpoint, out var configured)
               && discovered.IsSparkplug
               && configured.IsSparkplug
               && discovered.BrokerId == configured.BrokerId
               && string.Equals(discovered.GroupId, configured.GroupId, StringComparison.Ordinal)
               && string.Equals(discovered.EdgeNodeId, configured.EdgeNodeId, StringComparison.Ordinal)
               && string.Equals(discovered.DeviceId, configured.DeviceId, StringComparison.Ordinal);

        public ValueTask DisposeAsync() => _pool.DisposeAsync();

        /// <summary>
        /// This blocks the calling thread until the pool has finished disposing.
        /// </summary>
        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// The topic of every observable property of the thing, once each; none for a Sparkplug B endpoint.
        /// </summary>
        private static IReadOnlyList<string> ReadableTopics(ThingDescription td, MqttEndpoint endpoint)
        {
            // A Sparkplug B endpoint subscribes to no property topics, whatever the thing
            // description lists.
            if (endpoint.IsSparkplug || td.Properties is null) return Array.Empty<string>();
            // The set is case-sensitive and removes duplicates, so two properties on the same
            // topic yield it once, while topics differing only in case stay apart.
            var topics = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var property in td.Properties.Values)
            {
                // Only the first form of a property is read. Properties that are not observable,
                // or that have no forms, give no topic.
                if (property is not { Observable: true } || property.Forms is not { Length: > 0 } forms) continue;
                string href;
                // A form that cannot be read as a JSON object, or that has no href, skips this
                // property rather than failing the whole connect.
                try { href = JObject.FromObject(forms[0]).Value<string>("href") ?? string.Empty; }
                catch (Exception failure) when (failure is JsonException or ArgumentException) { continue; }

                var address = MqttParsedTagAddress.Read(href).Address;
                // An href that does not parse, or whose subject is not a valid topic name, is left
                // out silently.
                if (address != null && MqttTopic.IsTopicName(address.Subject)) topics.Add(address.Subject);
            }

            return topics.ToArray();
        }
    }

    /// <summary>
    /// A message received off a subscription: its bytes exactly as the broker sent them, with its text
    /// and, when it is JSON, its parsed form.
    /// </summary>
    internal sealed class MqttHeldMessage
    {
        private readonly Lazy<System.Text.Json.JsonElement?> _json;

        public MqttHeldMessage(byte[] payload, DateTime arrivedUtc, bool retained)
        {
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
            ArrivedUtc = arrivedUtc;
            Retained = retained;
            // ExecutionAndPublication parses the payload at most once, even when several threads
            // read Json together. A non-JSON payload caches null, so it is not parsed again.
            _json = new Lazy<System.Text.Json.JsonElement?>(ParseJson, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public byte[] Payload { get; }

        public DateTime ArrivedUtc { get; }

        public bool Retained { get; }

        /// <summary>
        /// The text is decoded again on every read. Invalid UTF-8 bytes become replacement
        /// characters instead of throwing.
        /// </summary>
        public string Text => Encoding.UTF8.GetString(Payload);

        /// <summary>
        /// The message parsed as JSON, absent when it is not JSON.
        /// </summary>
        public System.Text.Json.JsonElement? Json => _json.Value;

        private System.Text.Json.JsonElement? ParseJson()
        {
            try { return System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(Payload); }
            catch (System.Text.Json.JsonException) { return null; }
        }
    }

    /// <summary>
    /// The result of reading a tag's href as an MQTT tag address: the address, or why it was refused.
    /// </summary>
    internal sealed class MqttParsedTagAddress
    {
        private MqttParsedTagAddress(MqttTagAddress? address, string? error)
        {
            Address = address;
            Error = error;
        }

        public MqttTagAddress? Address { get; }

        public string? Error { get; }

        public static MqttParsedTagAddress Read(string href)
        {
            // Only a FormatException becomes a refusal with its message; any other exception from
            // Parse propagates.
            try { return new(MqttTagAddress.Parse(href), null); }
            catch (FormatException refusal) { return new(null, refusal.Message); }
        }
    }

    /// <summary>
    /// The sentences the operator reads when a broker connection is refused, fails or is lost, each naming
    /// the settings to check.
    /// </summary>
    internal static class MqttFailureText
    {
        /// <summary>
        /// Why a broker refused a connect, by the result code it answered with.
        /// </summary>
        public static string Refused(MQTTnet.MqttClientConnectResultCode code, string authority, bool signsIn = true) => code switch
        {
            MqttClientConnectResultCode.BadUserNameOrPassword =>
                $"The broker at {authority} refused the user name or the password. Check Username and Password on the Broker connection card.",
            MqttClientConnectResultCode.NotAuthorized when !signsIn =>
                $"The broker at {authority} does not accept a client without a user name. Enter Username and Password on the Broker connection card, with an account of the broker; a Mosquitto 2 broker takes anonymous clients only when its mosquitto.conf says allow_anonymous true, and its accounts are the ones its password_file holds.",
            MqttClientConnectResultCode.NotAuthorized =>
                $"The broker at {authority} does not authorize this station to connect.",
            MqttClientConnectResultCode.ClientIdentifierNotValid =>
                $"The broker at {authority} refused the client id. Choose another one on the broker.",
            MqttClientConnectResultCode.ServerUnavailable or MqttClientConnectResultCode.ServerBusy =>
                $"The broker at {authority} is not available right now.",
            MqttClientConnectResultCode.Banned =>
                $"The broker at {authority} has banned this client.",
            MqttClientConnectResultCode.UnsupportedProtocolVersion =>
                $"The broker at {authority} speaks neither MQTT 5 nor MQTT 3.1.1.",
            _ =>
                $"The broker at {authority} refused the connection ({code}).",
        };

        /// <summary>
        /// The hint for a broker that may accept connections only from its own computer, as a Mosquitto 2
        /// broker does in its factory configuration.
        /// </summary>
        internal static string FactoryMosquittoListener(int port) =>
            "If the broker runs, it may accept connections only from its own computer, as a Mosquitto 2 broker does in its factory configuration: add the line '" +
            "listener " + port.ToString(CultureInfo.InvariantCulture) +
            "' to its mosquitto.conf and restart it.";

        /// <summary>
        /// Whether the failure, or any exception inside it, is a refused connection.
        /// </summary>
        public static bool IsRefusedPort(Exception failure)
        {
            // Only InnerException is followed. An exception holding several inner exceptions is
            // searched along its first inner one alone.
            for (Exception? exception = failure; exception != null; exception = exception.InnerException)
                if (exception is SocketException { SocketErrorCode: SocketError.ConnectionRefused }) return true;
            return false;
        }

        /// <summary>
        /// Why a connection to the broker failed, read from the first socket, TLS or timeout failure in the
        /// exception chain.
        /// </summary>
        public static string Of(Exception failure, string authority, bool useTls)
        {
            ArgumentNullException.ThrowIfNull(failure);
            // The chain is walked from the outermost exception inwards, and the first socket, TLS
            // or timeout failure decides the sentence. Among socket failures, a refused connection
            // is matched before the name, reachability and generic cases.
            for (Exception? current = failure; current != null; current = current.InnerException)
            {
                switch (current)
                {
                    case SocketException socket when socket.SocketErrorCode == SocketError.ConnectionRefused:
                        return $"The connection to {authority} was refused.";
                    case SocketException socket when socket.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData:
                        return $"The name of the broker in {authority} is not known on this network.";
                    case SocketException socket when socket.SocketErrorCode is SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostUnreachable:
                        return $"The broker at {authority} cannot be reached from this computer.";
                    case SocketException socket:
                        return $"The connection to {authority} failed ({socket.SocketErrorCode}).";
                    case System.Security.Authentication.AuthenticationException:
                        return $"The TLS handshake with {authority} failed. Check that the broker answers TLS on this port and that its certificate is trusted by this computer.";
                    case MqttCommunicationTimedOutException or OperationCanceledException or TimeoutException:
                        return $"The broker at {authority} did not answer in time.";
                }
            }

            // A connection closed before the broker answered, without TLS, is what a broker that requires TLS produces.
            if (!useTls && failure is MqttConnectingFailedException or MqttCommunicationException)
            {
                return $"The connection to {authority} closed before the broker answered. If the broker requires TLS on this port, switch TLS on.";
            }

            return $"The connection to {authority} failed: {failure.Message}";
        }

        /// <summary>
        /// Why the certificate the broker presented was not accepted.
        /// </summary>
        public static string CertificateRefused(System.Net.Security.SslPolicyErrors errors, string authority)
        {
            // The checks go from most specific to least. A missing certificate wins over a name
            // mismatch, and any other policy error is reported as an untrusted chain.
            if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable))
                return $"The broker at {authority} presented no certificate.";
            if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch))
                return $"The certificate of the broker at {authority} is issued to another name than the host written for it.";

            return $"The certificate of the broker at {authority} is not trusted by this computer. Install its certificate authority in the Windows certificate store.";
        }

        /// <summary>
        /// Why an established session to the broker was lost.
        /// </summary>
        public static string Lost(MqttClientDisconnectedEventArgs disconnected, string authority)
        {
            ArgumentNullException.ThrowIfNull(disconnected);
            return disconnected.Reason switch
            {
                MqttClientDisconnectReason.NormalDisconnection =>
                    $"The broker at {authority} closed the session; reconnecting.",
                MqttClientDisconnectReason.SessionTakenOver =>
                    $"Another client connected to {authority} with this broker's client id and took the session over. Give each station its own client id.",
                MqttClientDisconnectReason.NotAuthorized =>
                    $"The broker at {authority} withdrew the station's authorization.",
                MqttClientDisconnectReason.KeepAliveTimeout =>
                    $"The broker at {authority} stopped answering; reconnecting.",
                _ => disconnected.Exception is { } cause
                    ? $"The session to {authority} broke: {Of(cause, authority, useTls: true)}"
                    : $"The session to {authority} closed ({disconnected.Reason}); reconnecting.",
            };
        }
    }
}
