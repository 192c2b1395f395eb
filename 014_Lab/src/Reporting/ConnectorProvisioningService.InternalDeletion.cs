/*
 * Removes connector configuration entries (MQTT brokers and serial lines) and reads single
 * devices. Both deletion paths follow one order: take the persistence lock, load the entry,
 * re-read the persisted copy in a fresh service scope, apply the refusal rules, delete, invoke the
 * caller's completion callback, then push the runtime change through ApplyChangeAsync before the
 * lock is released. A missing entry at either read ends the call quietly without the callback. The
 * serial-line path also reserves the line's ports in configuration mode for the whole deletion,
 * including the runtime update.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
    //// ---------------------------------------------------------- MQTT broker

    /// <summary>
    /// Deletes an MQTT broker under the persistence lock. A broker still used
    /// by devices is refused unless <paramref name="force"/> is set; the
    /// station's own broker entry is refused while the station broker is enabled.
    /// </summary>
    private async Task DeleteMqttBrokerInternalAsync(
        Guid entryId,
        bool force,
        CancellationToken cancellationToken,
        Action completed)
    {
        // The wait sits before the try, so a cancelled wait never reaches Release in finally and
        // cannot free a lock this call never took.
        await this.persistenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var broker = await this.LoadMqttBrokerAsync(entryId, cancellationToken).ConfigureAwait(false);
            // A missing entry returns without invoking completed, so the caller gets no completion
            // signal.
            if (broker == null)
            {
                return;
            }

            // The scope ends at the close of this block, so the repository is disposed before the
            // callback and the runtime notification run.
            await using (var scope = this.scopeFactory.CreateAsyncScope())
            {
                var configRepository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                var persisted = await configRepository.GetMqttBrokerAsync(entryId, cancellationToken).ConfigureAwait(false);
                if (persisted == null)
                {
                    return;
                }

                // The station repository is resolved only for the station's own entry id.
                // GetService may yield null, which leaves stationEnabled false and skips the
                // check.
                var stationRepository = entryId == StationBroker.ThisStationEntryId
                    ? scope.ServiceProvider.GetService<IStationBrokerRepository>()
                    : null;
                var stationEnabled = stationRepository != null
                    && (await StationBroker.LoadAsync(stationRepository, cancellationToken).ConfigureAwait(false)).Enabled;
                if (stationEnabled)
                {
                    throw new ConnectorRefusalException(
                        ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerStationEnabled, new object[] { persisted.Name }));
                }

                // The refusal reason depends on the device count. One device uses the singular
                // reason with the name. Three devices use the plural reason with the name and the
                // count 3. With force set, no device deletion runs on this path.
                if (persisted.Devices.Count > 0 && !force)
                {
                    throw new ConnectorRefusalException(persisted.Devices.Count == 1
                        ? ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerHasDevice, new object[] { persisted.Name })
                        : ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerHasDevices, new object[] { persisted.Name, persisted.Devices.Count }));
                }

                await configRepository.DeleteMqttBrokerAsync(entryId, cancellationToken).ConfigureAwait(false);
            }

            // This runs only after the delete has succeeded. Any refusal thrown above skips it.
            completed.Invoke();
            // The broker loaded before the scope is passed on, because the persisted row no longer
            // exists.
            await this.ApplyChangeAsync(
                () => this.NotifyMqttBrokerChangedAsync(broker, entryId),
                "MQTT broker deletion",
                null).ConfigureAwait(false);
        }
        finally
        {
            this.persistenceLock.Release();
        }
    }

    //// -------------------------------------------------------- serial line

    /// <summary>
    /// Deletes a serial line under the persistence lock while its ports are
    /// held for configuration. A line still used by devices is refused unless
    /// <paramref name="force"/> is set.
    /// </summary>
    private async Task DeleteSerialLineInternalAsync(
        Guid entryId,
        bool force,
        CancellationToken cancellationToken,
        Action completed)
    {
        await this.persistenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var line = await this.LoadSerialLineAsync(entryId, cancellationToken).ConfigureAwait(false);
            if (line == null)
            {
                return;
            }

            // The reservation covers the delete and the runtime apply, since the using block
            // closes only after ApplyChangeAsync.
            var portNames = GetDistinctPortNames(new[] { line });
            using (this.serialPorts.Reserve(portNames, ScanMode.Configuration))
            {
                await using (var scope = this.scopeFactory.CreateAsyncScope())
                {
                    var configRepository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                    var persisted = await configRepository.GetSerialLineAsync(entryId, cancellationToken).ConfigureAwait(false);
                    if (persisted == null)
                    {
                        return;
                    }

                    // The reserved names come from the line loaded before the reservation. Here
                    // they are checked against the names of the copy read under the reservation.
                    ValidatePortsCovered(portNames, GetDistinctPortNames(new[] { persisted }));
                    if (persisted.Devices.Count > 0 && !force)
                    {
                        throw new ConnectorRefusalException(persisted.Devices.Count == 1
                            ? ConnectorRefusal.For(ConnectorRefusalReason.SerialLineHasDevice, new object[] { persisted.Name })
                            : ConnectorRefusal.For(ConnectorRefusalReason.SerialLineHasDevices, new object[] { persisted.Name, persisted.Devices.Count }));
                    }

                    // A confirmed cascade removes the line's devices, with their tags, before the line.
                    foreach (var deviceId in persisted.Devices.Select(device => device.Id).ToList())
                    {
                        // The ids are copied into a list before the loop, so each delete runs
                        // against a fixed snapshot and not the live device collection.
                        await configRepository.DeleteDeviceAsync(deviceId, cancellationToken).ConfigureAwait(false);
                    }

                    // The line is deleted only after every device delete has completed.
                    await configRepository.DeleteSerialLineAsync(entryId, cancellationToken).ConfigureAwait(false);
                }

                // The ports stay reserved while the callback and the runtime change run.
                completed.Invoke();
                await this.ApplyChangeAsync(
                    () => this.ApplySerialLineChangeAsync(line, entryId),
                    "serial-line deletion",
                    null).ConfigureAwait(false);
            }
        }
        finally
        {
            this.persistenceLock.Release();
        }
    }

    //// ------------------------------------------------------------- device

    /// <summary>
    /// Reads a device from a fresh configuration scope.
    /// </summary>
    private async Task<Device?> LoadDeviceAsync(Guid deviceId, CancellationToken cancellationToken)
    {
        // The scope is disposed when the method returns, after the awaited read has finished.
        await using var scope = this.scopeFactory.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
            .GetDeviceAsync(deviceId, cancellationToken)
            .ConfigureAwait(false);
    }
}
