namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// The Eclipse Sparkplug topic name: <c>spBv1.0/{group}/{message}/{node}</c>, with a device
/// identifier on the four device messages.
/// </summary>
internal readonly record struct SparkplugTopicName(
    string GroupId, string MessageType, string EdgeNodeId, string? DeviceId)
{
    /// <summary>The node birth message type.</summary>
    public const string NodeBirth = "NBIRTH";

    /// <summary>The node death message type.</summary>
    public const string NodeDeath = "NDEATH";

    /// <summary>The node data message type.</summary>
    public const string NodeData = "NDATA";

    /// <summary>The node command message type.</summary>
    public const string NodeCommand = "NCMD";

    /// <summary>The device birth message type.</summary>
    public const string DeviceBirth = "DBIRTH";

    /// <summary>The device death message type.</summary>
    public const string DeviceDeath = "DDEATH";

    /// <summary>The device data message type.</summary>
    public const string DeviceData = "DDATA";

    /// <summary>The device command message type.</summary>
    public const string DeviceCommand = "DCMD";

    /// <summary>
    /// Parses <paramref name="topic"/> at the slashes, returning <c>false</c> when it is not a
    /// Sparkplug topic name.
    /// </summary>
    public static bool TryParse(string topic, out SparkplugTopicName name)
    {
        // The out parameter has to be assigned before each early return.
        name = default;

        if (topic is null)
        {
            return false;
        }

        string[] parts = topic.Split('/');
        // Only a node topic (4 levels) or a device topic (5 levels) can pass. Split keeps empty
        // entries, so a doubled or trailing slash leaves an empty level, and the Skip(1) test
        // rejects it. For example, "spBv1.0/g/DDATA/n/" splits into 5 parts with an empty last
        // part.
        if (parts.Length is < 4 or > 5
            || !string.Equals(parts[0], "spBv1.0", StringComparison.Ordinal)
            || parts.Skip(1).Any(level => level.Length == 0))
        {
            return false;
        }

        string message = parts[2];
        bool hasDevice = parts.Length == 5;
        bool deviceMessage = message is DeviceBirth or DeviceDeath or DeviceData or DeviceCommand;
        bool nodeMessage = message is NodeBirth or NodeDeath or NodeData or NodeCommand;
        // && binds tighter than ||, so this reads (5 levels and not a device message) or (4 levels
        // and not a node message). "spBv1.0/g/DDATA/n" is refused for lacking a device, and
        // "spBv1.0/g/NDATA/n/d" is refused for having one. Matching against the constants is
        // ordinal and case-sensitive, so "ddata" is refused too.
        if (hasDevice && !deviceMessage || !hasDevice && !nodeMessage)
        {
            return false;
        }

        // The message type sits between the group and the node on the wire, at index 2. Node
        // messages always get a null device identifier.
        name = new SparkplugTopicName(parts[1], message, parts[3], hasDevice ? parts[4] : null);
        return true;
    }
}

/// <summary>
/// Metric values as Sparkplug carries them: the mapping of the wire's types to the reported data
/// types, and the conversion between a tag's declared type and the wire's.
/// </summary>
internal static class SparkplugValues
{
    /// <summary>The data type a metric of this wire type is reported as, or <c>null</c> when none fits.</summary>
    public static OpcUaDataType? TagType(SparkplugDataType type) => type switch
    {
        SparkplugDataType.Boolean => OpcUaDataType.Boolean,
        SparkplugDataType.Int8 or SparkplugDataType.Int16 or SparkplugDataType.UInt8 => OpcUaDataType.Int16,
        SparkplugDataType.Int32 or SparkplugDataType.UInt16 => OpcUaDataType.Int32,
        SparkplugDataType.Int64 or SparkplugDataType.UInt32 or SparkplugDataType.UInt64 => OpcUaDataType.Int64,
        SparkplugDataType.Float => OpcUaDataType.Float,
        SparkplugDataType.Double => OpcUaDataType.Double,
        SparkplugDataType.String or SparkplugDataType.Text or SparkplugDataType.Uuid => OpcUaDataType.String,
        SparkplugDataType.DateTime => OpcUaDataType.DateTime,
        _ => null
    };

    /// <summary>Why a metric of this type cannot be reported: arrays and compound values count as arrays.</summary>
    public static DiscoveryRefusalReason RefusalFor(SparkplugDataType type)
        => type is SparkplugDataType.DataSet or SparkplugDataType.Template or SparkplugDataType.PropertySet
            or SparkplugDataType.PropertySetList or > SparkplugDataType.PropertySetList and <= SparkplugDataType.DateTimeArray
            ? DiscoveryRefusalReason.ListOfValues
            : DiscoveryRefusalReason.UnsupportedType;

