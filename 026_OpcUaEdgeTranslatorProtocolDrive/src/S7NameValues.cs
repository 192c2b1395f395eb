using System;
using System.Globalization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using S7CommPlusDriver;
using S7CommPlusDriver.ClientApi;
using static S7CommPlusDriver.Softdatatype;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The value side of the S7 driver: a variable's type name and OPC UA type, what a read delivers and what a text
/// write sends.
/// </summary>
internal static class S7NameValues
{
    /// <summary>
    /// Two bytes at the front of a character-string value: its maximum length and its current one.
    /// </summary>
    private const int StringHeaderBytes = 2;

    private const uint DtlTypeId = 33554499u;

    /// <summary>
    /// 86,400,000 ms in a day; TimeOfDay values lie below it.
    /// </summary>
    private const long MillisecondsPerDay = 86_400_000L;
    /// <summary>
    /// The largest S5Time: 999 counts of the 10 s base, 9,990,000 ms.
    /// </summary>
    private const long MaxS5TimeMilliseconds = 9_990_000L;
    /// <summary>
    /// Nanoseconds in a day, the bound an LTOD value lies below; decimal keeps the arithmetic
    /// exact.
    /// </summary>
    private static readonly decimal NanosecondsPerDay = 86_400_000_000_000m;

    /// <summary>The first date a Date may take: 1990-01-01, the epoch its two bytes count days from.</summary>
    private static readonly DateTime MinDate = new(1990, 1, 1);

    /// <summary>The last date a Date may take.</summary>
    private static readonly DateTime MaxDate = new(2169, 6, 6);

    /// <summary>The end of the range a DateAndTime takes.</summary>
    private static readonly DateTime EndOfDateAndTime = new(2090, 1, 1);

    /// <summary>The last whole second a DTL reaches.</summary>
    private static readonly DateTime MaxDtl = new(2262, 4, 11, 23, 47, 16);

    /// <summary>The HMI name of a softdata type, the integer when the table holds none.</summary>
    public static string TypeName(uint softdatatype) => Softdatatype.Types.TryGetValue(softdatatype, out var name)
        ? name
        : softdatatype.ToString(CultureInfo.InvariantCulture);

    /// <summary>The OPC UA type of a softdata type, absent where the table has none.</summary>
    public static OpcUaDataType? StationType(uint softdatatype) => softdatatype switch
    {
        S7COMMP_SOFTDATATYPE_BOOL or S7COMMP_SOFTDATATYPE_BBOOL => OpcUaDataType.Boolean,
        S7COMMP_SOFTDATATYPE_BYTE or S7COMMP_SOFTDATATYPE_USINT => OpcUaDataType.Byte,
        S7COMMP_SOFTDATATYPE_SINT => OpcUaDataType.SByte,
        S7COMMP_SOFTDATATYPE_WORD or S7COMMP_SOFTDATATYPE_COUNTER or S7COMMP_SOFTDATATYPE_TIMER or S7COMMP_SOFTDATATYPE_UINT => OpcUaDataType.UInt16,
        S7COMMP_SOFTDATATYPE_INT => OpcUaDataType.Int16,
        S7COMMP_SOFTDATATYPE_DWORD or S7COMMP_SOFTDATATYPE_UDINT => OpcUaDataType.UInt32,
        S7COMMP_SOFTDATATYPE_DINT => OpcUaDataType.Int32,
        S7COMMP_SOFTDATATYPE_ULINT or S7COMMP_SOFTDATATYPE_LWORD => OpcUaDataType.UInt64,
        S7COMMP_SOFTDATATYPE_LINT => OpcUaDataType.Int64,
        S7COMMP_SOFTDATATYPE_REAL => OpcUaDataType.Float,
        S7COMMP_SOFTDATATYPE_LREAL => OpcUaDataType.Double,
        S7COMMP_SOFTDATATYPE_CHAR or S7COMMP_SOFTDATATYPE_STRING or S7COMMP_SOFTDATATYPE_WCHAR or S7COMMP_SOFTDATATYPE_WSTRING => OpcUaDataType.String,
        S7COMMP_SOFTDATATYPE_TIME or S7COMMP_SOFTDATATYPE_S5TIME => OpcUaDataType.Int32,
        S7COMMP_SOFTDATATYPE_LTIME => OpcUaDataType.Int64,
        S7COMMP_SOFTDATATYPE_TIMEOFDAY => OpcUaDataType.UInt32,
        S7COMMP_SOFTDATATYPE_LTOD => OpcUaDataType.UInt64,
        S7COMMP_SOFTDATATYPE_DATE or S7COMMP_SOFTDATATYPE_DATEANDTIME or S7COMMP_SOFTDATATYPE_LDT or S7COMMP_SOFTDATATYPE_DTL => OpcUaDataType.DateTime,
        _ => null,
    };

