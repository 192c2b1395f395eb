using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

///   <summary>
///     The conversion between a value the database returns and the <see cref="OpcUaDataType" /> the
///     configuration declares for its tag.
///   </summary>
///   <remarks>
///     A database returns whatever the column holds and the type the tag declares need not be the type the
///     column was declared with : a CLR column of any integral type read as an <see cref="int" />, a data
///     table in which every column is text, a <c>DateOnly</c> read as a date and time. The declared type wins
///     and the value is converted into it, and a value that cannot be converted is a temporary status for the
///     tag rather than a driver fault. The reverse direction follows from the declared type too, so a boolean
///     tag matches <c>1</c>, an integer tag matches <c>1.0</c>, and the text of a date and time is its round
///     trip form.
///   </remarks>
internal static class DatabaseValues
{
    ///   <summary>
    ///     Whether a tag type is one a database column holds, and the type it is stored as. A type a column
    ///     cannot hold is rejected by the translator.
    ///   </summary>
    public static bool TryTypeOf(string token, out OpcUaDataType type)
    {
        // Both the XML schema token and the OPC UA type name map to the same type, and any other
        // token becomes Unknown.
        type = token switch
        {
            "xsd:boolean" or "Boolean" => OpcUaDataType.Boolean,
            "xsd:integer" or "Int32" => OpcUaDataType.Int32,
            "Int64" or "xsd:long" => OpcUaDataType.Int64,
            "Float" or "xsd:float" => OpcUaDataType.Float,
            "xsd:double" or "Double" => OpcUaDataType.Double,
            "xsd:string" or "String" => OpcUaDataType.String,
            "DateTime" or "xsd:dateTime" => OpcUaDataType.DateTime,
            _ => (OpcUaDataType)(-1)
        };
        // The out type is set even when this returns false, so a caller uses it only on true.
        return DatabaseTagAddress.SupportedTypes.Contains(type);
    }

    ///   <summary>
    ///     Converts a value a cell returned into the value the tag declares, or says why it cannot.
    ///   </summary>
    public static bool TryRead(object raw, OpcUaDataType type, out object value, out string reason)
    {
        value = null;
        reason = null;
        // An empty cell is a failure with a reason rather than a null value, so a tag that reads
        // never carries null.
        if (raw is null or DBNull)
        {
            reason = "The cell is empty (NULL).";
            return false;
        }
        try
        {
            // A double beyond the range of a float becomes infinity rather than failing, while an
            // Int32 goes through a checked cast : 3000000000 throws OverflowException and becomes
            // a reason.
            value = type switch
            {
                OpcUaDataType.Boolean => ToBoolean(raw),
                OpcUaDataType.Int32 => checked((int)ToWhole(raw)),
                OpcUaDataType.Int64 => ToWhole(raw),
                OpcUaDataType.Float => (float)ToReal(raw),
                OpcUaDataType.Double => ToReal(raw),
                OpcUaDataType.String => ToText(raw),
                OpcUaDataType.DateTime => ToDateTime(raw),
                _ => throw new FormatException($"A database value is not read as {type}.")
            };
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            reason = $"The cell holds {Describe(raw)}, which a {type} tag does not read: {ex.Message}";
            value = null;
            return false;
        }
    }

    ///   <summary>
    ///     Converts a value derived from a live value back into the value a database query matches a column
    ///     against, for the write back and call a database tag does.
    ///   </summary>
    ///   <remarks>
    ///     Driven by the declared type : a boolean is a boolean, an integer is a whole number, a date and time
    ///     is a date and time, and any other type is passed as its text.
    ///   </remarks>
    public static bool TryParameter(object value, OpcUaDataType type, out object parameter, out string reason)
    {
        // A null value throws here, unlike TryRead, where null is an empty cell with a reason.
        ArgumentNullException.ThrowIfNull(value);
        reason = null;
        try
        {
            // Any other type is passed as text, so only binary data fails in that branch.
            parameter = type switch
            {
                OpcUaDataType.Boolean => ToBoolean(value),
                OpcUaDataType.Int32 => checked((int)ToWhole(value)),
                OpcUaDataType.Int64 => ToWhole(value),
                OpcUaDataType.Float => (float)ToReal(value),
                OpcUaDataType.Double => ToReal(value),
                OpcUaDataType.DateTime => ToDateTime(value),
                _ => ToText(value)
            };
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            parameter = null;
            reason = $"{Describe(value)} is not a {type} value: {ex.Message}";
            return false;
        }
    }