    /// <summary>Converts a wire value to the .NET type its metric's declared type names.</summary>
    public static object? ToClr(SparkplugDataType type, object? wire) => (type, wire) switch
    {
        (SparkplugDataType.Int8, uint value) => (long)(sbyte)(byte)value,
        (SparkplugDataType.Int16, uint value) => (long)(short)(ushort)value,
        (SparkplugDataType.Int32, uint value) => (long)(int)value,
        (SparkplugDataType.UInt8, uint value) => (long)(byte)value,
        (SparkplugDataType.UInt16, uint value) => (long)(ushort)value,
        (SparkplugDataType.UInt32, uint value) => (long)value,
        (SparkplugDataType.Int64, ulong value) => (long)value,
        (SparkplugDataType.UInt64, ulong value) => value,
        (SparkplugDataType.DateTime, ulong value) => FromMilliseconds(value),
        (SparkplugDataType.Float, float value) => value,
        (SparkplugDataType.Double, double value) => value,
        (SparkplugDataType.Boolean, bool value) => value,
        (SparkplugDataType.String or SparkplugDataType.Text or SparkplugDataType.Uuid, string value) => value,
        (SparkplugDataType.Unknown, uint value) => (long)value,
        (SparkplugDataType.Unknown, ulong value) => value,
        (SparkplugDataType.Unknown, float value) => value,
        (SparkplugDataType.Unknown, double value) => value,
        (SparkplugDataType.Unknown, bool value) => value,
        (SparkplugDataType.Unknown, string value) => value,
        _ => null
    };

    /// <summary>
    /// The Sparkplug type that carries a host tag: it is <c>String</c> for every tag type not
    /// listed, and the equivalent width for the numeric ones.
    /// </summary>
    public static SparkplugDataType ForTagType(string? assetTagType) => assetTagType switch
    {
        "Boolean" => SparkplugDataType.Boolean,
        "Short" => SparkplugDataType.Int16,
        "Integer" => SparkplugDataType.Int32,
        "Long" => SparkplugDataType.Int64,
        "Float" => SparkplugDataType.Float,
        "Double" => SparkplugDataType.Double,
        "DateTime" => SparkplugDataType.DateTime,
        _ => SparkplugDataType.String
    };

    /// <summary>Carries a .NET value as the wire type <paramref name="type"/> names.</summary>
    public static SparkplugMetric ForWrite(string name, SparkplugDataType type, object value, ulong timestampMs)
    {
        ArgumentNullException.ThrowIfNull(value);
        object wire;
        try
        {
            // Signed values travel sign-extended in the unsigned wire field, and ToClr reverses
            // this. For example, Int8 -1 is carried as uint 0xFFFFFFFF, and (sbyte)(byte) of that
            // yields -1 again. Int64 is carried the same way in a ulong. Each Convert call throws
            // OverflowException when the value is out of the type's range, such as 300 for Int8.
            // Strings are parsed with the invariant culture, so "1.5" is read as a Double in every
            // locale.
            wire = type switch
            {
                SparkplugDataType.Int8 => (uint)Convert.ToSByte(value, CultureInfo.InvariantCulture),
                SparkplugDataType.Int16 => (uint)Convert.ToInt16(value, CultureInfo.InvariantCulture),
                SparkplugDataType.Int32 => (uint)Convert.ToInt32(value, CultureInfo.InvariantCulture),
                SparkplugDataType.UInt8 => (uint)Convert.ToByte(value, CultureInfo.InvariantCulture),
                SparkplugDataType.UInt16 => (uint)Convert.ToUInt16(value, CultureInfo.InvariantCulture),
                SparkplugDataType.UInt32 => Convert.ToUInt32(value, CultureInfo.InvariantCulture),
                SparkplugDataType.Int64 => (ulong)Convert.ToInt64(value, CultureInfo.InvariantCulture),
                SparkplugDataType.UInt64 => Convert.ToUInt64(value, CultureInfo.InvariantCulture),
                SparkplugDataType.Float => Convert.ToSingle(value, CultureInfo.InvariantCulture),
                SparkplugDataType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                SparkplugDataType.Boolean => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
                SparkplugDataType.DateTime => ToMilliseconds(value),
                SparkplugDataType.String or SparkplugDataType.Text or SparkplugDataType.Uuid
                    => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
                _ => throw new ArgumentException(
                    $"The metric '{name}' is of a type ({type}) this driver does not write.")
            };
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            // Only the three conversion failures are wrapped, and the cause is kept as the inner
            // exception. The ArgumentException from the default arm is not caught here and reaches
            // the caller unchanged. The null check above runs before the try, so a null value
            // surfaces as ArgumentNullException.
            throw new ArgumentException(
                $"The value {Convert.ToString(value, CultureInfo.InvariantCulture)} does not fit the " +
                $"metric '{name}', which is {type}.", exception);
        }

        // The timestamp is passed through unchanged, and only the value is converted.
        return new SparkplugMetric(name, Alias: null, TimestampMs: timestampMs, DataType: type, IsNull: false, IsHistorical: false, Value: wire);
    }

