using App.Mqtt;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The shapes the agent reads off the MQTT broker publish configuration: a row as the store holds it and as the
/// station publishes it; what mqtt_publish_list and the upsert tool answer with.
/// </summary>
internal static class MqttPublishMcp
{
    // What a row publishes, in plain words.
    public const string ValuePayload =
        "{\"value\": <the value as its JSON type, null when there is none>, \"quality\": "
        + "\"good\" | \"bad\" | \"uncertain\", \"timestamp\": \"<ISO 8601, UTC>\"}";

    /// <summary>
    /// Retained messages are excluded so that a value left on the set topic by an earlier writer is
    /// not replayed into the source on every reconnect.
    /// </summary>
    public const string WritePayload =
        "{\"value\": <the value>} or the bare value (42.5, true, text), published on writeTopic (<topic>/set) "
        + "while the station listens; a message the broker hands over as the one it retained for the topic "
        + "is never written";

    public const string AlarmPayload =
        "{\"active\": true|false, \"acked\": true|false, \"state\": 0 normal | 1 active and unacknowledged | "
        + "2 active and acknowledged | 3 cleared and unacknowledged, \"priority\": "
        + "\"Critical\" | \"High\" | \"Medium\" | \"Low\", \"message\": \"<text>\", "
        + "\"timestamp\": \"<ISO 8601, UTC>\"}";

    // What the station publishes on a Sparkplug B broker (the mqtt_publish_list description of a broker's publication).
    public const string SparkplugPayload =
        "Sparkplug B (spBv1.0/<groupId>/<type>/<edgeNodeId>[/<device>]): the station is the edge node, NDEATH its "
        + "MQTT will carrying bdSeq; NBIRTH holds bdSeq, Node Control/Rebirth and every Logic variable "
        + "(Logic/<folders>/<variable>) and alarm (Alarms/<folders>/<alarm>/Active|Acked|State|Priority|Message) of "
        + "the list; each Connector device with rows is a device whose DBIRTH holds its tags by name; NDATA and "
        + "DDATA carry what changed; every message at QoS 0, never retained, with seq 0 to 255; each metric "
        + "carries its quality in the property Quality (Int32: 192 good, 64 uncertain, 0 bad) and is null when it "
        + "has no value; NCMD Node Control/Rebirth makes the edge node announce itself again, and an NCMD or DCMD "
        + "metric is written only to a row whose access is ReadAndWrite";

    public static object Broker(
        Domain.Components.Communication.Entities.MqttBroker broker,
        IReadOnlyList<Domain.Components.Communication.Entities.MqttPublishEntry> rows,
        string defaultPrefix,
        string edgeNodeId,
        Domain.Components.Communication.Abstractions.ICommunicationService communication,
        Domain.Features.Logic.Abstractions.ILogicRuntime logic)
    {
        // The Sparkplug plan is built only for SparkplugB brokers; for Json the rows carry no
        // sparkplug placement and keep their writeTopic.
        var sparkplug = broker.PublishFormat == Domain.Components.Communication.Primitives.MqttPublishFormat.SparkplugB;
        var plan = sparkplug ? PlanOf(rows, communication, logic) : null;
        // A prefix that normalizes to null falls back to the station default, while
        // usesDefaultPrefix reports only whether the broker stored none at all.
        var effectivePrefix = Domain.Components.Communication.Configuration.MqttPublishTopic.NormalizePrefix(broker.PublishTopicPrefix)
            ?? defaultPrefix;
        return new
        {
            id = broker.Id,
            name = broker.Name,
            enabled = broker.Enabled,
            publishFormat = broker.PublishFormat.ToString(),
            publishTopicPrefix = effectivePrefix,
            usesDefaultPrefix = broker.PublishTopicPrefix is null,
            sparkplug = sparkplug
                ? new
                {
                    groupId = Domain.Components.Communication.Configuration.SparkplugPublishName
                        .GroupIdOf(broker.SparkplugGroupId),
                    usesDefaultGroupId = Domain.Components.Communication.Configuration.SparkplugPublishName
                        .NormalizeGroupId(broker.SparkplugGroupId) is null,
                    edgeNodeId,
                    devices = plan!.Devices.Keys.ToArray(),
                }
                : null,
            active = broker.Enabled && rows.Any(row => row.HasSource && row.Topic.Length > 0),
            rows = rows
                .Select(row => (row, source: SourceOf(row, communication, logic)))
                .OrderBy(pair => pair.row.Topic, StringComparer.Ordinal)
                .Select(pair => Row(pair.row, pair.source, plan))
                .ToArray<object>(),
        };
    }

