using System.Globalization;
using Admission;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// What each slot kind of a symbol takes: the value type a bound point or a fixed value must have,
/// how a typed fixed value is read and kept, and what it becomes when the artwork is driven.
/// </summary>
public static class SymbolSlotContract
{
    /// <summary>The value type a slot of <paramref name="kind"/> is driven by.</summary>
    public static ApplicationDataType ValueType(SymbolBindKind kind) => kind switch
    {
        SymbolBindKind.Visible or SymbolBindKind.SpinEnabled => ApplicationDataType.Bool,
        SymbolBindKind.Text => ApplicationDataType.String,
        SymbolBindKind.FillColor or SymbolBindKind.StrokeColor => ApplicationDataType.Color,
        _ => ApplicationDataType.Real,
    };

    /// <summary>
    /// The input band a numeric slot maps from, lower end first; nothing for a slot that takes no
    /// number.
    /// </summary>
    public static (double Low, double High)? Range(SymbolBinding slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        if (ValueType(slot.Kind) is not ApplicationDataType.Real
            || !double.IsFinite(slot.InMin) || !double.IsFinite(slot.InMax))
        {
            return null;
        }

        return (Math.Min(slot.InMin, slot.InMax), Math.Max(slot.InMin, slot.InMax));
    }

    /// <summary>
    /// Reads a fixed value typed for <paramref name="slot"/>. On success <paramref name="normalized"/>
    /// holds the form that is kept (a number invariantly, a flag as "true"/"false", a colour and
    /// text trimmed); otherwise <paramref name="reason"/> says why it is refused.
    /// </summary>
    public static bool TryReadConstant(SymbolBinding slot, string? text, IStringLocalizer? words,
        out string? normalized, out string? reason,
        DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
    {
        ArgumentNullException.ThrowIfNull(slot);
        normalized = null;
        var typed = text?.Trim() ?? string.Empty;
        switch (ValueType(slot.Kind))
        {
            case ApplicationDataType.Bool:
                if (ValueConversion.ToBool(typed) is { } flag)
                {
                    normalized = flag ? "true" : "false";
                    break;
                }

                reason = Say(words, "Slot_RefusedFlag", typed);
                return false;
            case ApplicationDataType.Real:
                if (StationDecimal.TryRead(typed, separator, out var number) && double.IsFinite(number))
                {
                    normalized = number.ToString("R", CultureInfo.InvariantCulture);
                    break;
                }

                reason = Say(words, "Slot_RefusedNumber", typed);
                return false;
            case ApplicationDataType.Color:
                if (SvgSanitizer.IsSafeColor(typed))
                {
                    normalized = typed;
                    break;
                }

                reason = Say(words, "Slot_RefusedColor", typed);
                return false;
            default:
                normalized = text ?? string.Empty;
                break;
        }

        reason = null;
        return true;
    }

    /// <summary>What a kept fixed value drives the artwork with: a flag, a number or the text itself.</summary>
    public static object? RuntimeValue(SymbolBinding slot, string raw)
    {
        ArgumentNullException.ThrowIfNull(slot);
        return ValueType(slot.Kind) switch
        {
            ApplicationDataType.Bool => ValueConversion.ToBool(raw),
            ApplicationDataType.Real => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : null,
            _ => raw,
        };
    }

    /// <summary>What the slot takes, in words: the value type, and the band of a numeric slot.</summary>
    public static string Describe(SymbolBinding slot, IStringLocalizer? words, IStringLocalizer? vocabulary,
        DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var type = ValueType(slot.Kind);
        var typeWord = vocabulary is null
            ? ValueCategoryNames.Recorded(type)
            : ValueCategoryNames.Lowercase(type, vocabulary);
        return Range(slot) is var (low, high)
            ? Say(words, "Slot_TakesBetween", typeWord, Write(low, separator), Write(high, separator))
            : Say(words, "Slot_Takes", typeWord);
    }

    private static string Write(double value, DecimalSeparatorStyle separator)
        => StationDecimal.Write(value, "0.###############", separator);

    /// <summary>Without a localizer the key itself becomes the text.</summary>
    private static string Say(IStringLocalizer? words, string key, params object[] arguments)
        => words?[key, arguments].Value ?? key;
}
