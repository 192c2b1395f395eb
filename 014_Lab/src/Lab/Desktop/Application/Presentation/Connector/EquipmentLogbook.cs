/*
 * Enums for the connector view: the verbs in its New menu, the filter over its tree, and the kind
 * of node a selection points at.
 */
namespace Lab.Desktop.Application.Presentation.Connector;

public enum ConnectorNewMenuVerb
{
    NewDevice = 0,
    NewSerialLine = 1,
    NewBroker = 2,
    PairDevice = 3,
    NewFolder = 4,
    NewSubfolder = 5,
    NewTag = 6,
}

public enum ConnectorTreeFilter
{
    All = 0,
    Ok = 1,
    Issues = 2,
    Off = 3,
}

public enum SelectionContextType
{
    /// <summary>
    /// None is zero, so a default selection points at no node.
    /// </summary>
    None = 0,
    DriversFolder = 1,
    ModbusServer = 2,
    OpcUaServer = 3,
    StationBroker = 4,
    Driver = 5,
    SerialLine = 6,
    MqttBroker = 7,
    DeviceFolder = 8,
    Device = 9,
    Tag = 10,
}
