/*
 * Deletes a serial line through an MCP tool. The call re-enters itself inside the engineering
 * mutation gate when made outside it. It then resolves the id, counts the devices on the line and
 * refuses while devices remain unless cascading is confirmed. Provisioning does the delete, and
 * every failure is mapped to an error result instead of being thrown.
 */
using System.ComponentModel;
using App.Mqtt;
using ModelContextProtocol.Server;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using AppLog = Lab.Desktop.Application.Diagnostics.AppLog;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>Deletes a serial line by its stable id, through provisioning.</summary>
    [McpServerTool(Name = "serial_line_delete", Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Deletes a serial line by its stable id (from serial_line_list). Refused while a device still " +
        "hangs on the line, unless cascadeDevices=true confirms removing those devices and their tags with " +
        "it; the port is closed before the line is removed. Returns the deleted line's name and id.")]
    public async Task<object> DeleteSerialLineAsync(
        [Description("Stable id of the line, as listed by serial_line_list.")]
        string id,
        [Description("Confirms removing the devices still on the line, with their tags. Default false: refuse while devices use it.")]
        bool cascadeDevices = false,
        CancellationToken cancellationToken = default)
    {
        // Outside the engineering mutation gate, run the whole delete again inside it, as the
        // upsert does.
        var gate = _configurationMutations;
        // With no gate configured the delete runs directly; otherwise the work below runs only
        // when the current mutation already owns the gate.
        if (gate is not null && !gate.IsOwnedByCurrentMutation)
        {
            return await RunEngineeringMutationAsync(
                () => DeleteSerialLineAsync(id, cascadeDevices, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        if (!TryParseLineId(id, required: true, out var lineId, out var error))
        {
            // On a failed parse, error carries the ready-made error result returned to the agent.
            return error!;
        }

        var lines = await LoadSerialLinesAsync(cancellationToken).ConfigureAwait(false);
        // FirstOrDefault yields null when no loaded line has the parsed id.
        var line = lines.FirstOrDefault(item => item.Id == lineId);
        if (line is null)
        {
            return Error(
                $"No serial line has id '{id}'.",
                "Call serial_line_list and pass one of its stable ids.");
        }

        var devices = await LoadConfiguredDevicesAsync(cancellationToken).ConfigureAwait(false);
        // Example: three devices on the line with cascadeDevices false gives onLine = 3, so the
        // delete is refused.
        var onLine = devices.Count(device => device.SerialLineId == line.Id);
        if (onLine > 0 && !cascadeDevices)
        {
            return Error(
                $"Serial line '{line.Name}' still carries {onLine} device(s).",
                "Move or delete those devices first, or pass cascadeDevices=true to remove them with the line.");
        }

        try
        {
            await _provisioning.DeleteSerialLineAsync(line.Id, cascadeDevices, cancellationToken).ConfigureAwait(false);
        }
        catch (PortInUseException conflict)
        {
            // This catch must stay before the general one, or port conflicts would lose their
            // specific hint.
            return Error($"Deleting serial line '{line.Name}' failed: {conflict.Message}", SerialPortConflictHint(conflict));
        }
        catch (Exception failure)
        {
            return Error(
                $"Deleting serial line '{line.Name}' failed: {failure.Message}",
                "Retry, or check the Events page for details.");
        }

        AppLog.For(LogSource.Agent).Information(
            "MCP serial_line_delete: serial line {Line} deleted with {Devices} device(s)",
            line.Name,
            cascadeDevices ? onLine : 0);
        return new
        {
            deleted = true,
            line = line.Name,
            id = line.Id,
            removedDevices = cascadeDevices ? onLine : 0,
        };
    }
}