    /// <summary>A Sparkplug timestamp — and the wire's <c>DateTime</c> — is Unix milliseconds.</summary>
    public static DateTime FromMilliseconds(ulong milliseconds)
        => milliseconds <= (ulong)(DateTime.MaxValue - Epoch).TotalMilliseconds
            ? Epoch.AddMilliseconds(milliseconds)
            : DateTime.MaxValue;

    /// <summary>Milliseconds since the Unix epoch, clamped below it.</summary>
    public static ulong ToMilliseconds(DateTime instant)
    {
        // An Unspecified kind is taken as UTC already. Only a Local kind is shifted.
        DateTime utc = instant.Kind == DateTimeKind.Local ? instant.ToUniversalTime() : instant;
        // An instant at or before the epoch gives 0, because the wire field cannot go negative.
        // The cast drops fractions of a millisecond, so 00:00:01.5999 after the epoch gives 1599.
        return utc <= Epoch ? 0 : (ulong)(utc - Epoch).TotalMilliseconds;
    }

    /// <summary>
    /// A DateTimeOffset is measured through its UTC instant. Any other value is taken as
    /// milliseconds already. A negative number, or a string that does not parse, throws here, and
    /// ForWrite wraps that into an ArgumentException.
    /// </summary>
    private static ulong ToMilliseconds(object value) => value switch
    {
        DateTime timestamp => ToMilliseconds(timestamp),
        DateTimeOffset timestamp => ToMilliseconds(timestamp.UtcDateTime),
        _ => Convert.ToUInt64(value, CultureInfo.InvariantCulture)
    };

    /// <summary>The Unix epoch.</summary>
    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}

/// <summary>The liveness of a Sparkplug node, as it can be told from the birth topic.</summary>
internal enum SparkplugLiveness
{
    /// <summary>No birth has been seen.</summary>
    AwaitingBirth,

    /// <summary>A birth has been seen and, for nodes, no death after it.</summary>
    Alive,

    /// <summary>A death topic has been seen since the last birth.</summary>
    Dead
}

/// <summary>The Sparkplug payload's <c>DataType</c> enumeration.</summary>
internal enum SparkplugDataType : uint
{
    /// <summary>Unset.</summary>
    Unknown = 0,

    /// <summary>Int8.</summary>
    Int8 = 1,

    /// <summary>Int16.</summary>
    Int16 = 2,

    /// <summary>Int32.</summary>
    Int32 = 3,

    /// <summary>Int64.</summary>
    Int64 = 4,

    /// <summary>UInt8.</summary>
    UInt8 = 5,

    /// <summary>UInt16.</summary>
    UInt16 = 6,

    /// <summary>UInt32.</summary>
    UInt32 = 7,

    /// <summary>UInt64.</summary>
    UInt64 = 8,

    /// <summary>Float.</summary>
    Float = 9,

    /// <summary>Double.</summary>
    Double = 10,

    /// <summary>Boolean.</summary>
    Boolean = 11,

    /// <summary>String.</summary>
    String = 12,

    /// <summary>DateTime — Unix milliseconds.</summary>
    DateTime = 13,

    /// <summary>Text.</summary>
    Text = 14,

    /// <summary>UUID.</summary>
    Uuid = 15,

    /// <summary>DataSet.</summary>
    DataSet = 16,

    /// <summary>Bytes.</summary>
    Bytes = 17,

    /// <summary>File.</summary>
    File = 18,

    /// <summary>Template.</summary>
    Template = 19,

    /// <summary>PropertySet.</summary>
    PropertySet = 20,

    /// <summary>PropertySetList.</summary>
    PropertySetList = 21,

    /// <summary>Int8Array.</summary>
    Int8Array = 22,

    /// <summary>Int16Array.</summary>
    Int16Array = 23,

    /// <summary>Int32Array.</summary>
    Int32Array = 24,

    /// <summary>Int64Array.</summary>
    Int64Array = 25,

    /// <summary>UInt8Array.</summary>
    UInt8Array = 26,

    /// <summary>UInt16Array.</summary>
    UInt16Array = 27,

    /// <summary>UInt32Array.</summary>
    UInt32Array = 28,

    /// <summary>UInt64Array.</summary>
    UInt64Array = 29,

    /// <summary>FloatArray.</summary>
    FloatArray = 30,

    /// <summary>DoubleArray.</summary>
    DoubleArray = 31,

    /// <summary>BooleanArray.</summary>
    BooleanArray = 32,

    /// <summary>StringArray.</summary>
    StringArray = 33,

    /// <summary>DateTimeArray.</summary>
    DateTimeArray = 34
}
