/*
 * Saves a device configuration under a lock while holding a reservation on the serial ports it
 * touches. It re-reads the stored configuration in a fresh service scope, runs shared and
 * driver-specific validation, and then creates or updates the record. After a successful write it
 * invokes a caller callback and applies the change onward. Saving a Matter network runs through an
 * optimistic mutation gate, and a provisioning-changed notification is raised whenever the inner
 * save signalled a change, even if the call then throws.
 */
namespace Reporting;

using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
    /// <summary>
    /// Returns true when no stored device had this id, so a new one was created, and false when an
    /// existing record was updated.
    /// </summary>
    private async Task<bool> SaveDeviceInternalAsync(Device device, CancellationToken cancellationToken, Action onSaved)
    {
        ArgumentNullException.ThrowIfNull(device, "device");
        // persistenceLock serializes this whole save and is released in the outer finally however
        // the body exits, including on cancellation after the wait.
        await persistenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            NormalizeDevice(device);
            Device existingDevice = await LoadDeviceAsync(device.Id, cancellationToken).ConfigureAwait(false);
            SerialLine serialLine = await ResolveSerialLineAsync(device, cancellationToken).ConfigureAwait(false);
            await ResolveMqttBrokerAsync(device, cancellationToken).ConfigureAwait(false);
            // The port list comes from the previously stored device, the incoming device and its
            // resolved serial line. The reservation stays held until after the change has been
            // applied.
            IReadOnlyList<string> portsInUse = GetSerialPortsInUse(existingDevice, device, serialLine);
            using (IDisposable disposable = serialPorts.Reserve(portsInUse, ScanMode.Configuration))
            {
                bool saveCompleted;
                await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
                {
                    var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();

                    // Devices are reloaded inside the scope. Whether this id is present decides
                    // between create and update, and the full list feeds the cross-device conflict
                    // checks below.
                    var devices = await repository.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
                    var currentDevice = devices.FirstOrDefault(item => item.Id == device.Id);

                    SerialLine matchedSerialLine = await FindSerialLineAsync(repository, device, cancellationToken).ConfigureAwait(false);
                    device.SerialLine = matchedSerialLine;

                    MqttBroker matchedBroker = await FindMqttBrokerAsync(repository, device, cancellationToken).ConfigureAwait(false);
                    device.MqttBroker = matchedBroker;

                    // Compares the ports reserved earlier with ports recomputed from the freshly
                    // loaded record and the matched serial line.
                    ValidatePortsCovered(portsInUse, GetSerialPortsInUse(currentDevice, device, matchedSerialLine));

                    // Port names available to this driver kind are passed to
                    // ValidationRules.ValidateDevice.
                    var portNames = await ListPortNamesAsync(scope.ServiceProvider, device.DriverKind, cancellationToken).ConfigureAwait(false);

                    ValidateDriverSerialLineConflict(device, devices);
                    ValidateSparkplugIdentity(device, devices);
                    ValidateMqttSilenceTimeout(device);
                    ValidationRules.ValidateDevice(device, devices, portNames);

                    if (device.DriverKind == DriverKind.Http)
                    {
                        var _ = device.BaseUri;
                    }
                    if (device.DriverKind == DriverKind.GenericSerialTcp)
                    {
                        ValidateSerialDevice(device);
                    }
                    if (device.DriverKind == DriverKind.GenericSerialTcp)
                    {
                        ValidateGenericTags(device);
                    }
                    if (device.DriverKind == DriverKind.Scpi)
                    {
                        ValidateScpiDevice(device);
                        ValidateScpiTags(device);
                    }
                    if (device.DriverKind == DriverKind.NiDaqmx)
                    {
                        ValidateDaqmxDevice(device);
                    }
                    if (device.DriverKind == DriverKind.FlukeNetDaq)
                    {
                        ValidateNetDaqDevice(device);
                        ValidateNetDaqBaseChannelConflict(device, devices);
                    }
                    if (device.DriverKind == DriverKind.Snmp)
                    {
                        ValidateSnmpDevice(device);
                    }
                    if (device.DriverKind == DriverKind.File)
                    {
                        ValidateFileDevice(device);
                    }
                    if (device.DriverKind == DriverKind.Database)
                    {
                        ValidateDatabaseDevice(device);
                    }

                    // The matched serial line and broker are cleared only for the write and
                    // restored in the finally. The caller's device object therefore keeps them
                    // whether or not the write throws.
                    device.SerialLine = null;
                    device.MqttBroker = null;
                    try
                    {
                        if (currentDevice is null)
                        {
                            await device.CreateAsync(repository, cancellationToken).ConfigureAwait(false);
                            saveCompleted = true;
                        }
                        else
                        {
                            await device.SaveAsync(repository, cancellationToken).ConfigureAwait(false);
                            saveCompleted = false;
                        }
                    }
                    finally
                    {
                        device.SerialLine = matchedSerialLine;
                        device.MqttBroker = matchedBroker;
                    }
                }

                // This runs only after validation and the write succeeded and the scope was
                // disposed. It runs before the change is applied, so the caller learns of the save
                // even if ApplyChangeAsync fails.
                onSaved();
                // ApplyDeviceChangeAsync receives the device as it was loaded before this save,
                // together with the id.
                await ApplyChangeAsync(() => ApplyDeviceChangeAsync(existingDevice, device.Id), "device", null).ConfigureAwait(false);
                return saveCompleted;
            }
        }
        finally
        {
            persistenceLock.Release();
        }
    }

    public async Task<bool> SaveMatterNetworkAsync(MatterNetwork network, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(network, "network");
        bool changed = false;
        try
        {
            // The inner save sets changed through the callback, and the gate's result is returned
            // unchanged.
            return await configurationMutationGate.RunOptimisticAsync(() => SaveMatterNetworkInternalAsync(network, cancellationToken, () => changed = true), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Because this check sits in a finally, a failure after the inner save signalled a
            // change still raises the notification.
            if (changed)
            {
                RaiseProvisioningChanged(ConnectorProvisioningSubject.MatterNetwork, network.Id, false);
            }
        }
    }
}
