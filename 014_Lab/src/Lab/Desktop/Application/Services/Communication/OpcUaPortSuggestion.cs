using System;
using Lab.Desktop.Application.Services.Settings;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Finds the next local port to move the OPC UA host onto when its configured port is refused.
/// </summary>
public static class OpcUaPortSuggestion
{
    /// <summary>Highest port number a TCP listener can bind.</summary>
    public const int HighestPort = 65535;

    /// <summary>
    /// Lowest port, above <paramref name="refusedPort"/>, that is free, is not the Web or Agent API port,
    /// and is not one of the host's other station ports (Modbus, MQTT) - or <c>null</c> when none is.
    /// </summary>
    public static int? After(
        int refusedPort,
        int webPort,
        int agentPort,
        Func<int, bool> isFree,
        int? modbusPort = null,
        int? brokerPort = null)
    {
        ArgumentNullException.ThrowIfNull(isFree);

        // The search starts one above the refused port, or at 1 when that is negative; a refused
        // 65535 yields null at once.
        for (var candidate = Math.Max(refusedPort, 0) + 1; candidate <= HighestPort; candidate++)
        {
            // Clashes are ruled out first with isFree assumed true, so the probe runs only on
            // ports the station rules would accept.
            if (StationPortRule.Of(candidate, webPort, agentPort, opcUaPort: null, isFree: true, modbusPort, brokerPort) is not StationPortClash.None)
                continue;
            if (StationPortRule.Of(candidate, webPort, agentPort, opcUaPort: null, isFree: isFree(candidate), modbusPort, brokerPort) is StationPortClash.None)
                return candidate;
        }

        return null;
    }
}