    /// <summary>
    /// A time's unit, where its value holds one: milliseconds behind a <i>Time</i>, an <i>S5Time</i> or a
    /// <i>TimeOfDay</i>, nanoseconds behind an <i>LTime</i> or an <i>LTOD</i>.
    /// </summary>
    public static string? Unit(uint softdatatype) => softdatatype switch
    {
        S7COMMP_SOFTDATATYPE_TIMEOFDAY or S7COMMP_SOFTDATATYPE_TIME or S7COMMP_SOFTDATATYPE_S5TIME => "ms",
        S7COMMP_SOFTDATATYPE_LTIME or S7COMMP_SOFTDATATYPE_LTOD => "ns",
        _ => null,
    };

    /// <summary>Whether the type is one of the character-string types (String or WString).</summary>
    public static bool IsText(uint softdatatype) => softdatatype is S7COMMP_SOFTDATATYPE_STRING or S7COMMP_SOFTDATATYPE_WSTRING;

    /// <summary>What a read returns for the variable: the unpacked value, along with any extra the type stamps it with.</summary>
    public static object? Decode(S7NameVariable variable, object? raw, out int? declaredLength, out ulong? dtlStamp)
    {
        // Both outs start empty so every early return leaves them null; only a String or WString
        // read sets the length and only a DTL read sets the stamp.
        declaredLength = null;
        dtlStamp = null;

        // A character-string read carries its maximum and current length in front of its characters.
        switch (variable.Softdatatype)
        {
            // String and WString arrive as raw arrays with a length header, so they are decoded
            // here before the library's tag types are tried.
            case S7COMMP_SOFTDATATYPE_STRING when raw is ValueUSIntArray bytes:
            {
                var data = bytes.GetValue();
                // Fewer than two bytes cannot hold the header, so nothing is decoded rather than
                // guessing a length.
                if (data.Length < StringHeaderBytes) return null;

                // The maximum length is passed out because a later String write needs it to size
                // the value and the header it sends.
                declaredLength = data[0];
                // The current length is clamped to the bytes actually delivered, so a header
                // claiming more characters than arrived cannot index past the array; a current
                // length of 0 gives an empty string.
                var length = Math.Min(data[1], data.Length - StringHeaderBytes);
                return S7StringText.Decode(data.AsSpan(StringHeaderBytes, length));
            }
            case S7COMMP_SOFTDATATYPE_WSTRING when raw is ValueUIntArray codeUnits:
            {
                var units = codeUnits.GetValue();
                if (units.Length < StringHeaderBytes) return null;

                // The WString's declared maximum counts characters, not bytes; a write checks text
                // against it.
                declaredLength = units[0];
                // As with String, the current length is capped by the code units present; each
                // unit after the header becomes one UTF-16 char as it stands, surrogate halves
                // included.
                var length = Math.Min(units[1], units.Length - StringHeaderBytes);
                var text = new char[length];
                for (var i = 0; i < length; ++i) text[i] = (char)units[i + StringHeaderBytes];

                return new string(text);
            }
            case S7COMMP_SOFTDATATYPE_CHAR when raw is ValueUSInt one:
            {
                // A CHAR is one Windows-1252 byte, decoded like a String's characters.
                var value = one.GetValue();
                return S7StringText.Decode(new[] { value });
            }
        }

