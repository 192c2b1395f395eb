/*
 * Validates and normalizes devices and serial lines, and deletes serial lines through the
 * configuration mutation gate. Input it refuses raises ConnectorRefusalException, which carries a
 * reason and its display arguments. The static checks change the object they are given: they trim
 * text or set it to null, clear settings that do not apply to the driver or mode, and fill in a
 * missing line Id, so a caller that stores the object afterwards stores the normalized values. A
 * delete reports success through a callback that sets a local flag, and the Changed event is
 * raised only when that flag was set.
 */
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
        /// <summary>
        /// Backing delegate for Changed; it stays null until a handler is added through the
        /// explicit accessors.
        /// </summary>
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

        /// <summary>
        /// Chains to the main constructor and supplies a newly created PortReservationService.
        /// </summary>
        internal ConnectorProvisioningService(
            IServiceScopeFactory scopeFactory,
            ICommunicationService communication,
            ConfigurationMutationGate configurationMutations)
            : this(scopeFactory, communication, configurationMutations, new PortReservationService())
        {
        }

        public event EventHandler<ConnectorProvisioningChange>? Changed
        {
            add => changedHandler += value;
            remove => changedHandler -= value;
        }

        /// <summary>Runs through the optimistic gate; the change event fires once the stored line is gone.</summary>
        public async Task DeleteSerialLineAsync(Guid lineId, bool cascadeDevices, CancellationToken cancellationToken = default)
        {
            // Only the callback handed to the internal delete sets this flag. The finally block
            // reads it, so the event still fires if the gate throws after the callback ran, and
            // stays silent if the callback never ran.
            bool deleted = false;
            try
            {
                await configurationMutationGate.RunOptimisticAsync(
                    () => DeleteSerialLineInternalAsync(lineId, cascadeDevices, cancellationToken, () => deleted = true),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (deleted)
                {
                    RaiseProvisioningChanged(ConnectorProvisioningSubject.SerialLine, lineId, true);
                }
            }
        }

        /// <summary>
        /// Refuses a device whose driver kind differs from the line's. The refusal names the line
        /// and the display names of both drivers.
        /// </summary>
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

        /// <summary>
        /// A null id and Guid.Empty both count as missing, so either one makes the device refuse
        /// with its own name.
        /// </summary>
        private static Guid RequireSerialLineId(Device device)
        {
            return device.SerialLineId is { } serialLineId && serialLineId != Guid.Empty
                ? serialLineId
                : throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.DeviceMissingSerialLine,
                    device.Name));
        }

        private static Guid RequireMqttBrokerId(Device device)
        {
            return device.MqttBrokerId is { } brokerId && brokerId != Guid.Empty
                ? brokerId
                : throw new ConnectorRefusalException(ConnectorRefusal.For(
                    ConnectorRefusalReason.DeviceMissingMqttBroker,
                    device.Name));
        }

        /// <summary>
        /// Clears the Sparkplug identity unless the device is MQTT in SparkplugB mode. Otherwise it
        /// trims each part, turns blank parts into null and requires a group and an edge node. It
        /// then checks the syntax of each part that is present and refuses the identity when a peer
        /// already holds it.
        /// </summary>
        private static void ValidateSparkplugIdentity(
            Device device,
            IReadOnlyList<Device> peers)
        {
            // Only an MQTT device carries a Sparkplug identity.
            if (device.DriverKind is not DriverKind.Mqtt)
            {
                // The chained assignment sets all three identity parts to null in one statement.
                device.SparkplugGroupId = device.SparkplugEdgeNodeId = device.SparkplugDeviceId = null;
                return;
            }

            device.SparkplugGroupId = string.IsNullOrWhiteSpace(device.SparkplugGroupId)
                ? null : device.SparkplugGroupId.Trim();
            device.SparkplugEdgeNodeId = string.IsNullOrWhiteSpace(device.SparkplugEdgeNodeId)
                ? null : device.SparkplugEdgeNodeId.Trim();
            device.SparkplugDeviceId = string.IsNullOrWhiteSpace(device.SparkplugDeviceId)
                ? null : device.SparkplugDeviceId.Trim();

            // Not publishing Sparkplug makes the claim inert.
            if (device.MqttMode is not MqttDeviceMode.SparkplugB)
            {
                device.SparkplugGroupId = device.SparkplugEdgeNodeId = device.SparkplugDeviceId = null;
                return;
            }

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

            // The device id is optional, so a null part is skipped while the group and edge node
            // are already known to be non-null.
            foreach (var id in new[] { device.SparkplugGroupId, device.SparkplugEdgeNodeId, device.SparkplugDeviceId })
            {
                if (id is not null && !MqttTopic.IsSparkplugId(id))
                {
                    throw new ConnectorRefusalException(
                        ConnectorRefusal.For(ConnectorRefusalReason.InvalidSparkplugIdentity, id));
                }
            }

            // Only the first peer that Conflicts reports is named in the refusal, even if several
            // peers clash.
            var holder = peers.FirstOrDefault(other => SparkplugIdentityMatch.Conflicts(device, other));
            if (holder is not null)
            {
                // For example, group "plant", edge node "line1" and no device id give
                // "plant/line1". Adding device id "press" gives "plant/line1/press". The broker
                // name falls back to the holder's broker, then to an empty string.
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
            if (device.DriverKind != DriverKind.Mqtt || device.MqttMode != MqttDeviceMode.Plain)
            {
                // A timeout left on a device that is not MQTT in Plain mode is reset to zero
                // rather than refused.
                device.MqttSilenceTimeoutSeconds = 0;
                return;
            }

            // CheckSilenceTimeout returns null for an accepted value. Any refusal it returns is
            // thrown unchanged.
            var refusal = MqttEndpoint.CheckSilenceTimeout(device.MqttSilenceTimeoutSeconds);
            if (refusal is not null)
            {
                throw new ConnectorRefusalException(refusal);
            }
        }

        private static void NormalizeDevice(Device device)
        {
            device.Name = ValidationRules.ValidateConfigurationName(device.Name, "Device");
            // The username is trimmed, but the password and bearer token are kept verbatim. Only
            // an empty password or token becomes null, so one made only of spaces is kept as it
            // is.
            device.Username = string.IsNullOrWhiteSpace(device.Username) ? null : device.Username.Trim();
            device.Password = string.IsNullOrEmpty(device.Password) ? null : device.Password;
            device.BearerToken = string.IsNullOrEmpty(device.BearerToken) ? null : device.BearerToken;

            // The range is inclusive: 0 and 1000 pass, and 1001 or -1 are refused.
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
            if (device.DriverKind is DriverKind.ModbusRtu or DriverKind.GenericSerialTcp or DriverKind.Omron or DriverKind.Scpi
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
            // Only the upper bound is tested here: on a serial line, a Modbus RTU unit of 32 is
            // refused.
            if (device.DriverKind == DriverKind.ModbusRtu && device.UsesSerialLine && device.UnitId > 31)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.UnitIdOutOfRange, 0, 31));
            }
        }

        /// <summary>
        /// Fills a missing Id first, because the trial endpoint built below receives line.Id. A
        /// driver kind that a serial line does not serve throws InvalidOperationException instead
        /// of a refusal.
        /// </summary>
        private static void NormalizeSerialLine(SerialLine line)
        {
            line.Id = line.Id == Guid.Empty ? Guid.NewGuid() : line.Id;
            line.Name = ValidationRules.ValidateConfigurationName(line.Name, "Serial line");
            line.SerialPort = PortReservationService.NormalizePortName(line.SerialPort);
            if (!SerialLine.Serves(line.DriverKind))
            {
                throw new InvalidOperationException($"A {line.DriverKind} device does not hang on a serial line.");
            }
            if (line.BaudRate <= 0)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.InvalidBaudRate));
            }

            // A line that is not Modbus gets fixed timing values and port checks, and skips the
            // Modbus range checks and the trial endpoint.
            if (!line.IsModbus)
            {
                ApplyModbusDefaults(line);
                return;
            }
            // Inclusive range: 100 and 60000 pass, while 99 or 60001 are refused.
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
                // The endpoint is built only so that its factory validates the port, format and
                // mode together. The result is discarded, and unit 1 stands for any device on the
                // line.
                ModbusRtuEndpoint.Create(
                    line.Id, line.SerialPort, line.BaudRate, line.SerialFormat,
                    line.ResponseTimeoutMs, unitId: 1, line.MinimumTransactionIntervalMs,
                    line.Mode);
            }
            catch (ArgumentException ex) when (ex is not ConnectorInputRefusalException)
            {
                // A plain ArgumentException from the factory becomes an InvalidOperationException
                // with the same message. A ConnectorInputRefusalException is excluded by the
                // filter and propagates unchanged.
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Resets the Modbus fields to fixed values (Rtu, 1000 ms, 0 ms) so that no earlier Modbus
        /// timing stays stored on the line. It then requires a port that is not empty and contains
        /// none of '/', '?' or '#'.
        /// </summary>
        private static void ApplyModbusDefaults(SerialLine line)
        {
            // A line that is not Modbus keeps no Modbus timing of its own.
            line.Mode = ModbusSerialMode.Rtu;
            line.ResponseTimeoutMs = 1000;
            line.MinimumTransactionIntervalMs = 0;

            if (line.SerialPort.Length == 0)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.DnpGatewayPortRequired));
            }
            if (line.SerialPort.IndexOfAny(new[] { '/', '?', '#' }) >= 0)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.DnpGatewayPortInvalid));
            }
        }

        /// <summary>
        /// No stored line, or a disabled one, allows any change. An enabled line allows only
        /// requests that keep the same endpoint. For example, changing an enabled line from 9600 to
        /// 19200 baud is refused, while renaming it passes.
        /// </summary>
        private static void EnsureNoConflictingLine(SerialLine? current, SerialLine requested)
        {
            if (current is null || !current.Enabled || IsSameSerialEndpoint(current, requested))
            {
                return;
            }
            throw new ConnectorRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.RunningInterfaceCannotBeChanged,
                current.Name));
        }

        /// <summary>
        /// Ports are compared after normalization and without regard to case, so "com3" matches
        /// "COM3". The name, driver kind and minimum transaction interval are not compared, so
        /// changing them alone never counts as a different endpoint.
        /// </summary>
        private static bool IsSameSerialEndpoint(SerialLine current, SerialLine requested) =>
            string.Equals(PortReservationService.NormalizePortName(current.SerialPort), PortReservationService.NormalizePortName(requested.SerialPort), StringComparison.OrdinalIgnoreCase)
            && current.BaudRate == requested.BaudRate
            && current.SerialFormat == requested.SerialFormat
            && current.Mode == requested.Mode
            && current.ResponseTimeoutMs == requested.ResponseTimeoutMs;
    }
}
