/*
 * Reports, through a read-only MCP tool, which station data each MQTT broker publishes. A
 * non-empty broker id is parsed and checked first. The broker list is then read from the
 * configuration repository inside a short-lived service scope. The in-memory publication rows are
 * joined to each broker by broker id, and each broker and its rows are passed to
 * MqttPublishMcp.Broker, which receives the communication and logic services held since
 * construction. The payload descriptions and the retained and qos fields are fixed values returned
 * with every answer.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Lab.Desktop.Application;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Mcp;

[McpServerToolType]
public sealed class MqttPublishTools
{
    private readonly IMqttPublicationService _publication;
    private readonly ICommunicationService _communication;
    private readonly ILogicRuntime _logic;
    /// <summary>
    /// The host's scope factory is kept instead of a repository, so each call resolves its own
    /// IConfigRepository from a fresh scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public MqttPublishTools(
        IMqttPublicationService publication,
        ICommunicationService communication,
        ILogicRuntime logic,
        HostServiceScopes scopes)
    {
        _publication = publication;
        _communication = communication;
        _logic = logic;
        _scopes = scopes.ScopeFactory;
    }

    [McpServerTool(Name = "mqtt_publish_list", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Lists what the station publishes of its own data to each MQTT broker it reads (mqtt_broker_list), the list on the broker's Publish card in the Connector. Each row publishes one Connector tag, Logic variable or Logic alarm on its topic, as JSON, retained, at QoS 1: the row's current state every time its value or its quality changes, and every row again each time the broker's session connects. Nothing is queued while the broker is down. A row whose access is ReadAndWrite takes writes: the station subscribes to its writeTopic (the row's topic and /set) and writes what is published there to the row's source through the Logic write funnel, journaled with the origin 'MQTT <broker name>' (payloads.write); every other row is read only and the station subscribes to nothing for it. A broker publishes while it is enabled and its list has rows (publishing); it shares the session the broker's devices ride, so a broker used only to publish needs no device. payloads describes the two messages: value for a tag or a variable, alarm for an alarm. publishTopicPrefix is the level new rows' topics are suggested under (ganterlab/<station name> unless set with mqtt_broker_upsert). A row whose source was deleted stays, with source.removed true, and publishes nothing more. A broker whose publishFormat is SparkplugB publishes the same list in Sparkplug B instead (payloads.sparkplug): the station is the edge node sparkplug.edgeNodeId (the station's name) of sparkplug.groupId, each row says where it lands (row.sparkplug.device, null for the edge node itself, and row.sparkplug.metric), and a ReadAndWrite row takes NCMD or DCMD values instead of a writeTopic. Change the lists with mqtt_publish_upsert and mqtt_publish_delete.")]
    public async Task<object> MqttPublishList(
        [Description("Stable broker id from mqtt_broker_list, to list one broker only. Omit for every broker.")] string? brokerId = null,
        CancellationToken cancellationToken = default)
    {
        // only stays null for a null, empty or whitespace brokerId, which means every broker is
        // listed; text that is not a Guid is rejected before the repository is touched.
        Guid? only = null;
        if (!string.IsNullOrWhiteSpace(brokerId))
        {
            if (!Guid.TryParse(brokerId, out var parsed))
            {
                return McpToolSupport.Error(
                    $"'{brokerId}' is not a broker id.",
                    "Pass an id from mqtt_broker_list, or omit brokerId.");
            }
            only = parsed;
        }

        IReadOnlyList<MqttBroker> brokers;
        // await using disposes the scope as soon as the brokers are read, so the list is used only
        // after its scope has ended.
        await using (var scope = _scopes.CreateAsyncScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            brokers = await repository.GetMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
        }

        // A well-formed Guid that matches no broker is an error rather than an empty brokers
        // array, so a stale id is reported instead of silently listing nothing.
        if (only is { } wanted && brokers.All(broker => broker.Id != wanted))
        {
            return McpToolSupport.Error(
                $"No MQTT broker has id '{wanted}'.",
                "Call mqtt_broker_list for the brokers.");
        }

        // The rows, default prefix and edge node id are read once here, so every broker in the
        // answer is built from the same values.
        var rows = _publication.Entries;
        var defaultPrefix = _publication.DefaultPrefix;
        var edgeNodeId = _publication.EdgeNodeId;

        // Brokers are filtered by only and sorted by name, ignoring case, and each keeps only the
        // rows whose BrokerId equals its Id. Rows belonging to a broker that is absent from the
        // repository list, or filtered out, appear nowhere in the answer.
        return new
        {
            brokers = brokers
                .Where(broker => only is null || broker.Id == only)
                .OrderBy(broker => broker.Name, StringComparer.OrdinalIgnoreCase)
                .Select(broker => MqttPublishMcp.Broker(
                    broker,
                    [.. rows.Where(row => row.BrokerId == broker.Id)],
                    defaultPrefix,
                    edgeNodeId,
                    _communication,
                    _logic))
                .ToArray(),
            payloads = new
            {
                value = "{\"value\": <the value as its JSON type, null when there is none>, \"quality\": \"good\" | \"bad\" | \"uncertain\", \"timestamp\": \"<ISO 8601, UTC>\"}",
                alarm = "{\"active\": true|false, \"acked\": true|false, \"state\": 0 normal | 1 active and unacknowledged | 2 active and acknowledged | 3 cleared and unacknowledged, \"priority\": \"Critical\" | \"High\" | \"Medium\" | \"Low\", \"message\": \"<text>\", \"timestamp\": \"<ISO 8601, UTC>\"}",
                write = "{\"value\": <the value>} or the bare value (42.5, true, text), published on writeTopic (<topic>/set) while the station listens; a message the broker hands over as the one it retained for the topic is never written",
                sparkplug = "Sparkplug B (spBv1.0/<groupId>/<type>/<edgeNodeId>[/<device>]): the station is the edge node, NDEATH its MQTT will carrying bdSeq; NBIRTH holds bdSeq, Node Control/Rebirth and every Logic variable (Logic/<folders>/<variable>) and alarm (Alarms/<folders>/<alarm>/Active|Acked|State|Priority|Message) of the list; each Connector device with rows is a device whose DBIRTH holds its tags by name; NDATA and DDATA carry what changed; every message at QoS 0, never retained, with seq 0 to 255; each metric carries its quality in the property Quality (Int32: 192 good, 64 uncertain, 0 bad) and is null when it has no value; NCMD Node Control/Rebirth makes the edge node announce itself again, and an NCMD or DCMD metric is written only to a row whose access is ReadAndWrite",
            },
            retained = true,
            qos = 1,
        };
    }
}