        // Everything else goes through the library's own tag types; a read counts only with quality 192 (good).
        var tag = PlcTags.TagFactory(variable.Name, new ItemAddress(variable.AccessSequence), variable.Softdatatype, false);
        // Without a tag or a raw value there is nothing to process, so the read yields no value.
        if (tag is null || raw is null) return null;
        // A raw value the tag cannot take throws inside the library; that read is reported as no
        // value instead of failing the whole decode.
        try { tag.ProcessReadResult(raw, 0); }
        catch (Exception) { return null; }
        // Any quality other than 192 means the value is not to be trusted as read, so none is
        // returned.
        if (tag.Quality != 192) return null;

        return tag switch
        {
            PlcTagBool value => value.Value,
            PlcTagByte value => value.Value,
            PlcTagUSInt value => value.Value,
            PlcTagSInt value => value.Value,
            PlcTagWord value => value.Value,
            PlcTagUInt value => value.Value,
            PlcTagInt value => value.Value,
            PlcTagDWord value => value.Value,
            PlcTagUDInt value => value.Value,
            PlcTagDInt value => value.Value,
            PlcTagLWord value => value.Value,
            PlcTagULInt value => value.Value,
            PlcTagLInt value => value.Value,
            PlcTagReal value => value.Value,
            PlcTagLReal value => value.Value,
            PlcTagWChar value => value.Value.ToString(),
            PlcTagTime value => value.Value,
            PlcTagLTime value => value.Value,
            PlcTagTimeOfDay value => value.Value,
            PlcTagLTOD value => value.Value,
            PlcTagS5Time value => S5TimeMilliseconds(value),
            PlcTagDate value => value.Value,
            PlcTagDateAndTime value => value.Value,
            // A DTL also hands back its interface timestamp.
            PlcTagDTL value => Dtl(value, out dtlStamp),
            // An LDT counts nanoseconds since 1970.
            PlcTagLDT value => DateTime.UnixEpoch.AddTicks((long)(value.Value / 100UL)),
            _ => null,
        };
    }

