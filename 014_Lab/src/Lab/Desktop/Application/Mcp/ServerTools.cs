/*
 * Builds a single read-only MCP tool that returns a snapshot of the embedded OPC UA server's
 * state. The snapshot combines the switch and endpoint from the server configuration with runtime
 * facts from the communication service and its Connector. It adds the served list only when both
 * optional services were supplied.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic;
using ModelContextProtocol.Server;
using Opc.Ua;

namespace Lab.Desktop.Application.Mcp;

/// <summary>Reports the embedded OPC UA server's state and what it serves.</summary>
[McpServerToolType]
public sealed class ServerTools
{
    private readonly ICommunicationService _communication;
    private readonly IServerConfiguration _configuration;
    /// <summary>
    /// Optional; the served list is built only when this and the logic runtime are both present.
    /// </summary>
    private readonly IOpcUaServedListService? _list;
    private readonly ILogicRuntime? _logic;
    /// <summary>
    /// The list and logic services default to null, so the tool still works without them and
    /// reports an empty list.
    /// </summary>
    public ServerTools(ICommunicationService communication, IServerConfiguration configuration,
        IOpcUaServedListService? list = null, ILogicRuntime? logic = null)
    {
        _communication = communication;
        _configuration = configuration;
        _list = list;
        _logic = logic;
    }

    [McpServerTool(Name = "server_status", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Reports the embedded OPC UA server's health and what it serves: whether it is turned on, whether it is running, since " +
        "when, its endpoint URL, connected client sessions and its list. enabled is the server's switch: a station starts with it off, " +
        "server_start turns it on and server_stop turns it off. running is the server listening; available is the Connector runtime that " +
        "reads the equipment, which goes on reading while the server is off or stopped, so tags can be read whenever available is true. " +
        "serverError says why the server's last start failed, while it is on and stopped for that reason. list is what the server serves, and " +
        "all it serves: one row per tag, Logic variable, alarm or device command, each with its access (ReadOnly or ReadAndWrite) and node, " +
        "the address a client is configured with. A station starts with the list empty, and while it is empty servesNothing is true and a client sees " +
        "nothing of the station; deviceCount and tagCount count the Connector's configuration, not what is served. Change the list with server_list_upsert and server_list_delete.")]
    public object ServerStatus()
    {
        // The Connector is read once here so that state, deviceCount and tagCount all come from
        // the same instance.
        var connector = _communication.Connector;
        // StartedAt is captured once so that the null check and the uptime arithmetic below see
        // the same value.
        var startedAt = _communication.StartedAt;
        // If either optional service is missing, the list falls back to an empty array, which
        // makes servesNothing true and sets the guidance text.
        var list = _list is not null && _logic is not null ? OpcUaServedListMcp.Rows(_list, _communication, _logic) : Array.Empty<object>();
        // uptimeSeconds truncates toward zero, so a start 90.7 seconds ago reports 90. tagCount
        // sums tags over all devices, so devices with 3 and 5 tags give 8.
        return new
        {
            enabled = _configuration.Enabled,
            running = _communication.IsServerRunning,
            available = _communication.IsAvailable,
            state = connector.State.ToString(),
            serverError = _communication.ServerStartFailure?.Message,
            startedAt,
            uptimeSeconds = startedAt is null ? (long?)null : (long)(DateTimeOffset.Now - startedAt.Value).TotalSeconds,
            endpoint = _configuration.Endpoint,
            sessionCount = _communication.Sessions.Count,
            deviceCount = connector.Devices.Count,
            tagCount = connector.Devices.Sum(d => d.Tags.Count),
            servesNothing = list.Length == 0,
            guidance = list.Length == 0
                ? "The list is empty, so the server serves nothing of the station: add rows with server_list_upsert." : null,
            list,
        };
    }
}
