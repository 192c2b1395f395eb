using System;
using System.Text.Json;

namespace App.Mqtt;

/// <summary>The set of helpers that work on an MQTT topic or a payload on its way into or out of the broker.</summary>
internal static class PayloadReader
{
    /// <summary>The JSON key an object payload carries the value under.</summary>
    public const string ValueMemberName = "value";

    /// <summary>
    /// Reads the one value a payload carries. A payload that parses as a JSON object yields the value its
    /// <code>value</code> member holds. Otherwise the JSON value itself is taken: a whole number becomes a
    /// <see cref="long"/>, any other finite number a <see cref="double"/>, true or false a boolean, and a JSON string its
    /// text. A payload that is not valid JSON is taken as plain text.
    /// </summary>
    /// <param name="payload">The published payload, still in its wire form.</param>
    /// <param name="value">Receives the typed value on success; <see langword="null"/> on failure.</param>
    /// <param name="failure">Receives the reason on failure; <see langword="null"/> on success.</param>
    /// <returns><see langword="true"/> when the payload carries one value <paramref name="value"/> holds.</returns>
    public static bool TryParsePayload(ReadOnlyMemory<byte> payload, out object value, out string failure)
    {
        // Trimming first means a payload of only whitespace counts as empty, and padded JSON such
        // as " 42 " still parses.
        var text = System.Text.Encoding.UTF8.GetString(payload.Span).Trim();
        return text.Length == 0
            ? Fail("the message is empty", out value, out failure)
            : ParseText(text, out value, out failure);
    }

    /// <summary>Reads the shape a payload carries off its JSON form. A malformed payload falls back to the text.</summary>
    private static bool ParseText(string text, out object value, out string failure)
    {
        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(text, DocumentOptions);
        }
        catch (JsonException)
        {
            // Text that is not valid JSON, such as an unquoted word, is accepted as its own string
            // value, so this path never fails.
            value = text;
            failure = null;
            return true;
        }

        // The document is only disposed once parsing has succeeded; the catch path holds none.
        using var document = parsed;

        // An object carries its value under the convention, and that member is what has to hold a value.
        var element = document.RootElement;

        if (element.ValueKind == JsonValueKind.Object)
        {
            if (!element.TryGetProperty(ValueMemberName, out var member))
            {
                return Fail("the JSON object carries no \"value\" member", out value, out failure);
            }

            // Only one level is unwrapped: {"value":{"value":1}} fails as an object, it does not
            // yield 1.
            element = member;
        }

        // A number such as 3.0 or 1e2 has no Int64 form, so it arrives as a double, not a long.
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt64(out var whole)
                ? Succeed(whole, out value, out failure)
                : element.TryGetDouble(out var real) && double.IsFinite(real)
                    ? Succeed(real, out value, out failure)
                    : Fail(element.GetRawText() + " is outside the range a number holds", out value, out failure),

            JsonValueKind.True or JsonValueKind.False => Succeed(
                                                               element.ValueKind == JsonValueKind.True, out value, out failure),
            JsonValueKind.String => Succeed(element.GetString() ?? string.Empty, out value, out failure),

            // The null value and a composite one carry no single value the engine could hold.
            JsonValueKind.Null => Fail("null carries no value", out value, out failure),
            _ => Fail("a JSON " + element.ValueKind.ToString().ToLowerInvariant() + " is not one value", out value, out failure)
        };
    }

    /// <summary>Gives the outcome a success carries.</summary>
    private static bool Succeed(object result, out object value, out string failure)
    {
        value = result;
        failure = null;
        return true;
    }

    /// <summary>Gives the outcome a failure carries.</summary>
    private static bool Fail(string reason, out object value, out string failure)
    {
        value = null;
        failure = reason;
        return false;
    }

    /// <summary>
    /// Caps nesting at 8 levels; a deeper payload throws JsonException in Parse and so is taken as
    /// plain text rather than failing.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 8 };
}
