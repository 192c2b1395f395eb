/*
 * Builds a fixed, name-ordered tree of published metrics from publish entries, devices, variables,
 * alarms and logic folders. Build first turns every entry that has a source into a candidate: tags
 * are looked up through a per-tag index of devices, while variables and alarms are found by
 * searching their lists. It then gives each referenced device a unique device id and groups the
 * candidates by that id, with a null key for node level. Within each group it reserves a unique
 * metric name per candidate. Alarms expand into one metric per alarm member. The resulting name
 * map and the sorted lists back the lookup members.
 */
using EdgeRuntime.Serving.OpcUaServedList;

namespace App.Mqtt;

/// <summary>
/// A frozen tree of published metrics built from the publish entries: metrics at node level plus
/// the metrics of each device, keyed by a unique device id. Every publish entry maps to the device
/// id and the unique metric name it was given, and alarms expand into one metric per alarm member.
/// </summary>
internal sealed class MetricTree
{
    /// <summary>
    /// Ordinal comparison is used for sorting, for uniqueness sets and for the device dictionaries,
    /// so names that differ only in case count as distinct.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.Ordinal;

    /// <summary>
    /// Maps a publish entry id to its device id and reserved metric name. For node-level entries
    /// the device part holds null even though the tuple type says otherwise, because Build stores
    /// the null group key with a null-forgiving operator.
    /// </summary>
    private readonly Dictionary<Guid, (string DeviceName, string MetricName)> names;
    private readonly IReadOnlyList<PlannedMetric> nodeMetrics;
    /// <summary>
    /// Build supplies a SortedDictionary keyed by device id, and each of its lists is already
    /// sorted by metric name.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<PlannedMetric>> devices;

    private MetricTree(
        IReadOnlyList<PlannedMetric> nodeMetrics,
        IReadOnlyDictionary<string, IReadOnlyList<PlannedMetric>> devices,
        Dictionary<Guid, (string, string)> names)
    {
        this.nodeMetrics = nodeMetrics;
        this.devices = devices;
        this.names = names;
    }

    /// <summary>Metrics at node level, ordered by name.</summary>
    public IReadOnlyList<PlannedMetric> NodeMetrics => nodeMetrics;

    /// <summary>Metrics per device id, ordered by device id and metric name.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<PlannedMetric>> Devices => devices;

    /// <summary>Node metrics followed by the metrics of every device.</summary>
    public IEnumerable<PlannedMetric> AllMetrics => NodeMetrics.Concat(Devices.Values.SelectMany(metrics => metrics));

    /// <summary>Device ids that have at least one writable metric.</summary>
    public IReadOnlyCollection<string> DevicesTakingWrites =>
        [.. Devices.Where(kvp => kvp.Value.Any(m => m.TakesWrites)).Select(kvp => kvp.Key)];

    /// <summary>Name and type of each node metric, one per line.</summary>
    public string? NodeShape => DerivedShape(NodeMetrics);

    /// <summary>
    /// Name and type of each metric of the given device, one per line; null when the device is unknown.
    /// </summary>
    public string? DescribeDevice(string? device) =>
        Devices.TryGetValue(device!, out var metrics) ? DerivedShape(metrics) : null;

    /// <summary>Device id and metric name assigned to the given publish entry.</summary>
    public (string DeviceName, string MetricName)? FindNamePair(Guid nodeId)
    {
        // Returns null for entries that Build skipped, such as entries with no source or with a
        // missing tag, variable or alarm.
        return names.TryGetValue(nodeId, out var value) ? value : null;
    }

    /// <summary>Writable metric by name, on the given device or at node level when the device is null.</summary>
    public PlannedMetric? FindMetric(string? deviceName, string name) =>
        (deviceName is null ? NodeMetrics : Devices.GetValueOrDefault(deviceName))?.FirstOrDefault(
            m => m.TakesWrites && NameComparer.Equals(m.Name, name));


