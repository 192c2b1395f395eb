using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Reads a value written as text into the native type a generic tag declares.
/// </summary>
/// <remarks>
/// Lives in the Domain project, so every driver whose payload is text can read a value with it
/// rather than rewrite it in each driver.
/// </remarks>
public static class GenericValueText
{
    /// <summary>The native types a generic tag device reads (OPC UA builtin types).</summary>
    public static IReadOnlySet<OpcUaDataType> SupportedTypes { get; } = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean,
        OpcUaDataType.Int32,
        OpcUaDataType.Int64,
        OpcUaDataType.Float,
        OpcUaDataType.Double,
        OpcUaDataType.String,
    };

    /// <summary>
    /// Reads <paramref name="text"/> as <paramref name="type"/>. A refusal carries the reason,
    /// so a range check can say 'is not a whole number' instead of claiming nothing was received.
    /// </summary>
    public static bool TryRead(string text, OpcUaDataType type, bool decimalComma, out object? value, out string reason)
    {
        value = null;
        reason = null!;
        if (type == OpcUaDataType.String)
        {
            value = text;
            return true;
        }
        // String is taken before compacting, so a string tag keeps its text exactly as typed,
        // spaces around it included.
        var compact = Compact(text);
        if (type == OpcUaDataType.Boolean)
        {
            // The comparison is case-insensitive, so "TRUE", "On" and "Yes" read as true; an empty
            // or blank text lands in the refusal.
            switch (compact.ToLowerInvariant())
            {
                case "true" or "on" or "yes" or "1":
                    value = true;
                    return true;
                case "false" or "off" or "no" or "0":
                    value = false;
                    return true;
                default:
                    reason = $"'{text}' is not a true or false value (1, true, on, yes or 0, false, off, no).";
                    return false;
            }
        }
        if (decimalComma)
        {
            // Decimal comma is read unambiguously: no point in the number. "1.5" set
            // with a decimal comma is rejected, not guessed to be 1,5.
            if (compact.Contains('.'))
            {
                reason = $"'{text}' has a point, and this tag reads the comma as the decimal point.";
                return false;
            }
            // After the point check a comma is the only decimal mark left, so turning it into a
            // point lets the invariant culture read it: "1,5" becomes 1.5.
            compact = compact.Replace(',', '.');
        }
        switch (type)
        {
            case OpcUaDataType.Float:
                if (float.TryParse(
                    compact,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var single))
                {
                    value = single;
                    return true;
                }
                break;
            case OpcUaDataType.Double:
                if (double.TryParse(
                    compact,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var number))
                {
                    value = number;
                    return true;
                }
                break;
            case OpcUaDataType.Int32 or OpcUaDataType.Int64:
                // Whole numbers are read through decimal, so "1e3" and "12.0" are accepted as 1000
                // and 12, while "12.5" is refused rather than truncated.
                if (!decimal.TryParse(
                    compact,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var whole) || whole != decimal.Truncate(whole))
                {
                    reason = $"'{text}' is not a whole number.";
                    return false;
                }
                if (type == OpcUaDataType.Int32)
                {
                    // The range check comes before the cast, so 2147483648 is refused for an Int32
                    // tag instead of overflowing.
                    if (whole < int.MinValue || whole > int.MaxValue)
                    {
                        reason = $"'{text}' does not fit an Int32 tag.";
                        return false;
                    }
                    value = (int)whole;
                    return true;
                }
                if (whole < long.MinValue || whole > long.MaxValue)
                {
                    reason = $"'{text}' does not fit an Int64 tag.";
                    return false;
                }
                value = (long)whole;
                return true;
            default:
                reason = $"A tag of type {type} is not read by the generic serial and TCP driver.";
                return false;
        }
        // Only the Float and Double cases reach this line, when their parse fails; a float text
        // beyond its range follows the runtime's parse rules rather than being refused here.
        reason = $"'{text}' is not a number.";
        return false;
    }

    /// <summary>
    /// Returns <paramref name="text"/> without the whitespace that may sit between a sign and
    /// the number. '- 1.5' reads as -1.5.
    /// </summary>
    private static string Compact(string text)
    {
        var trimmed = text.Trim();
        // A lone sign is left as it is, so "-" still goes to the parser and is refused there.
        if (trimmed.Length > 1 && trimmed[0] is '-' or '+')
        {
            // Only the gap after a leading sign is removed; a space inside the digits stays, so "1
            // 5" is still refused.
            return trimmed[0] + trimmed[1..].TrimStart();
        }
        return trimmed;
    }
}
