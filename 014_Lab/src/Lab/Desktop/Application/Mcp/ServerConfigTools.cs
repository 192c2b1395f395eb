/*
 * Three MCP tools start, stop and restart the embedded OPC UA server through the communication
 * service, and all of them funnel into one shared RunAsync. RunAsync runs the action, serialized
 * through the configuration mutation gate when one was injected. It maps an engineering lock, and
 * any other exception, to MCP error answers. On success it logs and returns a status snapshot read
 * after the action. Restart first checks the configured Enabled flag and, when it is off, refuses
 * without touching the server.
 */
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Configuration;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// A coding agent's hands on the one application-owned OPC UA server. Every answer carries the
/// server's status afterwards, so one tool call saves the status read a model would chain after a
/// mutation; a changed station setting goes through the authoritative Connector Restart instead
/// (connector_refresh).
/// </summary>
/// <param name="communication">The application's communication service; its Connector is MCP's Connector.</param>
/// <param name="configuration">The station's OPC UA settings, read for the status of the server.</param>
[McpServerToolType]
public sealed class ServerConfigTools(
    ICommunicationService communication,
    IServerConfiguration configuration,
    ConfigurationMutationGate? configurationMutations = null)
{
    /// <summary>
    /// Start and stop differ only in the communication method handed to RunAsync; both share its
    /// gating, error mapping and status answer.
    /// </summary>
    [McpServerTool(Name = "server_start", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Turns the embedded OPC UA server on and starts it, so it publishes the Connector runtime's "
        + "devices to OPC UA clients; it stays on across restarts until server_stop. A station starts with it "
        + "off. A client still connects only once the operator trusts its certificate on the server's Client "
        + "access card. A no-op when it is already running; when the Connector itself is not running, it is "
        + "started first, materializing the current configuration. Returns the server status afterwards "
        + "(mirrors server_status).")]
    public Task<object> ServerStart(CancellationToken cancellationToken = default)
        => RunAsync("server_start", communication.StartServerAsync, cancellationToken);

    [McpServerTool(Name = "server_stop", Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Turns the embedded OPC UA server off and stops it gracefully: OPC UA clients are dropped and "
        + "nothing is published until server_start turns it on again, restarts included. The Connector keeps "
        + "reading the equipment, and the Logic, the recordings and tag reads go on. Returns the server status "
        + "afterwards.")]
    public Task<object> ServerStop(CancellationToken cancellationToken = default)
        => RunAsync("server_stop", communication.StopServerAsync, cancellationToken);

    [McpServerTool(Name = "server_restart", Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Restarts the embedded OPC UA server (stop then start) while it is turned on; the Connector "
        + "keeps reading the equipment throughout. A server that is off is refused: server_start turns it on. "
        + "To apply device or tag changes use connector_refresh. Returns the server status afterwards.")]
    public Task<object> ServerRestart(CancellationToken cancellationToken = default)
    {
        // The refusal rests on the configured flag alone and comes before RunAsync, so a server
        // that is off is neither touched, passed through the gate nor logged.
        if (!configuration.Enabled)
            return Task.FromResult<object>(McpToolSupport.Error(
                "The OPC UA server is turned off, so there is nothing to restart.",
                "Call server_start to turn it on and start it."));
        return RunAsync("server_restart", communication.RestartServerAsync, cancellationToken);
    }

    private async Task<object> RunAsync(string tool, Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        try
        {
            // The gate is optional: with none injected the action runs directly; with one, it runs
            // inside the gate's RunSerializedAsync with the same token.
            if (configurationMutations is null)
                await action(cancellationToken).ConfigureAwait(false);
            else
                await configurationMutations.RunSerializedAsync(() => action(cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (EngineeringLockedException)
        {
            // An engineering lock gets its own answer; returning here skips the log line and the
            // status snapshot.
            return McpToolSupport.Error(
                "Configuration is locked while a Unit is running.",
                "Finish every active Unit run, then retry the server operation.");
        }
        catch (Exception ex)
        {
            // Every other exception, cancellation of the token included, becomes an error answer
            // prefixed with the tool name, for example "server_stop failed: " followed by the
            // exception message.
            return McpToolSupport.Error($"{tool} failed: {ex.Message}", "Check the Logs feed (logs_read, area Server) for details.");
        }

        // Reached only on success; Enabled is read after the action, so the log shows the on or
        // off setting the action left behind.
        Diagnostics.AppLog.For(Domain.Components.Communication.Primitives.LogSource.Agent)
            .Information("MCP {Tool:l}: the OPC UA server is {State:l}", tool,
                configuration.Enabled ? "on" : "off");

        // Connector is read once, so its State and Devices come from the same object. The tags
        // field sums every device's tag count: devices with 3 and 5 tags answer devices 2, tags 8.
        var connector = communication.Connector;
        return new
        {
            ok = true,
            tool,
            enabled = configuration.Enabled,
            running = communication.IsServerRunning,
            actuallyAvailable = communication.IsAvailable,
            connectorState = connector.State.ToString(),
            serverFailure = communication.ServerStartFailure?.Message,
            startedAt = communication.StartedAt,
            devices = connector.Devices.Count,
            tags = connector.Devices.Sum(d => d.Tags.Count),
        };
    }
}
