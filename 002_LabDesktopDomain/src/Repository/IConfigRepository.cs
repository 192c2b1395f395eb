/*
 * Declares the storage contract for communication settings. Serial lines, Matter networks and
 * devices each get list, get-by-id, add, update and delete, with the id as a Guid. Server settings
 * are one record, read whole and changed either through an enable switch or through one call that
 * carries every setting. MQTT brokers are the only group with default bodies, so an implementation
 * that leaves them out still compiles and reports no brokers.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Repository;

public interface IConfigRepository
{
    Task<IReadOnlyList<SerialLine>> GetSerialLinesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result type is not nullable, unlike GetMqttBrokerAsync, so this signature does not say
    /// what a missing id yields.
    /// </summary>
    Task<SerialLine> GetSerialLineAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task AddSerialLineAsync(
        SerialLine line,
        CancellationToken cancellationToken = default);

    Task UpdateSerialLineAsync(
        SerialLine line,
        CancellationToken cancellationToken = default);

    Task DeleteSerialLineAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MatterNetwork>> GetMatterNetworksAsync(
        CancellationToken cancellationToken = default);

    Task<MatterNetwork> GetMatterNetworkAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task AddMatterNetworkAsync(
        MatterNetwork network,
        CancellationToken cancellationToken = default);

    Task UpdateMatterNetworkAsync(
        MatterNetwork network,
        CancellationToken cancellationToken = default);

    Task DeleteMatterNetworkAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Device>> GetDevicesAsync(
        CancellationToken cancellationToken = default);

    Task<Device> GetDeviceAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task AddDeviceAsync(
        Device device,
        CancellationToken cancellationToken = default);

    Task UpdateDeviceAsync(
        Device device,
        CancellationToken cancellationToken = default);

    Task DeleteDeviceAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<ServerConfiguration> GetServerConfigurationAsync(
        CancellationToken cancellationToken = default);

    Task SetServerEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Port, names, auth mode and credentials are replaced together in one call with no per-field
    /// update, so a caller changing one setting must pass the current values of all the others.
    /// </summary>
    Task UpdateServerConfigurationAsync(
        int port,
        string applicationName,
        string networkName,
        ServerAuthMode authMode,
        string username,
        string password,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MqttBroker>> GetMqttBrokersAsync(
        CancellationToken cancellationToken = default)
    {
        // The default reads act as an empty store: no brokers, and null for any id.
        return Task.FromResult<IReadOnlyList<MqttBroker>>([]);
    }

    Task<MqttBroker?> GetMqttBrokerAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<MqttBroker?>(null);
    }

    Task AddMqttBrokerAsync(
        MqttBroker broker,
        CancellationToken cancellationToken = default)
    {
        // The default writes return a faulted task instead of throwing, so the
        // NotSupportedException surfaces when the caller awaits the task, not at the call itself.
        return Task.FromException(new NotSupportedException(
            "This repository does not keep MQTT brokers."));
    }

    Task UpdateMqttBrokerAsync(
        MqttBroker broker,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This repository does not keep MQTT brokers."));
    }

    Task DeleteMqttBrokerAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException(new NotSupportedException(
            "This repository does not keep MQTT brokers."));
    }
}
