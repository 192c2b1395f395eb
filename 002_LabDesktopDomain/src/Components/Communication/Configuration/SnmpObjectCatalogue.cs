/*
 * Holds a fixed catalogue of SNMP object definitions (tree nodes, scalars and table columns), each
 * with a name, MIB module label, dotted OID, syntax and writable flag. The static constructor
 * builds the list once and then indexes it by name, so every member sees the same immutable set.
 * Callers can look up a definition by name, or map a full instance OID given as numeric arcs back
 * to the scalar or column it belongs to plus its instance suffix. Callers can also turn a set of
 * subtree flags into the dotted root OIDs to walk, and test whether one arc sequence begins with
 * another.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public static class SnmpObjectCatalogue
{
    /// <summary>
    /// Module labels stored as the second field of each definition built below; they only tag
    /// definitions and play no part in lookup or matching.
    /// </summary>
    private const string SnmpV2Smi = "SNMPv2-SMI";
    private const string SnmpV2Mib = "SNMPv2-MIB";
    private const string IfMib = "IF-MIB";
    private const string UpsMib = "UPS-MIB";
    private const string EntitySensorMib = "ENTITY-SENSOR-MIB";
    private const string EntityMib = "ENTITY-MIB";
    private const string HostResourcesMib = "HOST-RESOURCES-MIB";
    /// <summary>
    /// Case-insensitive index from Name to definition, filled from All once by the static
    /// constructor; TryFind reads only this map.
    /// </summary>
    private static readonly Dictionary<string, SnmpObjectDefinition> _byName;
    /// <summary>
    /// All must be assigned before the dictionary is built because ToDictionary reads it.
    /// ToDictionary throws on duplicate keys, so two entries whose names differ only in letter case
    /// would fail type initialisation and make every member of the class unusable.
    /// </summary>
    static SnmpObjectCatalogue() { All = Build(); _byName = All.ToDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase); }

    /// <summary>Built-in expansion for requested standard MIB-II, IF-MIB, UPS-MIB, sensor and host-resource areas.</summary>
    public static IReadOnlyList<SnmpObjectDefinition> All { get; }

    /// <summary>
    /// Returns false with a null definition for null, empty or whitespace-only input without
    /// touching the map. Otherwise it trims surrounding whitespace and matches ignoring case, so "
    /// SYSNAME " finds the sysName scalar.
    /// </summary>
    public static bool TryFind(string name, out SnmpObjectDefinition? definition)
    {
        if (!string.IsNullOrWhiteSpace(name) && _byName.TryGetValue(name.Trim(), out var found)) { definition = found; return true; }
        definition = null; return false;
    }
    /// <summary>Resolves an exact instance OID using the longest matching built-in scalar or column.</summary>
    public static (SnmpObjectDefinition Definition, IReadOnlyList<uint> RemainingArcs)? InstanceOf(IReadOnlyList<uint> arcs)
    {
        // The arcs are numeric, so matching compares whole arcs rather than text; the prefix
        // 1.3.6.1.2.1.2.2.1.1 cannot wrongly match an OID ending in .1.10.
        ArgumentNullException.ThrowIfNull(arcs);
        // Linear scan over every definition, keeping the longest candidate. A candidate must not
        // be a Node and must be strictly shorter than the input, which leaves at least one
        // instance arc; it must also be longer than the current best and a prefix of the input.
        // Because the length test is strict, the earliest entry in list order wins a tie.
        SnmpObjectDefinition? best = null;
        foreach (var definition in All)
            if (definition.Kind != SnmpObjectKind.Node && definition.Arcs.Count < arcs.Count && (best is null || definition.Arcs.Count > best.Arcs.Count) && StartsWith(arcs, definition.Arcs))
                best = definition;
        // No scalar or column is a prefix, e.g. anything under the enterprises node or a bare
        // table OID, so the OID is not resolvable here.
        if (best is null) return null;
        // The arcs after the matched definition form the instance part: the single 0 for a scalar,
        // or the row index for a column.
        var remainder = arcs.Skip(best.Arcs.Count).ToArray();
        // A scalar accepts only the exact suffix [0]; a column accepts any non-empty suffix. For
        // example, 1.3.6.1.2.1.1.5.0 gives (sysName, [0]), 1.3.6.1.2.1.1.5.1 gives null, and
        // 1.3.6.1.2.1.2.2.1.10.3 gives (ifInOctets, [3]). When the longest match is a scalar with
        // a bad suffix the result is null, with no fallback to a shorter match.
        return best.Kind == SnmpObjectKind.Scalar && (remainder.Length != 1 || remainder[0] != 0) ? null : (best, remainder);
    }
    /// <summary>
    /// Builds dotted root OIDs for each flag set in the argument, always in the order System,
    /// Interfaces, Ups, Sensors, HostResources. Interfaces adds two roots and HostResources adds
    /// three, so System | Ups yields ["1.3.6.1.2.1.1", "1.3.6.1.2.1.33"]. A value with none of
    /// these flags yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> Roots(SnmpSubtrees subtrees)
    {
        var roots = new List<string>();
        if (subtrees.HasFlag(SnmpSubtrees.System)) roots.Add("1.3.6.1.2.1.1");
        // Interface data spans the classic interfaces group and the separate ifXTable, so both
        // roots are needed to reach columns such as ifName and the 64-bit counters.
        if (subtrees.HasFlag(SnmpSubtrees.Interfaces)) { roots.Add("1.3.6.1.2.1.2"); roots.Add("1.3.6.1.2.1.31.1.1"); }
        if (subtrees.HasFlag(SnmpSubtrees.Ups)) roots.Add("1.3.6.1.2.1.33");
        if (subtrees.HasFlag(SnmpSubtrees.Sensors)) roots.Add("1.3.6.1.2.1.99.1.1");
        // Host resources are narrowed to the system group, the storage group and the processor
        // table rather than the whole 1.3.6.1.2.1.25 node.
        if (subtrees.HasFlag(SnmpSubtrees.HostResources)) { roots.Add("1.3.6.1.2.1.25.1"); roots.Add("1.3.6.1.2.1.25.2"); roots.Add("1.3.6.1.2.1.25.3.3"); }
        return roots;
    }
    /// <summary>
    /// An empty prefix always returns true. The comparison is arc by arc and does not require the
    /// two lists to differ in length, so equal sequences also count as a match. InstanceOf adds its
    /// own strictly-shorter check on top of this.
    /// </summary>
    public static bool StartsWith(IReadOnlyList<uint> arcs, IReadOnlyList<uint> prefix)
    {
        ArgumentNullException.ThrowIfNull(arcs); ArgumentNullException.ThrowIfNull(prefix);
        // The length guard keeps the loop from indexing past the end of arcs when the prefix is
        // longer.
        if (prefix.Count > arcs.Count) return false;
        for (var index = 0; index < prefix.Count; index++) if (arcs[index] != prefix[index]) return false;
        return true;
    }
    /// <summary>
    /// Order matters only for InstanceOf ties and for the order of All; Node entries come first.
    /// Scalar OIDs are given without the trailing 0 instance arc, and column OIDs stop at the
    /// column number without a row index. InstanceOf relies on both of these. The optional last
    /// argument true marks an object as writable.
    /// </summary>
    private static List<SnmpObjectDefinition> Build() => new()
    {
        Node("mib-2", SnmpV2Smi, "1.3.6.1.2.1"), Node("enterprises", SnmpV2Smi, "1.3.6.1.4.1"),
        Node("system", SnmpV2Mib, "1.3.6.1.2.1.1"), Node("interfaces", IfMib, "1.3.6.1.2.1.2"), Node("ifTable", IfMib, "1.3.6.1.2.1.2.2"), Node("ifXTable", IfMib, "1.3.6.1.2.1.31.1.1"),
        Node("upsMIB", UpsMib, "1.3.6.1.2.1.33"), Node("entPhysicalTable", EntityMib, "1.3.6.1.2.1.47.1.1.1"), Node("entPhySensorTable", EntitySensorMib, "1.3.6.1.2.1.99.1.1"), Node("host", HostResourcesMib, "1.3.6.1.2.1.25"), Node("hrStorageTable", HostResourcesMib, "1.3.6.1.2.1.25.2.3"), Node("hrProcessorTable", HostResourcesMib, "1.3.6.1.2.1.25.3.3"),

        Scalar("sysDescr", SnmpV2Mib, "1.3.6.1.2.1.1.1", SnmpSyntax.DisplayString), Scalar("sysObjectID", SnmpV2Mib, "1.3.6.1.2.1.1.2", SnmpSyntax.ObjectIdentifier), Scalar("sysUpTime", SnmpV2Mib, "1.3.6.1.2.1.1.3", SnmpSyntax.TimeTicks), Scalar("sysContact", SnmpV2Mib, "1.3.6.1.2.1.1.4", SnmpSyntax.DisplayString, true), Scalar("sysName", SnmpV2Mib, "1.3.6.1.2.1.1.5", SnmpSyntax.DisplayString, true), Scalar("sysLocation", SnmpV2Mib, "1.3.6.1.2.1.1.6", SnmpSyntax.DisplayString, true), Scalar("sysServices", SnmpV2Mib, "1.3.6.1.2.1.1.7", SnmpSyntax.Integer32), Scalar("sysORLastChange", SnmpV2Mib, "1.3.6.1.2.1.1.8", SnmpSyntax.TimeTicks),
        Scalar("ifNumber", IfMib, "1.3.6.1.2.1.2.1", SnmpSyntax.Integer32), Column("ifIndex", IfMib, "1.3.6.1.2.1.2.2.1.1", SnmpSyntax.Integer32), Column("ifDescr", IfMib, "1.3.6.1.2.1.2.2.1.2", SnmpSyntax.DisplayString), Column("ifType", IfMib, "1.3.6.1.2.1.2.2.1.3", SnmpSyntax.Integer32), Column("ifMtu", IfMib, "1.3.6.1.2.1.2.2.1.4", SnmpSyntax.Integer32), Column("ifSpeed", IfMib, "1.3.6.1.2.1.2.2.1.5", SnmpSyntax.Gauge32), Column("ifPhysAddress", IfMib, "1.3.6.1.2.1.2.2.1.6", SnmpSyntax.OctetString), Column("ifAdminStatus", IfMib, "1.3.6.1.2.1.2.2.1.7", SnmpSyntax.Integer32, true), Column("ifOperStatus", IfMib, "1.3.6.1.2.1.2.2.1.8", SnmpSyntax.Integer32), Column("ifLastChange", IfMib, "1.3.6.1.2.1.2.2.1.9", SnmpSyntax.TimeTicks), Column("ifInOctets", IfMib, "1.3.6.1.2.1.2.2.1.10", SnmpSyntax.Counter32), Column("ifInUcastPkts", IfMib, "1.3.6.1.2.1.2.2.1.11", SnmpSyntax.Counter32), Column("ifInNUcastPkts", IfMib, "1.3.6.1.2.1.2.2.1.12", SnmpSyntax.Counter32), Column("ifInDiscards", IfMib, "1.3.6.1.2.1.2.2.1.13", SnmpSyntax.Counter32), Column("ifInErrors", IfMib, "1.3.6.1.2.1.2.2.1.14", SnmpSyntax.Counter32), Column("ifInUnknownProtos", IfMib, "1.3.6.1.2.1.2.2.1.15", SnmpSyntax.Counter32), Column("ifOutOctets", IfMib, "1.3.6.1.2.1.2.2.1.16", SnmpSyntax.Counter32), Column("ifOutUcastPkts", IfMib, "1.3.6.1.2.1.2.2.1.17", SnmpSyntax.Counter32), Column("ifOutNUcastPkts", IfMib, "1.3.6.1.2.1.2.2.1.18", SnmpSyntax.Counter32), Column("ifOutDiscards", IfMib, "1.3.6.1.2.1.2.2.1.19", SnmpSyntax.Counter32), Column("ifOutErrors", IfMib, "1.3.6.1.2.1.2.2.1.20", SnmpSyntax.Counter32), Column("ifOutQLen", IfMib, "1.3.6.1.2.1.2.2.1.21", SnmpSyntax.Gauge32), Column("ifSpecific", IfMib, "1.3.6.1.2.1.2.2.1.22", SnmpSyntax.ObjectIdentifier),
        Column("ifName", IfMib, "1.3.6.1.2.1.31.1.1.1.1", SnmpSyntax.DisplayString), Column("ifInMulticastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.2", SnmpSyntax.Counter32), Column("ifInBroadcastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.3", SnmpSyntax.Counter32), Column("ifOutMulticastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.4", SnmpSyntax.Counter32), Column("ifOutBroadcastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.5", SnmpSyntax.Counter32), Column("ifHCInOctets", IfMib, "1.3.6.1.2.1.31.1.1.1.6", SnmpSyntax.Counter64), Column("ifHCInUcastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.7", SnmpSyntax.Counter64), Column("ifHCInMulticastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.8", SnmpSyntax.Counter64), Column("ifHCInBroadcastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.9", SnmpSyntax.Counter64), Column("ifHCOutOctets", IfMib, "1.3.6.1.2.1.31.1.1.1.10", SnmpSyntax.Counter64), Column("ifHCOutUcastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.11", SnmpSyntax.Counter64), Column("ifHCOutMulticastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.12", SnmpSyntax.Counter64), Column("ifHCOutBroadcastPkts", IfMib, "1.3.6.1.2.1.31.1.1.1.13", SnmpSyntax.Counter64), Column("ifLinkUpDownTrapEnable", IfMib, "1.3.6.1.2.1.31.1.1.1.14", SnmpSyntax.Integer32, true), Column("ifHighSpeed", IfMib, "1.3.6.1.2.1.31.1.1.1.15", SnmpSyntax.Gauge32), Column("ifPromiscuousMode", IfMib, "1.3.6.1.2.1.31.1.1.1.16", SnmpSyntax.Integer32, true), Column("ifConnectorPresent", IfMib, "1.3.6.1.2.1.31.1.1.1.17", SnmpSyntax.Integer32), Column("ifAlias", IfMib, "1.3.6.1.2.1.31.1.1.1.18", SnmpSyntax.DisplayString, true), Column("ifCounterDiscontinuityTime", IfMib, "1.3.6.1.2.1.31.1.1.1.19", SnmpSyntax.TimeTicks),

        Scalar("upsIdentManufacturer", UpsMib, "1.3.6.1.2.1.33.1.1.1", SnmpSyntax.DisplayString), Scalar("upsIdentModel", UpsMib, "1.3.6.1.2.1.33.1.1.2", SnmpSyntax.DisplayString), Scalar("upsIdentUPSSoftwareVersion", UpsMib, "1.3.6.1.2.1.33.1.1.3", SnmpSyntax.DisplayString), Scalar("upsIdentAgentSoftwareVersion", UpsMib, "1.3.6.1.2.1.33.1.1.4", SnmpSyntax.DisplayString), Scalar("upsIdentName", UpsMib, "1.3.6.1.2.1.33.1.1.5", SnmpSyntax.DisplayString, true), Scalar("upsIdentAttachedDevices", UpsMib, "1.3.6.1.2.1.33.1.1.6", SnmpSyntax.DisplayString, true),
        Scalar("upsBatteryStatus", UpsMib, "1.3.6.1.2.1.33.1.2.1", SnmpSyntax.Integer32), Scalar("upsSecondsOnBattery", UpsMib, "1.3.6.1.2.1.33.1.2.2", SnmpSyntax.Integer32), Scalar("upsEstimatedMinutesRemaining", UpsMib, "1.3.6.1.2.1.33.1.2.3", SnmpSyntax.Integer32), Scalar("upsEstimatedChargeRemaining", UpsMib, "1.3.6.1.2.1.33.1.2.4", SnmpSyntax.Integer32), Scalar("upsBatteryVoltage", UpsMib, "1.3.6.1.2.1.33.1.2.5", SnmpSyntax.Integer32), Scalar("upsBatteryCurrent", UpsMib, "1.3.6.1.2.1.33.1.2.6", SnmpSyntax.Integer32), Scalar("upsBatteryTemperature", UpsMib, "1.3.6.1.2.1.33.1.2.7", SnmpSyntax.Integer32),
        Scalar("upsInputLineBads", UpsMib, "1.3.6.1.2.1.33.1.3.1", SnmpSyntax.Counter32), Scalar("upsInputNumLines", UpsMib, "1.3.6.1.2.1.33.1.3.2", SnmpSyntax.Integer32), Column("upsInputFrequency", UpsMib, "1.3.6.1.2.1.33.1.3.3.1.2", SnmpSyntax.Integer32), Column("upsInputVoltage", UpsMib, "1.3.6.1.2.1.33.1.3.3.1.3", SnmpSyntax.Integer32), Column("upsInputCurrent", UpsMib, "1.3.6.1.2.1.33.1.3.3.1.4", SnmpSyntax.Integer32), Column("upsInputTruePower", UpsMib, "1.3.6.1.2.1.33.1.3.3.1.5", SnmpSyntax.Integer32),
        Scalar("upsOutputSource", UpsMib, "1.3.6.1.2.1.33.1.4.1", SnmpSyntax.Integer32), Scalar("upsOutputFrequency", UpsMib, "1.3.6.1.2.1.33.1.4.2", SnmpSyntax.Integer32), Scalar("upsOutputNumLines", UpsMib, "1.3.6.1.2.1.33.1.4.3", SnmpSyntax.Integer32), Column("upsOutputVoltage", UpsMib, "1.3.6.1.2.1.33.1.4.4.1.2", SnmpSyntax.Integer32), Column("upsOutputCurrent", UpsMib, "1.3.6.1.2.1.33.1.4.4.1.3", SnmpSyntax.Integer32), Column("upsOutputPower", UpsMib, "1.3.6.1.2.1.33.1.4.4.1.4", SnmpSyntax.Integer32), Column("upsOutputPercentLoad", UpsMib, "1.3.6.1.2.1.33.1.4.4.1.5", SnmpSyntax.Integer32),
        Scalar("upsBypassFrequency", UpsMib, "1.3.6.1.2.1.33.1.5.1", SnmpSyntax.Integer32), Scalar("upsBypassNumLines", UpsMib, "1.3.6.1.2.1.33.1.5.2", SnmpSyntax.Integer32), Column("upsBypassVoltage", UpsMib, "1.3.6.1.2.1.33.1.5.3.1.2", SnmpSyntax.Integer32), Column("upsBypassCurrent", UpsMib, "1.3.6.1.2.1.33.1.5.3.1.3", SnmpSyntax.Integer32), Column("upsBypassPower", UpsMib, "1.3.6.1.2.1.33.1.5.3.1.4", SnmpSyntax.Integer32),
        Scalar("upsAlarmsPresent", UpsMib, "1.3.6.1.2.1.33.1.6.1", SnmpSyntax.Gauge32), Column("upsAlarmDescr", UpsMib, "1.3.6.1.2.1.33.1.6.2.1.2", SnmpSyntax.ObjectIdentifier), Column("upsAlarmTime", UpsMib, "1.3.6.1.2.1.33.1.6.2.1.3", SnmpSyntax.TimeTicks),
        Scalar("upsTestId", UpsMib, "1.3.6.1.2.1.33.1.7.1", SnmpSyntax.ObjectIdentifier, true), Scalar("upsTestSpinLock", UpsMib, "1.3.6.1.2.1.33.1.7.2", SnmpSyntax.Integer32, true), Scalar("upsTestResultsSummary", UpsMib, "1.3.6.1.2.1.33.1.7.3", SnmpSyntax.Integer32), Scalar("upsTestResultsDetail", UpsMib, "1.3.6.1.2.1.33.1.7.4", SnmpSyntax.DisplayString), Scalar("upsTestStartTime", UpsMib, "1.3.6.1.2.1.33.1.7.5", SnmpSyntax.TimeTicks), Scalar("upsTestElapsedTime", UpsMib, "1.3.6.1.2.1.33.1.7.6", SnmpSyntax.TimeTicks),
        Scalar("upsShutdownType", UpsMib, "1.3.6.1.2.1.33.1.8.1", SnmpSyntax.Integer32, true), Scalar("upsShutdownAfterDelay", UpsMib, "1.3.6.1.2.1.33.1.8.2", SnmpSyntax.Integer32, true), Scalar("upsStartupAfterDelay", UpsMib, "1.3.6.1.2.1.33.1.8.3", SnmpSyntax.Integer32, true), Scalar("upsRebootWithDuration", UpsMib, "1.3.6.1.2.1.33.1.8.4", SnmpSyntax.Integer32, true), Scalar("upsAutoRestart", UpsMib, "1.3.6.1.2.1.33.1.8.5", SnmpSyntax.Integer32, true),
        Scalar("upsConfigInputVoltage", UpsMib, "1.3.6.1.2.1.33.1.9.1", SnmpSyntax.Integer32, true), Scalar("upsConfigInputFreq", UpsMib, "1.3.6.1.2.1.33.1.9.2", SnmpSyntax.Integer32, true), Scalar("upsConfigOutputVoltage", UpsMib, "1.3.6.1.2.1.33.1.9.3", SnmpSyntax.Integer32, true), Scalar("upsConfigOutputFreq", UpsMib, "1.3.6.1.2.1.33.1.9.4", SnmpSyntax.Integer32, true), Scalar("upsConfigOutputVA", UpsMib, "1.3.6.1.2.1.33.1.9.5", SnmpSyntax.Integer32), Scalar("upsConfigOutputPower", UpsMib, "1.3.6.1.2.1.33.1.9.6", SnmpSyntax.Integer32), Scalar("upsConfigLowBattTime", UpsMib, "1.3.6.1.2.1.33.1.9.7", SnmpSyntax.Integer32, true), Scalar("upsConfigAudibleStatus", UpsMib, "1.3.6.1.2.1.33.1.9.8", SnmpSyntax.Integer32, true), Scalar("upsConfigLowVoltageTransferPoint", UpsMib, "1.3.6.1.2.1.33.1.9.9", SnmpSyntax.Integer32, true), Scalar("upsConfigHighVoltageTransferPoint", UpsMib, "1.3.6.1.2.1.33.1.9.10", SnmpSyntax.Integer32, true),

        Column("entPhysicalDescr", EntityMib, "1.3.6.1.2.1.47.1.1.1.1.2", SnmpSyntax.DisplayString), Column("entPhysicalClass", EntityMib, "1.3.6.1.2.1.47.1.1.1.1.5", SnmpSyntax.Integer32), Column("entPhysicalName", EntityMib, "1.3.6.1.2.1.47.1.1.1.1.7", SnmpSyntax.DisplayString),
        Column("entPhySensorType", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.1", SnmpSyntax.Integer32), Column("entPhySensorScale", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.2", SnmpSyntax.Integer32), Column("entPhySensorPrecision", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.3", SnmpSyntax.Integer32), Column("entPhySensorValue", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.4", SnmpSyntax.Integer32), Column("entPhySensorOperStatus", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.5", SnmpSyntax.Integer32), Column("entPhySensorUnitsDisplay", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.6", SnmpSyntax.DisplayString), Column("entPhySensorValueTimeStamp", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.7", SnmpSyntax.TimeTicks), Column("entPhySensorValueUpdateRate", EntitySensorMib, "1.3.6.1.2.1.99.1.1.1.8", SnmpSyntax.Gauge32),

        Scalar("hrSystemUptime", HostResourcesMib, "1.3.6.1.2.1.25.1.1", SnmpSyntax.TimeTicks), Scalar("hrSystemDate", HostResourcesMib, "1.3.6.1.2.1.25.1.2", SnmpSyntax.OctetString), Scalar("hrSystemNumUsers", HostResourcesMib, "1.3.6.1.2.1.25.1.5", SnmpSyntax.Gauge32), Scalar("hrSystemProcesses", HostResourcesMib, "1.3.6.1.2.1.25.1.6", SnmpSyntax.Gauge32), Scalar("hrSystemMaxProcesses", HostResourcesMib, "1.3.6.1.2.1.25.1.7", SnmpSyntax.Integer32), Scalar("hrMemorySize", HostResourcesMib, "1.3.6.1.2.1.25.2.2", SnmpSyntax.Integer32),
        Column("hrStorageIndex", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.1", SnmpSyntax.Integer32), Column("hrStorageType", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.2", SnmpSyntax.ObjectIdentifier), Column("hrStorageDescr", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.3", SnmpSyntax.DisplayString), Column("hrStorageAllocationUnits", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.4", SnmpSyntax.Integer32), Column("hrStorageSize", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.5", SnmpSyntax.Integer32), Column("hrStorageUsed", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.6", SnmpSyntax.Integer32), Column("hrStorageAllocationFailures", HostResourcesMib, "1.3.6.1.2.1.25.2.3.1.7", SnmpSyntax.Counter32),
        Column("hrProcessorFrwID", HostResourcesMib, "1.3.6.1.2.1.25.3.3.1.1", SnmpSyntax.ObjectIdentifier), Column("hrProcessorLoad", HostResourcesMib, "1.3.6.1.2.1.25.3.3.1.2", SnmpSyntax.Integer32)
    };
    /// <summary>
    /// Nodes carry no syntax and are never writable; InstanceOf skips them, so they serve only as
    /// named tree positions reachable through TryFind.
    /// </summary>
    private static SnmpObjectDefinition Node(string name, string mib, string oid) => new(name, mib, oid, SnmpObjectKind.Node, null, false);
    /// <summary>
    /// Writable defaults to false, so only entries that pass true explicitly, such as sysName or
    /// the UPS configuration values, are flagged writable.
    /// </summary>
    private static SnmpObjectDefinition Scalar(string name, string mib, string oid, SnmpSyntax syntax, bool writable = false) => new(name, mib, oid, SnmpObjectKind.Scalar, syntax, writable);
    /// <summary>
    /// Same shape as Scalar; the Column kind is what lets InstanceOf accept any non-empty row index
    /// after the column's arcs.
    /// </summary>
    private static SnmpObjectDefinition Column(string name, string mib, string oid, SnmpSyntax syntax, bool writable = false) => new(name, mib, oid, SnmpObjectKind.Column, syntax, writable);
}
