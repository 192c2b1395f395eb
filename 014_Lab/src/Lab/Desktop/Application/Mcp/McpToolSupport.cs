/*
 * Shapes the answers of the MCP tools. Error builds an anonymous object with an error and a hint
 * member, which tools return in place of throwing. JsonSafeValue swaps non-finite floats and
 * doubles for strings, and the two TryParse helpers turn optional text arguments into nullable
 * values. Both parsers treat null, empty or whitespace text as success with a null value. On
 * failure they hand back an Error object for the caller to return as is.
 */
namespace Lab.Desktop.Application.Mcp;

/// <summary>Small formatting and parsing helpers shared by the model-facing MCP tools.</summary>
internal static class McpToolSupport
{
    public static object Error(string error, string hint) => new { error, hint };

    /// <summary>Double.NaN / Infinity have no JSON representation, so they are carried as strings.</summary>
    public static object? JsonSafeValue(object? value) => value switch
    {
        float f when float.IsNaN(f) => "NaN",
        float f when float.IsPositiveInfinity(f) => "Infinity",
        float f when float.IsNegativeInfinity(f) => "-Infinity",
        double d when double.IsNaN(d) => "NaN",
        double d when double.IsPositiveInfinity(d) => "Infinity",
        double d when double.IsNegativeInfinity(d) => "-Infinity",
        _ => value,
    };

    /// <summary>An empty argument is "no filter", not an error; anything else must be a real member of the enum, compared case-insensitively.</summary>
    public static bool TryParseOptional<TEnum>(string? text, out TEnum? value, out object? error) where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            error = null;
            return true;
        }

        // Enum.TryParse also accepts numeric text such as "7", so the IsDefined check is what
        // rejects a number with no named member. Trim lets an argument like " Coil " still match.
        if (Enum.TryParse<TEnum>(text.Trim(), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
        {
            value = parsed;
            error = null;
            return true;
        }

        value = null;
        error = Error(
            $"'{text}' is not a valid {typeof(TEnum).Name}.",
            "Valid values: " + string.Join(", ", Enum.GetNames<TEnum>()) + ".");
        return false;
    }

    public static bool TryParseUtc(string? text, string parameter, out DateTimeOffset? value, out object? error)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            error = null;
            return true;
        }

        // AssumeUniversal reads a timestamp with no offset as UTC, and AdjustToUniversal moves one
        // that has an offset to offset zero. For example, 15:30 with +02:00 comes back as 13:30
        // with +00:00, so every value leaves this method in UTC.
        if (DateTimeOffset.TryParse(
            text.Trim(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            value = parsed;
            error = null;
            return true;
        }

        value = null;
        error = Error($"'{text}' is not a valid {parameter} timestamp.", "Use ISO 8601, for example 2026-07-10T15:30:00Z.");
        return false;
    }
}
