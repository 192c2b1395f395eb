using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Lab.Desktop.Domain.Components.Communication;

/// <summary>A change the station's MQTT broker refused, with the refusal it stands for.</summary>
public sealed class StationBrokerRefusalException(StationBrokerRefusal refusal)
    : InvalidOperationException(Format(refusal))
{
    public StationBrokerRefusal Refusal { get; } = refusal;

    private static string Format(StationBrokerRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

/// <summary>A change or write the station's Modbus server refused, with the refusal it stands for.</summary>
public sealed class ModbusServerRefusalException(ModbusServerRefusal refusal)
    : InvalidOperationException(Format(refusal))
{
    public ModbusServerRefusal Refusal { get; } = refusal;

    private static string Format(ModbusServerRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

/// <summary>A change or write the OPC UA served list refused, with the refusal it stands for.</summary>
public sealed class OpcUaServedRefusalException(OpcUaServedRefusal refusal)
    : InvalidOperationException(Format(refusal))
{
    public OpcUaServedRefusal Refusal { get; } = refusal;

    private static string Format(OpcUaServedRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

/// <summary>An MQTT publication row the store refused, with the refusal it stands for.</summary>
public sealed class MqttPublishRefusalException(MqttPublishRefusal refusal)
    : InvalidOperationException(Format(refusal))
{
    public MqttPublishRefusal Refusal { get; } = refusal;

    private static string Format(MqttPublishRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}
