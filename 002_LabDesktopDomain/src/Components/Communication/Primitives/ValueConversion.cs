namespace Lab.Desktop.Domain.Components.Communication.Primitives;

using System.Globalization;
using System.Text;

/// <summary>
/// Conversões dos valores entre os tipos da aplicação e os tipos do protocolo.
/// </summary>
public static class ValueConversion
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// 2^127 bounds Int128 from above; a rounded double at or beyond it cannot be cast to Int128,
    /// so range checks test it before casting.
    /// </summary>
    private static readonly double TwoPow127 = Math.ScaleB(1.0, 127);

    /// <summary>Converte um valor para booleano; <see langword="null"/> quando não representável.</summary>
    public static bool? ToBool(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case bool b:
                return b;
            case string s:
                return ParseBool(s);
            default:
                double? n = ToReal(value);
                // Any other numeric type counts as true when non-zero; NaN has no truth value and
                // gives null, so a NaN read never becomes true.
                return n is null || double.IsNaN(n.Value) ? null : n.Value != 0;
        }
    }

    /// <summary>Converte um valor para inteiro; <see langword="null"/> quando não representável.</summary>
    public static long? ToInteger(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case bool b:
                return b ? 1L : 0L;
            case sbyte or byte or short or ushort or int or uint or long:
                return Convert.ToInt64(value, Inv);
            case ulong u:
                // ulong values above long.MaxValue saturate instead of wrapping to a negative
                // long.
                return u > long.MaxValue ? long.MaxValue : (long)u;
            // Integer text is parsed directly so large values keep full precision; going through
            // double would round anything above 2^53.
            case string s when long.TryParse(s, NumberStyles.Integer, Inv, out long i):
                return i;
            case string s:
            {
                double? r = ToReal(s);
                // Text that is not an integer, such as "2.5", is read as a real and rounded half
                // away from zero, so 2.5 gives 3 and -2.5 gives -3.
                return r is null || double.IsNaN(r.Value) ? null : Saturate(r.Value);
            }
            default:
            {
                double? r = ToReal(value);
                return r is null || double.IsNaN(r.Value) ? null : Saturate(r.Value);
            }
        }
    }

    /// <summary>
    /// Converte um valor para real; <see langword="null"/> quando não representável.
    /// Um <see cref="float"/> passa por <see cref="WidenFloat"/>, que o formata com <c>R</c>
    /// e o relê, em vez de o alargar directamente.
    /// </summary>
    public static double? ToReal(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case double d:
                return d;
            case float f:
                return WidenFloat(f);
            case bool b:
                return b ? 1.0 : 0.0;
            case sbyte or byte or short or ushort or int or uint or long or ulong or decimal:
                return Convert.ToDouble(value, Inv);
            case string s:
                return double.TryParse(
                           s,
                           NumberStyles.Float,
                           Inv,
                           out double r)
                    ? r
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// O valor de um <see cref="float"/> na forma em que se escreve:
    /// formatado com <c>R</c> e relido como <see cref="double"/>.
    /// </summary>
    public static double WidenFloat(float value)
    {
        // Infinito e NaN devolvem-se tal como vieram.
        if (!float.IsFinite(value))
        {
            // Infinity and NaN convert exactly to double, so only finite values go through
            // formatting.
            return value;
        }

        // Thirty-two characters leave room for any float in R form, sign and exponent included, so
        // TryFormat is not expected to fail here.
        Span<char> buffer = stackalloc char[32];
        // Widening directly would expose binary noise: 0.1f widens to 0.100000001490116..., while
        // the formatted text "0.1" reads back as exactly 0.1.
        return value.TryFormat(
                   buffer,
                   out int written,
                   "R", // round-trip
                   Inv)
            ? double.Parse(buffer[..written], NumberStyles.Float, Inv)
            : value;
    }

    /// <summary>
    /// O valor arredondado à precisão de <see cref="float"/> e alargado por <see cref="WidenFloat"/>;
    /// fora do alcance de <see cref="float"/> devolve o valor original.
    /// </summary>
    public static double AtFloatPrecision(double value)
    {
        // The cast rounds to the nearest float; values beyond float range become infinity and are
        // returned unchanged instead.
        float f = (float)value;
        return float.IsFinite(f) ? WidenFloat(f) : value;
    }

    /// <summary>Converte um valor para texto.</summary>
    public static string? ToText(object? value)
    {
        switch (value)
        {
            case null:
                return default;
            case string s:
                return s;
            case bool b:
                return b ? "true" : "false";
            case DateTimeOffset o:
                return o.ToString("o", Inv);
            case DateTime dt:
                // An Unspecified DateTime is taken as local time by DateTimeOffset, while
                // ToDateTime treats Unspecified as UTC; the two paths differ for such values.
                return new DateTimeOffset(dt).ToString("o", Inv);
            case byte[] bytes:
                return Convert.ToHexString(bytes);
            case IFormattable f:
                return f.ToString(null, Inv);
            default:
                return value.ToString();
        }
    }

    /// <summary>Converte um valor para data e hora; <see langword="null"/> quando não representável.</summary>
    public static DateTimeOffset? ToDateTime(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case DateTimeOffset o:
                return o;
            case DateTime dt:
                // Unspecified kind is taken as UTC rather than local time, and Local is converted,
                // so the result always has a zero offset.
                return new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                    : dt.ToUniversalTime());
            case string s:
                return DateTimeOffset.TryParse(
                    s,
                    Inv,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTimeOffset r)
                    ? r
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Converte um valor para o tipo do protocolo.
    /// Os inteiros saturam nos limites do tipo em vez de rebentarem.
    /// </summary>
    public static object? CoerceToOpcUaType(object? value, OpcUaDataType type)
    {
        if (value is null)
        {
            return null;
        }

        switch (type)
        {
            case OpcUaDataType.Boolean:
                return ToBool(value);
            case OpcUaDataType.Float:
                if (value is float f)
                {
                    // A float is returned as is, to avoid a round trip through double.
                    return f;
                }

                double? fr = ToReal(value);
                // A double beyond float range becomes positive or negative infinity here; it is
                // not clamped.
                return fr is null ? null : (float)fr.Value;
            case OpcUaDataType.Double:
                return ToReal(value);
            case OpcUaDataType.SByte:
                {
                    long? v = ClampInt(value, sbyte.MinValue, sbyte.MaxValue);
                    return v is null ? null : (sbyte)v.Value;
                }
            case OpcUaDataType.Byte:
                {
                    long? v = ClampInt(value, byte.MinValue, byte.MaxValue);
                    return v is null ? null : (byte)v.Value;
                }
            case OpcUaDataType.Int16:
                {
                    long? v = ClampInt(value, short.MinValue, short.MaxValue);
                    return v is null ? null : (short)v.Value;
                }
            case OpcUaDataType.UInt16:
                {
                    long? v = ClampInt(value, ushort.MinValue, ushort.MaxValue);
                    return v is null ? null : (ushort)v.Value;
                }
            case OpcUaDataType.Int32:
                {
                    long? v = ClampInt(value, int.MinValue, int.MaxValue);
                    return v is null ? null : (int)v.Value;
                }
            case OpcUaDataType.UInt32:
                {
                    long? v = ClampInt(value, uint.MinValue, uint.MaxValue);
                    return v is null ? null : (uint)v.Value;
                }
            // Os dois extremos de 64 bits vêm do valor inteiro tal como a origem o deu:
            // caber num long não chega para guardar um ulong.
            case OpcUaDataType.Int64:
                // A long is returned without conversion; the double path would lose precision
                // above 2^53.
                if (value is long lj)
                {
                    return lj;
                }

                // Whole values, ulong included, are clamped exactly in Int128; only other values
                // go through double.
                Int128? ors = ClampWhole(
                    value,
                    long.MinValue,
                    long.MaxValue);
                return ors is null ? null : (long)ors.Value;
            case OpcUaDataType.UInt64:
                if (value is ulong ul)
                {
                    return ul;
                }

                Int128? us = ClampWhole(
                    value,
                    0,
                    ulong.MaxValue);
                return us is null ? null : (ulong)us.Value;
            case OpcUaDataType.String:
                // Null never reaches this point, so the empty string is used only when ToText
                // itself gives null.
                return ToText(value) ?? string.Empty;
            case OpcUaDataType.DateTime:
                DateTimeOffset? dtv = ToDateTime(value);
                return dtv?.UtcDateTime;
            case OpcUaDataType.Guid:
                return value switch
                {
                    Guid g => g,
                    string s when Guid.TryParse(s, out Guid g) => g,
                    _ => null
                };
            case OpcUaDataType.ByteString:
                return value switch
                {
                    byte[] b => b,
                    string s => Encoding.UTF8.GetBytes(s),
                    _ => null
                };
            default:
                return value;
        }
    }

    /// <summary>
    /// Converte um valor para escrita:
    /// número que não couber no tipo inteiro dá <see langword="null"/>,
    /// em vez da saturação usada na leitura.
    /// </summary>
    public static object? CoerceToOpcUaTypeForWrite(object? value, OpcUaDataType type)
    {
        // The range check runs first because CoerceToOpcUaType would silently saturate
        // out-of-range numbers.
        if (IsOutsideIntegerRange(value, type))
        {
            return null;
        }

        return CoerceToOpcUaType(value, type);
    }

    /// <summary>
    /// <see langword="true"/> quando o valor é um número que não cabe no tipo inteiro dado.
    /// Valores que não se lêem como número e tipos não inteiros dão <see langword="false"/>.
    /// </summary>
    public static bool IsOutsideIntegerRange(object? value, OpcUaDataType type)
    {
        if (value is null || !TryGetIntegerRange(type, out Int128 min, out Int128 max))
        {
            return false;
        }

        // Exact integers are compared without going through double, so 2^63 is correctly outside
        // Int64 range.
        if (TryGetWholeNumber(value, out Int128 whole))
        {
            return whole < min || whole > max;
        }

        // Os restantes valores lêem-se como real.
        double? real = ToReal(value);
        if (real is null || double.IsNaN(real.Value))
        {
            return false;
        }

        // O inteiro que a leitura daria: à meta para cima, como ClampInt.
        double r = Math.Round(real.Value, MidpointRounding.AwayFromZero);

        // Infinito e valores fora do alcance de Int128 não cabem.
        return double.IsInfinity(r) || Math.Abs(r) >= TwoPow127
            || (Int128)r < min || (Int128)r > max;
    }

    /// <summary>O alcance de um tipo OPC UA inteiro; falso nos tipos que não são inteiros.</summary>
    public static bool TryGetIntegerRange(OpcUaDataType type, out Int128 min, out Int128 max)
    {
        (Int128, Int128)? range = type switch
        {
            OpcUaDataType.SByte => ((Int128)sbyte.MinValue, (Int128)sbyte.MaxValue),
            OpcUaDataType.Byte => ((Int128)byte.MinValue, (Int128)byte.MaxValue),
            OpcUaDataType.Int16 => ((Int128)short.MinValue, (Int128)short.MaxValue),
            OpcUaDataType.UInt16 => ((Int128)ushort.MinValue, (Int128)ushort.MaxValue),
            OpcUaDataType.Int32 => ((Int128)int.MinValue, (Int128)int.MaxValue),
            OpcUaDataType.UInt32 => ((Int128)uint.MinValue, (Int128)uint.MaxValue),
            OpcUaDataType.Int64 => ((Int128)long.MinValue, (Int128)long.MaxValue),
            OpcUaDataType.UInt64 => ((Int128)ulong.MinValue, (Int128)ulong.MaxValue),
            _ => null
        };

        (min, max) = range ?? (Int128.Zero, Int128.Zero);
        // Non-integer types yield a zero range, and callers must check the return value before
        // using it.
        return range is not null;
    }

    /// <summary>O valor como número inteiro exacto, quando o é: inteiros, decimais sem parte fraccionária e textos inteiros.</summary>
    public static bool TryGetWholeNumber(object? value, out Int128 whole)
    {
        switch (value)
        {
            case sbyte or byte or short or ushort or int or uint or long:
                whole = Convert.ToInt64(value, Inv);
                return true;
            case ulong u:
                whole = u;
                return true;
            // Only decimals with no fractional part count, so 3.0m is whole but 3.5m falls through
            // to false.
            case decimal m when decimal.Truncate(m) == m:
                whole = (Int128)m;
                return true;
            case string s:
                // Parsing straight into Int128 accepts text beyond the range of ulong, so range
                // checks can reject it exactly.
                return Int128.TryParse(s, NumberStyles.Integer, Inv, out whole);
            default:
                whole = Int128.Zero;
                return false;
        }
    }

    /// <summary>O número como <see cref="long"/> ou <see cref="ulong"/> quando cabe, <see cref="double"/> quando não cabe em nenhum.</summary>
    internal static object BoxWhole(Int128 whole)
    {
        if (whole >= long.MinValue && whole <= long.MaxValue)
        {
            return (long)whole;
        }

        if (whole >= ulong.MinValue && whole <= ulong.MaxValue)
        {
            return (ulong)whole;
        }

        // Beyond both ranges the value can only be carried as a double, which may round.
        double r = (double)whole;

        // Abaixo de long.MinValue, um real arredondado para -2^63 recua ao double
        // seguinte, para que o valor fique fora do alcance de long.
        return whole < long.MinValue && r >= (double)(-9223372036854775808d)
            ? Math.BitDecrement(r)
            : r;
    }

    /// <summary>
    /// <c>-1</c>, <c>0</c> ou <c>1</c> conforme o inteiro é menor,
    /// igual ou maior que o real; NaN dá <c>0</c>.
    /// </summary>
    internal static int CompareWholeToReal(Int128 whole, double real)
    {
        if (double.IsNaN(real))
        {
            return 0;
        }

        // Reals at or beyond plus or minus 2^127 lie outside Int128, so the comparison is settled
        // without a cast.
        if (real >= TwoPow127)
        {
            return -1;
        }

        if (real < -TwoPow127)
        {
            return 1;
        }

        double r = Math.Floor(real);
        int c = whole.CompareTo((Int128)r);
        if (c != 0)
        {
            return c;
        }

        // If the integer equals the floor of a real that has a fraction, the integer is smaller: 3
        // against 3.5 gives -1.
        return r == real ? 0 : -1;
    }

    private static Int128? ClampWhole(object? value, Int128 min, Int128 max)
    {
        if (TryGetWholeNumber(value, out Int128 whole))
        {
            return Int128.Clamp(whole, min, max);
        }

        // Os restantes valores lêem-se como real e arredondam-se à meta para cima.
        double? real = ToReal(value);
        if (real is null || double.IsNaN(real.Value))
        {
            return null;
        }

        double r = Math.Round(real.Value, MidpointRounding.AwayFromZero);
        // Comparisons are made in double before casting, so infinities and huge values clamp
        // instead of overflowing the Int128 cast.
        return r >= (double)max ? max : r <= (double)min ? min : (Int128)r;
    }

    private static bool? ParseBool(string s)
    {
        if (bool.TryParse(s, out bool b))
        {
            return b;
        }

        // Text that is not true or false is tried as a number, so "0" gives false, "2" gives true,
        // and "NaN" gives null.
        return double.TryParse(s, NumberStyles.Float, Inv, out double d) && !double.IsNaN(d)
            ? d != 0
            : null;
    }

    private static long Saturate(double d)
    {
        double r = Math.Round(d, MidpointRounding.AwayFromZero);

        // (double)long.MaxValue rounds up to 2^63, so the >= test also catches 2^63 itself, which
        // the cast could not represent.
        return r >= (double)long.MaxValue
            ? long.MaxValue
            : r <= (double)long.MinValue
                ? long.MinValue
                : (long)r;
    }

    private static long? ClampInt(object? value, long min, long max)
    {
        double? real = ToReal(value);
        if (real is null || double.IsNaN(real.Value))
        {
            return null;
        }

        double r = Math.Round(real.Value, MidpointRounding.AwayFromZero);
        // Used only for ranges up to 32 bits, where every bound is exact in double and the cast
        // after clamping cannot overflow.
        return r > max ? max : r < min ? min : (long)r;
    }
}
