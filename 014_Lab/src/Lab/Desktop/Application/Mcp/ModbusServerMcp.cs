/*
 * Builds plain anonymous-object snapshots of the station's Modbus TCP server for MCP tools to
 * return. Summary takes the server's configuration and its connected clients. It sorts the
 * register-map entries by area, then by register, and passes each one through Row. Row reads the
 * value served now through the server and asks Source what feeds the entry. Source looks the
 * source up among Connector tags or Logic variables and alarms. Vocabulary lists the fixed words a
 * caller may pass, built from the same shape and enum definitions that Row reports.
 */
using System.ComponentModel;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The station's own Modbus TCP server as the user sees it, point for point.
/// </summary>
internal static class ModbusServerMcp
{
    /// <summary>
    /// Status, front door and register map of the station's own Modbus TCP server,
    /// register by register. Use <c>modbus_server_configure</c>,
    /// <c>modbus_map_upsert</c> and <c>modbus_map_delete</c> to change the server.
    /// </summary>
    public static object Summary(
        IModbusServerService server,
        ICommunicationService communication,
        ILogicRuntime logic)
    {
        // Each property is read once into a local, so clientCount and the clients list come from
        // the same collection within one call.
        var configuration = server.Configuration;
        var clients = server.Clients;

        // maximumClients and unit are fixed literals here and are not read from the configuration.
        return new
        {
            enabled = configuration.Enabled,
            port = configuration.Port,
            status = server.Status.ToString(),
            failure = server.Failure,
            unit = "any",
            maximumClients = 16,
            clientCount = clients.Count,
            clients = clients.Select(client => new
            {
                address = client.Address,
                connectedAt = client.ConnectedAt.ToString("O")
            }).ToArray(),
            map = configuration.Entries.OrderBy(entry => entry.Area).ThenBy(entry => entry.Register)
                .Select(entry => Row(server, entry, communication, logic)).ToArray()
        };
    }

    /// <summary>One register-map row, with what a client reads served now.</summary>
    public static object Row(
        IModbusServerService server,
        ModbusMapEntry entry,
        ICommunicationService communication,
        ILogicRuntime logic)
    {
        // The reading is looked up by entry id. Its Good flag decides whether the value is shown;
        // its Gap says why it is not.
        var reading = server.Read(entry.Id);

        // Layout fields are null where they do not apply to the type. For example, an entry with
        // LengthApplies true, Length null and Registers 4 reports length 4. The value is nulled
        // unless the reading is good, and gap is null when it is None, so value and gap are not
        // both set for one row. The access strings match the ones Vocabulary offers.
        return new
        {
            id = entry.Id,
            registerClass = entry.Area.ToString(),
            register = entry.Register,
            lastRegister = entry.LastRegister,
            registers = entry.Registers,
            type = entry.DataType.ToString(),
            length = entry.LengthApplies ? entry.Length ?? entry.Registers : (int?)null,
            mostSignificantByte = entry.ByteOrderApplies ? entry.MostSignificantByte : (bool?)null,
            mostSignificantWord = entry.WordOrderApplies ? entry.MostSignificantWord : (bool?)null,
            access = entry.Writable ? "ReadAndWrite" : "ReadOnly",
            source = Source(entry, communication, logic),
            alarmValue = entry.SourceAlarmId is null ? null : entry.AlarmValue.ToString(),
            value = McpToolSupport.JsonSafeValue(reading.Good ? (object?)reading.Value : null),
            good = reading.Good,
            gap = reading.Gap == ModbusServedGap.None ? null : reading.Gap.ToString()
        };
    }

    /// <summary>
    /// The tag id is checked first, then the variable id, then the alarm id, and the first one set
    /// is reported. An entry with none of them gets a null source.
    /// </summary>
    private static object? Source(
        ModbusMapEntry entry,
        ICommunicationService communication,
        ILogicRuntime logic)
    {
        if (entry.SourceTagId is { } tagId)
        {
            // Every device's tags are searched, and the first tag with that id is used. An unknown
            // id still reports its id, with missing true and a null name. The address is
            // "Connector." plus the alias, and it is given only when the tag has a non-empty
            // alias.
            var tag = communication.Connector.Devices.SelectMany(device => device.Tags)
                .FirstOrDefault(candidate => candidate.Id == tagId);

            return new
            {
                kind = "tag",
                id = tagId,
                address = tag is { Alias.Length: > 0 } ? "Connector." + tag.Alias : null,
                name = tag?.Name,
                missing = tag is null
            };
        }

        if (entry.SourceVariableId is { } variableId)
        {
            // The variable's address is built from its folder chain under the Variables root. A
            // missing variable leaves the address null.
            var variable = logic.Variables.FirstOrDefault(candidate => candidate.Id == variableId);

            return new
            {
                kind = "variable",
                id = variableId,
                address = variable is null ? null : LogicFolderPath.Address(logic.Folders, LogicRoot.Variables, variable.FolderId, variable.Name),
                name = variable?.Name,
                missing = variable is null
            };
        }

        if (entry.SourceAlarmId is { } alarmId)
        {
            // Alarms are resolved through the runtime rather than by scanning a list, and the
            // address is built under the Alarms root.
            var alarm = logic.ResolveAlarmById(alarmId);

            return new
            {
                kind = "alarm",
                id = alarmId,
                address = alarm is null ? null : LogicFolderPath.Address(logic.Folders, LogicRoot.Alarms, alarm.FolderId, alarm.Name),
                name = alarm?.Name,
                missing = alarm is null
            };
        }

        return null;
    }

    /// <summary>
    /// The fixed words a caller may pass: a register class, data type (as in
    /// <see cref="ModbusPointShape"/>, so they agree with a Modbus tag), access
    /// and alarm value.
    /// </summary>
    public static string Vocabulary()
    {
        var classes = string.Join(", ", ModbusPointShape.Classes);
        var types = string.Join(", ", ModbusPointShape.OrderedTypes);
        // These two words are the literals Row emits for access, so they must change together.
        var access = "ReadOnly, ReadAndWrite";
        // The alarm words are the enum's member names, so adding a ServedAlarmValue member adds a
        // word here.
        var alarmValues = string.Join(", ", Enum.GetNames<ServedAlarmValue>());

        return $"registerClass: {classes}; " +
               $"type: {types}; " +
               $"access: {access}; " +
               $"alarmValue: {alarmValues}";
    }
}
