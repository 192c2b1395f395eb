/*
 * Applies one changed serial line, MQTT broker or device to the configuration repository. A null
 * source deletes the record under duplicateSourceId; otherwise the record is looked up by the
 * source's Id, then added if absent or updated if present. Each call resolves its repository from
 * its own async DI scope. SaveDeviceAsync runs a device save through an optimistic mutation gate
 * and raises a change event only when the save reports a change.
 */
using System;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting
{
    internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
    {
        private async Task ApplySerialLineChangeAsync(SerialLine source, Guid duplicateSourceId)
        {
            // The scope is disposed when the method returns, so the repository must not be used
            // outside this call.
            await using var _ = this.scopeFactory.CreateAsyncScope();
            var configRepository = _.ServiceProvider.GetRequiredService<IConfigRepository>();

            // With no source there is no Id to read, so the caller's duplicateSourceId names the
            // record to delete.
            if (source == null)
            {
                await configRepository.DeleteSerialLineAsync(duplicateSourceId).ConfigureAwait(false);
                return;
            }

            var current = await configRepository.GetSerialLineAsync(source.Id).ConfigureAwait(false);
            
            if( current == null)
            {
                await configRepository.AddSerialLineAsync(source).ConfigureAwait(false);
            }
            else
            {
                // Only on update, the source is passed with an empty device collection; this
                // mutates the caller's object.
                source.Devices = [];
                await configRepository.UpdateSerialLineAsync(source).ConfigureAwait(false);
            }
        }

        private async Task NotifyMqttBrokerChangedAsync(MqttBroker source, Guid duplicateSourceId)
        {
            await using var _ = this.scopeFactory.CreateAsyncScope();
            var configRepository = _.ServiceProvider.GetRequiredService<IConfigRepository>();

            if (source == null)
            {
                await configRepository.DeleteMqttBrokerAsync(duplicateSourceId).ConfigureAwait(false);
                return;
            }

            var current = await configRepository.GetMqttBrokerAsync(source.Id).ConfigureAwait(false);
            if( current == null)
            {
                await configRepository.AddMqttBrokerAsync(source).ConfigureAwait(false);
            }
            else
            {
                // Same pattern as serial lines: on update the broker's device collection is
                // replaced with an empty one before saving.
                source.Devices = [];
                await configRepository.UpdateMqttBrokerAsync(source).ConfigureAwait(false);
            }
        }

        private async Task ApplyDeviceChangeAsync(Device source, Guid duplicateSourceId)
        {
            await using var _ = this.scopeFactory.CreateAsyncScope();
            var configRepository = _.ServiceProvider.GetRequiredService<IConfigRepository>();

            if (source == null)
            {
                await configRepository.DeleteDeviceAsync(duplicateSourceId).ConfigureAwait(false);
                return;
            }

            var current = await configRepository.GetDeviceAsync(source.Id).ConfigureAwait(false);

            if (current == null)
            {
                // On insert, both parent references are cleared on the caller's object before
                // adding; on update below they are left as given.
                source.SerialLine = null;
                source.MqttBroker = null;
                await configRepository.AddDeviceAsync(source).ConfigureAwait(false);
            }
            else
            {
                
                await configRepository.UpdateDeviceAsync(source).ConfigureAwait(false);
            }
        }

        public async Task<bool> SaveDeviceAsync(
            Device source,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Set through the callback passed to SaveDeviceInternalAsync, so the outer method
            // learns whether anything was saved.
            var changed = false;

            try
            {
                return await this.configurationMutationGate.RunOptimisticAsync<bool>(
                    () => SaveDeviceInternalAsync(source, cancellationToken, () => changed = true),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Because this runs in finally, the event is still raised if a change was recorded
                // before an exception or cancellation.
                if (changed)
                {
                    RaiseProvisioningChanged(ConnectorProvisioningSubject.Device, source.Id, false);
                }
            }
        }
    }
}
