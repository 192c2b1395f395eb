/*
 * Maps connector, serial line and MQTT broker states to localized display text through the
 * supplied IStringLocalizer. Each overload throws on a null localizer. Each one sends any value it
 * does not list to a fallback key instead of failing.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Display names for the connector's health values.
/// </summary>
public static class ConnectionHealthNames
{
    public static string For(ConnectionHealth health, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Unknown, and any value not listed here, falls to Health_Unknown.
        return health switch
        {
            ConnectionHealth.Online => text["Health_Online"],
            ConnectionHealth.Partial => text["Health_Partial"],
            ConnectionHealth.Offline => text["Health_Offline"],
            ConnectionHealth.Disabled => text["Health_Disabled"],
            _ => text["Health_Unknown"]
        };
    }

    /// <summary>A serial line's state, on the connector's one line for it.</summary>
    public static string For(SerialLineState state, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Any state not listed, and there is no key for it, reads as idle.
        return state switch
        {
            SerialLineState.Off => text["LineHealth_Off"],
            SerialLineState.Connecting => text["LineHealth_Connecting"],
            SerialLineState.Online => text["LineHealth_Online"],
            SerialLineState.PortFailure => text["LineHealth_PortFailure"],
            _ => text["LineHealth_Idle"]
        };
    }

    /// <summary>An MQTT device's broker link, on the device's one line for it.</summary>
    public static string For(MqttBrokerState state, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Broker states not listed here read as idle.
        return state switch
        {
            MqttBrokerState.Off => text["BrokerHealth_Off"],
            MqttBrokerState.Connecting => text["BrokerHealth_Connecting"],
            MqttBrokerState.Online => text["BrokerHealth_Online"],
            MqttBrokerState.Unreachable => text["BrokerHealth_Unreachable"],
            _ => text["BrokerHealth_Idle"]
        };
    }
}
