namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Which way a tag may be used: read, written or both.
/// </summary>
public enum TagAccessType
{
    ReadOnly,
    WriteOnly,
    ReadAndWrite
}

/// <summary>Where a signal is used, the kinds at and above core scope.</summary>
public enum TagUsageKind
{
    /// <summary>
    /// Channel is the default kind.
    /// </summary>
    Channel,
    StopInterlock,
    Automation,
    Variable,
    Action,
    Alarm,
    Dashboard,
    ModbusServer,
    OpcUaServer,
    MqttPublication
}
