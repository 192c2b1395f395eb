/*
 * Exposes one MCP tool, modbus_server_status, which reports the station's Modbus TCP server. The
 * server, communication and logic services arrive through the primary constructor. They are passed
 * unchanged to ModbusServerMcp.Summary, which builds the whole result. The tool is marked
 * read-only, idempotent and closed-world, and it does not itself change the server. Its
 * Description is the text MCP clients see, so it has to keep agreeing with the fields Summary and
 * Row produce: status values, gap names, register classes, access words and alarm values.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The station's own Modbus TCP server tools the MCP host serves: the station's single
/// answering node, what is connected to it and which of its registers serve what.
/// </summary>
[McpServerToolType]
public sealed class ModbusServerTools(
    IModbusServerService server,
    ICommunicationService communication,
    ILogicRuntime logic)
{
    /// <summary>
    /// Reports the station's own Modbus TCP server: it and its register map,
    /// row by row.
    /// </summary>
    [McpServerTool(
        Name = "modbus_server_status",
        ReadOnly = true,
        Idempotent = true,
        OpenWorld = false)]
    [Description(
        "Reports the station's own Modbus TCP server: the one Connector node that PLCs, HMIs and building systems connect to (it never connects to anything). " +
            "enabled says whether it is turned on (every station starts with it off); port is its TCP port (502 by default); " +
            "status is Off, Listening, PortInUse (another program holds the port), Failed (failure carries the system's words) or RuntimeStopped. It answers any unit id. " +
            "clients lists who is connected now, at most maximumClients at once. " +
            "map lists the register map, one row per served point: registerClass (HoldingRegister, InputRegister, Coil, DiscreteInput), " +
            "the 0-based register and lastRegister it takes, the type and layout with exactly a Modbus tag's fields (type, length for a String, mostSignificantByte and mostSignificantWord where they apply), " +
            "access (ReadOnly, or ReadAndWrite for a holding register or a coil whose source takes writes), " +
            "the source (a Connector tag, a Logic variable or a Logic alarm, by address and id; an alarm row is always ReadOnly and alarmValue says which of its states it serves: Active, Acked or State) " +
            "and what a client reads there now: value and good, or gap (NoSource, SourceRemoved, NoGoodValue, NotRepresentable), " +
            "in which case a client reading the row is answered with Modbus exception 04. " +
            "A register outside the map is answered with exception 02, and so is a write to a read-only row. " +
            "Change the server with modbus_server_configure, modbus_map_upsert and modbus_map_delete.")]
    public object ModbusServerStatus()
    {
        // The result is the anonymous object from Summary, serialized by the MCP host. Renaming a
        // property there changes the JSON field names that the Description promises.
        return ModbusServerMcp.Summary(server, communication, logic);
    }
}
