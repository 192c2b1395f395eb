/*
 * Validates and stores Matter networks, MQTT brokers and serial lines in the configuration
 * repository. Each public save runs its internal worker through
 * configurationMutationGate.RunOptimisticAsync and passes a callback that sets a local changed
 * flag. The worker calls that callback only after the repository write has completed. The public
 * method's finally block raises the provisioning-changed event whenever the flag is set, even if a
 * later step throws. Each worker holds persistenceLock for its whole run, resolves
 * IConfigRepository from a fresh async scope, and creates the record when no stored item has its
 * Id or saves over the stored one otherwise.
 */
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>
/// Infrastructure implementation of connector storage and runtime coordination.
/// </summary>
sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
    /// <summary>
    /// Returns true when a new network was created and false when the stored network with the same
    /// Id was overwritten.
    /// </summary>
    private async Task<bool> SaveMatterNetworkInternalAsync(MatterNetwork network, CancellationToken token, Action onSaved)
    {
        await persistenceLock.WaitAsync(token).ConfigureAwait(false);

        try
        {
            // values refers to the same object as network, so Normalize changes the caller's
            // instance before the checks run.
            MatterNetwork values = network;
            values.Normalize();
            MatterNetworkRefusal? invalid = values.CheckStorable();
            if (invalid is not null)
            {
                throw new MatterNetworkRefusalException(invalid);
            }

            bool added;
            await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
            {
                IConfigRepository repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                IReadOnlyList<MatterNetwork> networks = await repository.GetMatterNetworksAsync(token)
                    .ConfigureAwait(false);
                MatterNetwork? existing = networks.FirstOrDefault(item => item.Id == values.Id);
                // An existing network may be updated but may not switch Kind; the check compares
                // the incoming Kind against the stored one.
                if (existing is not null && existing.Kind != values.Kind)
                {
                    throw new InvalidOperationException("A Matter network's kind cannot change.");
                }

                // Empty names skip the uniqueness check, so several networks can be stored without
                // a name.
                if (values.Name.Length > 0 && networks.Any(item => item.Id != values.Id && item.Name == values.Name))
                {
                    throw new MatterNetworkRefusalException(
                        MatterNetworkRefusal.For(MatterNetworkRefusalReason.NameTaken));
                }

                added = existing is null;
                if (added)
                {
                    await values.CreateAsync(repository, token).ConfigureAwait(false);
                }
                else
                {
                    await values.SaveAsync(repository, token).ConfigureAwait(false);
                }
            }

            // The callback runs after the scope has been disposed, so a refusal or a failed write
            // leaves the caller's flag unset.
            onSaved();

            if (added)
            {
                AppLog.For(LogSource.App, "Provisioning").Information(
                    "Matter {Kind} network {Name} registered for pairing.",
                    values.Kind,
                    values.Name);
            }

            return added;
        }
        finally
        {
            persistenceLock.Release();
        }
    }

    /// <summary>
    /// Returns true when the broker was added and false when an existing broker was updated.
    /// </summary>
    public async Task<bool> SaveMqttBrokerAsync(MqttBroker broker, CancellationToken token)
    {
        bool changed = false;

        try
        {
            return await configurationMutationGate.RunOptimisticAsync(
                    () => SaveMqttBrokerInternalAsync(broker, token, () => changed = true),
                    token)
                .ConfigureAwait(false);
        }
        finally
        {
            // The flag is set only after a completed write, so a failure in the later change
            // notification still raises the event, while a validation refusal does not.
            if (changed)
            {
                RaiseProvisioningChanged(ConnectorProvisioningSubject.MqttBroker, broker.Id, false);
            }
        }
    }

    private async Task<bool> SaveMqttBrokerInternalAsync(MqttBroker broker, CancellationToken token, Action onSaved)
    {
        ArgumentNullException.ThrowIfNull(broker);

        await persistenceLock.WaitAsync(token).ConfigureAwait(false);

        try
        {
            // A broker with an empty Id receives a new Guid on the caller's object. The Id lookup
            // and the event raised by SaveMqttBrokerAsync therefore both use the assigned value.
            broker.Id = broker.Id == Guid.Empty
                ? Guid.NewGuid()
                : broker.Id;
            broker.Normalize();
            broker.Name = ValidationRules.ValidateConfigurationName(broker.Name, "Broker");

            ConnectorRefusal? invalid = broker.CheckStorable();
            if (invalid is not null)
            {
                throw new ConnectorRefusalException(invalid);
            }

            // The stored broker is read before this save's write and is handed to the change
            // notification together with the Id.
            MqttBroker current = await LoadMqttBrokerAsync(broker.Id, token)
                .ConfigureAwait(false);

            bool added;
            await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
            {
                IConfigRepository repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                IReadOnlyList<MqttBroker> brokers = await repository.GetMqttBrokersAsync(token)
                    .ConfigureAwait(false);
                MqttBroker? existing = brokers.FirstOrDefault(item => item.Id == broker.Id);
                // The refusal carries the incoming ClientId and the conflicting broker's name, and
                // it fires even when that name is empty.
                MqttBroker? sameName = brokers.FirstOrDefault(item => item.Id != broker.Id && item.Name == broker.Name);
                if (sameName is not null)
                {
                    throw new ConnectorRefusalException(ConnectorRefusal.For(
                        ConnectorRefusalReason.NameAlreadyRegistered,
                        broker.ClientId,
                        sameName.Name));
                }

                // The device list is cleared on the caller's broker before it is written, so this
                // save stores no devices with it.
                broker.Devices = [];

                added = existing is null;
                if (added)
                {
                    await broker.CreateAsync(repository, token)
                        .ConfigureAwait(false);
                }
                else
                {
                    await broker.SaveAsync(repository, token)
                        .ConfigureAwait(false);
                }
            }

            onSaved();

            // The notification still runs under persistenceLock, after onSaved, so no other save
            // can change the stored broker while it runs.
            await ApplyChangeAsync(
                    () => NotifyMqttBrokerChangedAsync(current, broker.Id),
                    "MQTT broker",
                    null)
                .ConfigureAwait(false);
            return added;
        }
        finally
        {
            persistenceLock.Release();
        }
    }

    /// <summary>
    /// Uses the same gate-and-flag pattern as SaveMqttBrokerAsync: the event for the line's Id is
    /// raised only once its write has completed.
    /// </summary>
    public async Task<bool> SaveSerialLineAsync(SerialLine line, CancellationToken token)
    {
        bool changed = false;

        try
        {
            return await configurationMutationGate.RunOptimisticAsync(
                    () => SaveSerialLineInternalAsync(line, token, () => changed = true),
                    token)
                .ConfigureAwait(false);
        }
        finally
        {
            if (changed)
            {
                RaiseProvisioningChanged(ConnectorProvisioningSubject.SerialLine, line.Id, false);
            }
        }
    }
}
