/*
 * Runs a time-limited MQTT discovery scan and turns what it heard into candidate devices with
 * thing descriptions. ListenAsync connects its own session, subscribes to the plan's plain and
 * Sparkplug filters, and feeds every message to a collector. Once a second it reports progress and
 * asks silent Sparkplug edge nodes to rebirth. After the session is closed, each Sparkplug node
 * and device birth becomes one candidate, and all plain topics together become one more. Types the
 * candidate cannot carry are counted as refusals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using MQTTnet.Protocol;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Listens on the broker a scan plan names for as long as it says, on a connection of its own (its own
    /// client id, so the station's session on the broker is not pushed off), and reads what arrived into
    /// candidates: one per Sparkplug B edge node and device whose birth was heard, with the metrics the birth
    /// declares, and one for the plain topics under the plan's filter, with the values their last messages hold.
    /// </summary>
    internal static class MqttDiscoveryScan
    {
        public static async Task<IReadOnlyList<MqttScanCandidate>> ListenAsync(MqttDiscoveryPlan plan,
            IProgress<DiscoveryProgress>? progress, MqttSessionTimings timings, TimeProvider time,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(plan);
            var broker = plan.Broker;
            // Credentials are sent only when the plan has a username; a missing password becomes
            // empty.
            var credentials = plan.Username is null ? null : new AssetCredentials(plan.Username, plan.Password ?? string.Empty, string.Empty);
            var settings = MqttSessionSettings.From(broker, credentials) with { ClientId = ScanClientId(broker.ClientId) };
            var collector = new MqttScanCollector(plan.TopicFilter);
            // A null filter is dropped and a filter given twice is subscribed only once.
            string[] filters = [.. new[] { plan.TopicFilter, plan.SparkplugFilter }.OfType<string>().Distinct(StringComparer.Ordinal)];
            // The payload is copied into an array before the collector keeps it; the same delegate
            // instance is later passed to Unlisten.
            Action<MqttInboundMessage> dispatch = message =>
                collector.Accept(message.Topic, message.Payload.ToArray(), message.ArrivedUtc, message.Retained);

            await using (var session = new MqttBrokerSession(settings, timings, time))
            {
                session.Start(null);
                // A broker that does not connect within the communication timeout fails the scan,
                // with the session's own diagnostic when it has one.
                if (!await session.WaitUntilConnectedAsync(timings.CommunicationTimeout, cancellationToken).ConfigureAwait(false))
                    throw new ProtocolDiscoveryException(session.Health.Diagnostic
                        ?? $"The broker at {settings.Authority} did not answer.");

                await session.ListenAsync(filters, [], dispatch, cancellationToken).ConfigureAwait(false);
                // With ListenSeconds 10, progress reports 0 to 9, each followed by a one-second
                // delay, about ten seconds in all. Zero or less skips the wait.
                for (var second = 0; second < plan.ListenSeconds; second++)
                {
                    progress?.Report(new DiscoveryProgress(second, plan.ListenSeconds, null, null,
                        new DiscoveryStep(DiscoveryStepKind.MqttListening, settings.Authority)));
                    await Task.Delay(TimeSpan.FromSeconds(1), time, cancellationToken).ConfigureAwait(false);
                    // An edge node heard without its birth is asked for it once, so a node born long ago
                    // still shows its metrics.
                    foreach (var node in collector.EdgeNodesAwaitingBirth)
                    {
                        // TryClaimRebirth lets a node be asked at most once per RebirthInterval,
                        // so a silent node is not asked every second.
                        if (!node.TryClaimRebirth(session.UtcNow, timings.RebirthInterval)) continue;
                        var timestamp = SparkplugValues.ToMilliseconds(session.UtcNow);
                        // The request is an NCMD setting the node's Node Control/Rebirth metric to
                        // true, sent at most once and not retained.
                        await session.PublishAsync(MqttTopic.Sparkplug(node.GroupId, "NCMD", node.EdgeNodeId),
                            SparkplugPayloadCodec.Encode(timestamp,
                                [SparkplugValues.ForWrite("Node Control/Rebirth", SparkplugDataType.Boolean, true, timestamp)]),
                            MqttQualityOfServiceLevel.AtMostOnce, false, cancellationToken).ConfigureAwait(false);
                    }
                }

                // The subscriptions are dropped before the session is disposed at the end of the
                // block; candidates are built only after that.
                session.Unlisten(filters, dispatch);
            }

            var candidates = new List<MqttScanCandidate>();
            foreach (var node in collector.EdgeNodes)
            {
                // Each birth-catalog entry is one candidate; a null device id stands for the edge
                // node's own metrics.
                foreach (var (deviceId, metrics) in node.BirthCatalog())
                    candidates.Add(Sparkplug(broker, node, deviceId, metrics));
            }

            // All plain topics share one candidate for the broker, added only when at least one
            // topic was heard.
            if (collector.Topics.Count > 0)
                candidates.Add(Plain(broker, collector.Topics));
            progress?.Report(new DiscoveryProgress(candidates.Count));
            return candidates;
        }

        /// <summary>The scan's own client id: the broker's, marked, within the length a client id may have.</summary>
        private static string ScanClientId(string clientId)
        {
            var id = clientId + "-scan";
            // An id longer than the limit keeps its last characters, so the "-scan" suffix always
            // survives the cut.
            return id.Length <= MqttBroker.MaximumClientIdLength ? id : id[^MqttBroker.MaximumClientIdLength..];
        }

        private static MqttScanCandidate Sparkplug(MqttEndpoint broker, SparkplugEdgeNode node, string? deviceId,
            IReadOnlyList<KeyValuePair<string, SparkplugDataType>> metrics)
        {
            // The candidate's endpoint is the broker's settings plus Sparkplug addressing down to
            // the device, if there is one.
            var endpoint = MqttEndpoint.Create(broker.BrokerId, broker.Host, broker.Port, broker.UseTls, broker.ClientId,
                broker.KeepAliveSeconds, MqttDeviceMode.SparkplugB, node.GroupId, node.EdgeNodeId, deviceId);
            var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
            var refused = new Dictionary<DiscoveryRefusalReason, int>();
            foreach (var (metric, wireType) in metrics)
            {
                // A metric whose wire type has no tag type is left out and counted under its
                // refusal reason, e.g. three such metrics give one refusal with count 3.
                if (SparkplugValues.TagType(wireType) is not { } type)
                {
                    var reason = SparkplugValues.RefusalFor(wireType);
                    refused[reason] = refused.GetValueOrDefault(reason) + 1;
                    continue;
                }

                var href = MqttTagAddress.BuildHref(new Tag { Name = metric, Address = metric }, MqttDeviceMode.SparkplugB);
                // TryAdd keeps the first metric of a repeated name.
                properties.TryAdd(metric, PropertyOf(metric, href, type));
            }

            var name = deviceId is null ? $"{node.GroupId}/{node.EdgeNodeId}" : $"{node.GroupId}/{node.EdgeNodeId}/{deviceId}";
            return new MqttScanCandidate(Result(endpoint.ToString(), name, properties),
                [.. refused.Select(entry => new DiscoveryRefusal(entry.Key, null, entry.Value))]);
        }

        private static MqttScanCandidate Plain(MqttEndpoint broker, IReadOnlyList<KeyValuePair<string, MqttHeldMessage>> topics)
        {
            var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
            foreach (var (topic, message) in topics)
            {
                // A JSON object is offered member by member, any other payload whole.
                if (message.Json is { ValueKind: JsonValueKind.Object } document)
                {
                    foreach (var member in document.EnumerateObject())
                    {
                        // Members holding null, arrays or nested objects have no type and are
                        // skipped.
                        if (TypeOf(member.Value) is not { } memberType) continue;
                        var tag = new Tag { Name = member.Name, Address = topic, MqttValuePath = member.Name };
                        properties.TryAdd($"{topic}/{member.Name}",
                            PropertyOf($"{topic}/{member.Name}", MqttTagAddress.BuildHref(tag, MqttDeviceMode.Plain), memberType));
                    }

                    continue;
                }

                // A JSON scalar takes its own type; a JSON null or array, or a payload that is not
                // JSON, falls back to String.
                var type = message.Json is { } value ? TypeOf(value) ?? OpcUaDataType.String : OpcUaDataType.String;
                properties.TryAdd(topic, PropertyOf(topic,
                    MqttTagAddress.BuildHref(new Tag { Name = topic, Address = topic }, MqttDeviceMode.Plain), type));
            }

            // The plain candidate is named after the broker host and never carries refusals.
            return new MqttScanCandidate(Result(broker.ToString(), broker.Host, properties), []);
        }

        /// <summary>
        /// Every JSON number maps to Double, including whole numbers.
        /// </summary>
        private static OpcUaDataType? TypeOf(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Number => OpcUaDataType.Double,
            JsonValueKind.True or JsonValueKind.False => OpcUaDataType.Boolean,
            JsonValueKind.String => OpcUaDataType.String,
            _ => null,
        };

        /// <summary>
        /// WoT type names other than boolean, integer and string map to Number. Every discovered
        /// property is read-only and observable.
        /// </summary>
        private static Property PropertyOf(string title, string href, OpcUaDataType type) => new()
        {
            Title = title,
            Type = WotTypeMap.WotType(type) switch
            {
                "boolean" => TypeEnum.Boolean,
                "integer" => TypeEnum.Integer,
                "string" => TypeEnum.String,
                _ => TypeEnum.Number
            },
            ReadOnly = true,
            Observable = true,
            Forms = [JObject.FromObject(new { href, type = WotTypeMap.XsdType(type), dataType = type.ToString() })]
        };

        /// <summary>
        /// The description shell matches the BACnet driver's, but it carries the discovered
        /// properties, with the endpoint as its base.
        /// </summary>
        private static ProtocolDiscoveryResult Result(string endpoint, string name, Dictionary<string, Property> properties) => new()
        {
            Endpoint = endpoint,
            SuggestedName = name,
            BrowseChannels = false,
            Description = new ThingDescription
            {
                Context = ["https://www.w3.org/2022/wot/td/v1.1"],
                Id = "urn:" + name,
                SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
                Security = ["nosec_sc"],
                Type = ["Thing"],
                Name = name,
                Base = endpoint,
                Title = name,
                Properties = properties,
                Actions = new Dictionary<string, TDAction>()
            }
        };
    }
}
