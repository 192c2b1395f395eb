using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The invariant-culture text round-trip of one retained value (round-trip "R"
/// for doubles, "o" for date-times).
/// </summary>
public static class RetainedValueCodec
{
    /// <summary>The persisted text for one value; null for a null value.</summary>
    public static string? Serialize(object? value, ApplicationDataType type) =>
        value is null
            ? null
            : type switch
            {
                ApplicationDataType.Bool => ValueConversion.ToBool(value) is { } boolean
                    ? boolean ? "true" : "false"
                    : null,
                ApplicationDataType.Integer =>
                    ValueConversion.ToInteger(value)?.ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                ApplicationDataType.Real => ValueConversion.ToReal(value)?.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture),
                ApplicationDataType.DateTime =>
                    ValueConversion.ToDateTime(value)?.ToString(
                        "o", System.Globalization.CultureInfo.InvariantCulture),
                _ => ValueConversion.ToText(value),
            };

    /// <summary>The value the text round-trips to; null when the text will not parse.</summary>
    public static object? Parse(string? text, ApplicationDataType type) =>
        text is null
            ? null
            : type switch
            {
                ApplicationDataType.Bool => ValueConversion.ToBool(text),
                ApplicationDataType.Integer => ValueConversion.ToInteger(text),
                ApplicationDataType.Real => ValueConversion.ToReal(text),
                ApplicationDataType.DateTime => ValueConversion.ToDateTime(text),
                _ => text,
            };
}