    ///   <summary>
    ///     The value a column schema reads a column as, or null when nothing is known about the column.
    ///   </summary>
    ///   <remarks>
    ///     For an ODBC data source the ODBC type is read instead of the declared name, because an ODBC data
    ///     source declares a column by its provider's type names while reporting the exact type. A code the
    ///     code does not know leaves the column unknown.
    ///   </remarks>
    public static OpcUaDataType? TypeOfColumn(DatabaseKind kind, string typeName, short? odbcType)
    {
        // The ODBC code is used only for an ODBC source, and a code not listed returns null
        // without falling back to the type name.
        if (odbcType is short code && kind == DatabaseKind.Odbc)
        {
            switch (code)
            {
                case -7: return OpcUaDataType.Boolean;
                case -6 or 5 or 4: return OpcUaDataType.Int32;
                case -5: return OpcUaDataType.Int64;
                case 7: return OpcUaDataType.Float;
                case 2 or 3 or 6 or 8: return OpcUaDataType.Double;
                case 1 or 12 or -9 or -8 or -10 or -11 or -1: return OpcUaDataType.String;
                case 9 or 11 or 91 or 93: return OpcUaDataType.DateTime;
                default: return null;
            }
        }
        // The type name must not be null.
        var name = typeName.Trim().ToLowerInvariant();

        // SQLite has no static type an OPC UA type could follow from : declaring one is optional, every value
        // carries its own, and what a declared name means is fixed by rules — a name containing "int" is an
        // integer, any other containing "char", "clob" or "text" is a text, a blob is opaque data with nothing to mean.
        if (kind == DatabaseKind.Sqlite)
        {
            // Order matters : a name holding both "int" and "text" is read as Int64, and "intblob"
            // is Int64 rather than opaque.
            if (name.Length == 0) return OpcUaDataType.String;
            if (name.Contains("bool", StringComparison.Ordinal)) return OpcUaDataType.Boolean;
            if (name.Contains("int", StringComparison.Ordinal)) return OpcUaDataType.Int64;
            if (name.Contains("char", StringComparison.Ordinal) ||
                name.Contains("clob", StringComparison.Ordinal) ||
                name.Contains("text", StringComparison.Ordinal)) return OpcUaDataType.String;
            if (name.Contains("blob", StringComparison.Ordinal)) return null;
            // Whatever is left, such as "real" or "numeric", is a Double unless it names a date or
            // a time.
            return name.Contains("date", StringComparison.Ordinal) ||
                   name.Contains("time", StringComparison.Ordinal)
                ? OpcUaDataType.DateTime
                : OpcUaDataType.Double;
        }

        // A type declaration carries its length or precision in brackets.
        var bracket = name.IndexOf('(');
        // "varchar(255)" becomes "varchar" and "decimal(10, 2)" becomes "decimal" ; a name
        // starting with a bracket is kept whole.
        if (bracket > 0) name = name[..bracket].Trim();
        // "time" and "interval" are text because ToDateTime reads no time of day or duration,
        // while their text reads as it is.
        return name switch
        {
            "bool" or "bit" or "boolean" => OpcUaDataType.Boolean,
            "tinyint" or "smallint" or "mediumint" or "int" or "integer" or "int2" or "int4" or "year"
                or "serial" or "smallserial" => OpcUaDataType.Int32,
            "bigint" or "bigserial" or "int8" => OpcUaDataType.Int64,
            "real" or "float4" => OpcUaDataType.Float,
            "float" or "double" or "double precision" or "float8" or "numeric" or "decimal" or "money"
                or "smallmoney" => OpcUaDataType.Double,
            "char" or "varchar" or "tinytext" or "text" or "mediumtext" or "longtext" or "nchar" or "nvarchar"
                or "ntext" or "json" or "jsonb" or "xml" or "uuid" or "uniqueidentifier" or "enum"
                or "set" or "character" or "character varying" or "name" or "citext" or "bpchar"
                or "time" or "time without time zone" or "interval"
                => OpcUaDataType.String,
            "datetime" or "datetime2" or "smalldatetime" or "timestamp" or "timestamptz" or "date"
                or "timestamp without time zone" or "timestamp with time zone" or "datetimeoffset"
                => OpcUaDataType.DateTime,

            // A type not known here, such as a geometry or binary data, is a value a tag is not.
            _ => null
        };
    }

