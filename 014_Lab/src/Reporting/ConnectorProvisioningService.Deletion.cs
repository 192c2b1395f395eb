/*
 * Removes devices, Matter networks and MQTT brokers from the stored configuration. Each public
 * method runs an internal worker through the configuration mutation gate, passing a callback that
 * marks the record as deleted. A finally block raises the provisioning-changed notification only
 * when that mark is set. Device deletion takes the persistence lock and reserves the device's
 * serial ports, then deletes inside a fresh scope and applies the runtime change. Matter network
 * deletion uses the same lock and scope pattern, without port handling or a runtime apply.
 */
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
    public async Task DeleteDeviceAsync(Guid id, CancellationToken ct)
    {
        // Only the worker's callback sets this, after the repository delete. Checking it in
        // finally means listeners still hear of a completed delete when a later step throws.
        bool deleted = false;
        try
        {
            await configurationMutationGate.RunOptimisticAsync(() => DeleteDeviceInternalAsync(id, ct, () => deleted = true), ct).ConfigureAwait(false);
        }
        finally
        {
            if (deleted)
            {
                RaiseProvisioningChanged(ConnectorProvisioningSubject.Device, id, true);
            }
        }
    }

    public async Task DeleteMatterNetworkAsync(Guid id, CancellationToken ct)
    {
        bool deleted = false;
        try
        {
            await configurationMutationGate.RunOptimisticAsync(() => DeleteMatterNetworkInternalAsync(id, ct, () => deleted = true), ct).ConfigureAwait(false);
        }
        finally
        {
            if (deleted)
            {
                RaiseProvisioningChanged(ConnectorProvisioningSubject.MatterNetwork, id, true);
            }
        }
    }

    public async Task DeleteMqttBrokerAsync(Guid id, bool force, CancellationToken ct)
    {
        bool deleted = false;
        try
        {
            await configurationMutationGate.RunOptimisticAsync(() => DeleteMqttBrokerInternalAsync(id, force, ct, () => deleted = true), ct).ConfigureAwait(false);
        }
        finally
        {
            if (deleted)
            {
                RaiseProvisioningChanged(ConnectorProvisioningSubject.MqttBroker, id, true);
            }
        }
    }

    /// <summary>
    /// Returns an empty list for simulated drivers or when no declared-folder service is
    /// registered. Otherwise it lists the entries under the connector-devices area, keyed by the
    /// driver kind's name.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ListPortNamesAsync(IServiceProvider services, DriverKind driverKind, CancellationToken ct)
    {
        if (driverKind == DriverKind.Simulated)
        {
            return Array.Empty<string>();
        }

        IDeclaredFolderService? folders = services.GetService<IDeclaredFolderService>();
        if (folders == null)
        {
            return Array.Empty<string>();
        }

        return await folders.ListAsync(DeclaredFolderArea.ConnectorDevices, driverKind.ToString(), ct).ConfigureAwait(false);
    }

    private async Task DeleteDeviceInternalAsync(Guid deviceId, CancellationToken ct, Action onDeleted)
    {
        // Serialises this delete with other persistence work; the finally releases the lock on
        // every path, including the early return.
        await persistenceLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Device device = await LoadDeviceAsync(deviceId, ct).ConfigureAwait(false);
            // The ports are taken from the device as first loaded. The reservation stays held
            // through both the store delete and the runtime apply below.
            IReadOnlyList<string> portNames = GetSerialPortsInUse(device, null, null);
            using (serialPorts.Reserve(portNames, ScanMode.Configuration))
            {
                await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
                {
                    IConfigRepository repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                    Device? stored = await repository.GetDeviceAsync(deviceId, ct).ConfigureAwait(false);
                    // A record already gone ends quietly: onDeleted is not called, so no change
                    // notification is raised.
                    if (stored == null)
                    {
                        return;
                    }

                    // Compares the freshly read record's ports with those reserved from the first
                    // load.
                    ValidatePortsCovered(portNames, GetSerialPortsInUse(stored, null, null));
                    await repository.DeleteDeviceAsync(deviceId, ct).ConfigureAwait(false);
                    // Marked before the runtime apply, so a failing apply still leaves the caller
                    // raising the notification.
                    onDeleted();
                }

                // Runs after the scope is disposed and uses the device loaded before deletion.
                await ApplyChangeAsync(() => ApplyDeviceChangeAsync(device, deviceId), "device deletion", null).ConfigureAwait(false);
            }
        }
        finally
        {
            persistenceLock.Release();
        }
    }

    private async Task DeleteMatterNetworkInternalAsync(Guid networkId, CancellationToken ct, Action onDeleted)
    {
        await persistenceLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Kept outside the scope so the log line below can still name the removed network.
            MatterNetwork network;
            await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
            {
                IConfigRepository repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                MatterNetwork? stored = await repository.GetMatterNetworkAsync(networkId, ct).ConfigureAwait(false);
                if (stored == null)
                {
                    return;
                }

                network = stored;
                await stored.DeleteAsync(repository, ct).ConfigureAwait(false);
            }

            onDeleted();
            // Only the network record is removed; paired devices are left as they are.
            AppLog.For(LogSource.Connector, "Provisioning").Information("Matter {Kind} network {Name} removed; the devices paired into it are unchanged.", network.Kind, network.Name);
        }
        finally
        {
            persistenceLock.Release();
        }
    }
}
