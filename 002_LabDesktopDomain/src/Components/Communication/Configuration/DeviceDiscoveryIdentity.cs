/*
 * Decides whether a device found by discovery is the same as one already configured. It first
 * requires the same driver kind, then applies the identity rule for that kind. The Modbus RTU,
 * Matter and Sparkplug rules are written here, the other kinds defer to comparisons on their
 * endpoint types, and kinds without a rule never match.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public static class DeviceDiscoveryIdentity
{
    public static bool Matches(Device discovered, Device configured)
    {
        ArgumentNullException.ThrowIfNull(discovered);
        ArgumentNullException.ThrowIfNull(configured);
        if (discovered.DriverKind != configured.DriverKind) return false;
        // For Modbus RTU both devices must carry a serial line id, and the line ids and unit ids
        // must both be equal; a device without a line id never matches.
        return discovered.DriverKind switch
        {
            DriverKind.ModbusRtu => discovered.SerialLineId is { } line &&
                configured.SerialLineId is { } configuredLine && line == configuredLine &&
                discovered.UnitId == configured.UnitId,
            DriverKind.ModbusTcp => ModbusTcpEndpoint.SameUnit(discovered, configured),
            DriverKind.Matter => SameMatterDevice(discovered, configured),
            DriverKind.Mqtt => SameSparkplugDevice(discovered, configured),
            DriverKind.Scpi => ScpiEndpoint.SameVisaInstrument(discovered, configured),
            DriverKind.NiDaqmx => DaqmxEndpoint.SameDevice(discovered, configured),
            DriverKind.Snmp => SnmpEndpoint.SameAgent(discovered, configured),
            DriverKind.File => FileEndpoint.For(discovered).ReadsSameFilesAs(FileEndpoint.For(configured)),
            DriverKind.Database => DatabaseEndpoint.For(discovered).SameDatabase(DatabaseEndpoint.For(configured)),
            _ => false,
        };
    }

    /// <summary>Two MQTT devices in Sparkplug B mode on the same broker, with the same group, edge node and device ids.</summary>
    public static bool SameSparkplugDevice(Device first, Device second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        // Both broker ids must be present and equal. The three Sparkplug ids compare ordinally
        // after trimming, with null treated as empty, so a null id and a blank one match.
        return first.DriverKind is DriverKind.Mqtt && second.DriverKind is DriverKind.Mqtt &&
            first.MqttMode is MqttDeviceMode.SparkplugB && second.MqttMode is MqttDeviceMode.SparkplugB &&
            first.MqttBrokerId is { } firstBroker && second.MqttBrokerId is { } secondBroker && firstBroker == secondBroker &&
            SameId(first.SparkplugGroupId, second.SparkplugGroupId) &&
            SameId(first.SparkplugEdgeNodeId, second.SparkplugEdgeNodeId) &&
            SameId(first.SparkplugDeviceId, second.SparkplugDeviceId);
    }

    private static bool SameId(string? first, string? second) =>
        string.Equals(first?.Trim() ?? string.Empty, second?.Trim() ?? string.Empty, StringComparison.Ordinal);

    /// <summary>Where both configurations name a fabric, the same fabric is the same device; otherwise only the same
    /// non-empty id matches.</summary>
    private static bool SameMatterDevice(Device discovered, Device configured)
    {
        // The fabric rule applies only when both configurations parse; if one parses and the other
        // does not, the comparison falls back to the ids.
        if (MatterCommissionedEndpoint.TryParseConfiguration(discovered.ServerId, discovered.ResourcePath, out ulong fabric) &&
            MatterCommissionedEndpoint.TryParseConfiguration(configured.ServerId, configured.ResourcePath, out ulong configuredFabric))
            return fabric == configuredFabric;
        // An empty Guid never matches, so two devices that both lack an id are not taken as one.
        return discovered.Id != Guid.Empty && discovered.Id == configured.Id;
    }
}
