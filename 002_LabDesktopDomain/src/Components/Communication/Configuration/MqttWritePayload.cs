using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The payload template a tag publishes its value through — the JSON object a writing
/// tag's message comes out of, with one place left open for the value.
/// </summary>
/// <remarks>
/// <para>
/// The placeholder is the text <c>{value}</c>. It must stand exactly once,
/// where a JSON value belongs — <c>{"temperature": {value}}</c> — so that the
/// template reads as JSON whether a number or a string is filled in; numbers
/// and booleans are filled in bare, other values as JSON strings.
/// </para>
/// <para>
/// A template that is empty or whitespace is no template at all, and a tag
/// writes the value's own text unchanged.
/// </para>
/// </remarks>
public static class MqttWritePayload
{
    /// <summary>The spelling the value is filled into.</summary>
    public const string Placeholder = "{value}";

    /// <summary>The fault a payload template carries, if any.</summary>
    public static MqttTagFault Check(string? template)
    {
        // No template is valid: Render then writes the value's text on its own.
        if (string.IsNullOrWhiteSpace(template))
        {
            return MqttTagFault.None;
        }

        var first = template.IndexOf(Placeholder, StringComparison.Ordinal);

        // A second placeholder, found by searching past the first, is as much a fault as none.
        if (first < 0 || template.IndexOf(Placeholder, first + Placeholder.Length, StringComparison.Ordinal) >= 0)
        {
            return MqttTagFault.PayloadTemplatePlaceholder;
        }

        // Filled with a neutral number and filled with a neutral string, the
        // template must read as JSON both times — the position holds a value,
        // never a member name or a fragment of one.
        return IsJson(template.Replace(Placeholder, "0", StringComparison.Ordinal)) &&
               IsJson(template.Replace(Placeholder, "\"x\"", StringComparison.Ordinal))
            ? MqttTagFault.None
            : MqttTagFault.PayloadTemplateNotJson;
    }

    /// <summary>
    /// The payload one write publishes — the template filled with the value's
    /// rendering, or the rendering itself without a template.
    /// </summary>
    /// <exception cref="ArgumentException">The template does not hold the placeholder exactly once as a JSON value — <see cref="Check"/> names the same condition as a validity rather than a throw.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
    public static string Render(string? template, object value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (string.IsNullOrWhiteSpace(template))
        {
            return AsText(value);
        }

        if (Check(template) != MqttTagFault.None)
        {
            throw new ArgumentException(
                $"The payload template is not JSON holding {Placeholder} once where a value goes.");
        }

        // Check has guaranteed exactly one placeholder, so Replace fills a single place.
        return template.Replace(Placeholder, AsJsonLiteral(value), StringComparison.Ordinal);
    }

    /// <summary>
    /// The value's text form — a culture-neutral round-trip spelling of
    /// each value type (see <see cref="AsJsonLiteral"/> for its JSON form).
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
    public static string AsText(object value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return value switch
        {
            bool boolean => boolean ? "true" : "false",
            string text => text,

            // Floating point is written in the round-trip format, so it is
            // reparsed to the same number.
            float single => single.ToString("R", CultureInfo.InvariantCulture),
            double real => real.ToString("R", CultureInfo.InvariantCulture),

            // Times travel as UTC in the round-trip format.
            DateTime date => date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),

            // Everything else formattable formats by its own type.
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),

            _ => value.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// The value in its place inside a template's JSON — numbers and booleans
    /// bare (what makes a distance publish as <c>21.5</c> and not
    /// <c>"21.5"</c>), dates and everything else as quoted JSON strings.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">A floating point value that is not finite.</exception>
    public static string AsJsonLiteral(object value)
    {
        ArgumentNullException.ThrowIfNull(value);

        switch (value)
        {
            case bool boolean:
                return boolean ? "true" : "false";
            // NaN and the infinities have no JSON number spelling; written bare they would break
            // the document.
            case float single when !float.IsFinite(single):
                throw NotFinite();
            case double real when !double.IsFinite(real):
                throw NotFinite();
            // Integral and decimal values render bare through AsText in invariant culture, which
            // gives a valid JSON number.
            case sbyte or byte or short or ushort or int or uint or long or ulong or decimal:
            case float or double:
                return AsText(value);
            default:
                // Serialising the text adds quotes and escapes, so a string holding a quote still
                // leaves valid JSON.
                return JsonSerializer.Serialize(AsText(value), LiteralOptions);
        }
    }

    private static ArgumentException NotFinite() => new(
        "A number that is not finite cannot be written as JSON.");

    private static bool IsJson(string text)
    {
        try
        {
            // Only parsing is wanted; the document is disposed at once to return its pooled
            // buffers.
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // Non-ASCII characters are written as themselves rather than escaped
    // (the relaxed encoder); the text means the same either way, so this
    // changes the document's spelling, not its content.
    private static readonly JsonSerializerOptions LiteralOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