    /// <summary>
    /// Builds a new tree from the publish entries. Entries whose tag, variable or alarm no longer
    /// exists are skipped. Tag entries land under their device, variables and alarms at node level.
    /// </summary>
    public static MetricTree Build(
        IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Entities.MqttPublishEntry> rowsOfBroker,
        IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Entities.Device> devices,
        IReadOnlyList<Lab.Desktop.Domain.Features.Logic.Definitions.VariableDefinition> variables,
        IReadOnlyList<Lab.Desktop.Domain.Features.Logic.Definitions.AlarmDefinition> alarms,
        IReadOnlyList<Lab.Desktop.Domain.Features.Logic.Definitions.LogicFolder> folders)
    {
        ArgumentNullException.ThrowIfNull(rowsOfBroker);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(variables);
        ArgumentNullException.ThrowIfNull(alarms);
        ArgumentNullException.ThrowIfNull(folders);
        // Indexes every tag by id together with its owning device. TryAdd keeps the first device
        // seen for a tag id, so a repeated id in a later device is ignored instead of throwing.
        var tags = new Dictionary<Guid, (Lab.Desktop.Domain.Components.Communication.Entities.Device Device, Lab.Desktop.Domain.Components.Communication.Entities.Tag Tag)>();

        foreach (var device in devices)
            foreach (var tag in device.Tags)
                tags.TryAdd(tag.Id, (device, tag));

        // Key is the raw source name. It serves only as a tie-breaker when two candidates share
        // the same preferred metric name.
        var candidates =
            new List<(Lab.Desktop.Domain.Components.Communication.Entities.MqttPublishEntry Row,
                Lab.Desktop.Domain.Components.Communication.Entities.Device? Device,
                string Name,
                string Key,
                Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType Type,
                bool IsAlarm)>();

        // Entries without a source never become candidates, so they get no entry in the name map.
        foreach (var row in rowsOfBroker
                     .Where(static row => row.HasSource)
                     .OrderBy(static row => row.Id))
        {
            switch (row.Kind)
            {
                // The guard makes a tag entry whose tag id is in no device fall out of the switch,
                // which skips the entry.
                case Lab.Desktop.Domain.Components.Communication.Primitives.ServedSourceKind.Tag
                    when tags.TryGetValue(row.SourceTagId!.Value, out var located):
                {
                    candidates.Add((
                        row, located.Device,
                        Lab.Desktop.Domain.Components.Communication.Configuration.SparkplugPublishName.ForTag(
                            located.Tag.Name),
                        located.Tag.Name, located.Tag.EngineeringType, false));
                    break;
                }
                case Lab.Desktop.Domain.Components.Communication.Primitives.ServedSourceKind.Variable:
                {
                    // A variable entry whose id matches no definition yields no candidate.
                    var definition = variables.FirstOrDefault(candidate => candidate.Id == row.SourceVariableId);

                    if (definition is null)
                        break;

                    candidates.Add((row, null,
                        Lab.Desktop.Domain.Components.Communication.Configuration.SparkplugPublishName.ForVariable(
                            FolderNames(folders, definition.FolderId), definition.Name),
                        definition.Name,
                        OpcUaServedListService.ToOpcUaDataType(definition.OutputType) ?? Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType.String,
                        false));

                    break;
                }
                case Lab.Desktop.Domain.Components.Communication.Primitives.ServedSourceKind.Alarm:
                {
                    var definition = alarms.FirstOrDefault(candidate => candidate.Id == row.SourceAlarmId);

                    // The String type recorded here is never emitted, because alarms are replaced
                    // by their expanded member metrics.
                    if (definition is not null)
                        candidates.Add((row, null,
                            Lab.Desktop.Domain.Components.Communication.Configuration.SparkplugPublishName.ForAlarm(
                                FolderNames(folders, definition.FolderId), definition.Name),
                            definition.Name,
                            Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType.String,
                            true));

                    break;
                }
            }
        }

        // Only devices that own at least one published tag receive a device id, so devices with
        // nothing published never appear in Devices.
        var deviceIds = AssignDeviceIds(
            candidates.Where(static candidate => candidate.Device is not null)
                      .Select(static candidate => candidate.Device!));

        var names = new Dictionary<Guid, (string, string)>();
        var nodes = new List<PlannedMetric>();
        var byDevice = new Dictionary<string, List<PlannedMetric>>(NameComparer);

        // The group key is the assigned device id, or null for variables and alarms, which share
        // the node-level group.
        foreach (var group in candidates
                     .GroupBy(candidate => candidate.Device is null ? null : deviceIds[candidate.Device.Id]))
        {
            // Names only have to be unique inside one group, so two devices may each publish a
            // metric with the same name.
            var computed = new HashSet<string>(NameComparer);

            // The fixed order keeps suffixes stable between builds. For example, two tags that
            // both map to "Temp" are ordered by Key and then by entry id: the first keeps "Temp"
            // and the second becomes "Temp_2".
            foreach (var candidate in group.OrderBy(static candidate => candidate.Name, NameComparer)
                                           .ThenBy(static candidate => candidate.Key, NameComparer)
                                           .ThenBy(static candidate => candidate.Row.Id))
            {
                // For an alarm, only this base name is reserved. The expanded member names are not
                // added to the set.
                var member = ReserveUnique(candidate.Name, computed);
                names[candidate.Row.Id] = (group.Key!, member);

                // Creates a device's list on first use and stores it back, so that later
                // candidates of the same device append to it.
                var target = group.Key is null ? nodes : byDevice.GetValueOrDefault(group.Key) ?? [];

                if (group.Key is not null)
                    byDevice[group.Key] = target;

                if (candidate.IsAlarm)
                    target.AddRange(ExpandAlarm(candidate.Row, member));
                else
                    target.Add(new PlannedMetric(candidate.Row, group.Key, member, candidate.Type));
            }
        }

        // The SortedDictionary makes Devices enumerate in ordinal device-id order.
        var frozen = new SortedDictionary<string, IReadOnlyList<PlannedMetric>>(NameComparer);

        foreach ((var key, var metrics) in byDevice)
            frozen[key] = [.. metrics.OrderBy(static metric => metric.Name, NameComparer)];

        // Node metrics, including expanded alarm members, are sorted by their final names.
        return new MetricTree([.. nodes.OrderBy(static metric => metric.Name, NameComparer)],
                     frozen, names);
    }

