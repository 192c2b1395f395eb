namespace Lab.Desktop.Domain.Components.Communication.Primitives;

public static class SimulatedSignalKindCompatibility
{
    public static bool IsCompatible(SimulatedSignalKind kind, OpcUaDataType type)
    {
        // Kinds not listed here, including any added to the enum later, are incompatible with
        // every type until a branch is added for them.
        return kind switch
        {
            SimulatedSignalKind.SetpointHold => true,
            SimulatedSignalKind.Pulse => true,
            SimulatedSignalKind.Sine or SimulatedSignalKind.Ramp
                or SimulatedSignalKind.RandomWalk or SimulatedSignalKind.Counter => IsNumeric(type),
            SimulatedSignalKind.ToggleBool => type == OpcUaDataType.Boolean,
            SimulatedSignalKind.EnumString => type == OpcUaDataType.String,
            SimulatedSignalKind.Clock => type == OpcUaDataType.DateTime,
            SimulatedSignalKind.RandomGuid => type == OpcUaDataType.Guid,
            SimulatedSignalKind.RandomBytes => type == OpcUaDataType.ByteString,
            _ => false
        };
    }

    public static bool IsCompatible(SimulatedSignalKind kind, OpcUaDataType type, TagAccessType access)
        => IsCompatible(kind, type) && (!Writes(access) || TakesWrites(kind));

    public static bool TakesWrites(SimulatedSignalKind kind)
        => kind is SimulatedSignalKind.SetpointHold or SimulatedSignalKind.Pulse;

    public static IReadOnlyList<SimulatedSignalKind> CompatibleWith(OpcUaDataType type)
    {
        var kinds = new List<SimulatedSignalKind>();
        // The result follows enum declaration order, which is the order callers receive the kinds
        // in.
        kinds.AddRange(Enum.GetValues<SimulatedSignalKind>().Where(k => IsCompatible(k, type)));
        return kinds.AsReadOnly();
    }

    public static IReadOnlyList<SimulatedSignalKind> CompatibleWith(OpcUaDataType type, TagAccessType access)
    {
        var kinds = new List<SimulatedSignalKind>();
        kinds.AddRange(Enum.GetValues<SimulatedSignalKind>().Where(k => IsCompatible(k, type, access)));
        return kinds.AsReadOnly();
    }

    // A type-plausible default. The setpoint-shaped default (SetpointHold publishing its held value)
    // applies to writable tags and to read-only tags that declare an explicit default via the formula
    // address; any other read-only tag gets a plausible read shape – a toggle for bool, an enum word for
    // string, a live clock for date/time, fresh GUIDs and random bytes for those opaque shapes, and a
    // wave otherwise.
    public static SimulatedSignalKind Default(OpcUaDataType type, TagAccessType access, string? address)
    {
        // The setpoint shape is chosen before the type switch, so writable tags never get a
        // read-only wave. For every type it returns a kind that IsCompatible accepts for that tag.
        if (Writes(access) || DeclaresDefault(address))
            return SimulatedSignalKind.SetpointHold;
        return type switch
        {
            OpcUaDataType.Boolean => SimulatedSignalKind.ToggleBool,
            OpcUaDataType.String => SimulatedSignalKind.EnumString,
            OpcUaDataType.DateTime => SimulatedSignalKind.Clock,
            OpcUaDataType.Guid => SimulatedSignalKind.RandomGuid,
            OpcUaDataType.ByteString => SimulatedSignalKind.RandomBytes,
            _ => SimulatedSignalKind.Sine
        };
    }

    // Whether the address declares a `default=` query option after `?`, with `&` between options; the
    // option name is case-insensitive.
    private static bool DeclaresDefault(string? address)
    {
        if (string.IsNullOrEmpty(address))
            return false;
        var markerIndex = address.IndexOf('?', StringComparison.Ordinal);
        if (markerIndex < 0)
            return false;
        var query = address[(markerIndex + 1)..];
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=', StringComparison.Ordinal);
            // Skips pairs with no key ("=5") or no value ("default="), so an empty default does
            // not count as declared.
            if (equals <= 0 || equals >= pair.Length - 1)
                continue;
            // The key is percent-decoded first, so "%64efault=1" counts as a declared default.
            var key = Uri.UnescapeDataString(pair[..equals]);
            if (key.Equals("default", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Every access value other than ReadOnly counts as writable.
    /// </summary>
    private static bool Writes(TagAccessType access) => access != TagAccessType.ReadOnly;

    private static bool IsNumeric(OpcUaDataType type)
        => type is OpcUaDataType.SByte or OpcUaDataType.Byte
            or OpcUaDataType.Int16 or OpcUaDataType.UInt16
            or OpcUaDataType.Int32 or OpcUaDataType.UInt32
            or OpcUaDataType.Int64 or OpcUaDataType.UInt64
            or OpcUaDataType.Float or OpcUaDataType.Double;
}
