using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Settings;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Settings;

/// <summary>
/// Reports what a proposed port for one listener would clash with. It checks
/// the ports of the station's other listeners and whether the port is free.
/// </summary>
public static class StationPortRule
{
    /// <summary>
    /// Returns the clashing listener's role. Returns <see cref="StationPortClash.None"/>
    /// when the proposed port is free and no other listener uses it. A port that
    /// another listener is configured for is reported even if it is currently free.
    /// </summary>
    public static StationPortClash Of(
        int port,
        int? webPort,
        int? agentPort,
        int? opcUaPort,
        bool isFree,
        int? modbusPort = null,
        int? brokerPort = null)
    {
        // Other listeners are checked in a fixed order and the first match wins. A null port never
        // equals the proposed port, so an unconfigured listener never clashes.
        if (port == webPort) return StationPortClash.WebServer;
        if (port == agentPort) return StationPortClash.AgentAccess;
        if (port == opcUaPort) return StationPortClash.OpcUaServer;
        if (port == modbusPort) return StationPortClash.ModbusServer;
        if (port == brokerPort) return StationPortClash.MqttBroker;
        // InUse is reported only when no configured listener matches. The caller supplies isFree;
        // this method does not probe the port itself.
        return isFree ? StationPortClash.None : StationPortClash.InUse;
    }
}
