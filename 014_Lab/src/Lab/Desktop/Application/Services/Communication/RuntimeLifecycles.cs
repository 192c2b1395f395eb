namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>Starts and stops the station's device communication.</summary>
public interface IRuntimeCommunicationLifecycle
{
    Task StartRuntimeAsync(CancellationToken cancellationToken = default);

    Task StopRuntimeAsync(CancellationToken cancellationToken = default);
}

/// <summary>Starts and stops the station's Modbus TCP server.</summary>
public interface IRuntimeModbusServerLifecycle
{
    Task StartRuntimeAsync(CancellationToken cancellationToken = default);

    Task StopRuntimeAsync(CancellationToken cancellationToken = default);
}

/// <summary>Starts and stops the station's own MQTT broker.</summary>
public interface IRuntimeStationBrokerLifecycle
{
    Task StartRuntimeAsync(CancellationToken cancellationToken = default);

    Task StopRuntimeAsync(CancellationToken cancellationToken = default);
}

/// <summary>Starts and stops the station's MQTT publication.</summary>
public interface IRuntimeMqttPublicationLifecycle
{
    Task StartRuntimeAsync(CancellationToken cancellationToken = default);

    Task StopRuntimeAsync(CancellationToken cancellationToken = default);
}