    /// <summary>One row, looked at from the runtime now: the live source behind it, and nothing when it is none.</summary>
    public static object Row(
        Domain.Components.Communication.Entities.MqttPublishEntry entry,
        Domain.Components.Communication.Entities.MqttBroker? broker,
        IReadOnlyList<Domain.Components.Communication.Entities.MqttPublishEntry> rowsOfBroker,
        Domain.Components.Communication.Abstractions.ICommunicationService communication,
        Domain.Features.Logic.Abstractions.ILogicRuntime logic)
    {
        // The broker may be null when it could not be read; the row is then described as if Json,
        // with its writeTopic and no placement.
        return Row(entry, SourceOf(entry, communication, logic),
            broker is not null && broker.PublishFormat == Domain.Components.Communication.Primitives.MqttPublishFormat.SparkplugB
                ? PlanOf(rowsOfBroker, communication, logic)
                : null);
    }

    /// <summary>
    /// One row, looked at from the runtime now: its source when it still exists, and on a Sparkplug B broker the
    /// metric the plan placed it as, or nothing when the plan placed none.
    /// </summary>
    private static object Row(
        Domain.Components.Communication.Entities.MqttPublishEntry entry,
        Application.OpcUa.OpcUaServedSource? source,
        MetricTree? plan)
    {
        // FindNamePair yields the device and metric name the plan gave this row, or null when the
        // plan placed none, such as a row whose source is gone.
        var placed = plan?.FindNamePair(entry.Id);
        return new
        {
            id = entry.Id,
            brokerId = entry.BrokerId,
            kind = entry.Kind?.ToString().ToLowerInvariant(),
            source = entry.SourceId is { } sourceId
                ? new
                {
                    id = sourceId,
                    address = source?.Address,
                    name = source?.Name,
                    // Whether the row still names something the station serves at all.
                    gone = source is null,
                }
                : null,
            topic = entry.Topic,
            published = entry.Kind == Domain.Components.Communication.Primitives.ServedSourceKind.Alarm
                ? "alarm" : "value",
            access = entry.Writable ? "ReadAndWrite" : "ReadOnly",
            // The row's own service topic; nothing for a read only row, a row without a topic, or a row on a
            // Sparkplug B broker, which takes its writes by NCMD or DCMD instead.
            writeTopic = entry.Writable && entry.Topic.Length > 0 && plan is null ? entry.WriteTopic : null,
            sparkplug = placed is null
                ? null
                : new
                {
                    // alarmMembers names the metric each member of an alarm gets under the row's name; null for
                    // any other row.
                    device = placed.Value.Item1,
                    name = placed.Value.Item2,
                    alarmMembers = entry.Kind == Domain.Components.Communication.Primitives.ServedSourceKind.Alarm
                        ? Domain.Components.Communication.Configuration.SparkplugPublishName.AlarmMembers
                            .Select(member => Domain.Components.Communication.Configuration.SparkplugPublishName
                                .AlarmMember(placed.Value.Item2, member))
                            .ToArray()
                        : null,
                },
        };
    }

    /// <summary>How a Sparkplug B broker's rows come out: the station first, then the devices of a device tag.</summary>
    private static MetricTree PlanOf(
        IReadOnlyList<Domain.Components.Communication.Entities.MqttPublishEntry> rows,
        Domain.Components.Communication.Abstractions.ICommunicationService communication,
        Domain.Features.Logic.Abstractions.ILogicRuntime logic) =>
        MetricTree.Build(rows, communication.Connector.Devices,
            logic.Variables, logic.Alarms, logic.Folders);

    /// <summary>The row's source as the runtime holds it now, or nothing when the row names none or it is gone.</summary>
    private static Application.OpcUa.OpcUaServedSource? SourceOf(
        Domain.Components.Communication.Entities.MqttPublishEntry entry,
        Domain.Components.Communication.Abstractions.ICommunicationService communication,
        Domain.Features.Logic.Abstractions.ILogicRuntime logic) =>
        Application.OpcUa.OpcUaServedSource.Find(entry.Kind, entry.SourceId,
            communication.Connector.Devices, logic.Variables, logic.Alarms, logic.Folders);
}