    ///   <summary>
    ///     The key of a raw cell value : its text in the invariant culture, which a trigger key is matched
    ///     against.
    ///   </summary>
    public static string KeyText(object raw)
    {
        // The value must not be null or binary data : ToText throws for both.
        return ToText(raw);
    }

    private static bool ToBoolean(object raw)
    {
        switch (raw)
        {
            case bool value: return value;
            case string text:
                // " TRUE " reads as true, "yes" fails.
                switch (text.Trim().ToLowerInvariant())
                {
                    case "true" or "1": return true;
                    case "false" or "0": return false;
                    default: throw new FormatException("only true, false, 1 and 0 read as a Boolean.");
                }
            default:
                if (!IsNumber(raw)) throw new InvalidCastException("it is not a boolean, a number or a text.");
                // Any non-zero number is true, so 2 and 0.5 both read as true ; NaN or a double
                // beyond the decimal range throws OverflowException, which the callers turn into a
                // reason.
                return Convert.ToDecimal(raw, CultureInfo.InvariantCulture) != 0m;
        }
    }

    private static long ToWhole(object raw)
    {
        switch (raw)
        {
            case bool value: return value ? 1L : 0L;
            // Text must be a plain integer : "1.0" fails, though the number 1.0 reads as 1.
            case string text: return long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            case float or double:
                {
                    var number = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                    // 2.5 is refused rather than rounded ; an infinity passes this check and then
                    // overflows the checked cast.
                    if (double.IsNaN(number) || Math.Truncate(number) != number)
                        throw new FormatException("it is not a whole number.");
                    return checked((long)number);
                }
            case decimal value:
                if (decimal.Truncate(value) != value) throw new FormatException("it is not a whole number.");
                // A decimal beyond the Int64 range throws OverflowException.
                return decimal.ToInt64(value);
            default:
                if (!IsNumber(raw)) throw new InvalidCastException("it is not a number.");
                // A ulong above Int64.MaxValue throws OverflowException here.
                return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
        }
    }

    private static double ToReal(object raw)
    {
        switch (raw)
        {
            case bool value: return value ? 1d : 0d;
            // No thousands separator and only a point as the decimal mark, so "1,5" fails.
            case string text: return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            default:
                if (!IsNumber(raw)) throw new InvalidCastException("it is not a number.");
                return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        }
    }

    private static string ToText(object raw)
    {
        return raw switch
        {
            string value => value,
            bool value => value ? "true" : "false",

            // The round trip format, so a date and time is read at the instant it is, and a trigger key
            // configured as that instant matches.
            DateTime value => value.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset value => value.ToString("O", CultureInfo.InvariantCulture),
            double value => value.ToString("R", CultureInfo.InvariantCulture),
            float value => value.ToString("R", CultureInfo.InvariantCulture),
            byte[] => throw new InvalidCastException("binary data is not read as text."),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => raw.ToString() ?? string.Empty
        };
    }

    private static DateTime ToDateTime(object raw)
    {
        return raw switch
        {
            DateTime value => value,
            DateTimeOffset value => value.UtcDateTime,
            DateOnly value => value.ToDateTime(TimeOnly.MinValue),
            string value => DateTime.Parse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces),
            _ => throw new InvalidCastException("it is not a date and time.")
        };
    }

    private static bool IsNumber(object raw)
    {
        return raw is sbyte or byte or short or ushort or int or uint or long or ulong or float or double
            or decimal;
    }

    private static string Describe(object raw)
    {
        return raw switch
        {
            string value when value.Length <= 40 => "'" + value + "'",
            string => "a text",
            byte[] => "binary data",
            _ => Convert.ToString(raw, CultureInfo.InvariantCulture) ?? raw.GetType().Name
        };
    }
}