    /// <summary>Encodes the text under a declared String length and the two-byte header that leads its value.</summary>
    /// <summary>
    /// Encodes a caller's value into the wire type of one named variable, or refuses it with its cause: a text too
    /// long for the declared length, a number or a time outside the type's range, a date outside the type's span.
    /// </summary>
    /// <param name="declaredLength">The declared length a read of a String or WString variable found.</param>
    /// <param name="dtlStamp">The interface timestamp a read of a DTL variable found.</param>
    public static S7NameEncoding Encode(S7NameVariable variable, object? value, int? declaredLength, ulong? dtlStamp)
    {
        ArgumentNullException.ThrowIfNull(variable);
        var name = variable.Name;
        var type = TypeName(variable.Softdatatype);
        try
        {
            switch (variable.Softdatatype)
            {
                case S7COMMP_SOFTDATATYPE_STRING:
                    return EncodeString(variable, Text(value), declaredLength);
                case S7COMMP_SOFTDATATYPE_WSTRING:
                    return EncodeWString(variable, Text(value), declaredLength);
                case S7COMMP_SOFTDATATYPE_CHAR:
                {
                    var text = Text(value);
                    if (text.Length != 1 || S7StringText.FirstOutsideCodePage(text) is not null)
                    {
                        return S7NameEncoding.Refused($"the Char variable {name} holds one Windows-1252 character.", WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
                    }

                    return S7NameEncoding.Sending(new ValueUSInt(S7StringText.Encode(text)[0]));
                }
                case S7COMMP_SOFTDATATYPE_WCHAR:
                {
                    var text = Text(value);
                    if (text.Length != 1)
                    {
                        return S7NameEncoding.Refused($"the WChar variable {name} holds one character.", WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
                    }

                    return Through(new PlcTagWChar(name, Address(variable), variable.Softdatatype) { Value = text[0] });
                }
                case S7COMMP_SOFTDATATYPE_S5TIME:
                {
                    var milliseconds = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    if (milliseconds < 0 || milliseconds > MaxS5TimeMilliseconds)
                    {
                        return OutOfRange(name, type, 0, MaxS5TimeMilliseconds, Unit(variable.Softdatatype));
                    }

                    return Through(S5Time(name, variable, (long)milliseconds));
                }
                case S7COMMP_SOFTDATATYPE_TIMEOFDAY:
                {
                    var milliseconds = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    if (milliseconds < 0 || milliseconds >= MillisecondsPerDay || milliseconds != decimal.Truncate(milliseconds))
                    {
                        return OutOfRange(name, type, 0, MillisecondsPerDay - 1, Unit(variable.Softdatatype));
                    }

                    return Through(new PlcTagTimeOfDay(name, Address(variable), variable.Softdatatype) { Value = (uint)milliseconds });
                }
                case S7COMMP_SOFTDATATYPE_LTOD:
                {
                    var nanoseconds = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    if (nanoseconds < 0 || nanoseconds >= NanosecondsPerDay || nanoseconds != decimal.Truncate(nanoseconds))
                    {
                        return OutOfRange(name, type, 0, NanosecondsPerDay - 1, Unit(variable.Softdatatype));
                    }

                    return Through(new PlcTagLTOD(name, Address(variable), variable.Softdatatype) { Value = (ulong)nanoseconds });
                }
                case S7COMMP_SOFTDATATYPE_DATE:
                {
                    var date = DateOf(value).Date;
                    if (date < MinDate || date > MaxDate) return DateOutOfRange(name, type, MinDate, MaxDate);
                    return Through(new PlcTagDate(name, Address(variable), variable.Softdatatype) { Value = date });
                }
                case S7COMMP_SOFTDATATYPE_DATEANDTIME:
                {
                    var when = DateOf(value);
                    if (when < MinDate || when >= EndOfDateAndTime) return DateOutOfRange(name, type, MinDate, EndOfDateAndTime.AddMilliseconds(-1));
                    return Through(new PlcTagDateAndTime(name, Address(variable), variable.Softdatatype) { Value = when });
                }
                case S7COMMP_SOFTDATATYPE_LDT:
                {
                    var when = DateOf(value);
                    if (when < DateTime.UnixEpoch || when > MaxDtl) return DateOutOfRange(name, type, DateTime.UnixEpoch, MaxDtl);
                    // An LDT counts nanoseconds since 1970.
                    return Through(new PlcTagLDT(name, Address(variable), variable.Softdatatype) { Value = (ulong)(when - DateTime.UnixEpoch).Ticks * 100UL });
                }
                case S7COMMP_SOFTDATATYPE_DTL:
                {
                    var when = DateOf(value);
                    if (when < DateTime.UnixEpoch || when > MaxDtl) return DateOutOfRange(name, type, DateTime.UnixEpoch, MaxDtl);
                    var whole = new DateTime(when.Ticks - when.Ticks % TimeSpan.TicksPerSecond, when.Kind);
                    var dtl = new PlcTagDTL(name, Address(variable), variable.Softdatatype)
                    {
                        Value = whole,
                        ValueNanosecond = (uint)((when.Ticks - whole.Ticks) * 100L),
                    };
                    // The write names the interface the read found, so a CPU whose DTL layout changed refuses it.
                    dtl.DTLInterfaceTimestamp = dtlStamp ?? 0UL;
                    return Through(dtl);
                }
            }

            var tag = PlcTags.TagFactory(name, Address(variable), variable.Softdatatype, false);
            if (tag is null || StationType(variable.Softdatatype) is not { } carrier)
            {
                return S7NameEncoding.Refused($"the {type} variable {name} is not written by the driver.", WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
            }

            object typed;
            switch (carrier)
            {
                case OpcUaDataType.Boolean:
                    typed = Flag(value);
                    break;
                case OpcUaDataType.Float:
                    typed = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    break;
                case OpcUaDataType.Double:
                    typed = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                default:
                {
                    if (RangeOf(variable.Softdatatype) is not { } range)
                    {
                        return S7NameEncoding.Refused($"the {type} variable {name} is not written by the driver.", WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
                    }

                    var number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    if (number < range.Minimum || number > range.Maximum || number != decimal.Truncate(number))
                    {
                        return OutOfRange(name, type, range.Minimum, range.Maximum, Unit(variable.Softdatatype));
                    }

                    typed = carrier switch
                    {
                        OpcUaDataType.Byte => (object)(byte)number,
                        OpcUaDataType.SByte => (sbyte)number,
                        OpcUaDataType.UInt16 => (ushort)number,
                        OpcUaDataType.Int16 => (short)number,
                        OpcUaDataType.UInt32 => (uint)number,
                        OpcUaDataType.Int32 => (int)number,
                        OpcUaDataType.UInt64 => (ulong)number,
                        _ => (long)number,
                    };
                    break;
                }
            }

            return TrySet(tag, typed)
                ? Through(tag)
                : S7NameEncoding.Refused($"the {type} variable {name} is not written by the driver.", WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return S7NameEncoding.Refused($"'{value}' is not a value of the {type} variable {name}.", WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
        }
    }

    private static S7NameEncoding EncodeString(S7NameVariable variable, string text, int? declaredLength)
    {
        var unrepresentable = S7StringText.FirstOutsideCodePage(text);
        // Text is checked against the code page before its length, so a refusal names the first
        // character that cannot be sent rather than a byte count that would be wrong for it.
        if (unrepresentable is { } hit) return S7NameEncoding.Refused($"the String variable {variable.Name} holds Windows-1252 characters only, and {S7StringText.Name(hit)} is not one of them; it fits once the variable is a WString in the PLC.", WriteRefusal.For(WriteRefusalReason.TextNeedsWString));

        // Without a length from an earlier read the header cannot be built, so the write is
        // refused instead of guessing a size.
        if (declaredLength is not { } length) return S7NameEncoding.Refused($"the length the String variable {variable.Name} is declared with is not known yet: its read did not answer.", WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));

        var bytes = S7StringText.Encode(text);
        // The limit is in encoded bytes, one per character of Windows-1252; for example 12 bytes
        // of text into a String declared 10 is refused.
        if (bytes.Length > length) return S7NameEncoding.Refused(string.Create(CultureInfo.InvariantCulture, $"the text takes {bytes.Length} bytes, and the String variable {variable.Name} holds {length}."), WriteRefusal.For(WriteRefusalReason.TextTooManyBytes, length));

        // The value always spans the full declared length plus the header, with the unused tail
        // left zero; a 10-byte String with "abc" sends 12 bytes: 10, 3, then a, b, c and seven
        // zeros.
        var data = new byte[length + StringHeaderBytes];
        // Both header bytes are single bytes, so they hold the length only while it is at most
        // 255.
        data[0] = (byte)length;
        data[1] = (byte)bytes.Length;
        bytes.CopyTo(data, StringHeaderBytes);

        return S7NameEncoding.Sending(new ValueUSIntArray(data));
    }

    /// <summary>Encodes the text into the WString's code units, behind its two-unit header.</summary>
    private static S7NameEncoding EncodeWString(S7NameVariable variable, string text, int? declaredLength)
    {
        if (declaredLength is not { } length) return S7NameEncoding.Refused($"the length the WString variable {variable.Name} is declared with is not known yet: its read did not answer.", WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
        // The check is in characters, each two bytes, so a WString of 20 holds 40 bytes and 21
        // characters are refused; the message reports both in bytes.
        if (text.Length > length) return S7NameEncoding.Refused(string.Create(CultureInfo.InvariantCulture, $"the text takes {text.Length * 2} bytes, and the WString variable {variable.Name} holds {length * 2} ({length} characters of two bytes)."), WriteRefusal.For(WriteRefusalReason.TextTooManyBytes, length * 2));

        // Unlike String, only the written characters follow the header here; the array is not
        // padded out to the declared length.
        var codeUnits = new ushort[text.Length + StringHeaderBytes];
        codeUnits[0] = (ushort)length;
        codeUnits[1] = (ushort)text.Length;
        for (var i = 0; i < text.Length; ++i) codeUnits[i + StringHeaderBytes] = text[i];

        return S7NameEncoding.Sending(new ValueUIntArray(codeUnits));
    }

    /// <summary>The <see cref="DateTime"/> of a DTL read, its nanoseconds included.</summary>
    private static DateTime Dtl(PlcTagDTL value, out ulong? stamp)
    {
        // The interface timestamp goes out with every DTL read, whatever its value.
        stamp = value.DTLInterfaceTimestamp;
        // The DateTime carries whole parts only; nanoseconds are folded in as 100 ns ticks, so 250
        // ns adds 2 ticks and the last 50 ns are dropped.
        return value.Value.AddTicks((long)value.ValueNanosecond / 100L);
    }

    /// <summary>A read S5Time's milliseconds, decoded from its base and count.</summary>
    private static int S5TimeMilliseconds(PlcTagS5Time value)
    {
        var count = value.TimeValue;
        var unit = value.TimeBase switch
        {
            0 => 10, // 10 ms
            1 => 100, // 100 ms
            2 => 1_000, // 1 s
            _ => 10_000, // 10 s
        };

        // The count times the base unit gives milliseconds; a count of 250 on base 2 is 250,000
        // ms. Any base above 2 is treated as 10 s.
        return count * unit;
    }

    /// <summary>The S5Time of the given duration, in the finest unit that reaches it.</summary>
    private static PlcTagS5Time S5Time(string name, S7NameVariable variable, long milliseconds)
    {
        // Each base reaches 999 counts of its unit, so the first whose ceiling covers the duration
        // keeps the most precision; 5,000 ms goes as 500 counts of 10 ms.
        var (unit, factor) = milliseconds switch
        {
            <= 9_990 => ((ushort)0, 10L), // 10 ms
            <= 99_900 => ((ushort)1, 100L), // 100 ms
            <= 999_000 => ((ushort)2, 1_000L), // 1 s
            _ => ((ushort)3, 10_000L), // 10 s
        };

        // The count is floored by the division and capped at 999, so a duration beyond 9,990,000
        // ms is sent as the largest S5Time, and 1,234 ms becomes 123 counts of 10 ms, i.e. 1,230
        // ms.
        return new PlcTagS5Time(name, Address(variable), variable.Softdatatype) { TimeBase = unit, TimeValue = (ushort)Math.Min(999, milliseconds / factor) };
    }

    /// <summary>The Windows <see cref="DateTime"/> the value names, or throws where it names none.</summary>
    private static DateTime DateOf(object? value) => value switch
    {
        DateTime @when => @when,
        DateTimeOffset @when => @when.UtcDateTime,
        // Anything else is parsed as round-trip text, keeping its kind; what does not parse throws.
        _ => DateTime.Parse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
    };

    private static ItemAddress Address(S7NameVariable variable) => new(variable.AccessSequence);

    /// <summary>What an encoding that needs nothing beyond the variable's own type comes to: the tag's bytes, as sent.</summary>
    private static S7NameEncoding Through(PlcTag tag) => S7NameEncoding.Sending(tag.GetWriteValue());

    /// <summary>The value as invariant-culture text, empty for none.</summary>
    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>The value as a Boolean: a textual token that names one, else any non-zero number.</summary>
    private static bool Flag(object? value) => value switch
    {
        bool flag => flag,
        string text when bool.TryParse(text, out var parsed) => parsed,
        _ => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0,
    };

    /// <summary>Sets the typed value on a numeric or time tag; <see langword="false"/> for any other tag.</summary>
    private static bool TrySet(PlcTag tag, object typed)
    {
        switch (tag)
        {
            case PlcTagBool value: value.Value = (bool)typed; return true;
            case PlcTagByte value: value.Value = (byte)typed; return true;
            case PlcTagUSInt value: value.Value = (byte)typed; return true;
            case PlcTagSInt value: value.Value = (sbyte)typed; return true;
            case PlcTagWord value: value.Value = (ushort)typed; return true;
            case PlcTagUInt value: value.Value = (ushort)typed; return true;
            case PlcTagInt value: value.Value = (short)typed; return true;
            case PlcTagDWord value: value.Value = (uint)typed; return true;
            case PlcTagUDInt value: value.Value = (uint)typed; return true;
            case PlcTagDInt value: value.Value = (int)typed; return true;
            case PlcTagLWord value: value.Value = (ulong)typed; return true;
            case PlcTagULInt value: value.Value = (ulong)typed; return true;
            case PlcTagLInt value: value.Value = (long)typed; return true;
            case PlcTagReal value: value.Value = (float)typed; return true;
            case PlcTagLReal value: value.Value = (double)typed; return true;
            case PlcTagTime value: value.Value = (int)typed; return true;
            case PlcTagLTime value: value.Value = (long)typed; return true;
            default: return false;
        }
    }

    /// <summary>The integer range a variable's type takes, absent where the type has none.</summary>
    private static (decimal Minimum, decimal Maximum)? RangeOf(uint softdatatype)
    {
        // The range follows the OPC UA type the variable maps to, so time types mapped to integers
        // take that integer's full range.
        var carrier = StationType(softdatatype);
        if (carrier is null) return null;
        // Float, Double, Boolean, String and DateTime have no integer range here and yield none.
        return carrier switch
        {
            OpcUaDataType.Byte => (decimal.Zero, 255m),
            OpcUaDataType.SByte => (-128m, 127m),
            OpcUaDataType.UInt16 => (decimal.Zero, 65535m),
            OpcUaDataType.Int16 => (-32768m, 32767m),
            OpcUaDataType.UInt32 => (decimal.Zero, uint.MaxValue),
            OpcUaDataType.Int32 => (int.MinValue, int.MaxValue),
            OpcUaDataType.UInt64 => (decimal.Zero, ulong.MaxValue),
            OpcUaDataType.Int64 => (long.MinValue, long.MaxValue),
            _ => null,
        };
    }

    /// <summary>A refusal naming the range the variable's type takes, its unit after the maximum.</summary>
    private static S7NameEncoding OutOfRange(string name, string type, decimal min, decimal max, string? unit)
    {
        // The unit follows the maximum only when one is given, e.g. "0 to 86399999 ms".
        var suffix = unit is null ? string.Empty : $" {unit}";
        return S7NameEncoding.Refused(string.Create(CultureInfo.InvariantCulture, $"the {type} variable {name} holds {min} to {max}{suffix}."), WriteRefusal.For(WriteRefusalReason.ValueOutOfRange, min, max));
    }

    /// <summary>A date's refusal, naming the first and last instants its variable holds.</summary>
    private static S7NameEncoding DateOutOfRange(string name, string type, DateTime first, DateTime last)
    {
        // Both bounds are formatted the same way for the message and for the refusal, so the two
        // always agree.
        var minimum = DateTimeReadout.DateAndTime(first, null);
        var maximum = DateTimeReadout.DateAndTime(last, null);
        return S7NameEncoding.Refused($"the {type} variable {name} holds {minimum} to {maximum}.", WriteRefusal.For(WriteRefusalReason.ValueOutOfRange, minimum, maximum));
    }
}
