/*
 * Converts incoming values from three sources (a text, a System.Text.Json element, or an
 * already-decoded CLR value) into the value kind a tag's type name selects. Each public entry
 * switches on the source's kind and hands off to shared converters: FromInteger for exact whole
 * numbers, FromReal for doubles, FromNumber for CLR numbers, and FromUnixMillis for timestamps.
 * JSON strings and CLR strings are sent back through TryFromText, so a text is parsed one way
 * whatever carried it. Every path ends in Accept or Refuse, which set the out pair so that the
 * boolean result says which of value or refusal is filled. The class holds no state, so calls need
 * no order.
 */
using System.Globalization;
using System.Text.Json;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Turns what came in over the wire — a piece of text, a JSON value, a CLR value — into the value a
/// tag holds: the <see cref="Tag.Value"/> kind its <see cref="Tag.TagType"/> names.
/// <para>
/// One rule runs through all of it: same kind carries over; whole to fractional is rounded to the
/// nearest and accepted; fractional to whole is refused; a text is parsed the same way whoever sent
/// it. A refusal carries the reason, already phrased to read in a sentence — the caller can log it
/// or put it on the wire as it is.
/// </para>
/// </summary>
internal static class MqttValueConversion
{
    /// <summary>Reads <paramref name="text"/> as a value of <paramref name="tagType"/>'s kind.</summary>
    public static bool TryFromText(string text, string tagType, out object? value, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The trimmed copy is used only for parsing. The String and default branch below keeps the
        // text exactly as it arrived, surrounding spaces included.
        var trimmed = text.Trim();
        switch (tagType)
        {
            case "Boolean":
                if (TryReadBoolean(trimmed, out var flag))
                {
                    return Accept(flag, out value, out refusal);
                }
                return Refuse($"'{Shorten(trimmed)}' is not a boolean (true, false, 1 or 0)", out value, out refusal);

            case "Integer" or "Short" or "Long":
                // A long is tried before a double so that big integers stay exact:
                // "9007199254740993" keeps its last digit, which a double would lose. "2.5" fails
                // here, then parses as a double and rounds to 3.
                if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
                {
                    return FromInteger(whole, tagType!, out value, out refusal);
                }
                if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var fractional))
                {
                    return FromReal(fractional, tagType!, out value, out refusal);
                }
                return Refuse($"'{Shorten(trimmed)}' is not a number", out value, out refusal);

            case "Float" or "Double":
                if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                {
                    return FromReal(real, tagType!, out value, out refusal);
                }
                return Refuse($"'{Shorten(trimmed)}' is not a number", out value, out refusal);

