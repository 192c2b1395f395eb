namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Why a discovered value cannot be taken as a tag.</summary>
public enum DiscoveryRefusalReason
{
    /// <summary>
    /// Each reason keeps one discovered value out of the tag list; the others are still offered.
    /// </summary>
    UnsupportedType,
    UnknownType,
    ListOfValues
}

/// <summary>The step a discovery run reports it has reached.</summary>
public enum DiscoveryStepKind
{
    ModbusRtuScanning,
    ModbusRtuProbing,
    ModbusRtuProbed,
    ModbusTcpScanning,
    ModbusTcpProbing,
    ModbusTcpHostSkipped,
    ModbusTcpProbed,
    ModbusProbesCompleted,
    RockwellBroadcasting,
    MqttListening,
    OmronFinsProbing,
    OmronBroadcasting,
    ScpiIdentifying,
    ScpiVisaAbsent,
    NiDaqmxReading,
    NiDaqmxAbsent,
    SnmpWalking,
    /// <summary>
    /// The walk stopped at its limit before reading all of the tree.
    /// </summary>
    SnmpWalkLimited,
    /// <summary>
    /// The agent refused bulk reads, so the walk could not list all of the tree.
    /// </summary>
    SnmpBulkNotSupported,
    /// <summary>
    /// A table was cut short before all of its rows were read.
    /// </summary>
    SnmpTableTruncated,
    DatabaseReading,
    DatabaseScanLimited,
    FileScanLimited
}

/// <summary>Whether a driver can discover what a device offers.</summary>
public enum DiscoverySupport
{
    /// <summary>
    /// None is the default, so a driver offers no discovery unless it says so.
    /// </summary>
    None,
    Supported
}
