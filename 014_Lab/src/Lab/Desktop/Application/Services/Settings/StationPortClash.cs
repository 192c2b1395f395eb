namespace Lab.Desktop.Application.Services.Settings;

/// <summary>What a proposed listener port clashes with (see <see cref="StationPortRule"/>); None when it is free.</summary>
public enum StationPortClash
{
    None,
    WebServer,
    AgentAccess,
    OpcUaServer,
    ModbusServer,
    MqttBroker,
    InUse
}
