namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The group a driver is listed under.</summary>
public enum DriverCategory
{
    Plcs,
    IndustrialProtocols,
    InstrumentsAndAcquisition,
    Wireless,
    WebAndApis,
    FilesAndDatabases,
    Test
}

/// <summary>The connection fields a driver asks for.</summary>
[System.Flags]
public enum DriverField
{
    /// <summary>
    /// The members are single bits, so a driver asks for any mix by OR-ing them, for example Host |
    /// Port gives 3; None, as 0, asks for nothing.
    /// </summary>
    None = 0,
    Host = 1 << 0,
    Port = 1 << 1,
    UnitId = 1 << 2,
    Serial = 1 << 3,
    RackSlot = 1 << 4,
    AmsNetId = 1 << 5,
    DeviceId = 1 << 6,
    ServerId = 1 << 7,
    ResourcePath = 1 << 8,
    Identifier = 1 << 9,
    Credentials = 1 << 10,
    BearerToken = 1 << 11
}

/// <summary>Which driver a device talks through.</summary>
public enum DriverKind
{
    /// <summary>
    /// Simulated is the default member, so an unset kind means the simulated driver.
    /// </summary>
    Simulated,
    ModbusTcp,
    ModbusRtu,
    OpcUa,
    OpcDa,
    Siemens,
    Rockwell,
    Beckhoff,
    Mitsubishi,
    BacNet,
    Iec61850,
    Ocpp,
    Redfish,
    Matter,
    LoRaWan,
    AvevaPi,
    Http,
    Mqtt,
    GenericSerialTcp,
    Omron,
    Scpi,
    NiDaqmx,
    Snmp,
    File,
    Database,
    FlukeNetDaq
}
