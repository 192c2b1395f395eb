/*
 * Implements the MQTT part of the connector tools: creating, updating and deleting brokers,
 * describing broker and device-mode capabilities, and checking the Mqtt-specific fields a device
 * takes in device_upsert. Each broker tool first checks whether it already runs inside the current
 * configuration mutation and, if not, runs itself again through RunEngineeringMutationAsync. It
 * then checks the arguments that need no stored state, loads the brokers, and applies only the
 * arguments that were passed. Only after that does it save through _provisioning and reload. The
 * two device helpers return null when the fields are acceptable, or an Error object the caller
 * hands back, so refusals travel as return values rather than exceptions.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The MQTT connector slice of connector_config: the broker tools and the fields an Mqtt device
/// takes in device_upsert.
/// </summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// The arguments that need no stored state are checked first; only then are the brokers loaded.
    /// A null argument leaves its field unchanged, and an empty string clears the fields that allow
    /// it. The result is either an anonymous object describing the saved broker or an Error object.
    /// </summary>
    [McpServerTool(
        Name = "mqtt_broker_upsert",
        Destructive = false,
        Idempotent = true,
        OpenWorld = false)]
    [Description(
        "Creates an MQTT broker or updates one by stable id. The broker is the parent of " +
        "MQTT devices: the station opens one session per enabled broker, shared by every device " +
        "under it. host takes a bare name or IP address, or a whole broker address " +
        "('mqtt://broker:1883', 'mqtts://broker'): the scheme sets useTls (mqtt and tcp in the " +
        "clear, mqtts, ssl and tls over TLS) and a port lands on port; passing useTls or port as " +
        "well and contradicting the address is refused. Any setting can change while the broker " +
        "is enabled; a saved change reconnects its session. A broker cannot be enabled without a " +
        "host. Over TLS the broker's certificate is accepted when it validates against the " +
        "Windows certificate store or when the operator approved that very certificate under " +
        "Equipment access on the MQTT driver's page; any other is refused, an unknown one waits " +
        "there for the operator (the broker's devices then report awaitingCertificate=true in " +
        "connector_browse), and no tool approves one. Creating a broker adds the Mqtt driver to " +
        "the station (driver_capabilities added). publishTopicPrefix only shapes the topic " +
        "mqtt_publish_upsert suggests for the rows the station publishes to this broker; topics " +
        "already in the list stay as they are. publishFormat chooses how that list goes out: Json " +
        "(the default, each row on its topic) or SparkplugB, where the station is a Sparkplug B " +
        "edge node of sparkplugGroupId (default FentatiaLab) named after the station, so Ignition " +
        "and every Sparkplug B consumer find it and its rows without any mapping " +
        "(mqtt_publish_list describes it). Switching to SparkplugB makes the broker's session " +
        "connect again with the edge node's death certificate as its will.")]
    public async Task<object> MqttBrokerUpsert(
        [Description("Stable broker id from mqtt_broker_list. Omit to create a broker.")] string? id = null,
        [Description("Friendly broker name. Required on create; omitted on update leaves it unchanged.")] string? name = null,
        [Description("Whether devices may use this broker. Default on create: true when a host is given, false otherwise.")] bool? enabled = null,
        [Description("Host name or IP address of the broker, or a whole broker address (see the tool description). Empty string clears it, which also requires enabled=false.")] string? host = null,
        [Description("TCP port, 1 to 65535. Default on create: 1883, or 8883 with useTls.")] int? port = null,
        [Description("Protects the session with TLS. Default false. Switching it moves a port left at 1883 or 8883 to the other one.")] bool? useTls = null,
        [Description("User name the broker signs the station in with. Empty string clears it (anonymous).")] string? username = null,
        [Description("Password paired with username; protected at rest. Empty string clears it. Never echoed back.")] string? password = null,
        [Description("Client id of the station's session on this broker, 1 to 128 characters, unique among the brokers. Default on create: a generated id of 23 letters and digits, which every broker accepts.")] string? clientId = null,
        [Description("Keep-alive in seconds, 5 to 3600. Default 60.")] int? keepAliveSeconds = null,
        [Description("The topic prefix the station suggests the topics of this broker's publication list under, e.g. 'factory/line1'. Empty string clears it, back to the default 'ganterlab/' and the station's name. It holds no + or #, does not start with $, and a trailing '/' is dropped.")] string? publishTopicPrefix = null,
        [Description("How the broker's publication list goes out: Json (default) or SparkplugB.")] string? publishFormat = null,
        [Description("The Sparkplug B group the station's edge node belongs to on this broker while publishFormat is SparkplugB, one topic level without '/', '+' or '#'. Empty string clears it, back to the default 'FentatiaLab'.")] string? sparkplugGroupId = null,
        CancellationToken cancellationToken = default)
    {
        // A null _configurationMutations does not match the pattern, so the body runs directly.
        // Otherwise, when the current call does not own the mutation, the whole call is re-entered
        // with identical arguments through RunEngineeringMutationAsync, so the checks and the save
        // below execute inside that mutation.
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
        {
            return await RunEngineeringMutationAsync(
                () => this.MqttBrokerUpsert(
                    id, name, enabled, host, port, useTls, username, password, clientId,
                    keepAliveSeconds, publishTopicPrefix, publishFormat, sparkplugGroupId, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        // With required false an omitted id is accepted, and a null brokerId afterwards selects
        // the create path at the lookup below.
        if (!TryParseBrokerId(id, required: false, out var brokerId, out var failure))
        {
            return failure!;
        }

        // format stays null when publishFormat is omitted, and the broker then keeps its current
        // format.
        if (!McpToolSupport.TryParseOptional<MqttPublishFormat>(publishFormat, out var format, out failure))
        {
            return failure!;
        }

        // The group id is checked as passed; the refusal quotes its trimmed text, and only a valid
        // id is normalized and stored further down.
        if (sparkplugGroupId is not null
            && !SparkplugPublishName.IsValidGroupId(sparkplugGroupId))
        {
            return Error(
                ConnectorRefusal.For(ConnectorRefusalReason.SparkplugGroupIdInvalid, sparkplugGroupId.Trim()).ToString(),
                "Pass a group id of one topic level without '/', '+' or '#', or an empty string for the default FentatiaLab.");
        }

        // The address line may carry the whole transport: a scheme for the TLS flag, a port for the
        // port. Either one passed beside it and different from what it names is a contradiction.
        MqttBrokerHostReading? hostReading = null;
        // hostReading stays null when host is omitted, which leaves Host untouched and lets only
        // useTls and port decide the transport.
        if (host is not null)
        {
            hostReading = MqttEndpoint.ReadHost(host);
            if (hostReading.IsRefused)
            {
                return Error(
                    hostReading.Refusal!.ToString(),
                    "Pass the broker's host name or IP address, optionally as mqtt://host:port or mqtts://host:port.");
            }

            if (hostReading.Port is { } addressedPort && port is { } passedPort && addressedPort != passedPort)
            {
                return Error($"host names port {addressedPort} and port is {passedPort}.",
                    "Pass the port once, in host or in port.");
            }

            // This follows the same rule as the port: a scheme alone, or useTls alone, decides the
            // transport, and only two different answers are refused.
            if (hostReading.UseTls is { } addressedTls && useTls is { } passedTls && addressedTls != passedTls)
            {
                return Error($"host names {(addressedTls ? "a TLS" : "a clear")} transport and useTls is {passedTls.ToString().ToLowerInvariant()}.",
                    "Pass the transport once, as the scheme of host or as useTls.");
            }
        }

        // A null port does not match the relational pattern, so an omitted port passes; only a
        // passed value outside 1 to 65535 is refused. The same holds for the keep-alive check
        // below.
        if (port is < 1 or > 65535)
        {
            return Error($"port must be between {1} and {65535}.",
                "Pass the port the broker answers on, 1883 in the clear or 8883 over TLS by convention.");
        }

        // These bounds repeat the keepAliveSeconds range advertised by MqttBrokerCapabilities;
        // changing one means changing the other.
        if (keepAliveSeconds is < 5 or > 3600)
        {
            return Error($"keepAliveSeconds must be between {5} and {3600}.",
                "Pass a keep-alive in the supported range, or omit it for 60 seconds.");
        }

        // The client id is validated as passed, before the trim at assignment, and the message
        // repeats the 128-character limit advertised in MqttBrokerCapabilities.
        if (clientId is not null && !MqttBroker.IsUsableClientId(clientId))
        {
            return Error($"clientId must be 1 to {128} characters without control characters.",
                "Pass another client id, or omit it to keep the current one.");
        }

        // The prefix is checked in its normalized form, the same form stored further down, so a
        // trailing '/' removed by NormalizePrefix is not held against it. Check returns null for
        // an acceptable prefix.
        if (publishTopicPrefix is not null
            && MqttPublishTopic.Check(MqttPublishTopic.NormalizePrefix(publishTopicPrefix)) is not null)
        {
            return Error(
                ConnectorRefusal.For(ConnectorRefusalReason.MqttPublishPrefixInvalid).ToString(),
                "Pass a prefix of plain topic levels separated by '/', or an empty string for the default.");
        }

        // This single load serves both the id lookup and the client-id uniqueness check. That
        // check therefore compares against the brokers as they stood before this save.
        var brokers = await LoadMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
        var existing = brokerId is null ? null : brokers.FirstOrDefault(broker => broker.Id == brokerId.Value);
        if (brokerId is not null && existing is null)
        {
            return Error($"No MQTT broker has id '{brokerId}'.",
                "Call mqtt_broker_list and pass one of its stable ids, or omit id to create a broker.");
        }

        // created first means no stored broker was found; it is overwritten further down by what
        // SaveMqttBrokerAsync returns.
        var created = existing is null;
        MqttBroker target;
        if (created)
        {
            // A name of only whitespace trims to empty and is refused like a missing one.
            var createName = name?.Trim() ?? string.Empty;
            if (createName.Length == 0)
            {
                return Error("MQTT broker name is required.", "Pass a non-empty friendly 'name'.");
            }

            target = new MqttBroker { Name = createName };
        }
        else
        {
            // The changes go onto what CreateDetachedCopy returns, and only the save further down
            // persists them. Every refusal before that save returns without storing anything.
            target = existing!.CreateDetachedCopy();
        }

        // On create this assigns the name a second time to the same trimmed value. On update it is
        // what refuses a whitespace-only rename.
        if (name is not null)
        {
            target.Name = name.Trim();
            if (target.Name.Length == 0)
            {
                return Error("MQTT broker name is required.", "Pass a non-empty friendly 'name'.");
            }
        }

        // An explicit useTls wins over the scheme in host. The port is moved before any passed
        // port is applied, so an explicit port still has the last word. For example, a clear
        // broker on 1883 switched to TLS ends on the other conventional port, while one on 1884
        // keeps 1884.
        if ((useTls ?? hostReading?.UseTls) is { } wantedTls && wantedTls != target.UseTls)
        {
            // Moving the security flag across moves a port still left at its convention. A port the
            // operator set away from both is treated as deliberate and left alone.
            if (target.Port == MqttBroker.ConventionalPort(target.UseTls))
            {
                target.Port = MqttBroker.ConventionalPort(wantedTls);
            }

            target.UseTls = wantedTls;
        }

        // Only the host part of the reading is stored; the scheme and port it carried were already
        // applied to UseTls and Port.
        if (hostReading is not null)
        {
            target.Host = hostReading.Host;
        }

        // An explicit port overrides the one in the address. The two can only both be present when
        // they are equal, as the contradiction check guarantees.
        if ((port ?? hostReading?.Port) is { } wantedPort)
        {
            target.Port = wantedPort;
        }

        if (username is not null)
        {
            // Only an exactly empty string clears the user name. Any other value is trimmed and
            // stored.
            target.Username = username.Length == 0 ? null : username.Trim();
        }

        if (password is not null)
        {
            // The password is stored untrimmed, so surrounding spaces stay part of it, and only an
            // exactly empty string clears it.
            target.Password = password.Length == 0 ? null : password;
        }

        if (clientId is not null)
        {
            // The trimmed id is the one compared for uniqueness below.
            target.ClientId = clientId.Trim();
        }

        if (keepAliveSeconds is not null)
        {
            target.KeepAliveSeconds = keepAliveSeconds.Value;
        }

        if (publishTopicPrefix is not null)
        {
            target.PublishTopicPrefix = MqttPublishTopic.NormalizePrefix(publishTopicPrefix);
        }

        if (format is not null)
        {
            target.PublishFormat = format.Value;
        }

        if (sparkplugGroupId is not null)
        {
            target.SparkplugGroupId = SparkplugPublishName.NormalizeGroupId(sparkplugGroupId);
        }

        // An explicit enabled wins. Otherwise a new broker is enabled only when it has a host, and
        // an existing one keeps its state. The check that follows also catches clearing the host
        // of a broker that stays enabled.
        target.Enabled = enabled ?? (created ? target.Host.Length > 0 : target.Enabled);
        if (target.Enabled && target.Host.Length == 0)
        {
            return Error($"MQTT broker '{target.Name}' has no host, so it cannot be enabled.",
                "Pass the broker's host, or pass enabled=false to keep it switched off.");
        }

        // The client id is chosen once per broker: two sessions under one id kick each other off,
        // as the broker keeps whichever connects last.
        if (brokers.FirstOrDefault(broker => broker.Id != target.Id
                && string.Equals(broker.ClientId, target.ClientId, StringComparison.Ordinal)) is { } taken)
        {
            // The comparison is ordinal, so ids that differ only in letter case count as
            // different. The broker being saved is excluded by its own Id.
            return Error($"Client id '{target.ClientId}' already belongs to MQTT broker '{taken.Name}'.",
                "Two sessions under one client id push each other off the broker: pass another clientId.");
        }

        // The save decides whether the broker counts as created. Any exception becomes an Error
        // that carries its message, so neither the log entry nor the driver addition runs.
        try
        {
            created = await _provisioning.SaveMqttBrokerAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            return Error($"Saving MQTT broker '{target.Name}' failed: {exception.Message}",
                "Check the broker fields and current configuration, then retry.");
        }

        // The result is built from a fresh read so it reflects the stored state. If the broker is
        // not found there, the in-memory target is used instead.
        var refreshed = await LoadMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
        var fresh = refreshed.FirstOrDefault(broker => broker.Id == target.Id) ?? target;

        AppLog.For(LogSource.Connector).Information(
            "MCP mqtt_broker_upsert: MQTT broker {Broker} {Outcome:l}",
            fresh.Name, created ? "created" : "updated");

        // The driver is added only when the save itself reported a creation, not merely because no
        // id was passed.
        if (created)
        {
            // The broker is the Mqtt driver's place to live: a device under it would not start until the
            // driver did, so creating one brings the capability to the station.
            await AddDriverOfCreationAsync(DriverKind.Mqtt, cancellationToken).ConfigureAwait(false);
        }

        // created and updated are always opposites. nextStep is filled only after a creation and
        // is null on update.
        return new
        {
            created,
            updated = !created,
            broker = MqttBrokerSummary(fresh),
            nextStep = created
                ? "Create devices under this broker with device_upsert, driver 'Mqtt' and mqttBrokerId, or find Sparkplug B devices with device_discover."
                : (string?)null,
        };
    }

    /// <summary>
    /// The deletion is refused while the broker has devices, unless cascadeDevices is set. The
    /// device count comes from the loaded broker's Devices collection and is read before the
    /// deletion, so the log entry and the result report how many went with it.
    /// </summary>
    [McpServerTool(
        Name = "mqtt_broker_delete",
        Destructive = true,
        Idempotent = true,
        OpenWorld = false)]
    [Description(
        "Deletes an MQTT broker by stable id. A broker that still has devices is refused unless " +
        "cascadeDevices=true explicitly authorizes deleting every child Device and Tag.")]
    public async Task<object> MqttBrokerDelete(
        [Description("Stable broker id from mqtt_broker_list.")] string id,
        [Description("Explicitly authorize deletion of every child Device and Tag. Default false.")] bool cascadeDevices = false,
        CancellationToken cancellationToken = default)
    {
        // This uses the same re-entry as the upsert: the body runs inside the current
        // configuration mutation.
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
        {
            return await RunEngineeringMutationAsync(
                () => this.MqttBrokerDelete(id, cascadeDevices, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        if (!TryParseBrokerId(id, required: false, out var brokerId, out var failure))
        {
            return failure!;
        }

        var brokers = await LoadMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
        // The broker is looked up in the brokers loaded here, so the device count below reflects
        // that read.
        var broker = brokers.FirstOrDefault(candidate => candidate.Id == brokerId);
        if (broker is null)
        {
            return Error($"No MQTT broker has id '{brokerId}'.",
                "Call mqtt_broker_list to list the persisted brokers.");
        }

        var deviceCount = broker.Devices.Count;
        // A broker without devices is deleted whatever cascadeDevices says, and the flag is still
        // passed through and echoed in the result.
        if (deviceCount > 0 && !cascadeDevices)
        {
            return Error($"MQTT broker '{broker.Name}' still contains {deviceCount} device(s).",
                "Review the children with connector_browse, then repeat with cascadeDevices=true " +
                "only if every Device and Tag may be deleted.");
        }

        try
        {
            // The cascade flag decides whether the provisioning layer may remove the child
            // devices. A failure is turned into an Error, and no log entry is written.
            await _provisioning.DeleteMqttBrokerAsync(broker.Id, cascadeDevices, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            return Error($"Deleting MQTT broker '{broker.Name}' failed: {exception.Message}",
                "Reload mqtt_broker_list and retry after checking the current children and Logs feed.");
        }

        AppLog.For(LogSource.Connector).Information(
            "MCP mqtt_broker_delete: MQTT broker {Broker} deleted with {DeviceCount} device(s)",
            broker.Name, deviceCount);

        return new
        {
            deleted = true,
            brokerId = broker.Id,
            broker = broker.Name,
            deviceCount,
            cascadeDevices,
        };
    }

    /// <summary>
    /// Returns a fixed description of the broker surface. Its numbers mirror the limits enforced in
    /// MqttBrokerUpsert: the keep-alive range 5 to 3600 with default 60, client ids of up to 128
    /// characters, and the ports 1883 and 8883 named in the parameter descriptions. Editing either
    /// place without the other lets them disagree.
    /// </summary>
    private static object MqttBrokerCapabilities() => new
    {
        surface = true,
        deviceParentField = "mqttBrokerId",
        tools = new[] { "mqtt_broker_list", "mqtt_broker_upsert", "mqtt_broker_delete" },
        fields = new[]
        {
            "name", "enabled", "host", "port", "useTls", "username", "password",
            "clientId", "keepAliveSeconds", "publishTopicPrefix",
        },
        port = 1883,
        portWithTls = 8883,
        keepAliveSeconds = new
        {
            min = 5,
            max = 3600,
            @default = 60,
        },
        clientIdMaxLength = 128,
        clientIdOnCreate = true,
        deleteConfirmationText = "cascadeDevices=true",
    };

    /// <summary>
    /// Describes the two device modes that ApplyMqttDeviceFieldsAsync accepts and which device
    /// fields each one takes, matching the checks made there.
    /// </summary>
    private static object[] MqttModeCapabilities() => new object[]
    {
        new
        {
            // The silence range 0 to 86400 stated here is the same one ApplyMqttDeviceFieldsAsync
            // reports when CheckSilenceTimeout refuses a value.
            mode = "Plain",
            meaning =
                "Each tag reads one topic, the whole payload or the value at mqttValuePath inside a " +
                "JSON payload; a writable tag publishes on mqttCommandTopic (QoS 1, not retained), as " +
                "text or inside mqttPayloadTemplate. silenceTimeoutSeconds (0-86400" +
                ", 0 = never, the default): a tag whose topic has had no message for that long, " +
                "counted from its last message (a retained one from its arrival) or from when the " +
                "station began listening, fails its read and its readFailureAction applies. Set it " +
                "for a publisher that sends periodically; leave 0 for one that publishes only on a " +
                "change.",
            fields = new[] { "silenceTimeoutSeconds" },
            tagIdentifier = "topic, with no wildcard",
            tagFields = new[] { "mqttValuePath", "mqttCommandTopic", "mqttPayloadTemplate" },
        },
        new
        {
            mode = "SparkplugB",
            meaning =
                "The device is a Sparkplug B edge node, or a device behind one, and each tag reads a " +
                "metric its birth certificate declares, by name; a writable tag is written with the " +
                "protocol's own command (NCMD or DCMD, QoS 0, as the specification requires).",
            fields = new[] { "sparkplugGroupId", "sparkplugEdgeNodeId", "sparkplugDeviceId" },
            tagIdentifier = "metric name, as the birth certificate declares it",
            tagFields = System.Array.Empty<string>(),
        },
    };

    /// <summary>
    /// A field that belongs to another driver, explained rather than ignored, or <c>null</c> for a
    /// device that keeps none: a credential, since an Mqtt device signs in with its broker's account.
    /// </summary>
    private static object? MqttDeviceFieldRefusal(DriverKind kind,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId, string? sparkplugEdgeNodeId, string? sparkplugDeviceId,
        string? host, int? port, int? unitId, string? serialLineId,
        int? rack, int? slot, string? amsNetId, int? deviceId,
        string? matterNodeId, string? serverId, string? resourcePath, string? identifier,
        string? username, string? password, string? bearerToken)
    {
        // For a driver other than Mqtt, only the five Mqtt fields are checked: any of them passed
        // is refused, and none passed gives null. The credential and connection-field checks below
        // apply only to Mqtt devices.
        if (kind != DriverKind.Mqtt)
        {
            return mqttBrokerId is null && mqttMode is null
                && sparkplugGroupId is null && sparkplugEdgeNodeId is null && sparkplugDeviceId is null
                ? null
                : Error("mqttBrokerId, mqttMode and the Sparkplug ids apply only to Mqtt devices.",
                    "Remove them or pass driver 'Mqtt'.");
        }

        // Credentials are checked before connection fields, so a call passing both kinds gets the
        // credential refusal first.
        if (username is not null || password is not null || bearerToken is not null)
        {
            return Error("An Mqtt device signs in with its broker's account and keeps no credentials of its own.",
                "Omit username, password and bearerToken; set them on the broker with mqtt_broker_upsert.");
        }

        // null means none of the twelve connection fields belonging to other drivers was passed.
        // Any single one of them, even a port alone, leads to the refusal below.
        if (host is null && port is null && unitId is null && serialLineId is null
            && rack is null && slot is null && amsNetId is null && deviceId is null
            && matterNodeId is null && serverId is null && resourcePath is null && identifier is null)
        {
            return null;
        }

        return Error("An Mqtt device is reached through its broker and takes no connection fields of its own.",
            "Pass only mqttBrokerId, mqttMode, in Plain mode silenceTimeoutSeconds and, in " +
            "SparkplugB mode, the Sparkplug ids; the broker's host, port, TLS and client id are set with mqtt_broker_upsert.");
    }

    /// <summary>
    /// Applies an Mqtt device's own fields onto <paramref name="target"/> and validates them;
    /// returns <c>null</c> when the device is ready to save.
    /// </summary>
    private async Task<object?> ApplyMqttDeviceFieldsAsync(Device target, string deviceName,
        string? mqttBrokerId, string? mqttMode, string? sparkplugGroupId,
        string? sparkplugEdgeNodeId, string? sparkplugDeviceId,
        int? silenceTimeoutSeconds, CancellationToken cancellationToken)
    {
        // wantedBrokerId stays null when mqttBrokerId is omitted, so the device's current broker
        // is used below.
        Guid? wantedBrokerId = null;
        if (mqttBrokerId is not null && !TryParseBrokerId(mqttBrokerId, required: false, out wantedBrokerId, out var failure))
        {
            return failure!;
        }

        // Which broker the device ends up under: the one requested, or the one it already has on an
        // update that does not name another.
        var selectedBrokerId = wantedBrokerId ?? target.MqttBrokerId;
        // A new device without mqttBrokerId has no broker to fall back on and is refused here.
        if (selectedBrokerId is null)
        {
            return Error($"Mqtt device '{deviceName}' requires a broker.",
                "Call mqtt_broker_list (or create one with mqtt_broker_upsert), then pass its stable id as mqttBrokerId.");
        }

        // The broker must exist among the loaded brokers; whether it is enabled is not checked
        // here.
        var brokers = await LoadMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
        var broker = brokers.FirstOrDefault(candidate => candidate.Id == selectedBrokerId.Value);
        if (broker is null)
        {
            return Error($"No MQTT broker has id '{selectedBrokerId}'.",
                "Call mqtt_broker_list and pass one of its stable ids as mqttBrokerId.");
        }

        // The mode is applied before the id checks, so those checks run against the resulting
        // mode. That is the stored one when mqttMode is omitted.
        if (mqttMode is not null)
        {
            if (!TryParseMqttMode(mqttMode, out var parsed))
            {
                return Error($"Unknown MQTT mode '{mqttMode}'.", "Pass Plain or SparkplugB.");
            }

            target.MqttMode = parsed;
        }

        // Each Sparkplug id is stored only when passed, after passing through NullIfBlank. The
        // Plain branch may still refuse the call after these assignments.
        if (sparkplugGroupId is not null)
        {
            target.SparkplugGroupId = NullIfBlank(sparkplugGroupId);
        }

        if (sparkplugEdgeNodeId is not null)
        {
            target.SparkplugEdgeNodeId = NullIfBlank(sparkplugEdgeNodeId);
        }

        if (sparkplugDeviceId is not null)
        {
            target.SparkplugDeviceId = NullIfBlank(sparkplugDeviceId);
        }

        // In Plain mode any passed Sparkplug id is refused, even an empty string meant to clear
        // it. Ids left from an earlier SparkplugB setup are then cleared, for example when a
        // device is switched from SparkplugB to Plain.
        if (target.MqttMode == MqttDeviceMode.Plain)
        {
            // A Plain device keeps no Sparkplug ids: passing them is refused, and any left over are cleared.
            if (sparkplugGroupId is not null || sparkplugEdgeNodeId is not null || sparkplugDeviceId is not null)
            {
                return Error("The Sparkplug ids apply only to an Mqtt device in SparkplugB mode.",
                    "Pass mqttMode 'SparkplugB' with them, or omit them for a Plain device.");
            }

            target.SparkplugGroupId = null;
            target.SparkplugEdgeNodeId = null;
            target.SparkplugDeviceId = null;

            // The timeout changes only when passed. CheckSilenceTimeout returns null for an
            // accepted value, and 0 means the tag never times out.
            if (silenceTimeoutSeconds is { } timeout)
            {
                if (MqttEndpoint.CheckSilenceTimeout(timeout) is not null)
                {
                    return Error("silenceTimeoutSeconds is out of range.",
                        $"Pass silenceTimeoutSeconds from 0 (never) through {86400}.");
                }

                target.MqttSilenceTimeoutSeconds = timeout;
            }
        }
        else
        {
            // The device's own silence timer: a SparkplugB device's presence is its death
            // certificate, so the Plain setting means nothing there and is refused rather than saved.
            if (silenceTimeoutSeconds is not null)
            {
                return Error("silenceTimeoutSeconds applies only to an Mqtt device in Plain mode: a " +
                    "SparkplugB device's death certificate already says when it went away.",
                    "Omit it for a SparkplugB device, or pass mqttMode 'Plain' with it.");
            }

            // Forcing 0 means a device switched from Plain to SparkplugB keeps no leftover silence
            // timer.
            target.MqttSilenceTimeoutSeconds = 0;

            // A Sparkplug B device is addressed end to end by names the broker carries.
            if (target.SparkplugGroupId is null || target.SparkplugEdgeNodeId is null)
            {
                return Error($"Sparkplug B device '{deviceName}' needs its group id and its edge node id.",
                    "Pass sparkplugGroupId and sparkplugEdgeNodeId as the edge node publishes them " +
                    "(spBv1.0/<group>/NBIRTH/<edge node>); device_discover with mqttBrokerId lists them.");
            }

            // Only the ids that are set are checked, each as a single topic level. The first
            // invalid one is reported by its field name.
            foreach (var (field, value) in new[]
            {
                ("sparkplugGroupId", target.SparkplugGroupId),
                ("sparkplugEdgeNodeId", target.SparkplugEdgeNodeId),
                ("sparkplugDeviceId", target.SparkplugDeviceId),
            })
            {
                if (value is not null && !MqttTopic.IsSparkplugId(value))
                {
                    return Error($"{field} '{value}' is not a Sparkplug B id.",
                        "A Sparkplug id is one topic level: no '/', '+' or '#'.");
                }
            }
        }

        // The device is linked to the broker only after all mode checks pass, and it is linked to
        // the instance loaded above.
        target.MqttBrokerId = broker.Id;
        target.MqttBroker = broker;

        // Two configured devices may not share a Sparkplug identity as SameSparkplugDevice judges
        // it; the device itself is excluded by Id. null here means the device's fields are ready
        // to save.
        var configuredDevices = await LoadConfiguredDevicesAsync(cancellationToken).ConfigureAwait(false);
        var sparkplugConflict = configuredDevices.FirstOrDefault(device =>
            device.Id != target.Id && DeviceDiscoveryIdentity.SameSparkplugDevice(device, target));
        return sparkplugConflict is null
            ? null
            : Error(
                $"Sparkplug B device {MqttScope(target)} on broker '{broker.Name}' is already device '{sparkplugConflict.Name}'.",
                "Edit the existing device, or name another group, edge node or device id.");
    }
}
