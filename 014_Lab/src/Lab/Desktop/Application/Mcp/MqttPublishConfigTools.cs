/*
 * Creates, edits and deletes the rows that tell the station what to publish to an MQTT broker, and
 * answers each call with an object instead of throwing. The upsert checks its arguments in a fixed
 * order (row id, access, broker id, row existence, create requirements, source), edits a new or
 * existing entry in place, then adds or saves it through the publication service. Refusals from
 * the store, an engineering lock or a read-only station reach the agent as structured errors
 * through Refusal, which is used as an exception filter. After a save, the row is shaped by
 * MqttPublishMcp.Row from the broker, read in a fresh service scope, and the rows that share that
 * broker.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The agent's hands on the MQTT broker publish configuration: create a row that publishes a Connector tag, a
/// Logic variable or a Logic alarm on its topic, edit one, delete one. The brokers themselves are edited by
/// <see cref="MqttBrokerConfigTools"/>. Local only, like the rest of the tools here.
/// </summary>
[McpServerToolType]
public sealed class MqttPublishConfigTools
{
    private readonly IMqttPublicationService _publication;
    private readonly ICommunicationService _communication;
    private readonly ILogicRuntime _logic;
    /// <summary>
    /// Null when no HostServiceScopes was injected; BrokerAsync then yields null, and the answered
    /// row is shaped without a broker and so without a Sparkplug B placement.
    /// </summary>
    private readonly IServiceScopeFactory? _scopes;

    // A broker publishes a source once and a topic once; the store answers any of it with
    // MqttPublishRefusalException, which Refusal turns into an error the agent can act on instead of a crash.

    public MqttPublishConfigTools(
        IMqttPublicationService publication,
        ICommunicationService communication,
        ILogicRuntime logic,
        HostServiceScopes? scopes = null)
    {
        _publication = publication;
        _communication = communication;
        _logic = logic;
        _scopes = scopes?.ScopeFactory;
    }

    [McpServerTool(Name = "mqtt_publish_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
     Description(
         "Creates a row of what the station publishes to an MQTT broker, or updates one by id. A row publishes one "
         + "source on its topic, as JSON, retained, at QoS 1, every time the source's value or quality changes and "
         + "again each time the broker's session connects (mqtt_publish_list describes the two messages): a "
         + "Connector tag or a Logic variable publishes {value, quality, timestamp}, a Logic alarm {active, acked, "
         + "state, priority, message, timestamp}. access is ReadOnly (the default for every new row: the station "
         + "only reads its own state for the row and subscribes to nothing for it) or ReadAndWrite, which only a tag "
         + "with write access on a driver that writes, or a memory variable, takes: the station then subscribes to "
         + "the row's writeTopic (its topic and /set) and writes {\"value\": ...} or the bare value published there "
         + "to the source through the Logic write funnel, journaled with the origin 'MQTT <broker name>'; a message "
         + "the broker hands over as the one it retained is never written. Anyone who can publish to the broker can "
         + "then write that source: the broker's sign-in is the only guard. A broker publishes a source once and a "
         + "topic once, and no row's topic is another row's writeTopic. topic is optional: omitted or empty, the row "
         + "takes the one suggested from the source's name under the broker's prefix "
         + "(<prefix>/<device>/<tag>, <prefix>/logic/<folders>/<variable>, <prefix>/alarms/<folders>/<alarm>); a "
         + "topic holds no + or # and does not start with $. A rename keeps the row on its source and its topic as "
         + "it is. The broker publishes while it is enabled; rows on a disabled broker wait. On a broker whose "
         + "publishFormat is SparkplugB (mqtt_broker_upsert) the row is published as a Sparkplug B metric instead "
         + "(row.sparkplug: a tag on its device, a variable or an alarm on the station's edge node), its topic kept "
         + "for a switch back to Json, and ReadAndWrite takes the value of an NCMD or DCMD naming that metric "
         + "instead of a writeTopic.")]
    public async Task<object> MqttPublishUpsert(
        [Description("Row id from mqtt_publish_list. Omit to create a row.")] string? id = null,
        [Description("Stable broker id from mqtt_broker_list. Required on create; a row never moves to another broker.")]
        string? brokerId = null,
        [Description(
             "The source: a Connector tag ('Connector.Simulated.Pump.Speed', or the alias as connector_browse lists "
             + "it), a Logic variable ('Variables.Folder.Name') or a Logic alarm ('Alarms.Folder.Name'). Required "
             + "on create.")]
        string? source = null,
        [Description(
             "The topic to publish on. Omit to keep the current one (on create: the suggested one); pass an empty "
             + "string to take the suggested one again.")]
        string? topic = null,
        [Description("ReadOnly or ReadAndWrite. Default on create: ReadOnly.")]
        string? access = null,
        CancellationToken cancellationToken = default)
    {
        // Stays null on create; a blank or whitespace id counts as omitted, not as an error.
        Guid? wanted = null;
        if (!string.IsNullOrWhiteSpace(id))
        {
            if (!Guid.TryParse(id, out var parsedRow))
                return Error($"'{id}' is not a row id.", "Pass an id from mqtt_publish_list, or omit id to create a row.");
            wanted = parsedRow;
        }

        // An unparsable access returns the refusal object as it is; an omitted access leaves
        // accessSupplied null, so an edit keeps the row's current Writable.
        if (!McpToolSupport.TryParseOptional<TagAccessType>(access, out var accessSupplied, out var accessRefusal))
            return accessRefusal!;

        // TagAccessType has a write-only member, but a publication row always publishes, so that
        // value is refused before anything is looked up.
        if (accessSupplied == TagAccessType.WriteOnly)
            return Error(
                "A row of the publication is never write only: the station always publishes it.",
                "Pass ReadOnly or ReadAndWrite.");

        Guid? suppliedBrokerId = null;
        if (!string.IsNullOrWhiteSpace(brokerId))
        {
            if (!Guid.TryParse(brokerId, out var parsedBroker))
                return Error($"'{brokerId}' is not a broker id.", "Pass a stable id from mqtt_broker_list.");
            suppliedBrokerId = parsedBroker;
        }

        // The row is found in the service's current Entries by id; a well-formed id that matches
        // no row is an error, never a create.
        var existing = wanted is null ? null : _publication.Entries.FirstOrDefault(entry => entry.Id == wanted.Value);
        if (wanted is not null && existing is null)
            return Error(
                $"No row of the publication lists has id '{wanted}'.",
                "Call mqtt_publish_list for the rows, or omit id to create one.");

        // Create requirements are checked only here, after the id lookup, so an edit may omit both
        // brokerId and source.
        var created = existing is null;
        if (created && suppliedBrokerId is null)
            return Error("A new row needs the broker it publishes to.", "Pass brokerId from mqtt_broker_list.");
        if (created && string.IsNullOrWhiteSpace(source))
            return Error("A new row needs its source.", "Pass source.");
        // On an edit, a brokerId equal to the row's own broker is accepted and changes nothing;
        // only a different id is refused.
        if (!created && suppliedBrokerId is { } movedTo && movedTo != existing!.BrokerId)
            return Error(
                "A row never moves to another broker.",
                "Omit brokerId, or delete this row and create one on the other broker.");

        // A new entry starts with only its broker; source, topic and access are filled in below
        // before the store sees it.
        var entry = existing ?? new MqttPublishEntry { BrokerId = suppliedBrokerId!.Value };

        // A blank source on an edit leaves the row bound where it was; a source that resolves to
        // nothing stops the call before any field of the entry changes.
        if (!string.IsNullOrWhiteSpace(source))
        {
            if (ResolveSource(source) is not { } resolved)
                return Error(
                    $"No tag, variable or alarm answers to '{source}'.",
                    "Pass a tag address from connector_browse ('Connector.' and the alias), a variable ('Variables.' "
                    + "and its path) or an alarm ('Alarms.' and its path).");
            var (kind, sourceId) = resolved;

            // A row moved onto another source without a topic takes the one suggested for the new source; a row
            // whose source is unchanged keeps its topic, and a topic the agent names is applied below.
            if (topic is null && !created && !(kind == entry.Kind && sourceId == entry.SourceId))
                entry.Topic = string.Empty;
            // Bind runs even when kind and id are unchanged, so a repeated upsert with the same
            // source is harmless.
            entry.Bind(kind, sourceId);
        }

        // Any topic given, including an empty or blank one, overwrites whatever the source step
        // above set; a blank one trims to string.Empty.
        if (topic is not null) entry.Topic = topic.Trim();

        if (accessSupplied is not null)
            entry.Writable = accessSupplied == TagAccessType.ReadAndWrite;

        MqttPublishEntry stored;
        try
        {
            // Both calls return the row as stored, and that returned row (not the edited entry)
            // drives the log line and the answer.
            stored = created
                ? await _publication.AddEntryAsync(entry, cancellationToken).ConfigureAwait(false)
                : await _publication.SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Refusal(ex) is { } envelope)
        {
            // Refusal runs in the filter, so exceptions it does not recognise are not caught and
            // propagate to the caller unchanged.
            return envelope;
        }

        // Logged only after the store accepted the row; refusals and argument errors leave no log
        // entry.
        AppLog.For(LogSource.Agent).Information(
            "MCP mqtt_publish_upsert: MQTT publication row on topic {Topic} {Outcome:l}, {Access:l}",
            stored.Topic, created ? "created" : "updated", stored.Writable ? "read and write" : "read only");
        // Read after the save, so the answer reflects the broker's current format; null when there
        // is no scope or the broker is gone.
        var broker = await BrokerAsync(stored.BrokerId, cancellationToken).ConfigureAwait(false);
        // Every row of the same broker is passed on because a Sparkplug B placement depends on all
        // rows of that broker together, not on this row alone.
        var rowsOfBroker = new List<MqttPublishEntry>();
        rowsOfBroker.AddRange(_publication.Entries
            .Where(entry => entry.BrokerId == stored.BrokerId));
        // Exactly one of created and updated is true.
        return new
        {
            created,
            updated = !created,
            row = MqttPublishMcp.Row(stored, broker, rowsOfBroker, _communication, _logic),
        };
    }

    [McpServerTool(Name = "mqtt_publish_delete", Destructive = true, Idempotent = true, OpenWorld = false),
     Description(
         "Deletes a row of what the station publishes to an MQTT broker, by id. The station stops publishing it; "
         + "the message the broker retained on its topic stays there until something else is published on it. "
         + "The tag, variable or alarm it published is not touched.")]
    public async Task<object> MqttPublishDelete(
        [Description("Row id from mqtt_publish_list.")] string id,
        CancellationToken cancellationToken = default)
    {
        // Unlike the upsert, an id that fails to parse is an error here rather than being read as
        // omitted.
        if (!Guid.TryParse(id, out var rowId))
            return Error($"'{id}' is not a row id.", "Pass an id from mqtt_publish_list.");

        // Looked up first so a missing row gets its own error and the log can name the topic the
        // row published on.
        var existing = _publication.Entries.FirstOrDefault(entry => entry.Id == rowId);
        if (existing is null)
            return Error(
                $"No row of the publication lists has id '{rowId}'.",
                "Call mqtt_publish_list for the rows.");

        try
        {
            await _publication.DeleteEntryAsync(rowId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Refusal(ex) is { } envelope)
        {
            return envelope;
        }

        AppLog.For(LogSource.Agent).Information(
            "MCP mqtt_publish_delete: MQTT publication row on topic {Topic} deleted", existing.Topic);
        // The answer echoes the parsed Guid, so its formatting may differ from the text the agent
        // passed.
        return new { deleted = true, id = rowId };
    }

    /// <summary>
    /// What the agent named, as the kind and id the store binds a source by; null when nothing answers. The agent
    /// names a device tag by the Connector address of connector_browse (its alias when it has one); a Logic variable
    /// or alarm by 'Variables.' or 'Alarms.' and its path under the trees. An unknown prefix is read as a device tag,
    /// so a device alias needs no prefix.
    /// </summary>
    private (ServedSourceKind Kind, Guid Id)? ResolveSource(string source)
    {
        // The prefix is matched regardless of case, so the argument resolves whether the agent writes it like the
        // panes show it or otherwise.
        var text = source.Trim();

        // Ordinal, case-insensitive match; the path handed on is everything after the prefix, e.g.
        // 'Variables.Folder.Name' resolves 'Folder.Name'.
        if (text.StartsWith("Variables.", StringComparison.OrdinalIgnoreCase))
        {
            var variable = _logic.ResolveVariableByPath(text["Variables.".Length..]);
            return variable is null ? null : (ServedSourceKind.Variable, variable.Id);
        }

        if (text.StartsWith("Alarms.", StringComparison.OrdinalIgnoreCase))
        {
            var alarm = _logic.ResolveAlarmByPath(text["Alarms.".Length..]);
            return alarm is null ? null : (ServedSourceKind.Alarm, alarm.Id);
        }

        // Anything that is not a variable or alarm is tried as a tag alias:
        // 'Connector.Simulated.Pump.Speed' looks up 'Simulated.Pump.Speed', and
        // 'Simulated.Pump.Speed' without a prefix looks up the same alias.
        var address = text.StartsWith("Connector.", StringComparison.OrdinalIgnoreCase)
            ? text["Connector.".Length..]
            : text;
        var tag = _communication.ResolveTagByAlias(address);
        return tag is null ? null : (ServedSourceKind.Tag, tag.Id);
    }

    /// <summary>The agent's answer for a refusal of the publication store; null when the exception is none of those.</summary>
    private static object? Refusal(Exception exception)
    {
        // The property pattern pulls the refusal record out of the exception so its Reason picks
        // the hint; the agent still sees the store's own message.
        if (exception is MqttPublishRefusalException { Refusal: var refusal } refused)
        {
            // Any reason not listed falls to the default arm, whose hint assumes the topic's form
            // was refused.
            var next = refusal.Reason switch
            {
                MqttPublishRefusalReason.DuplicateSource =>
                    "Call mqtt_publish_list for the row that publishes it, and edit that one.",
                MqttPublishRefusalReason.DuplicateTopic =>
                    "Pass another topic, or edit the row that publishes on this one.",
                MqttPublishRefusalReason.RowGone => "Call mqtt_publish_list for the rows that exist.",
                MqttPublishRefusalReason.BrokerMissing => "Call mqtt_broker_list for the brokers that exist.",
                MqttPublishRefusalReason.SourceRequiredForWrites =>
                    "Pass source, or access ReadOnly.",
                MqttPublishRefusalReason.SourceNotWritable =>
                    "Pass a tag with write access on a driver that writes, or a memory variable, or access ReadOnly.",
                MqttPublishRefusalReason.TopicIsWriteTopic =>
                    "Pass a topic that is not another row's topic plus /set, nor one whose /set is another row's topic.",
                _ => "Pass a topic of plain levels separated by '/', with no + or # and not starting with $, or "
                    + "omit it for the suggested one.",
            };
            return Error(refused.Message, next);
        }

        // Returning null for every other exception makes the catch filter false, so those
        // exceptions are rethrown rather than turned into errors.
        return exception is EngineeringLockedException engineering
            ? Error(
                engineering.Message,
                "Finish every active Unit run, then retry the configuration change.")
            : exception is StationReadOnlyException readOnly
            ? Error(readOnly.Message, "Restart the complete runtime to make changes.")
            : null;
    }

    /// <summary>
    /// Structured tool error, shaped by <see cref="McpToolSupport.Error"/> like the other tools here.
    /// </summary>
    private static object Error(string error, string hint) => McpToolSupport.Error(error, hint);

    /// <summary>
    /// What the row's broker looks like now, or null when there is no scope to read it from or the broker no
    /// longer exists.
    /// </summary>
    private async Task<MqttBroker?> BrokerAsync(Guid brokerId, CancellationToken cancellationToken)
    {
        // Without a scope factory there is no way to reach the configuration repository from here,
        // so the broker is simply unknown.
        if (_scopes is null)
            return null;
        // A new async scope per call gives the repository its own lifetime; it is disposed once
        // the broker has been read.
        await using var scope = _scopes.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
            .GetMqttBrokerAsync(brokerId, cancellationToken).ConfigureAwait(false);
    }
}
