using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lextm.SharpSnmpLib;
using Opc.Ua;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// One SNMP value carried over a tag: which OPC UA type a tag holds, how an agent's
// value becomes one and how a written value is encoded in the point's own syntax.
internal static class SnmpValueCodec
{
    // The cause reported when the agent answers noSuchObject.
    public const string NoSuchObjectCause =
        "the agent answered noSuchObject: it implements no object at this OID.";

    /// <summary>
    /// The OPC UA type a configured type token names. Only the part after the last
    /// colon counts, case and surrounding spaces aside; anything unknown is a String.
    /// </summary>
    public static OpcUaDataType TypeOf(string? token) =>
        (token?.Split(':').LastOrDefault()?.Trim().ToUpperInvariant() ?? string.Empty) switch
        {
            "DINT" or "INTEGER" or "INT32" => OpcUaDataType.Int32,
            "UDINT" or "UINT32" => OpcUaDataType.UInt32,
            "LINT" or "LONG" or "INT64" => OpcUaDataType.Int64,
            "ULINT" or "UINT64" or "UNSIGNEDLONG" => OpcUaDataType.UInt64,
            "REAL" or "FLOAT" => OpcUaDataType.Float,
            "LREAL" or "DOUBLE" => OpcUaDataType.Double,
            _ => OpcUaDataType.String
        };

    /// <summary>
    /// Decodes an agent's value into the tag's type. A value the tag type cannot
    /// hold yields null and a refusal that says why.
    /// </summary>
    public static object? Decode(
        ISnmpData data,
        OpcUaDataType type,
        SnmpSyntax? declared,
        out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(data);
        refusal = null;

        switch (data)
        {
            case Integer32 value: return Number(value.ToInt32(), type, data, out refusal);
            case Counter32 value: return Number(value.ToUInt32(), type, data, out refusal);
            case Gauge32 value: return Number(value.ToUInt32(), type, data, out refusal);
            case TimeTicks value: return Number(value.ToUInt32(), type, data, out refusal);
            case Counter64 value: return Number(value.ToUInt64(), type, data, out refusal);
            case OctetString value: return Octets(value.GetRaw(), type, declared, out refusal);
            // The raw form is handed to IPAddress as it stands, so the text follows its byte
            // count: four octets read as dotted IPv4.
            case IP value: return Text(new System.Net.IPAddress(value.GetRaw()).ToString(), "IpAddress", type, out refusal);
            case ObjectIdentifier value: return Text(value.ToString(), "OBJECT IDENTIFIER", type, out refusal);
        }

        // Exceptions such as noSuchObject also land here; callers that want their own cause check
        // IsException first.
        refusal = string.Format(
            CultureInfo.InvariantCulture,
            "the agent sent a value of type {0}, which no tag type holds.",
            data.TypeCode);
        return null;
    }

    /// <summary>
    /// Encodes a written value in the point's syntax. A value the syntax cannot carry
    /// yields null, a refusal and its coded form. A syntax without a case of its own
    /// is written as UTF-8 text in an OCTET STRING.
    /// </summary>
    public static ISnmpData? Encode(
        object value,
        SnmpSyntax syntax,
        out string? refusal,
        out Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal? coded)
    {
        ArgumentNullException.ThrowIfNull(value);
        refusal = null;
        coded = null;

        switch (syntax)
        {
            case SnmpSyntax.Integer32:
                // Whole accepts integral floats, doubles, decimals and numeric strings, so 7.0 and
                // "7" both encode as Integer32 7, while 7.5 is refused.
                if (Whole(value) is { } number && number is >= int.MinValue and <= int.MaxValue)
                    return new Integer32((int)number);
                coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                    Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueOutOfRange,
                    int.MinValue,
                    int.MaxValue);
                refusal = Unfit(value, "Integer32", "a whole number from -2147483648 to 2147483647");
                return null;

            case SnmpSyntax.Counter32 or SnmpSyntax.Gauge32 or SnmpSyntax.TimeTicks:
                // Unsigned returns null for negatives, so -1 is refused here rather than wrapped
                // to 4294967295.
                if (Unsigned(value) is { } magnitude && magnitude <= uint.MaxValue)
                {
                    var count = (uint)magnitude;
                    return syntax switch
                    {
                        SnmpSyntax.Counter32 => new Counter32(count),
                        SnmpSyntax.TimeTicks => new TimeTicks(count),
                        _ => new Gauge32(count)
                    };
                }
                coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                    Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueOutOfRange,
                    0,
                    uint.MaxValue);
                refusal = Unfit(value, syntax.ToString(), "a whole number from 0 to 4294967295");
                return null;

