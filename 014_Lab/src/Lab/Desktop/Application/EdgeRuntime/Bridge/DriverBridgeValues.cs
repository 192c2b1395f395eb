/*
 * Converts values and driver records to and from JSON nodes for both ends of the bridge. A scalar
 * becomes an object {"t": type name, "v": text} built by Tagged, and an array becomes {"t":
 * "Array", "e": element name, "v": [items]}, with each item encoded recursively. Decode reverses
 * this by reading "t" and parsing "v" with the invariant culture and the same format strings, so
 * both sides must agree on the type names and formats. Tags, credentials, write and read refusals,
 * identities and setting findings each have an Encode/Decode pair with short keys, and the
 * decoders fill in defaults or return null where parts are missing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// The two ends of the bridge. Every value crossing it says what it is, and numbers cross as
/// round-trip text, so a register holding 3.30000019 reads 3.30000019 on the far side exactly as
/// it does here.
/// </summary>
internal static class DriverBridgeValues
{
    /// <summary>
    /// Every number and date is written and parsed with this culture, so a machine set to a culture
    /// that uses a comma as the decimal separator still writes 3.5 as "3.5" and reads it back as
    /// 3.5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// What the bridge knows how to carry in an array. An element outside it is called out by
    /// name.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Type> Types = new(System.StringComparer.Ordinal)
    {
        ["Boolean"] = typeof(bool), ["Byte"] = typeof(byte), ["SByte"] = typeof(sbyte), ["Int16"] = typeof(short),
        ["UInt16"] = typeof(ushort), ["Int32"] = typeof(int), ["UInt32"] = typeof(uint), ["Int64"] = typeof(long),
        ["UInt64"] = typeof(ulong), ["Single"] = typeof(float), ["Double"] = typeof(double), ["Decimal"] = typeof(decimal),
        ["String"] = typeof(string), ["Char"] = typeof(char), ["DateTime"] = typeof(System.DateTime),
        ["DateTimeOffset"] = typeof(System.DateTimeOffset), ["TimeSpan"] = typeof(System.TimeSpan),
        ["Guid"] = typeof(System.Guid), ["Bytes"] = typeof(byte[]), ["Object"] = typeof(object)
    };

    /// <summary>
    /// Arm order matters: byte[] is matched before System.Array, so byte arrays cross as one Base64
    /// string tagged "Bytes" rather than as an array of tagged Byte items. A null value becomes a
    /// null node, which Decode turns back into null. For example, int 42 becomes
    /// {"t":"Int32","v":"42"}. Any other type throws NotSupportedException, which EncodeOrText
    /// relies on.
    /// </summary>
    public static JsonNode Encode(object? value) => value switch
    {
        null => null,
        bool b => Tagged(nameof(Boolean), b ? "true" : "false"),
        byte b => Tagged(nameof(Byte), b.ToString(Invariant)),
        sbyte b => Tagged(nameof(SByte), b.ToString(Invariant)),
        short s => Tagged(nameof(Int16), s.ToString(Invariant)),
        ushort s => Tagged(nameof(UInt16), s.ToString(Invariant)),
        int i => Tagged(nameof(Int32), i.ToString(Invariant)),
        uint i => Tagged(nameof(UInt32), i.ToString(Invariant)),
        long l => Tagged(nameof(Int64), l.ToString(Invariant)),
        ulong l => Tagged(nameof(UInt64), l.ToString(Invariant)),
        // Round-trip text, so the far process reads the same number to the last digit.
        float f => Tagged(nameof(Single), f.ToString("R", Invariant)),
        double d => Tagged(nameof(Double), d.ToString("R", Invariant)),
        decimal d => Tagged(nameof(Decimal), d.ToString(Invariant)),
        string s => Tagged(nameof(String), s),
        char c => Tagged(nameof(Char), c.ToString()),
        // Round-trip again, which is what keeps a value's kind.
        System.DateTime d => Tagged(nameof(DateTime), d.ToString("O", Invariant)),
        System.DateTimeOffset d => Tagged(nameof(DateTimeOffset), d.ToString("O", Invariant)),
        System.TimeSpan t => Tagged(nameof(TimeSpan), t.ToString("c", Invariant)),
        System.Guid g => Tagged(nameof(Guid), g.ToString("D")),
        byte[] bytes => Tagged("Bytes", System.Convert.ToBase64String(bytes)),
        System.Array array => EncodeArray(array),
        _ => throw new System.NotSupportedException($"A value of type {value.GetType().Name} cannot cross to the 32-bit helper process; the bridge carries numbers, text, true or false, dates, times, identifiers, bytes and arrays of them.")
    };

    /// <summary>
    /// A value the bridge cannot carry by value crosses as its text.
    /// </summary>
    public static JsonNode EncodeOrText(object? value)
    {
        // Only NotSupportedException is caught, which Encode throws for an unsupported type and
        // EncodeArray throws for an unsupported or multidimensional array. An object[] holding one
        // unsupported item therefore falls back to text as a whole.
        try
        {
            return Encode(value);
        }
        catch (System.NotSupportedException)
        {
            // A null value never reaches this point because Encode(null) does not throw, so the
            // empty-string fallback covers only a null result from Convert.ToString.
            return Tagged(nameof(String), System.Convert.ToString(value, Invariant) ?? string.Empty);
        }
    }

    /// <summary>
    /// Anything that is not a JSON object, including a null node or a bare string or number,
    /// decodes as null. This mirrors Encode writing null for a null value.
    /// </summary>
    public static object? Decode(JsonNode? node)
    {
        if (node is not JsonObject tagged)
        {
            return null;
        }

        var type = (string?)tagged["t"] ?? throw new System.IO.InvalidDataException("A value crossed the bridge without its type.");
        if (type == nameof(Array))
        {
            // An array with no "e" key is decoded as object[], where each item keeps its own tag.
            var elementName = (string?)tagged["e"] ?? nameof(Object);
            // The element name is checked against Types before any item is read, so an unknown
            // element type fails before any items are decoded.
            if (!Types.TryGetValue(elementName, out var elementType))
            {
                throw new System.IO.InvalidDataException($"An array of {elementName} crossed the bridge, and the bridge carries none.");
            }

            // A missing or non-array "v" yields an empty array of the named element type.
            var items = (tagged["v"] as JsonArray) ?? new JsonArray();
            var array = System.Array.CreateInstance(elementType, items.Count);
            for (var index = 0; index < items.Count; index++)
            {
                // Each item is decoded by its own tag, not by "e". SetValue then has to accept the
                // decoded value into an array of the element type.
                array.SetValue(Decode(items[index]), index);
            }

            return array;
        }

        // A missing "v" reads as empty text. That gives "" for a String, but a numeric tag then
        // fails to parse.
        var text = (string?)tagged["v"] ?? string.Empty;
        // Only the exact text "true" decodes as true, and any other Boolean text decodes as false.
        // Single and Double accept exponent notation, such as "1E+20", which round-trip output can
        // contain. DateTime uses RoundtripKind so that a Utc, Local or Unspecified kind written
        // with "O" comes back unchanged.
        return type switch
        {
            nameof(Boolean) => text == "true",
            nameof(Byte) => byte.Parse(text, Invariant),
            nameof(SByte) => sbyte.Parse(text, Invariant),
            nameof(Int16) => short.Parse(text, Invariant),
            nameof(UInt16) => ushort.Parse(text, Invariant),
            nameof(Int32) => int.Parse(text, Invariant),
            nameof(UInt32) => uint.Parse(text, Invariant),
            nameof(Int64) => long.Parse(text, Invariant),
            nameof(UInt64) => ulong.Parse(text, Invariant),
            nameof(Single) => float.Parse(text, System.Globalization.NumberStyles.Float, Invariant),
            nameof(Double) => double.Parse(text, System.Globalization.NumberStyles.Float, Invariant),
            nameof(Decimal) => decimal.Parse(text, System.Globalization.NumberStyles.Number, Invariant),
            nameof(String) => text,
            nameof(Char) => text.Length == 1 ? text[0] : throw new System.IO.InvalidDataException("A character crossed the bridge as more than one."),
            nameof(DateTime) => System.DateTime.ParseExact(text, "O", Invariant, System.Globalization.DateTimeStyles.RoundtripKind),
            nameof(DateTimeOffset) => System.DateTimeOffset.ParseExact(text, "O", Invariant, System.Globalization.DateTimeStyles.None),
            nameof(TimeSpan) => System.TimeSpan.ParseExact(text, "c", Invariant),
            nameof(Guid) => System.Guid.ParseExact(text, "D"),
            "Bytes" => System.Convert.FromBase64String(text),
            _ => throw new System.IO.InvalidDataException($"A value of type {type} crossed the bridge, and the bridge carries none.")
        };
    }

    /// <summary>
    /// A tag, as the driver reads one.
    /// </summary>
    public static JsonObject EncodeTag(AssetTag tag)
    {
        // Flags and integers go as JSON values, while the multiplier goes as round-trip text so
        // its float bits survive the crossing. DecodeTag parses it back with NumberStyles.Float.
        return new JsonObject
        {
            ["name"] = tag.Name,
            ["address"] = tag.Address,
            ["unit"] = tag.UnitID,
            ["type"] = tag.Type,
            ["bigEndian"] = tag.IsBigEndian,
            ["wordFirst"] = tag.IsMostSignificantWordFirst,
            ["multiplier"] = tag.Multiplier.ToString("R", Invariant),
            ["bitMask"] = tag.BitMask,
            ["polling"] = tag.PollingInterval,
            ["silence"] = tag.SilenceTimeoutSeconds,
            ["observable"] = tag.IsObservable,
            ["everyWrite"] = tag.EveryWriteCounts,
            ["entity"] = tag.Entity,
            ["node"] = tag.MappedUAExpandedNodeID,
            ["field"] = tag.MappedUAFieldPath
        };
    }

    public static AssetTag DecodeTag(JsonObject node)
    {
        // Missing keys take defaults instead of failing: unit 0, multiplier 1, polling 1000,
        // observable true, and empty text for the strings. Entity alone stays null when absent. A
        // multiplier that is present but not numeric throws.
        return new AssetTag
        {
            Name = (string?)node["name"] ?? string.Empty,
            Address = (string?)node["address"] ?? string.Empty,
            UnitID = (byte?)node["unit"] ?? 0,
            Type = (string?)node["type"] ?? string.Empty,
            IsBigEndian = (bool?)node["bigEndian"] ?? false,
            IsMostSignificantWordFirst = (bool?)node["wordFirst"] ?? false,
            Multiplier = float.Parse((string?)node["multiplier"] ?? "1", System.Globalization.NumberStyles.Float, Invariant),
            BitMask = (string?)node["bitMask"] ?? string.Empty,
            PollingInterval = (int?)node["polling"] ?? 1000,
            SilenceTimeoutSeconds = (int?)node["silence"] ?? 0,
            IsObservable = (bool?)node["observable"] ?? true,
            EveryWriteCounts = (bool?)node["everyWrite"] ?? false,
            Entity = (string?)node["entity"],
            MappedUAExpandedNodeID = (string?)node["node"] ?? string.Empty,
            MappedUAFieldPath = (string?)node["field"] ?? string.Empty
        };
    }

    public static JsonObject? EncodeCredentials(AssetCredentials? credentials)
    {
        // Absent credentials cross as a null node, which DecodeCredentials reads back as null.
        if (credentials is null)
        {
            return null;
        }

        return new JsonObject
        {
            ["user"] = credentials.Username,
            ["password"] = credentials.Password,
            ["bearer"] = credentials.BearerToken,
            ["key"] = credentials.PreSharedKey
        };
    }

    public static AssetCredentials? DecodeCredentials(JsonNode? node)
    {
        if (node is not JsonObject tagged)
        {
            return null;
        }

        // Each field is copied as written, so a field missing from the message becomes null.
        return new AssetCredentials(
            (string?)tagged["user"],
            (string?)tagged["password"],
            (string?)tagged["bearer"],
            (string?)tagged["key"]);
    }

    /// <summary>
    /// A refusal crosses with its reason by name and each of its arguments as a value, or as its
    /// text where the bridge cannot carry it by value.
    /// </summary>
    public static JsonObject? EncodeRefusal(WriteRefusal? refusal)
    {
        if (refusal is null)
        {
            return null;
        }

        var arguments = new JsonArray();
        foreach (var argument in refusal.Arguments)
        {
            // Each argument goes through EncodeOrText, so one argument the bridge cannot carry
            // becomes text instead of failing the whole refusal.
            arguments.Add(EncodeOrText(argument));
        }

        // The reason crosses as its enum member name, and DecodeRefusal parses it back by name. If
        // the two sides name a member differently, the refusal decodes as null.
        return new JsonObject
        {
            ["reason"] = refusal.Reason.ToString(),
            ["arguments"] = arguments
        };
    }

    /// <summary>
    /// A refusal whose reason this side does not know reads as none; an argument that crossed as
    /// nothing reads as empty text.
    /// </summary>
    public static WriteRefusal? DecodeRefusal(JsonNode? node)
    {
        if (node is not JsonObject tagged
            || !System.Enum.TryParse<WriteRefusalReason>((string?)tagged["reason"], out var reason))
        {
            return null;
        }

        var arguments = new System.Collections.Generic.List<object>();
        // A missing or non-array "arguments" key gives a refusal with no arguments.
        foreach (var argument in ((JsonNode?)tagged["arguments"] as JsonArray) ?? [])
        {
            // The argument list holds non-null objects, so an argument that decoded as null
            // becomes "".
            arguments.Add(Decode(argument) ?? string.Empty);
        }

        return new WriteRefusal(reason, arguments);
    }

    /// <summary>
    /// A read refusal the driver put in its reply: the cause, and whether the port is still
    /// waiting or the connection was lost.
    /// </summary>
    public static JsonObject? EncodeReadRefusal(AssetReadRefusal? refusal)
    {
        if (refusal is null)
        {
            return null;
        }

        // Only the cause and the two flags cross, and the decoder defaults both flags to false
        // when they are absent.
        return new JsonObject { ["cause"] = refusal.Cause, ["waiting"] = refusal.StillWaiting, ["lost"] = refusal.ConnectionLost };
    }

    public static AssetReadRefusal? DecodeReadRefusal(JsonNode? node)
    {
        // A refusal counts only when its cause is non-empty text, so an empty or missing cause
        // decodes as no refusal.
        if (node is not JsonObject tagged || (string?)tagged["cause"] is not { Length: > 0 } cause)
        {
            return null;
        }

        return new AssetReadRefusal(cause, (bool?)tagged["waiting"] ?? false, (bool?)tagged["lost"] ?? false);
    }

    /// <summary>
    /// What the instrument says it is. Absent when the driver knew neither half.
    /// </summary>
    public static JsonObject? EncodeIdentity(DeviceIdentity? identity)
    {
        // An identity whose model and firmware are both blank sends nothing, and DecodeIdentity
        // applies the same rule from its side.
        if (identity is null || (string.IsNullOrWhiteSpace(identity.Model) && string.IsNullOrWhiteSpace(identity.Firmware)))
        {
            return null;
        }

        return new JsonObject { ["model"] = identity.Model, ["firmware"] = identity.Firmware };
    }

    public static DeviceIdentity? DecodeIdentity(JsonNode? node)
    {
        if (node is not JsonObject tagged)
        {
            return null;
        }

        // Values are trimmed, and whitespace-only text becomes null. For example, "  X1 " and "
        // " decode as "X1" and null, so an identity with both halves blank decodes as null.
        var model = Trimmed((string?)tagged["model"]);
        var firmware = Trimmed((string?)tagged["firmware"]);
        return model is null && firmware is null ? null : new DeviceIdentity(model, firmware);
    }

    public static JsonObject? EncodeSetting(EquipmentSettingFinding? finding)
    {
        if (finding is null)
        {
            return null;
        }

        var subjects = new JsonArray();
        foreach (var subject in finding.Subjects)
        {
            var tags = new JsonArray();
            foreach (var tag in subject.Tags)
            {
                tags.Add(tag);
            }
            subjects.Add(new JsonObject { ["name"] = subject.Name, ["tags"] = tags });
        }

        var values = new JsonObject();
        foreach (var (name, value) in finding.Values)
        {
            // Setting through the indexer means a repeated name keeps its last value instead of
            // throwing.
            values[name] = value;
        }

        var facts = new JsonArray();
        foreach (var fact in finding.Facts)
        {
            facts.Add(fact);
        }

        // The kind crosses as its enum name, and DecodeSetting drops the whole finding when that
        // name or the setting text does not parse on the reading side.
        return new JsonObject { ["kind"] = finding.Kind.ToString(), ["setting"] = finding.Setting, ["subjects"] = subjects, ["values"] = values, ["facts"] = facts, ["stationFile"] = finding.StationFile };
    }

    public static EquipmentSettingFinding? DecodeSetting(JsonNode? node)
    {
        if (node is not JsonObject tagged
            || !System.Enum.TryParse<DriverKind>((string?)tagged["kind"], out var kind)
            || (string?)tagged["setting"] is not { Length: > 0 } setting)
        {
            return null;
        }

        var subjects = new System.Collections.Generic.List<EquipmentSettingSubject>();
        if (((JsonNode?)tagged["subjects"] as JsonArray) is { } serializedSubjects)
        {
            foreach (var serialized in serializedSubjects)
            {
                // A subject that is not an object or has no name is skipped, and the remaining
                // subjects are kept.
                if (serialized is not JsonObject subject || (string?)subject["name"] is not { } subjectName)
                {
                    continue;
                }

                // Null tag entries are dropped by OfType, and a subject with no "tags" array gets
                // an empty list.
                subjects.Add(new EquipmentSettingSubject(
                    subjectName,
                    ((JsonNode?)subject["tags"] as JsonArray)?.Select(tag => (string?)tag).OfType<string>().ToList() ?? []));
            }
        }

        // Keys are compared ordinally, so names that differ only in case stay separate entries.
        var values = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        if (((JsonNode?)tagged["values"] as JsonObject) is { } serializedValues)
        {
            foreach (var (name, value) in serializedValues)
            {
                // A value that crossed as null is left out of the dictionary rather than stored as
                // null.
                if ((string?)value is { } text)
                {
                    values[name] = text;
                }
            }
        }

        // Facts default to an empty list when absent, and StationFile stays null.
        var finding = new EquipmentSettingFinding(kind, setting, subjects)
        {
            Values = values,
            Facts = ((JsonNode?)tagged["facts"] as JsonArray)?.Select(fact => (string?)fact).OfType<string>().ToList() ?? [],
            StationFile = (string?)tagged["stationFile"],
        };
        return finding;
    }

    private static string? Trimmed(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// This is the shape Decode reads: "t" selects the parser and "v" holds the text.
    /// </summary>
    private static JsonObject Tagged(string type, string text) => new() { ["t"] = type, ["v"] = text };

    /// <summary>
    /// The element type must match a Types entry exactly, and the array must have one dimension.
    /// For example, int[,] or int[][] throws, while an object[] holding an int[] crosses because
    /// each item is tagged on its own.
    /// </summary>
    private static JsonObject EncodeArray(System.Array array)
    {
        // For an array, GetElementType returns its element type, so the fallback to object only
        // guards the nullable return.
        var element = array.GetType().GetElementType() ?? typeof(object);
        // This is a reverse lookup by value over Types. It yields a null key when no entry holds
        // that exact type.
        var name = Types.FirstOrDefault(pair => pair.Value == element).Key;
        if (name is null || array.Rank != 1)
        {
            throw new System.NotSupportedException($"An array of {element.Name} cannot cross to the 32-bit helper process; the bridge carries one-dimensional arrays of the values it carries.");
        }

        var items = new JsonArray();
        foreach (var item in array)
        {
            // Each item is encoded with its own tag, so an object[] can mix kinds, and a null item
            // becomes a null node.
            items.Add(Encode(item));
        }

        // The element name lets Decode rebuild an array of the same element type, not just an
        // object[].
        return new JsonObject { ["t"] = nameof(Array), ["e"] = name, ["v"] = items };
    }
}
