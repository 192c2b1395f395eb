/*
 * States for connection health, serial lines and MQTT brokers, plus a clock interface that only
 * raises Ticked; each enum has Unknown or Off as zero, so a default value reads as not known or
 * switched off.
 */
namespace Lab.Desktop.Application.Presentation.Connector;

public enum ConnectionHealth
{
    Unknown = 0,
    Disabled = 1,
    Offline = 2,
    Partial = 3,
    Online = 4,
}

public enum SerialLineState
{
    Off = 0,
    Idle = 1,
    Connecting = 2,
    Online = 3,
    PortFailure = 4,
}

public enum MqttBrokerState
{
    Off = 0,
    Idle = 1,
    Connecting = 2,
    Online = 3,
    Unreachable = 4,
}

internal interface IHealthMonitorClock
{
    event EventHandler Ticked;
}
