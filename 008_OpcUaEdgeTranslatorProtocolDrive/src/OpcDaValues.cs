using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;
using System.Globalization;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The OPC DA item handling every station driver shares: the map between the values an item
/// takes and returns and their <see cref="OpcUaDataType"/> names, the refusal for a value outside
/// the item's type or range, and the text for an error the server returns to a write.
/// </summary>
internal static class OpcDaValues
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The OPC DA data type a value of the given CLR type is returned as.</summary>
    /// <remarks>A double and a decimal are both returned as a double.</remarks>
    public static OpcUaDataType? TypeOf(Type? type)
    {
        return type is null ? null : Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean => OpcUaDataType.Boolean,
            TypeCode.SByte => OpcUaDataType.SByte,
            TypeCode.Byte => OpcUaDataType.Byte,
            TypeCode.Int16 => OpcUaDataType.Int16,
            TypeCode.UInt16 => OpcUaDataType.UInt16,
            TypeCode.Int32 => OpcUaDataType.Int32,
            TypeCode.UInt32 => OpcUaDataType.UInt32,
            TypeCode.Int64 => OpcUaDataType.Int64,
            TypeCode.UInt64 => OpcUaDataType.UInt64,
            TypeCode.Single => OpcUaDataType.Float,
            TypeCode.Double or TypeCode.Decimal => OpcUaDataType.Double,
            TypeCode.String => OpcUaDataType.String,
            TypeCode.DateTime => OpcUaDataType.DateTime,
            _ => null,
        };
    }

    /// <summary>The name a tag of the station's configuration keeps the type of a value in.</summary>
    public static OpcUaDataType? TypeOfTag(string? tagType)
    {
        return tagType switch
        {
            "Boolean" => OpcUaDataType.Boolean,
            "Byte" => OpcUaDataType.Byte,
            "Short" => OpcUaDataType.Int16,
            "UnsignedShort" => OpcUaDataType.UInt16,
            "Integer" => OpcUaDataType.Int32,
            "Long" => OpcUaDataType.Int64,
            "UnsignedLong" => OpcUaDataType.UInt64,
            "Float" => OpcUaDataType.Float,
            "Double" => OpcUaDataType.Double,
            "String" => OpcUaDataType.String,
            "DateTime" => OpcUaDataType.DateTime,
            _ => null,
        };
    }

    /// <summary>The type a declared CLR type proposes to an item it is bound into.</summary>
    public static OpcUaDataType? ProposedType(Type? declared)
    {
        OpcUaDataType? type = TypeOf(declared);
        // An unknown declared type is refused with no type, but none at all or a plain object lets
        // the item choose, proposed as a string.
        return type is null ? declared is null || declared == typeof(object) ? OpcUaDataType.String : null : type;
    }

    /// <summary>
    /// The value an item of the given tag type is returned as, or the raw value unchanged when the
    /// tag names no type - and no value where there is none, which the client reads as bad.
    /// </summary>
    public static object? ForRead(object? value, string? tagType)
    {
        // An array or an absent value has no single tag value, so it comes back as none and the
        // client reads the item as bad.
        if (value is null || value is Array)
        {
            return null;
        }

        OpcUaDataType? target = TypeOfTag(tagType);
        if (target is null)
        {
            return value;
        }

        // A value already of the exact CLR type for its kind, and of the tag's XSD form, passes
        // unchanged even where its width differs from the tag's; only a value of another form is
        // coerced.
        OpcUaDataType? kind = TypeOf(value.GetType());
        return kind is not null
            && value.GetType() == OpcUaClrType.ClrType(kind.Value)
            && SharesFormType(kind.Value, target.Value)
            ? value
            : ValueConversion.CoerceToOpcUaType(value, target.Value);
    }

    /// <summary>
    /// The type a value is written as: the type the caller declared, otherwise the tag's type, or
    /// the value's own where it shares the tag type's form.
    /// </summary>
    public static OpcUaDataType? WriteType(object? value, Type? itemType, string? tagType)
    {
        // A type the caller declared wins over the tag, so a bound decimal or int32 item keeps its
        // own type.
        OpcUaDataType? proposed = TypeOf(itemType);
        if (proposed is not null)
        {
            return proposed.Value;
        }

        OpcUaDataType? target = TypeOfTag(tagType);
        if (target is null)
        {
            return null;
        }

        // A value that shares the tag type's form keeps its own width, so a Short tag written with
        // an Int32 is written as an Int32.
        OpcUaDataType? incoming = value is null ? null : TypeOf(value.GetType());
        return incoming is not null && SharesFormType(incoming.Value, target.Value)
            ? incoming.Value
            : target;
    }

    /// <summary>
    /// Whether a value can be written into an item of the given tag type, with the coded refusal
    /// when it cannot - the value outside the item's type or the item's range.
    /// </summary>
    public static bool TryForWrite(
        object? value, Type? itemType, string? tagType, out object? converted,
        out string? refusal, out WriteRefusal? coded)
    {
        converted = null;
        refusal = null;
        coded = null;

        OpcUaDataType? target = WriteType(value, itemType, tagType);
        if (target is null)
        {
            refusal = $"a tag of type {tagType} names no value an OPC DA item holds.";
            coded = WriteRefusal.For(WriteRefusalReason.ValueNotAccepted);
            return false;
        }

        // The range check comes before coercion, so an integer too wide for the target is refused
        // with its bounds instead of being narrowed; for Int16 the text reads "-32768 to 32767".
        if (value is not null
            && ValueConversion.IsOutsideIntegerRange(value, target.Value)
            && ValueConversion.TryGetIntegerRange(target.Value, out Int128 minimum, out Int128 maximum))
        {
            refusal = $"{Text(value)} is outside the range of the item's {target} type " +
                $"({minimum.ToString(Invariant)} to {maximum.ToString(Invariant)}).";
            coded = WriteRefusal.For(
                WriteRefusalReason.ValueOutOfRange,
                (decimal)minimum,
                (decimal)maximum);
            return false;
        }

        object? brought = ValueConversion.CoerceToOpcUaTypeForWrite(value, target.Value);
        // A decimal item is coerced as a double, so it is turned back into a decimal here.
        if (brought is double floating && itemType == typeof(decimal))
        {
            // The bound is decimal's largest magnitude, about 7.9e28; an infinity, a NaN or
            // anything as large or larger would throw on the cast, so it becomes no value and is
            // refused below.
            brought = double.IsFinite(floating) && Math.Abs(floating) < 7.922816251426434E+28
                ? (decimal)floating
                : null;
        }

        if (brought is null)
        {
            refusal = $"{Text(value)} cannot be written as the item's {target} type.";
            coded = WriteRefusal.For(WriteRefusalReason.ValueNotAccepted);
            return false;
        }

        converted = brought;
        return true;
    }

    /// <summary>
    /// Names the refusal a server returned to a write, coded where the refusal has one of its own.
    /// </summary>
    /// <remarks>An error without a known name keeps its hexadecimal.</remarks>
    public static (string Text, WriteRefusal Coded) ServerRefusal(int error)
    {
        // The server returns an HRESULT as a signed int; read as unsigned, a failure such as
        // -1073479676 prints as 0xC0040004 and matches the table.
        uint code = unchecked((uint)error);
        string hex = "0x" + code.ToString("X8", Invariant);
        (string Name, string Meaning, WriteRefusalReason Reason)? known = KnownError(code);
        // An unnamed error is coded by its hex, so distinct unknown errors stay distinct for
        // whoever reads the code.
        return known is not { } refusal
            ? ("the server refused the write with the error " + hex + ".", WriteRefusal.Code("OPC DA " + hex))
            : (
                $"the server refused the write with {refusal.Name} ({hex}): {refusal.Meaning}.",
                WriteRefusal.For(refusal.Reason));
    }

    /// <summary>The named refusal a server's error code belongs to, with the reason it is coded as.</summary>
    private static (string Name, string Meaning, WriteRefusalReason Reason)? KnownError(uint error)
    {
        return error switch
        {
            0xC0040004 => ("OPC_E_BADTYPE", "the server cannot hold the value in the item's type", WriteRefusalReason.ValueNotAccepted),
            0x80020005 => ("DISP_E_TYPEMISMATCH", "the value is not of a type the item takes", WriteRefusalReason.ValueNotAccepted),
            0x8002000A => ("DISP_E_OVERFLOW", "the value does not fit the item's type", WriteRefusalReason.ValueNotAccepted),
            0xC0040006 => ("OPC_E_BADRIGHTS", "the item takes no write", WriteRefusalReason.AddressNotWritable),
            0x80070005 => ("E_ACCESSDENIED", "the server does not let this station write", WriteRefusalReason.AccessRefused),
            0xC0040007 => ("OPC_E_UNKNOWNITEMID", "the server holds no item of that id", WriteRefusalReason.TargetMissing),
            0xC004000B => ("OPC_E_RANGE", "the value is outside the item's range", WriteRefusalReason.ValueNotAccepted),
            0xC0040008 => ("OPC_E_INVALIDITEMID", "the item id is not valid on the server", WriteRefusalReason.TargetMissing),
            _ => null,
        };
    }

    /// <summary>Whether two types share one XSD form, whatever their difference in width.</summary>
    private static bool SharesFormType(OpcUaDataType one, OpcUaDataType other)
    {
        // Two types share a form when their XSD names match ordinally, so Int16 and Int32 match
        // where both map to one integer form.
        return string.Equals(WotTypeMap.XsdType(one), WotTypeMap.XsdType(other), StringComparison.Ordinal);
    }

    /// <summary>The text of a value, naming an absent one.</summary>
    private static string Text(object? value)
    {
        return ValueConversion.ToText(value) ?? "no value";
    }
}
