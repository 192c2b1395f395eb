/*
 * Looks up the serial line and MQTT broker that a device points to, and applies configuration
 * changes with recovery. The Resolve methods load each record through their own short-lived DI
 * scope and attach it to the device. The Find methods query a repository the caller passes in and
 * leave the device's navigation property unset. Both pairs clear a device's link when its driver
 * does not need one, and turn a missing record into a ConnectorRefusalException. ApplyChangeAsync
 * wraps an apply step with rollback, restart and stop, and turns every failure into a single
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>
/// Desktop-side realization of <see cref="IConnectorProvisioningService"/>. It reads the
/// serial lines and MQTT brokers from the config repository on every call rather than
/// caching them, so a device reload reflects whatever was saved last.
/// </summary>
internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
    private async Task<SerialLine> ResolveSerialLineAsync(Device device, CancellationToken ct)
    {
        // A device without a serial line has both its id and its navigation cleared, so no stale
        // link survives, and the method yields null.
        if (!device.UsesSerialLine)
        {
            device.SerialLineId = null;
            device.SerialLine = null;
            return null;
        }

        var serialLineId = RequireSerialLineId(device);
        // A missing record becomes a refusal tagged SerialLineNotFound that carries the id that
        // was looked up.
        var configured = await LoadSerialLineAsync(serialLineId, ct).ConfigureAwait(false)
            ?? throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SerialLineNotFound, serialLineId));

        // The driver-kind check runs before the assignment, so device.SerialLine is set only after
        // the check returns.
        EnsureDriverKindMatches(device, configured);
        device.SerialLine = configured;
        return configured;
    }

    private async Task<SerialLine> LoadSerialLineAsync(Guid serialLineId, CancellationToken ct)
    {
        // Each call creates a fresh async scope and resolves the repository from it. The scope is
        // disposed only after the awaited query finishes, so nothing is reused between calls.
        await using var scope = scopeFactory.CreateAsyncScope();
        var configRepository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        return await configRepository.GetSerialLineAsync(serialLineId, ct).ConfigureAwait(false);
    }

    private async Task<MqttBroker> ResolveMqttBrokerAsync(Device device, CancellationToken ct)
    {
        // Only Mqtt devices keep a broker link. Every other driver kind has its id and navigation
        // cleared.
        if (device.DriverKind != DriverKind.Mqtt)
        {
            device.MqttBrokerId = null;
            device.MqttBroker = null;
            return null;
        }

        // Unlike the serial-line path, no driver-kind check follows. The loaded broker is attached
        // once it is found.
        var mqttBrokerId = RequireMqttBrokerId(device);
        var configured = await LoadMqttBrokerAsync(mqttBrokerId, ct).ConfigureAwait(false)
            ?? throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerNotFound, mqttBrokerId));

        device.MqttBroker = configured;
        return configured;
    }

    private async Task<MqttBroker> LoadMqttBrokerAsync(Guid mqttBrokerId, CancellationToken ct)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var configRepository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        return await configRepository.GetMqttBrokerAsync(mqttBrokerId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Static counterpart that uses the caller's repository instead of its own scope. It does not
    /// set device.SerialLine, and it reports SerialLineReferenceNotFound rather than
    /// SerialLineNotFound.
    /// </summary>
    private static async Task<SerialLine> FindSerialLineAsync(IConfigRepository configRepository, Device device, CancellationToken ct)
    {
        if (!device.UsesSerialLine)
        {
            device.SerialLineId = null;
            device.SerialLine = null;
            return null;
        }

        var serialLineId = RequireSerialLineId(device);
        var configured = await configRepository.GetSerialLineAsync(serialLineId, ct).ConfigureAwait(false)
            ?? throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SerialLineReferenceNotFound, serialLineId));

        EnsureDriverKindMatches(device, configured);
        return configured;
    }

    private static async Task<MqttBroker> FindMqttBrokerAsync(IConfigRepository configRepository, Device device, CancellationToken ct)
    {
        if (device.DriverKind != DriverKind.Mqtt)
        {
            device.MqttBrokerId = null;
            device.MqttBroker = null;
            return null;
        }

        var mqttBrokerId = RequireMqttBrokerId(device);
        // The broker is returned without being attached to the device. A missing one becomes a
        // refusal tagged MqttBrokerReferenceNotFound.
        return await configRepository.GetMqttBrokerAsync(mqttBrokerId, ct).ConfigureAwait(false)
            ?? throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerReferenceNotFound, mqttBrokerId));
    }

    /// <summary>
    /// Applies a configuration change and, on failure, runs rollback, then restart, then stop only
    /// if restart failed. Each step's error is caught so later steps still run, and every collected
    /// error goes into one exception that is always thrown. The caller therefore sees the original
    /// failure even when recovery succeeds. Callers pass first the step that puts the stored
    /// state back, and last the apply (null for applying the whole configuration).
    /// </summary>
    private async Task ApplyChangeAsync(Func<Task> rollback, string name, Func<Task>? apply)
    {
        try
        {
            // When apply is null, the whole configuration is applied. All steps use
            // CancellationToken.None, so cancellation cannot cut recovery short.
            await (apply?.Invoke() ?? communication.ApplyConfigurationAsync(CancellationToken.None)).ConfigureAwait(false);
        }
        catch (Exception applyError)
        {
            Exception rollbackError = null;
            Exception restartError = null;
            Exception stopError = null;

            try
            {
                await rollback().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                rollbackError = ex;
            }

            try
            {
                await communication.RestartAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                restartError = ex;
            }

            // A restart that succeeds leaves stopError null. Stop is attempted only when the
            // restart itself threw.
            if (restartError != null)
            {
                try
                {
                    await communication.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    stopError = ex;
                }
            }

            // rollbackError, restartError and stopError may each be null here, while applyError is
            // always present.
            throw BuildApplyFailureException(name, applyError, rollbackError, restartError, stopError);
        }
    }
}
