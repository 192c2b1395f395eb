using System;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The limits a tag carries of its own — its minimum and maximum, where its limits are enabled —
/// joined with the edges a component states, so a command never sends what the tag refuses.
/// </summary>
internal static class TagLimits
{
    /// <summary>The tag's own lower limit, or nothing for a target without enabled limits.</summary>
    internal static double? Minimum(object? target)
        => target is Tag { LimitsEnabled: true } tag && double.IsFinite(tag.MinValue) ? tag.MinValue : null;

    /// <summary>The tag's own upper limit, or nothing for a target without enabled limits.</summary>
    internal static double? Maximum(object? target)
        => target is Tag { LimitsEnabled: true } tag && double.IsFinite(tag.MaxValue) ? tag.MaxValue : null;

    /// <summary>The tighter of the stated lower edge and the tag's own minimum; nothing where neither is set.</summary>
    internal static double? Floor(object? target, double? stated)
        => Tighter(Edge(stated), Minimum(target), Math.Max);

    /// <summary>The tighter of the stated upper edge and the tag's own maximum; nothing where neither is set.</summary>
    internal static double? Ceiling(object? target, double? stated)
        => Tighter(Edge(stated), Maximum(target), Math.Min);

    /// <summary>
    /// Names the band in the station's separator: both ends, one end, or no limit at all.
    /// </summary>
    internal static string Band(double? minimum, double? maximum, IStringLocalizer? text,
        DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
        => (minimum, maximum) switch
        {
            ({ } low, { } high) => Say(text, "Limits_Between", Write(low, separator), Write(high, separator)),
            ({ } low, null) => Say(text, "Limits_AtLeast", Write(low, separator)),
            (null, { } high) => Say(text, "Limits_AtMost", Write(high, separator)),
            _ => Say(text, "Limits_None"),
        };

    /// <summary>Why <paramref name="value"/> is refused by the tag's own limits, else nothing.</summary>
    internal static string? Refusal(Tag tag, double value, IStringLocalizer? text,
        DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
    {
        ArgumentNullException.ThrowIfNull(tag);
        var minimum = Minimum(tag);
        var maximum = Maximum(tag);
        // The limits are inclusive: a value on either end is written.
        if (minimum is { } low && value < low || maximum is { } high && value > high)
        {
            return Say(text, "Command_RefusedLimits", Band(minimum, maximum, text, separator), Write(value, separator));
        }

        return null;
    }

    private static double? Tighter(double? stated, double? own, Func<double, double, double> pick)
        => (stated, own) switch
        {
            ({ } a, { } b) => pick(a, b),
            ({ } a, null) => a,
            (null, { } b) => b,
            _ => null,
        };

    /// <summary>A non-finite edge is no edge at all.</summary>
    private static double? Edge(double? value) => value is { } given && double.IsFinite(given) ? given : null;

    private static string Write(double value, DecimalSeparatorStyle separator)
        => StationDecimal.Write(value, "0.###############", separator);

    /// <summary>
    /// Without a localizer the key itself becomes the text.
    /// </summary>
    private static string Say(IStringLocalizer? text, string key, params object[] arguments)
        => text?[key, arguments].Value ?? key;
}
