using System.Collections.Generic;
using App.Mqtt;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Reporting
{
    /// <summary>
    ///     Saves and deletes serial lines, Matter networks, MQTT brokers and devices,
    ///     validating each before it is stored.
    /// </summary>
    internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
    {
        private readonly IServiceScopeFactory scopeFactory;
        private readonly ICommunicationService communication;
        private readonly ConfigurationMutationGate configurationMutationGate;
        private readonly PortReservationService serialPorts;
        private EventHandler<ConnectorProvisioningChange>? changedHandler;

        // One configuration edit at a time.
        private readonly SemaphoreSlim persistenceLock = new(1, 1);

        public ConnectorProvisioningService(
            IServiceScopeFactory scopeFactory,
            ICommunicationService communication,
            ConfigurationMutationGate configurationMutations,
            PortReservationService serialPorts)
        {
            this.scopeFactory = scopeFactory;
            this.communication = communication;
            this.configurationMutationGate = configurationMutations;
            this.serialPorts = serialPorts;
        }

        internal ConnectorProvisioningService(
            IServiceScopeFactory scopeFactory,
            ICommunicationService communication,
            ConfigurationMutationGate configurationMutations)
            : this(scopeFactory, communication, configurationMutations, new PortReservationService())
        {
        }

        /// <summary>
        /// Handlers are combined without a lock. They are invoked while the persistence lock is
        /// held, so a handler that calls back into a save or delete here waits for that lock and
        /// never completes.
        /// </summary>
        public event EventHandler<ConnectorProvisioningChange>? Changed
        {
            add => changedHandler += value;
            remove => changedHandler -= value;
        }

        public Task<bool> SaveSerialLineAsync(SerialLine line, CancellationToken cancellationToken = default) =>
            SaveSerialLineInternalAsync(line, cancellationToken, null);

        private async Task<bool> SaveSerialLineInternalAsync(SerialLine line, CancellationToken cancellationToken, Action? onCommitted)
        {
            // If cancellation fires while waiting, WaitAsync throws before the try, so Release in
            // finally is never reached for a lock that was not taken.
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                // Normalizing happens inside the lock and before the read, so the conflict check
                // compares the normalized request against what is stored.
                NormalizeSerialLine(line);
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();

                var current = await repo.GetSerialLineAsync(line.Id, cancellationToken);
                EnsureNoConflictingLine(current, line);

                await repo.SaveSerialLineAsync(line, cancellationToken);
                // The commit callback and the change event run only after the repository save
                // returns, and still inside the lock, so handlers see the stored state and no
                // other edit overlaps. If the save throws, neither runs.
                onCommitted?.Invoke();
                // A serial line reports no driver kind, since a line serves several kinds.
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Settings(line.Id, (DriverKind?)null));
                return true;
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task DeleteSerialLineAsync(Guid lineId, bool cascadeDevices, CancellationToken cancellationToken = default) =>
            DeleteSerialLineInternalAsync(lineId, cascadeDevices, cancellationToken, null);

        private async Task DeleteSerialLineInternalAsync(Guid lineId, bool cascadeDevices, CancellationToken cancellationToken, Action? onDeleted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                // The repository applies cascadeDevices. Deletes do no conflict check against a
                // running line.
                await repo.DeleteSerialLineAsync(lineId, cascadeDevices, cancellationToken);
                onDeleted?.Invoke();
                // Deletes report an inventory change without an id, while saves report settings
                // for one id.
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Inventory());
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task<bool> SaveMatterNetworkAsync(MatterNetwork network, CancellationToken cancellationToken = default) =>
            SaveMatterNetworkInternalAsync(network, cancellationToken, null);

        private async Task<bool> SaveMatterNetworkInternalAsync(MatterNetwork network, CancellationToken cancellationToken, Action? onCommitted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();

                await repo.SaveMatterNetworkAsync(network, cancellationToken);
                onCommitted?.Invoke();
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Settings(network.Id, DriverKind.Matter));
                return true;
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task DeleteMatterNetworkAsync(Guid networkId, CancellationToken cancellationToken = default) =>
            DeleteMatterNetworkInternalAsync(networkId, cancellationToken, null);

        private async Task DeleteMatterNetworkInternalAsync(Guid networkId, CancellationToken cancellationToken, Action? onDeleted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                await repo.DeleteMatterNetworkAsync(networkId, cancellationToken);
                onDeleted?.Invoke();
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Inventory());
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task<bool> SaveMqttBrokerAsync(MqttBroker broker, CancellationToken cancellationToken = default) =>
            SaveMqttBrokerInternalAsync(broker, cancellationToken, null);

        private async Task<bool> SaveMqttBrokerInternalAsync(MqttBroker broker, CancellationToken cancellationToken, Action? onCommitted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();

                await repo.SaveMqttBrokerAsync(broker, cancellationToken);
                onCommitted?.Invoke();
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Settings(broker.Id, DriverKind.Mqtt));
                return true;
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task DeleteMqttBrokerAsync(Guid brokerId, bool cascadeDevices, CancellationToken cancellationToken = default) =>
            DeleteMqttBrokerInternalAsync(brokerId, cascadeDevices, cancellationToken, null);

        private async Task DeleteMqttBrokerInternalAsync(Guid brokerId, bool cascadeDevices, CancellationToken cancellationToken, Action? onDeleted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                await repo.DeleteMqttBrokerAsync(brokerId, cascadeDevices, cancellationToken);
                onDeleted?.Invoke();
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Inventory());
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task<bool> SaveDeviceAsync(Device device, CancellationToken cancellationToken = default) =>
            SaveDeviceInternalAsync(device, cancellationToken, null);

        private async Task<bool> SaveDeviceInternalAsync(Device device, CancellationToken cancellationToken, Action? onCommitted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                // Name, tag, interval and unit checks run before any repository read, so a bad
                // device fails without touching storage.
                NormalizeDevice(device);
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();

                // The line and broker lookups are run for their checks. A device of the wrong
                // kind, a missing link or a dangling link throws before the save.
                var serialLine = await FindSerialLineAsync(repo, device, cancellationToken);
                var mqttBroker = await FindMqttBrokerAsync(repo, device, cancellationToken);

                // A Sparkplug device's identity is its topic on a broker, and two devices
                // sharing one on that broker are one device to anything subscribed.
                if (device.DriverKind is DriverKind.Mqtt)
                {
                    // All stored devices are loaded as peers. SparkplugIdentityMatch.Conflicts
                    // decides which of them clash.
                    var peers = await repo.GetDevicesAsync(cancellationToken);
                    ValidateSparkplugIdentity(device, peers);
                }

                // This runs for every device. A non-MQTT device or one outside Connector mode has
                // its timeout reset to 0 before it is stored.
                ValidateMqttSilenceTimeout(device);

                await repo.SaveDeviceAsync(device, cancellationToken);
                onCommitted?.Invoke();
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Settings(device.Id, device.DriverKind));
                return true;
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        public Task DeleteDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
            DeleteDeviceInternalAsync(deviceId, cancellationToken, null);

        private async Task DeleteDeviceInternalAsync(Guid deviceId, CancellationToken cancellationToken, Action? onDeleted)
        {
            await persistenceLock.WaitAsync(cancellationToken);
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
                await repo.DeleteDeviceAsync(deviceId, cancellationToken);
                onDeleted?.Invoke();
                changedHandler?.Invoke(this, ConnectorProvisioningChange.Inventory());
            }
            finally
            {
                persistenceLock.Release();
            }
        }

        private async Task<SerialLine> ResolveSerialLineAsync(
            Device device,
            CancellationToken cancellationToken)
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            return await FindSerialLineAsync(repo, device, cancellationToken);
        }

        private static async Task<SerialLine> FindSerialLineAsync(
            IConfigRepository repo,
            Device device,
            CancellationToken cancellationToken)
        {
            // Only these three drivers hang on a serial line. Any other device must carry no line
            // id and resolves to null.
            if (device.DriverKind is not (DriverKind.ModbusRtu or DriverKind.EnergyMeter or DriverKind.Dnp3))
            {
                if (device.SerialLineId is not null)
                {
                    throw new ConnectorRefusalException(ConnectorRefusal.For(
                        ConnectorRefusalReason.UnitIdBelongsToSerialLine));
                }
                return null!;
            }

            var lineId = RequireSerialLineId(device);
            // A line already attached to the device is preferred over a repository read.
            var line = device.SerialLine ?? await repo.GetSerialLineAsync(lineId, cancellationToken);
            if (line is null)
            {
                throw new InvalidOperationException("The device's serial line no longer exists.");
            }
            EnsureDriverKindMatches(device, line);
            return line;
        }

        private static void EnsureDriverKindMatches(Device device, SerialLine line)
        {
            if (line.DriverKind == device.DriverKind)
            {
                return;
            }
            throw new ConnectorRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.DeviceDriverIncompatibleWithLine,
                line.Name,
                Driver.For(line.DriverKind).DisplayName,
                Driver.For(device.DriverKind).DisplayName));
        }

        private static Guid RequireSerialLineId(Device device)
        {
            // Guid.Empty counts as missing, the same as null.
            return device.SerialLineId is { } serialLineId && serialLineId != Guid.Empty
                ? serialLineId
                : throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.DeviceMissingSerialLine,
                    device.Name));
        }

        private async Task<MqttBroker> ResolveMqttBrokerAsync(
            Device device,
            CancellationToken cancellationToken)
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var repo = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            return await FindMqttBrokerAsync(repo, device, cancellationToken);
        }

        private static async Task<MqttBroker> FindMqttBrokerAsync(
            IConfigRepository repo,
            Device device,
            CancellationToken cancellationToken)
        {
            if (device.DriverKind is not DriverKind.Mqtt)
            {
                if (device.MqttBrokerId is not null)
                {
                    throw new ConnectorRefusalException(ConnectorRefusal.For(
                        ConnectorRefusalReason.UnitIdBelongsToSerialLine));
                }
                return null!;
            }

            var brokerId = RequireMqttBrokerId(device);
            var broker = device.MqttBroker ?? await repo.GetMqttBrokerAsync(brokerId, cancellationToken);
            if (broker is null)
            {
                throw new InvalidOperationException("The device's MQTT broker no longer exists.");
            }
            return broker;
        }

        private static Guid RequireMqttBrokerId(Device device)
        {
            return device.MqttBrokerId is { } brokerId && brokerId != Guid.Empty
                ? brokerId
                : throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.DeviceMissingMqttBroker,
                    device.Name));
        }

        private static void ValidateSparkplugIdentity(
            Device device,
            IReadOnlyList<Device> peers)
        {
            // Only an MQTT device carries a Sparkplug identity.
            if (device.DriverKind is not DriverKind.Mqtt)
            {
                device.SparkplugGroupId = device.SparkplugEdgeNodeId = device.SparkplugDeviceId = null;
                return;
            }

            // Blank identity parts become null and the rest are trimmed, so the required checks
            // below treat whitespace as absent.
            device.SparkplugGroupId = string.IsNullOrWhiteSpace(device.SparkplugGroupId)
                ? null : device.SparkplugGroupId.Trim();
            device.SparkplugEdgeNodeId = string.IsNullOrWhiteSpace(device.SparkplugEdgeNodeId)
                ? null : device.SparkplugEdgeNodeId.Trim();
            device.SparkplugDeviceId = string.IsNullOrWhiteSpace(device.SparkplugDeviceId)
                ? null : device.SparkplugDeviceId.Trim();

            // Not publishing Sparkplug makes the claim inert.
            if (device.MqttMode is not MqttDeviceMode.Sparkplug)
            {
                device.SparkplugGroupId = device.SparkplugEdgeNodeId = device.SparkplugDeviceId = null;
                return;
            }

            // Group and edge node are required; the device id is optional. Example: "plant/line1"
            // without a device id, or "plant/line1/pump" with one.
            if (device.SparkplugGroupId is null)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.SparkplugGroupRequired));
            }
            if (device.SparkplugEdgeNodeId is null)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.SparkplugEdgeNodeRequired));
            }

            // A format check applies only to parts that are present.
            foreach (var id in new[] { device.SparkplugGroupId, device.SparkplugEdgeNodeId, device.SparkplugDeviceId })
            {
                if (id is not null && !MqttTopic.IsSparkplugId(id))
                {
                    throw new ConnectorRefusalException(
                        ConnectorRefusal.For(ConnectorRefusalReason.InvalidSparkplugIdentity, id));
                }
            }

            // The first conflicting peer is reported. If the device itself is among the peers,
            // Conflicts must not match it against itself, or a re-save would refuse.
            var holder = peers.FirstOrDefault(other => SparkplugIdentityMatch.Conflicts(device, other));
            if (holder is not null)
            {
                var claimed = device.SparkplugGroupId + "/" + device.SparkplugEdgeNodeId
                              + (device.SparkplugDeviceId is null ? "" : "/" + device.SparkplugDeviceId);
                throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.SparkplugIdentityClaimed,
                    claimed, device.MqttBroker?.Name ?? holder.MqttBroker?.Name ?? string.Empty, holder.Name));
            }
        }

        private static void ValidateMqttSilenceTimeout(Device device)
        {
            // Only an MQTT device in Connector mode keeps a silence timeout.
            if (device.DriverKind != DriverKind.Mqtt || device.MqttMode != MqttDeviceMode.Connector)
            {
                device.MqttSilenceTimeoutSeconds = 0;
                return;
            }

            var refusal = MqttEndpoint.CheckSilenceTimeout(device.MqttSilenceTimeoutSeconds);
            if (refusal is not null)
            {
                throw new ConnectorRefusalException(refusal);
            }
        }

        private static void NormalizeDevice(Device device)
        {
            device.Name = ValidationRules.ValidateConfigurationName(device.Name, "Device");
            // Username is trimmed, but password and bearer token are kept exactly as given. Only
            // an empty value becomes null, so spaces in a secret are preserved.
            device.Username = string.IsNullOrWhiteSpace(device.Username) ? null : device.Username.Trim();
            device.Password = string.IsNullOrEmpty(device.Password) ? null : device.Password;
            device.BearerToken = string.IsNullOrEmpty(device.BearerToken) ? null : device.BearerToken;

            // Range 0 to 1000 ms, inclusive at both ends.
            if (device.MinimumTransactionIntervalMs is < 0 or > 1000)
            {
                throw new ConnectorRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.MinimumTransactionIntervalOutOfRange, 0, 1000));
            }

            foreach (var tag in device.Tags)
            {
                tag.Name = ValidationRules.ValidateConfigurationName(tag.Name, "Tag");
            }

            // A serial device's grouping is its serial line — no folder rides along underneath.
            if (device.DriverKind is DriverKind.ModbusRtu or DriverKind.EnergyMeter or DriverKind.Dnp3
                && device.UsesSerialLine)
            {
                device.FolderPath = null;
            }
            // Modbus TCP addresses units 1..247.
            if (device.DriverKind == DriverKind.ModbusTcp
                && device.UnitId is < 1 or > 247)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.UnitIdOutOfRange, 1, 247));
            }
            // On a serial line, Modbus RTU units go up to 31. No lower bound is checked here, and
            // the reported range starts at 0.
            if (device.DriverKind == DriverKind.ModbusRtu && device.UsesSerialLine && device.UnitId > 31)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.UnitIdOutOfRange, 0, 31));
            }
        }

        private static void NormalizeSerialLine(SerialLine line)
        {
            // A new line arrives with an empty Id and gets one here, before the repository lookup
            // and the change event use it.
            line.Id = line.Id == Guid.Empty ? Guid.NewGuid() : line.Id;
            line.Name = ValidationRules.ValidateConfigurationName(line.Name, "Serial line");
            // The port is normalized before it is stored, and again in IsSameSerialEndpoint before
            // comparing, so spelling differences never look like an endpoint change.
            line.SerialPort = PortReservationService.NormalizePortName(line.SerialPort);
            if (!SerialLine.Serves(line.DriverKind))
            {
                throw new InvalidOperationException($"A {line.DriverKind} device does not hang on a serial line.");
            }
            if (line.BaudRate <= 0)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.InvalidBaudRate));
            }

            // Non-Modbus lines skip the Modbus timing checks and get fixed timing instead, so
            // whatever timeout or interval the caller sent is overwritten rather than refused.
            if (!line.IsModbus)
            {
                ApplyModbusDefaults(line);
                return;
            }
            if (line.ResponseTimeoutMs is < 100 or > 60000)
            {
                throw new ConnectorRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.ResponseTimeoutOutOfRange, 100, 60000));
            }
            if (line.MinimumTransactionIntervalMs is < 0 or > 1000)
            {
                throw new ConnectorRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.MinimumTransactionIntervalOutOfRange, 0, 1000));
            }
            try
            {
                // The endpoint is built only to run its own checks on port, baud, format and mode,
                // and is then discarded. Unit 1 is passed so the unit check cannot reject a line
                // that has no units yet.
                ModbusRtuEndpoint.Create(
                    line.Id, line.SerialPort, line.BaudRate, line.SerialFormat,
                    line.ResponseTimeoutMs, unitId: 1, line.MinimumTransactionIntervalMs,
                    line.Mode);
            }
            catch (ArgumentException ex) when (ex is not ConnectorInputRefusalException)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        private static void ApplyModbusDefaults(SerialLine line)
        {
            // A line that is not Modbus keeps no Modbus timing of its own.
            line.Mode = ModbusSerialMode.Rtu;
            line.ResponseTimeoutMs = 1000;
            line.MinimumTransactionIntervalMs = 0;

            // This check runs after the port is normalized, so a port that normalizes to empty is
            // refused.
            if (line.SerialPort.Length == 0)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.DnpGatewayPortRequired));
            }
            // These characters are refused in a gateway port name.
            if (line.SerialPort.IndexOfAny(new[] { '/', '?', '#' }) >= 0)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.DnpGatewayPortInvalid));
            }
        }

        private static void EnsureNoConflictingLine(SerialLine? current, SerialLine requested)
        {
            // A missing or disabled line may be changed freely. An enabled one may only be saved
            // if its endpoint stays the same, so renaming it or changing fields outside that
            // comparison still passes.
            if (current is null || !current.Enabled || IsSameSerialEndpoint(current, requested))
            {
                return;
            }
            throw new ConnectorRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.RunningInterfaceCannotBeChanged,
                current.Name));
        }

        /// <summary>
        /// Only these fields define the running endpoint. Ports are compared after normalizing and
        /// ignoring case, so "com3" and "COM3" count as the same port.
        /// </summary>
        private static bool IsSameSerialEndpoint(SerialLine current, SerialLine requested) =>
            string.Equals(PortReservationService.NormalizePortName(current.SerialPort), PortReservationService.NormalizePortName(requested.SerialPort), StringComparison.OrdinalIgnoreCase)
            && current.BaudRate == requested.BaudRate
            && current.SerialFormat == requested.SerialFormat
            && current.Mode == requested.Mode
            && current.ResponseTimeoutMs == requested.ResponseTimeoutMs;
    }
}