            // Counter64 over the whole unsigned range.
            case SnmpSyntax.Counter64:
                // Every ulong fits a Counter64, so only a negative, fractional or non-numeric
                // value is refused.
                if (Unsigned(value) is { } big)
                    return new Counter64(big);
                coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                    Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueOutOfRange,
                    0,
                    ulong.MaxValue);
                refusal = Unfit(value, "Counter64", "a whole number from 0 to 18446744073709551615");
                return null;

            // A four-octet IPv4 address.
            case SnmpSyntax.IpAddress:
                // The address must be IPv4: an IPv6 text parses but its sixteen bytes would not
                // fit the four-octet syntax.
                if (System.Net.IPAddress.TryParse(Invariant(value), out var address)
                    && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return new IP(address.GetAddressBytes());
                coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                    Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueNotAccepted);
                refusal = Unfit(value, "IpAddress", "an IPv4 address such as 192.168.0.10");
                return null;

            // An object identifier.
            case SnmpSyntax.ObjectIdentifier:
                if (SnmpOid.TryParseSubtree(Invariant(value), out var oid))
                    return new ObjectIdentifier([.. oid.Arcs]);
                coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                    Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueNotAccepted);
                refusal = Unfit(value, "OBJECT IDENTIFIER", "an OID such as 1.3.6.1.2.1.33.1.7.7.1");
                return null;

            // Anything else is text, written as UTF-8.
            default:
                // DisplayString, OctetString and any other syntax without a case land here;
                // numbers are written as their invariant text, e.g. 1.5 as "1.5".
                return new OctetString(Encoding.UTF8.GetBytes(Invariant(value)));
        }
    }

    // The syntax a written value takes when only the tag's type is known.
    public static SnmpSyntax SyntaxForTagType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.UInt32 or OpcUaDataType.UInt64 => SnmpSyntax.Gauge32,
        OpcUaDataType.String => SnmpSyntax.DisplayString,
        _ => SnmpSyntax.Integer32
    };

    // The syntax of a value the agent sent; null for a kind this codec does not know.
    public static SnmpSyntax? SyntaxOf(ISnmpData data) => data switch
    {
        Integer32 => SnmpSyntax.Integer32,
        Counter32 => SnmpSyntax.Counter32,
        Gauge32 => SnmpSyntax.Gauge32,
        TimeTicks => SnmpSyntax.TimeTicks,
        Counter64 => SnmpSyntax.Counter64,
        OctetString => SnmpSyntax.OctetString,
        IP => SnmpSyntax.IpAddress,
        ObjectIdentifier => SnmpSyntax.ObjectIdentifier,
        _ => null
    };

    // The exceptions of SNMPv2 and later: noSuchObject, noSuchInstance and
    // endOfMibView, which the agent sends in place of a value.
    public static bool IsException(ISnmpData data) =>
        data.TypeCode is SnmpType.NoSuchObject or SnmpType.NoSuchInstance or SnmpType.EndOfMibView;

    // The cause reported for each of those exceptions.
    public static string ExceptionCause(ISnmpData data) => data.TypeCode switch
    {
        SnmpType.NoSuchObject => NoSuchObjectCause,
        SnmpType.NoSuchInstance => "the agent answered noSuchInstance: the object has no instance with this index.",
        _ => "the agent answered endOfMibView: there is nothing at or after this OID."
    };

    // A signed value, handed on with its magnitude where it is not negative.
    private static object? Number(long value, OpcUaDataType type, ISnmpData data, out string? refusal) =>
        Number(value < 0, value, (ulong)(value < 0 ? 0 : value), type, data, out refusal);

    // An unsigned value; above Int64.MaxValue it has no signed form.
    private static object? Number(ulong value, OpcUaDataType type, ISnmpData data, out string? refusal) =>
        Number(negative: false, value <= (ulong)long.MaxValue ? (long)value : null, value, type, data, out refusal);

    private static object? Number(
        bool negative,
        long? signed,
        ulong magnitude,
        OpcUaDataType type,
        ISnmpData data,
        out string? refusal)
    {
        refusal = null;

        // A tag type whose range the value leaves is a refusal, not a cast that wraps.
        switch (type)
        {
            case OpcUaDataType.Int32:
                // A Counter64 above Int64.MaxValue has a null signed form, so it fails this range
                // test and falls through to a refusal.
                if (signed is >= int.MinValue and <= int.MaxValue) return (int)signed;
                break;
            case OpcUaDataType.UInt32:
                if (!negative && magnitude <= uint.MaxValue) return (uint)magnitude;
                break;
            case OpcUaDataType.Int64:
                if (signed is { } longValue) return longValue;
                // Only reached when signed is null, i.e. a Counter64 above Int64.MaxValue, so this
                // never succeeds; the value ends in a refusal.
                if (!negative && magnitude <= (ulong)long.MaxValue) return (long)magnitude;
                break;
            case OpcUaDataType.UInt64:
                // Any non-negative value fits; a negative Integer32 is refused rather than wrapped
                // to a huge unsigned number.
                if (!negative) return magnitude;
                break;
            // Float and Double take any whole number, rounding where they must.
            case OpcUaDataType.Float:
                // A negative value always has a signed form, so signed is set here; a Float holds
                // it as a long widened to float.
                return negative ? signed!.Value : (float)magnitude;
            case OpcUaDataType.Double:
                return negative ? (double)signed!.Value : (double)magnitude;
            case OpcUaDataType.String:
                return negative
                    ? signed!.Value.ToString(CultureInfo.InvariantCulture)
                    : magnitude.ToString(CultureInfo.InvariantCulture);
        }

        // The refusal quotes the value as the agent meant it: -5 for a negative Integer32, not its
        // unsigned bit pattern.
        refusal = string.Format(
            CultureInfo.InvariantCulture,
            "the agent sent {0} {1}, which a tag of type {2} cannot hold.",
            data.TypeCode,
            negative ? signed!.Value.ToString(CultureInfo.InvariantCulture) : magnitude.ToString(CultureInfo.InvariantCulture),
            type);
        return null;
    }

    // Octets are text where the declared syntax is DisplayString or, with no such
    // declaration, where they are printable; a declared OctetString and any other
    // bytes are rendered in hexadecimal. Trailing NUL padding is dropped from text.
    private static object? Octets(byte[] bytes, OpcUaDataType type, SnmpSyntax? declared, out string? refusal)
    {
        refusal = null;
        var text = declared switch
        {
            SnmpSyntax.DisplayString => true,
            SnmpSyntax.OctetString => false,
            _ => IsPrintable(bytes)
        };
        // NUL padding is trimmed only from text; hexadecimal keeps every byte, e.g. 00:1A shows
        // both octets.
        var rendered = text ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : Hex(bytes);

        // A String tag takes the rendering as it stands; every other type takes
        // text that reads as a number of that type.
        if (type == OpcUaDataType.String)
            return rendered;

        // Only the number test ignores surrounding spaces; a String tag above keeps them as sent.
        var trimmed = rendered.Trim();
        // Hex renderings never parse here, so bytes shown as hexadecimal reach a numeric tag only
        // as a refusal.
        if (text && double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric))
        {
            object? number = type switch
            {
                OpcUaDataType.Float => (float)numeric,
                OpcUaDataType.Double => numeric,
                OpcUaDataType.Int32 when numeric == Math.Floor(numeric)
                    && numeric >= int.MinValue && numeric <= int.MaxValue => (int)numeric,
                OpcUaDataType.UInt32 when numeric == Math.Floor(numeric)
                    && numeric >= 0 && numeric <= uint.MaxValue => (uint)numeric,
                // Past 2^53 a double no longer holds every integer the text means,
                // so the text is parsed again rather than converted.
                OpcUaDataType.Int64 when long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number64) => number64,
                OpcUaDataType.UInt64 when ulong.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsigned) => unsigned,
                _ => null
            };
            if (number is not null) return number;
        }

        refusal = string.Format(
            CultureInfo.InvariantCulture,
            "the agent sent the text '{0}', which is not a number a tag of type {1} holds.",
            Shortened(rendered),
            type);
        return null;
    }

    // An address or an identifier only a String tag holds; any other tag type
    // refuses it by name.
    private static object? Text(string text, string kind, OpcUaDataType type, out string? refusal)
    {
        if (type == OpcUaDataType.String)
        {
            refusal = null;
            return text;
        }

        refusal = string.Format(
            CultureInfo.InvariantCulture,
            "the agent sent an {0} ({1}), which only a String tag holds.",
            kind,
            text);
        return null;
    }

    // Bytes with no control character other than tab, LF and CR, no DEL, and that
    // decode as valid UTF-8, with any trailing NUL padding left out.
    private static bool IsPrintable(byte[] bytes)
    {
        // An empty value counts as text, so it reaches a String tag as an empty string rather than
        // as empty hexadecimal.
        if (bytes.Length == 0) return true;

        var length = bytes.Length;
        while (length > 0 && bytes[length - 1] == 0) length--;

        for (var index = 0; index < length; index++)
        {
            var value = bytes[index];
            // Bytes of 0x80 and above pass this test; the strict UTF-8 decode below is what
            // rejects them when they form no valid sequence.
            if (value < 0x20 && value is not (0x09 or 0x0A or 0x0D) || value == 0x7F)
                return false;
        }

        try
        {
            // The encoder is built to throw on invalid bytes; the default replaces them silently
            // and every byte string would pass.
            new UTF8Encoding(false, true).GetString(bytes, 0, length);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    // Octets that are not text, as hexadecimal bytes separated by colons.
    private static string Hex(byte[] bytes) =>
        string.Join(':', bytes.Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));

    // Long text is cut to 40 characters where a refusal quotes it.
    private static string Shortened(string text) =>
        text.Length > 40 ? string.Concat(text.AsSpan(0, 40), "...") : text;

    /// <summary>
    /// The invariant culture keeps decimal points as '.', whatever the machine's locale; a null
    /// conversion becomes empty text.
    /// </summary>
    private static string Invariant(object value) =>
        Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    // The refusal every write encode shares, and the single exit Encode takes for
    // a value the syntax cannot carry.
    private static string Unfit(object value, string syntax, string expected) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "the object takes {0} and {1} is not {2}.",
            syntax,
            Shortened(Invariant(value)),
            expected);

    // A whole number that may be signed, at any width .NET holds one in; null where
    // the value is fractional, out of the 64-bit signed range, or not a number at all.
    private static long? Whole(object value) => value switch
    {
        sbyte or byte or short or ushort or int or uint or long => Convert.ToInt64(value, CultureInfo.InvariantCulture),
        // An unsigned value above Int64.MaxValue has no signed form.
        ulong magnitude when magnitude <= (ulong)long.MaxValue => (long)magnitude,
        float number when float.IsFinite(number)
                          && number == MathF.Floor(number)
                          && number >= long.MinValue && number <= long.MaxValue => (long)number,
        double number when double.IsFinite(number)
                           && number == Math.Floor(number)
                           && number >= long.MinValue && number <= long.MaxValue => (long)number,
        decimal number when number == decimal.Truncate(number)
                            && number >= long.MinValue && number <= long.MaxValue => (long)number,
        string text when long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
        _ => null
    };

    // A non-negative whole number for a counter, a gauge or a time-ticks value;
    // null where it is negative, fractional or beyond what a Counter64 holds.
    private static ulong? Unsigned(object value) => value switch
    {
        ulong magnitude => magnitude,
        string text when ulong.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var magnitude)
            => magnitude,
        float number when float.IsFinite(number) && number >= 0 && number == MathF.Floor(number)
            && number <= 18446744073709551615f => (ulong)number,
        double number when double.IsFinite(number) && number >= 0 && number == Math.Floor(number)
            && number <= 18446744073709551615d => (ulong)number,
        decimal number when number >= 0 && number == decimal.Truncate(number)
            && number <= ulong.MaxValue => (ulong)number,
        _ when Whole(value) is { } number && number >= 0 => (ulong)number,
        _ => null
    };
}

