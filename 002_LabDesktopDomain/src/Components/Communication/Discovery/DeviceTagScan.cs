using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// Which devices a scan can fill points into, and the scan each of them takes —
/// the driver's own, over the device's configured connection.
/// </summary>
public static class DeviceTagScan
{
    /// <summary>The IANA enterprises arc every vendor's branch hangs under.</summary>
    const string SnmpEnterprises = "1.3.6.1.4.1.";

    /// <summary>
    /// Whether the device's driver fills its point set by a scan: the browsing
    /// and discovering drivers always; a Rockwell device when its controller
    /// family lists its tags; a Siemens device with by-name access; a
    /// simulated device when it has a resource path.
    /// </summary>
    public static bool Reads(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Drivers outside these arms, and a Siemens device without by-name access, cannot be
        // scanned.
        return device.DriverKind switch
        {
            DriverKind.OpcUa or DriverKind.OpcDa or DriverKind.Ocpp or DriverKind.Redfish or DriverKind.Matter or DriverKind.Mqtt or DriverKind.NiDaqmx
                or DriverKind.Snmp or DriverKind.File or DriverKind.Database => true,
            DriverKind.Rockwell => RockwellControllerFamilies.ListsTags(device.ControllerFamily),
            DriverKind.Siemens => device.S7Access == S7Access.ByName,
            DriverKind.Simulated => !string.IsNullOrWhiteSpace(device.ResourcePath),
            _ => false,
        };
    }

    /// <summary>
    /// Whether the device's driver reads a device's points through the scan
    /// <see cref="DriverScanFor"/> builds: SNMP, file, database, MQTT and
    /// Matter devices.
    /// </summary>
    public static bool ReadsThroughTheDriverScan(DriverKind kind)
        => kind is DriverKind.Snmp or DriverKind.File or DriverKind.Database
            or DriverKind.Mqtt or DriverKind.Matter;

    /// <summary>
    /// The scan request the device's driver runs over its configured
    /// connection: the SNMP agent's standard subtrees and the vendor branch of
    /// its points, the file and database documents, the Matter target, and the
    /// MQTT filter of its configured topic points or Sparkplug identity.
    /// Rejects a driver with no device scan.
    /// </summary>
    public static DeviceDiscoveryRequest DriverScanFor(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Any driver outside these arms throws, so callers should check ReadsThroughTheDriverScan
        // first.
        DeviceDiscoveryOptions options = device.DriverKind switch
        {
            DriverKind.Snmp => new SnmpDiscoveryOptions(
                Host: null,
                DeviceId: device.Id,
                ExtraSubtree: SnmpVendorBranchOf(device),
                Subtrees: SnmpSubtrees.System | SnmpSubtrees.Interfaces
                    | SnmpSubtrees.Ups | SnmpSubtrees.Sensors),
            DriverKind.File => new FileDiscoveryOptions(DeviceId: device.Id),
            DriverKind.Database => new DatabaseDiscoveryOptions(device.Id),
            DriverKind.Matter => new TargetDiscoveryOptions(device.BaseUri),
            DriverKind.Mqtt => MqttScopeOf(device),
            _ => throw new ArgumentException(
                $"The {device.DriverKind} driver reads a device's points by a browse of its address, not by its scan.",
                nameof(device)),
        };
        return new DeviceDiscoveryRequest(device.DriverKind, options);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is the same device as
    /// <paramref name="device"/>: both of one driver kind, and then for MQTT
    /// the same Sparkplug device (or, for a plain device, a plain candidate),
    /// for SNMP, file and database devices any device of the kind, and
    /// otherwise the device's own discovery identity.
    /// </summary>
    public static bool IsTheDevice(Device candidate, Device device)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(device);
        // Devices of different driver kinds are never the same device, whatever their other
        // settings.
        if (candidate.DriverKind != device.DriverKind)
            return false;
        return device.DriverKind switch
        {
            DriverKind.Mqtt => device.MqttMode == MqttDeviceMode.SparkplugB
                ? DeviceDiscoveryIdentity.SameSparkplugDevice(candidate, device)
                : candidate.MqttMode == MqttDeviceMode.Plain,
            DriverKind.Snmp or DriverKind.File or DriverKind.Database => true,
            _ => DeviceDiscoveryIdentity.Matches(candidate, device),
        };
    }

    /// <summary>
    /// The topic filter listening for the device's configured point topics:
    /// the leading levels their parent levels share, followed by <c>#</c>.
    /// <c>#</c> when no topic is configured or the topics share no level.
    /// </summary>
    public static string PlainTopicFilterOf(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        string[]? common = null;
        foreach (var tag in device.Tags)
        {
            // MqttTopic owns what counts as a topic name, so a pattern point
            // does not narrow the filter.
            if (tag.Address?.Trim() is not { Length: > 0 } topic
                || !MqttTopic.IsTopicName(topic))
                continue;
            // Only the parent levels count, so "a/b/c" contributes ["a","b"]; a single-level topic
            // contributes none and widens the filter to "#".
            var levels = topic.Split('/')[..^1];
            // The shared leading levels: Zip pairs the two prefixes and the
            // pairing stops where they part.
            common = common is null
                ? levels
                : [.. common.Zip(levels).TakeWhile(pair => pair.First == pair.Second)
                    .Select(static pair => pair.First)];
        }
        // For example, "lab/r1/t" and "lab/r2/t" share only "lab", giving "lab/#".
        return common is { Length: > 0 } shared
            ? string.Join('/', shared) + "/#"
            : "#";
    }

    /// <summary>
    /// The vendor branch under the enterprises arc (<c>1.3.6.1.4.1.14988</c>)
    /// of the first configured point that sits in one, or
    /// <see langword="null"/> when no point does.
    /// </summary>
    public static string? SnmpVendorBranchOf(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        foreach (var tag in device.Tags)
        {
            // Points are taken in configured order, so the first qualifying point decides the
            // branch even when later points name another vendor.
            if (!SnmpOid.TryParse(tag.Address, out var oid)
                || !oid.Numeric.StartsWith(SnmpEnterprises, StringComparison.Ordinal))
                continue;
            // For 1.3.6.1.4.1.14988.1.2 the remainder's first arc is "14988", giving the branch
            // 1.3.6.1.4.1.14988.
            var rest = oid.Numeric[SnmpEnterprises.Length..].Split('.')[0];
            // An arc that is empty or not an unsigned integer skips the point, and the next
            // configured point is tried.
            if (rest.Length > 0 && uint.TryParse(rest, NumberStyles.None,
                    CultureInfo.InvariantCulture, out _))
                return SnmpEnterprises + rest;
        }
        return null;
    }

    /// <summary>
    /// The MQTT filter a device's scan listens with — a Sparkplug listen
    /// scoped to the configured group and edge node, or a plain listen on the
    /// configured broker with the filter of its point topics.
    /// </summary>
    static MqttDiscoveryOptions MqttScopeOf(Device device)
    {
        var sparkplug = device.MqttMode == MqttDeviceMode.SparkplugB;
        // A device with no broker set passes Guid.Empty as the broker id. The Sparkplug listen
        // gets no topic filter, since its scope comes from the group and edge node ids.
        return new MqttDiscoveryOptions(device.MqttBrokerId ?? Guid.Empty, 10,
            sparkplug ? null : PlainTopicFilterOf(device))
        {
            ListensForSparkplug = sparkplug,
            SparkplugGroupId = sparkplug ? device.SparkplugGroupId?.Trim() : null,
            SparkplugEdgeNodeId = sparkplug ? device.SparkplugEdgeNodeId?.Trim() : null,
        };
    }
}
