using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>The checks, port bookkeeping and change notice the saves and deletes share.</summary>
internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
    private void RaiseProvisioningChanged(ConnectorProvisioningSubject subject, Guid subjectId, bool removed) =>
        changedHandler?.Invoke(this, new ConnectorProvisioningChange(subject, subjectId, removed));

    /// <summary>
    /// The serial ports a device change touches: the port of the line the stored device hangs on
    /// and the port of the line the edited device is given.
    /// </summary>
    private static IReadOnlyList<string> GetSerialPortsInUse(Device? stored, Device? edited, SerialLine? editedLine) =>
        GetDistinctPortNames([
            stored?.UsesSerialLine == true ? stored.SerialLine : null,
            edited?.UsesSerialLine == true ? editedLine ?? edited.SerialLine : null]);

    /// <summary>The normalized ports of the given lines, each once; missing lines are skipped.</summary>
    private static IReadOnlyList<string> GetDistinctPortNames(IEnumerable<SerialLine?> lines) =>
        lines.Where(line => line is not null)
            .Select(line => PortReservationService.NormalizePortName(line!.SerialPort))
            .Where(port => port.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Refuses when the stored state names a port the reservation taken before it was read does
    /// not hold: the stored line changed while the change was starting.
    /// </summary>
    private static void ValidatePortsCovered(IReadOnlyList<string> reserved, IReadOnlyList<string> required)
    {
        if (required.All(port => reserved.Contains(port, StringComparer.OrdinalIgnoreCase)))
        {
            return;
        }
        throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SerialLineChangedDuringChange));
    }

    /// <summary>Each serial port belongs to one line only.</summary>
    private static void ValidateSerialPortConflict(SerialLine line, IReadOnlyList<SerialLine> savedLines)
    {
        string port = PortReservationService.NormalizePortName(line.SerialPort);
        SerialLine? holder = savedLines.FirstOrDefault(other => other.Id != line.Id
            && string.Equals(PortReservationService.NormalizePortName(other.SerialPort), port, StringComparison.OrdinalIgnoreCase));
        if (holder is not null)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SerialPortTakenByLine, port, holder.Name));
        }
    }

    /// <summary>On one Modbus RTU line, each unit id belongs to one device only.</summary>
    private static void ValidateDriverSerialLineConflict(Device device, IReadOnlyList<Device> devices)
    {
        if (device.DriverKind != DriverKind.ModbusRtu || device.SerialLineId is not { } lineId)
        {
            return;
        }
        Device? holder = devices.FirstOrDefault(other => other.Id != device.Id
            && other.DriverKind == DriverKind.ModbusRtu
            && other.SerialLineId == lineId
            && other.UnitId == device.UnitId);
        if (holder is not null)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.UnitIdTakenOnLine, device.UnitId, device.SerialLine?.Name ?? lineId.ToString(), holder.Name));
        }
    }

    private static void ValidateSerialDevice(Device device)
    {
        if (GenericEndpoint.Check(device) != GenericDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.GenericDeviceInvalid, device.Name));
        }
    }

    private static void ValidateGenericTags(Device device) =>
        RefuseFirstTag(device, tag => GenericTagAddress.Check(device, tag) != GenericTagFault.None, ConnectorRefusalReason.GenericTagInvalid);

    private static void ValidateScpiDevice(Device device)
    {
        if (ScpiEndpoint.Check(device) != ScpiDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.ScpiDeviceInvalid, device.Name));
        }
    }

    private static void ValidateScpiTags(Device device) =>
        RefuseFirstTag(device, tag => ScpiTagAddress.Check(device, tag) != ScpiTagFault.None, ConnectorRefusalReason.ScpiTagInvalid);

    private static void ValidateDaqmxDevice(Device device)
    {
        if (DaqmxEndpoint.Check(device) != DaqmxDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.DaqmxDeviceInvalid, device.Name));
        }
        RefuseFirstTag(device, tag => DaqmxMeasurements.Check(device, tag) != DaqmxTagFault.None, ConnectorRefusalReason.DaqmxTagInvalid);
    }

    private static void ValidateNetDaqDevice(Device device)
    {
        if (NetDaqEndpoint.Check(device) != NetDaqDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.NetDaqDeviceInvalid, device.Name));
        }
        RefuseFirstTag(device, tag => NetDaqTagAddress.Check(device, tag) != NetDaqTagFault.None, ConnectorRefusalReason.NetDaqTagInvalid);
    }

    /// <summary>A NetDAQ base channel belongs to one device only.</summary>
    private static void ValidateNetDaqBaseChannelConflict(Device device, IReadOnlyList<Device> devices)
    {
        if (device.NetDaqBaseChannel is not { } baseChannel)
        {
            return;
        }
        Device? holder = devices.FirstOrDefault(other => other.Id != device.Id
            && other.DriverKind == DriverKind.FlukeNetDaq
            && other.NetDaqBaseChannel == baseChannel);
        if (holder is not null)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.NetDaqBaseChannelTaken, baseChannel, holder.Name));
        }
    }

    private static void ValidateSnmpDevice(Device device)
    {
        if (SnmpEndpoint.Check(device) != SnmpDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SnmpDeviceInvalid, device.Name));
        }
        RefuseFirstTag(device, tag => SnmpOid.Check(tag.Address) != SnmpOidFault.None, ConnectorRefusalReason.SnmpTagInvalid);
    }

    private static void ValidateFileDevice(Device device)
    {
        if (FileEndpoint.Check(device) != FileDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.FileDeviceInvalid, device.Name));
        }
        RefuseFirstTag(device, tag => FileTagAddress.Check(device, tag) != FileTagFault.None, ConnectorRefusalReason.FileTagInvalid);
    }

    private static void ValidateDatabaseDevice(Device device)
    {
        if (DatabaseEndpoint.Check(device) != DatabaseDeviceFault.None)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.DatabaseDeviceInvalid, device.Name));
        }
        RefuseFirstTag(device, tag => DatabaseTagAddress.Check(device, tag) != DatabaseTagFault.None, ConnectorRefusalReason.DatabaseTagInvalid);
    }

    /// <summary>Refuses with <paramref name="reason"/> for the first tag <paramref name="faulty"/> holds true for.</summary>
    private static void RefuseFirstTag(Device device, Func<Tag, bool> faulty, ConnectorRefusalReason reason)
    {
        Tag? tag = device.Tags.FirstOrDefault(faulty);
        if (tag is not null)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(reason, tag.Name));
        }
    }

    /// <summary>
    /// Hands the new Modbus RTU timing of a running line to the Connector, once the stored line
    /// still holds that timing.
    /// </summary>
    private async Task ApplyModbusRtuTimingAsync(Guid lineId, int minimumTransactionIntervalMs)
    {
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            IConfigRepository repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            SerialLine? stored = await repository.GetSerialLineAsync(lineId).ConfigureAwait(false)
                ?? throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SerialLineGoneOnEdit, lineId));
            if (stored.MinimumTransactionIntervalMs != minimumTransactionIntervalMs)
            {
                throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.SerialLineTimingChanged));
            }
        }
        await communication.ApplyConfigurationAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// One exception for a change the running Connector did not take: the apply failure first,
    /// then whatever rollback, restart or stop failed after it.
    /// </summary>
    private static Exception BuildApplyFailureException(
        string name, Exception applyError, Exception? rollbackError, Exception? restartError, Exception? stopError)
    {
        Exception?[] recovery = [rollbackError, restartError, stopError];
        string[] failedSteps = new[] { "rollback", "restart", "stop" }
            .Where((_, index) => recovery[index] is not null)
            .ToArray();
        string message = $"The {name} change could not be applied to the running Connector: {applyError.Message}"
            + (failedSteps.Length == 0 ? string.Empty : $" Recovery also failed ({string.Join(", ", failedSteps)}).");
        Exception[] errors = [applyError, .. recovery.OfType<Exception>()];
        return new InvalidOperationException(message, errors.Length == 1 ? applyError : new AggregateException(errors));
    }
}

/// <summary>Whether two MQTT devices claim the same Sparkplug identity on the same broker.</summary>
internal static class SparkplugIdentityMatch
{
    /// <summary>
    /// True when <paramref name="other"/> is another Sparkplug device on the same broker whose
    /// group, edge node and device id (a missing one included) equal <paramref name="device"/>'s.
    /// </summary>
    public static bool Conflicts(Device device, Device other) =>
        other.Id != device.Id
        && other.DriverKind == DriverKind.Mqtt
        && other.MqttMode == MqttDeviceMode.SparkplugB
        && other.MqttBrokerId == device.MqttBrokerId
        && string.Equals(Blank(other.SparkplugGroupId), device.SparkplugGroupId, StringComparison.Ordinal)
        && string.Equals(Blank(other.SparkplugEdgeNodeId), device.SparkplugEdgeNodeId, StringComparison.Ordinal)
        && string.Equals(Blank(other.SparkplugDeviceId), device.SparkplugDeviceId, StringComparison.Ordinal);

    private static string? Blank(string? id) => string.IsNullOrWhiteSpace(id) ? null : id.Trim();
}