// Walks an agent's subtrees: GetNext on version 1, GetBulk on later versions.
internal static class SnmpWalker
{
    // The GetBulk repetitions a walk starts with; halved when the agent answers tooBig.
    private const int InitialRepetitions = 20;

    /// <summary>
    /// Walks each root subtree until the agent leaves it, reports endOfMibView or
    /// stops advancing. The walk ends early, reported as timed out, at the point cap,
    /// at the time limit, or when the agent stops answering after something was found.
    /// </summary>
    public static async Task<(IReadOnlyList<Variable> Found, bool TimedOut)> WalkAsync(
        SnmpAgentSession session,
        IReadOnlyList<string> roots,
        int maximumPoints,
        TimeSpan limit,
        Action<int>? walked,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(roots);

        var found = new List<Variable>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var repetitions = InitialRepetitions;

        foreach (var root in roots)
        {
            // A root that is not a dotted OID throws here, before any request for it is sent.
            var rootId = new ObjectIdentifier(root);
            var rootArcs = rootId.ToNumerical();
            var current = rootId;
            var walking = true;
            while (walking)
            {
                // Cancellation is checked before every request, so a cancelled walk throws instead
                // of returning a partial result.
                cancellationToken.ThrowIfCancellationRequested();
                // The cap and the limit are tested only between requests; one request can still
                // run past the limit by its own timeout.
                if (found.Count >= maximumPoints || clock.Elapsed >= limit)
                    // The point cap or the time limit: report what was found so far.
                    return (found, TimedOut: true);

                ISnmpPdu response;
                try
                {
                    response = session.Version == Lab.Desktop.Domain.Components.Communication.Primitives.SnmpVersion.V1
                        ? await session.GetNextAsync([current], cancellationToken).ConfigureAwait(false)
                        : await session.GetBulkAsync(current, repetitions, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException) when (found.Count > 0)
                {
                    // An agent that stops answering mid-walk still leaves what it sent.
                    return (found, TimedOut: true);
                }

                // The response did not fit: ask again with half the repetitions.
                if (response.ErrorStatus.ToInt32() == (int)ErrorCode.TooBig
                    && session.Version != Lab.Desktop.Domain.Components.Communication.Primitives.SnmpVersion.V1
                    && repetitions > 1)
                {
                    // Repetitions are not restored after a tooBig, so later roots keep the reduced
                    // count.
                    repetitions = Math.Max(1, repetitions / 2);
                    continue;
                }
                // Any other error status, or an empty answer, ends only this root; the walk moves
                // on to the next one.
                if (response.ErrorStatus.ToInt32() != (int)ErrorCode.NoError || response.Variables.Count == 0)
                    break;

                var advanced = false;
                foreach (var variable in response.Variables)
                {
                    // The id must grow strictly, so an agent that repeats or goes backwards cannot
                    // loop the walk.
                    if (variable.Data.TypeCode == SnmpType.EndOfMibView
                        || !SnmpObjectCatalogue.StartsWith(variable.Id.ToNumerical(), rootArcs)
                        || variable.Id.CompareTo(current) <= 0)
                    {
                        walking = false;
                        break;
                    }

                    // Exceptions such as noSuchInstance still move the walk forward though they
                    // are not kept.
                    current = variable.Id;
                    advanced = true;
                    if (!SnmpValueCodec.IsException(variable.Data))
                    {
                        found.Add(variable);
                        if (found.Count >= maximumPoints)
                        {
                            // Progress is reported before the early return so the caller sees the
                            // final count.
                            walked?.Invoke(found.Count);
                            // The cap is reached inside a response: the walk is capped.
                            return (found, TimedOut: true);
                        }
                    }
                }

                // Progress once per response.
                walked?.Invoke(found.Count);

                // A response that moved nothing forward ends the walk of this root.
                walking &= advanced;
            }
        }

        // Every root walked to its end, an error or a non-advancing answer counts as finished, not
        // timed out.
        return (found, TimedOut: false);
    }
}