            case "DateTime":
                // A bare whole number counts as Unix milliseconds, so "0" becomes
                // 1970-01-01T00:00Z. Only text that is not a plain integer is tried as a calendar
                // date.
                if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var millis))
                {
                    return FromUnixMillis(millis, out value, out refusal);
                }
                // AssumeUniversal reads a date with no offset as UTC. AdjustToUniversal converts a
                // date that has an offset into UTC, so "2020-01-01T02:00+02:00" gives midnight
                // UTC.
                if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                {
                    return Accept(DateTime.SpecifyKind(date, DateTimeKind.Utc), out value, out refusal);
                }
                return Refuse($"'{Shorten(trimmed)}' is not a date", out value, out refusal);

            // String — and any kind the writer cannot say more precisely, which is the tag's text again.
            default:
                return Accept(text, out value, out refusal);
        }
    }

    /// <summary>Reads one JSON element as a value of <paramref name="tagType"/>'s kind.</summary>
    public static bool TryFromJson(JsonElement element, string tagType, out object? value, out string? refusal)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return TryFromText(element.GetString() ?? string.Empty, tagType, out value, out refusal);

            case JsonValueKind.True or JsonValueKind.False:
                // A JSON true or false is read as 1 or 0 for numeric tags, so true sent to a Float
                // tag becomes 1f.
                var flag = element.ValueKind == JsonValueKind.True;
                return tagType switch
                {
                    "Boolean" => Accept(flag, out value, out refusal),
                    "Integer" or "Short" or "Long" => FromInteger(flag ? 1 : 0, tagType, out value, out refusal),
                    "Float" or "Double" => FromReal(flag ? 1d : 0d, tagType, out value, out refusal),
                    "DateTime" => Refuse("a boolean is not a date", out value, out refusal),
                    _ => Accept(flag ? "true" : "false", out value, out refusal)
                };

            case JsonValueKind.Number:
                // For a String tag, or a null tag type, the number's raw JSON text is kept as
                // written, so 1.50 stays "1.50" and does not become "1.5".
                if (tagType is null or "String")
                {
                    return Accept(element.GetRawText(), out value, out refusal);
                }

                if (tagType == "Boolean")
                {
                    // Only a number equal to exactly 0 or 1 is accepted, so 1.0 gives true and 2
                    // is refused.
                    if (!element.TryGetDouble(out var asNumber) || (asNumber != 0d && asNumber != 1d))
                    {
                        return Refuse($"{element.GetRawText()} is not a boolean (1 or 0)", out value, out refusal);
                    }
                    return Accept(asNumber == 1d, out value, out refusal);
                }

                if (tagType == "DateTime")
                {
                    // TryGetInt64 fails for a fraction such as 1.5 or for a number beyond the long
                    // range, and either one is refused as a date.
                    if (!element.TryGetInt64(out var millis))
                    {
                        return Refuse($"{element.GetRawText()} is not a date", out value, out refusal);
                    }
                    return FromUnixMillis(millis, out value, out refusal);
                }

                // Whole-number tags take the exact integer path when the literal fits a long.
                // Otherwise, as with 2.7 sent to a Short tag, the value falls through to FromReal
                // and is rounded to 3.
                if ((tagType is "Short" or "Integer" or "Long") && element.TryGetInt64(out var number))
                {
                    return FromInteger(number, tagType, out value, out refusal);
                }

                if (!element.TryGetDouble(out var fractional))
                {
                    return Refuse($"{element.GetRawText()} is outside the range of the tag's type", out value, out refusal);
                }
                return FromReal(fractional, tagType!, out value, out refusal);

            case JsonValueKind.Null:
                // Null is refused for every tag kind, String included.
                return Refuse("the value there is null", out value, out refusal);

            case JsonValueKind.Object or JsonValueKind.Array:
                // An object or array is accepted only as its raw JSON text, and only for a String
                // tag or a null tag type.
                if (tagType is not (null or "String"))
                {
                    return Refuse(
                        element.ValueKind == JsonValueKind.Object
                            ? "the value there is a JSON object, not a single value; point the value path at one of its members"
                            : "the value there is a JSON array, not a single value; point the value path at one of its elements",
                        out value, out refusal);
                }
                return Accept(element.GetRawText(), out value, out refusal);

            default:
                // This covers JsonValueKind.Undefined, such as a default JsonElement.
                return Refuse("the payload holds no value there", out value, out refusal);
        }
    }

    /// <summary>Reads a value that arrived already decoded — the Sparkplug wire hands a metric as a CLR value.</summary>
    public static bool TryFromClr(object clr, string tagType, out object? value, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(clr);

        switch (clr)
        {
            case bool flag:
                // A boolean becomes 1 or 0 for numeric tags. Any tag kind not named in this switch
                // falls to the last arm and is refused.
                return tagType switch
                {
                    "Boolean" => Accept(flag, out value, out refusal),
                    "Integer" or "Short" or "Long" => FromInteger(flag ? 1 : 0, tagType, out value, out refusal),
                    "Float" or "Double" => FromReal(flag ? 1d : 0d, tagType, out value, out refusal),
                    null or "String" => Accept(flag ? "true" : "false", out value, out refusal),
                    _ => Refuse("a boolean is not a date", out value, out refusal)
                };

            // One whole branch per kind, so a kind the writer holds its place for — the unsigned ones —
            // never slips between two that have an answer.
            case long number:
                // A long is passed both as an exact whole and as a double, so FromNumber can keep
                // it exact for whole and DateTime tags.
                return FromNumber(number, number, tagType, out value, out refusal);

            case ulong unsigned:
                // A ulong no larger than long.MaxValue is handled like a signed number. A larger
                // one, such as 18446744073709551615, can go only to Float or Double (as an
                // approximate double) or to String as its digits; any other tag kind is refused.
                var magnitude = unsigned > long.MaxValue ? null : (long?)unsigned;
                return magnitude is { } signed
                    ? FromNumber(signed, unsigned, tagType, out value, out refusal)
                    : tagType is "Float" or "Double"
                        ? FromReal(unsigned, tagType, out value, out refusal)
                        : tagType is null or "String"
                            ? Accept(unsigned.ToString(CultureInfo.InvariantCulture), out value, out refusal)
                            : Refuse($"{unsigned} is outside the range of the tag's type", out value, out refusal);

            case float number:
                // A float is passed with no exact whole, so 3.0f for an Integer tag is rounded
                // through FromReal, and a DateTime tag refuses it as fractional.
                return FromNumber(null, number, tagType, out value, out refusal);

            case double real:
                return FromNumber(null, real, tagType, out value, out refusal);

            case DateTime date:
                // SpecifyKind relabels the value as UTC without shifting its clock reading. The
                // String form uses the round-trip "O" pattern.
                return tagType switch
                {
                    "DateTime" => Accept(DateTime.SpecifyKind(date, DateTimeKind.Utc), out value, out refusal),
                    null or "String" => Accept(date.ToString("O", CultureInfo.InvariantCulture), out value, out refusal),
                    _ => Refuse("a date is not a number", out value, out refusal)
                };

            case string text:
                return TryFromText(text, tagType, out value, out refusal);

            // Boxed values of types not matched above, such as int, short, decimal or byte[], end
            // up here and are refused.
            default:
                return Refuse("the metric carries no single value", out value, out refusal);
        }
    }

    // ---- Conversions, one per source kind ----

    private static bool FromNumber(long? whole, double real, string? tagType, out object? value, out string? refusal)
    {
        switch (tagType)
        {
            case "Boolean":
                // Only an exact 0 or 1 becomes a boolean.
                return real is 0d or 1d
                    ? Accept(real == 1d, out value, out refusal)
                    : Refuse(real.ToString(CultureInfo.InvariantCulture) + " is not a boolean (1 or 0)", out value, out refusal);

            case "Integer" or "Short" or "Long":
                return whole is { } number ? FromInteger(number, tagType, out value, out refusal) : FromReal(real, tagType, out value, out refusal);

            case "Float" or "Double":
                return FromReal(real, tagType, out value, out refusal);

            // Milliseconds since the Unix epoch. Whole only.
            case "DateTime":
                return whole is { } millis
                    ? FromUnixMillis(millis, out value, out refusal)
                    : Refuse("a fractional number is not a date", out value, out refusal);

            default:
                // String, null and unknown tag kinds get text. An exact whole number gives its
                // plain digits, and a real number gives its round-trip "R" form, so 0.1 stays
                // "0.1".
                return Accept(whole is { } exact ? exact.ToString(CultureInfo.InvariantCulture) : real.ToString("R", CultureInfo.InvariantCulture), out value, out refusal);
        }
    }

    /// <summary>
    /// Short and Integer are range-checked before the cast, so 40000 for a Short tag is refused as
    /// outside an Int16 tag's range. "Long" and any other kind keep the long unchanged.
    /// </summary>
    private static bool FromInteger(long whole, string tagType, out object? value, out string? refusal) => tagType switch
    {
        // Checked down to the tag's width, not assumed to fit: a workbook tag can ask for anything.
        "Short" => whole is >= short.MinValue and <= short.MaxValue ? Accept((short)whole, out value, out refusal) : OutOfRange(whole, "Int16", out value, out refusal),
        "Integer" => whole is >= int.MinValue and <= int.MaxValue ? Accept((int)whole, out value, out refusal) : OutOfRange(whole, "Int32", out value, out refusal),
        _ => Accept(whole, out value, out refusal)
    };

    private static bool FromReal(double real, string tagType, out object? value, out string? refusal)
    {
        if (tagType == "Float")
        {
            // The cast narrows a double to float precision without a range check.
            return Accept((float)real, out value, out refusal);
        }
        if (tagType == "Double")
        {
            return Accept(real, out value, out refusal);
        }

        // A whole tag: rounding is acceptable — the sender meant the nearest — and checked, since a
        // payload can say far more than a two-byte tag means.
        if (!double.IsFinite(real))
        {
            // NaN and the infinities have no nearest whole number, so a whole tag refuses them.
            return Refuse(real.ToString(CultureInfo.InvariantCulture) + " is not a whole number", out value, out refusal);
        }
        // Away-from-zero rounding sends 2.5 to 3 and -2.5 to -3, where the default banker's
        // rounding would give 2 and -2.
        var rounded = Math.Round(real, MidpointRounding.AwayFromZero);
        // The long range is checked before the cast, and FromInteger then narrows further: 70000.4
        // rounds to 70000, fits a long, and is then refused for a Short tag.
        return rounded is >= long.MinValue and <= long.MaxValue
            ? FromInteger((long)rounded, tagType, out value, out refusal)
            : OutOfRange(rounded, "Int64", out value, out refusal);
    }

    // ---- Small pieces shared between them ----

    /// <summary>A word that means yes or no — <c>true</c>/<c>false</c>, <c>on</c>/<c>off</c>, or 1 and 0.</summary>
    private static bool TryReadBoolean(string text, out bool flag)
    {
        // Matching is case-insensitive, so "TRUE" and "On" are accepted. Trimming is left to the
        // caller.
        switch (text.ToLowerInvariant())
        {
            case "true" or "1" or "on":
                flag = true;
                return true;
            case "false" or "0" or "off":
                flag = false;
                return true;
            default:
                flag = false;
                return false;
        }
    }

    private static bool FromUnixMillis(long millis, out object? value, out string? refusal)
    {
        try
        {
            // UnixEpoch is UTC, and negative values give dates before 1970. AddMilliseconds throws
            // when the result would fall outside DateTime's years 1 to 9999, and the catch turns
            // that into a refusal.
            return Accept(DateTime.UnixEpoch.AddMilliseconds(millis), out value, out refusal);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Refuse(millis.ToString(CultureInfo.InvariantCulture) + " is outside the range of a date", out value, out refusal);
        }
    }

    /// <summary>
    /// The number is taken as a double so that both long values and rounded reals can be reported.
    /// A very large long may show fewer exact digits in the message.
    /// </summary>
    private static bool OutOfRange(double number, string type, out object? value, out string? refusal) =>
        Refuse(number.ToString(CultureInfo.InvariantCulture) + " is outside the range of an " + type + " tag", out value, out refusal);

    private static bool Accept(object accepted, out object value, out string? refusal)
    {
        // Accept fills the value and clears the refusal, and Refuse below does the reverse.
        // Callers can rely on exactly one of the pair matching the boolean returned.
        value = accepted;
        refusal = null;
        return true;
    }

    private static bool Refuse(string reason, out object? value, out string? refusal)
    {
        value = null;
        refusal = reason;
        return false;
    }

    /// <summary>
    /// Caps quoted input at 40 characters plus "..." in refusal messages, so a 50-character payload
    /// is quoted as 43 characters.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 40 ? text : text[..40] + "...";
}