    /// <summary>
    /// Yields one node-level metric per entry in AlarmMembers. Each metric name is built from the
    /// reserved alarm name and the member, and the member is also passed as the last argument.
    /// </summary>
    private static IEnumerable<PlannedMetric> ExpandAlarm(
        Lab.Desktop.Domain.Components.Communication.Entities.MqttPublishEntry row, string Key)
    {
        foreach (var member in Lab.Desktop.Domain.Components.Communication.Configuration.SparkplugPublishName.AlarmMembers)
        {
            // Active and Acked are booleans, State is Int32, and any other member is published as
            // String.
            var type = member switch
            {
                "Active" or "Acked" => Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType.Boolean,
                "State" => Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType.Int32,
                _ => Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType.String,
            };

            yield return new PlannedMetric(row, null,
                Lab.Desktop.Domain.Components.Communication.Configuration.SparkplugPublishName.AlarmMember(Key, member),
                type, member);
        }
    }

    /// <summary>
    /// Each device is taken once by id and ordered by name and then by id. When two devices produce
    /// the same device id, the one that sorts first keeps the plain id and the other gets "_2".
    /// </summary>
    private static Dictionary<Guid, string> AssignDeviceIds(
        IEnumerable<Lab.Desktop.Domain.Components.Communication.Entities.Device> devices)
    {
        var result = new Dictionary<Guid, string>();
        var taken = new HashSet<string>(NameComparer);

        foreach (var device in devices.DistinctBy(static device => device.Id)
                                      .OrderBy(static device => device.Name, NameComparer)
                                      .ThenBy(static device => device.Id))
            result[device.Id] = ReserveUnique(
                Lab.Desktop.Domain.Components.Communication.Configuration.SparkplugPublishName.DeviceId(device.Name),
                taken);

        return result;
    }

    private static string ReserveUnique(string preferred, HashSet<string> taken)
    {
        var key = preferred;

        // The suffix is always built from the preferred name. With "A" and "A_2" already taken,
        // "A" fails, then "A_2" fails, and "A_3" is added. The added key stays in the set, which
        // reserves it for later calls.
        for (var serial = 2; !taken.Add(key); serial++)
            key = $"{preferred}_{serial}";

        return key;
    }

    /// <summary>
    /// Passes the names of the folders in the chain that LogicFolderPath returns for the folder id,
    /// in that order.
    /// </summary>
    private static IEnumerable<string> FolderNames(
        IReadOnlyList<Lab.Desktop.Domain.Features.Logic.Definitions.LogicFolder> folders, Guid? folderId) =>
        Lab.Desktop.Domain.Features.Logic.Primitives.LogicFolderPath.Chain(folders, folderId).Select(static folder => folder.Name);

    /// <summary>
    /// No trailing newline is added. An empty sequence gives an empty string rather than null, so
    /// NodeShape is never null.
    /// </summary>
    private static string DerivedShape(IEnumerable<PlannedMetric> metrics) =>
        string.Join('\n', metrics.Select(static m => $"{m.Name}\t{m.Type}"));
}
