/*
 * Turns one raw source value into the attribute or style string for one SVG element, according to
 * the binding's kind. Project first checks that the source is mapped and good, and then Compute
 * picks a conversion by kind. Numeric kinds map the value linearly from the input range to the
 * output range and clamp it. Paint kinds either choose a threshold colour or pass through a colour
 * that passes the check, and boolean kinds emit keywords. Text formats either numbers or readout
 * text. A null result leaves the element with its base appearance.
 */
using System;
using System.Globalization;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Pure per-widget projection: scale ONE value through ONE binding into one element's attribute/style. No state, no IO.</summary>
public static class SymbolBindingProjector
{
    /// <returns>The projection; its value is null when the value is not usable for the binding (the element keeps its base appearance).</returns>
    public static AppliedSymbolBinding Project(SymbolBinding binding, object? raw, bool sourceGood,
        Func<double, string>? numberFormatter = null, bool sourceMapped = true,
        ILocalizationService? localization = null, string? pictureWords = null)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Compute runs only when the source is both mapped and good; otherwise the result is null
        // and raw is never inspected.
        var computed = sourceMapped && sourceGood ? Compute(binding, raw, numberFormatter, localization, pictureWords) : null;
        // The fourth argument is true only when the result is non-null as well, so a good, mapped
        // source with an unusable value still counts as not applied, while Mapped keeps the
        // mapping state separately.
        return new AppliedSymbolBinding(binding.ElementId, binding.Kind.ToString(), computed, sourceMapped && sourceGood && computed is not null) { Mapped = sourceMapped };
    }

    private static string? Compute(SymbolBinding binding, object? raw, Func<double, string>? numberFormatter, ILocalizationService? localization, string? pictureWords)
    {
        return binding.Kind switch
        {
            SymbolBindKind.Rotate => FiniteReal(raw) is { } degrees ? Format(Map(degrees, binding)) : null,
            SymbolBindKind.Opacity => FiniteReal(raw) is { } opacity ? Format(Map(opacity, binding)) : null,
            SymbolBindKind.Spin => FiniteReal(raw) is { } spin ? Format(Map(spin, binding)) : null,
            SymbolBindKind.Translate => FiniteReal(raw) is { } translate
                ? FormatPair(Map(translate, binding), MapSecondary(translate, binding, 0d)) : null,
            SymbolBindKind.Scale => FiniteReal(raw) is { } scale
                ? FormatPair(Map(scale, binding), MapSecondary(scale, binding, Map(scale, binding))) : null,
            SymbolBindKind.Fill or SymbolBindKind.Stroke => ThresholdPaint(binding, raw),
            SymbolBindKind.FillColor or SymbolBindKind.StrokeColor => DirectPaint(raw),
            SymbolBindKind.StrokeWidth => DirectStrokeWidth(raw),
            SymbolBindKind.Visible => ValueConversion.ToBool(raw) is { } visible ? (visible ? "visible" : "hidden") : null,
            SymbolBindKind.SpinEnabled => ValueConversion.ToBool(raw) is { } spinning ? (spinning ? "running" : "paused") : null,
            SymbolBindKind.Text => pictureWords ?? FormatText(raw, numberFormatter, localization),
            _ => null,
        };
    }

    private static string? DirectPaint(object? raw)
    {
        var text = ValueConversion.ToText(raw)?.Trim();
        return SvgSanitizer.IsSafeColor(text) ? text : null;
    }

    private static string? DirectStrokeWidth(object? raw)
        => FiniteReal(raw) is { } value && SymbolStrokeWidth.TryFormat(value, out var formatted) ? formatted : null;

    private static string? ThresholdPaint(SymbolBinding binding, object? raw)
    {
        // A real bool picks the colour directly, before any numeric conversion is tried.
        if (raw is bool exact) return exact ? binding.OnColor : binding.OffColor;
        if (ValueConversion.ToReal(raw) is { } value)
        {
            if (!double.IsFinite(value)) return null;
            // The switch point is the midpoint of InMin..InMax and is inclusive: with the defaults
            // 0..100, 50 gives OnColor and 49.9 gives OffColor.
            return value >= (binding.InMin + binding.InMax) / 2d ? binding.OnColor : binding.OffColor;
        }
        // Any other value falls back to boolean conversion, and the result is null if that
        // conversion also fails.
        return ValueConversion.ToBool(raw) is { } on ? (on ? binding.OnColor : binding.OffColor) : null;
    }

    private static double Map(double value, SymbolBinding binding)
        => MapRange(value, binding.InMin, binding.InMax, binding.OutMin, binding.OutMax);

    private static double MapSecondary(double value, SymbolBinding binding, double fallback)
        => binding.OutMinSecondary is { } outMin && binding.OutMaxSecondary is { } outMax
            ? MapRange(value, binding.InMin, binding.InMax, outMin, outMax)
            : fallback;

    private static double MapRange(double value, double inMin, double inMax, double outMin, double outMax)
    {
        // A zero-width input range would divide by zero, so OutMin is returned instead.
        if (Math.Abs(inMax - inMin) < double.Epsilon) return outMin;
        // Clamping pins out-of-range input to the ends. With 0..100 mapped to 0..360, raw 150
        // gives 360 and raw -20 gives 0.
        var normalized = Math.Clamp((value - inMin) / (inMax - inMin), 0d, 1d);
        return outMin + normalized * (outMax - outMin);
    }

    private static string? FormatText(object? raw, Func<double, string>? numberFormatter, ILocalizationService? localization)
    {
        // Only boxed numeric types take the number path. Non-finite numbers give null, and
        // invariant culture is used when no formatter is supplied.
        if (IsNumber(raw))
            return FiniteReal(raw) is not { } number ? null
                : numberFormatter is null ? number.ToString(CultureInfo.InvariantCulture) : numberFormatter(number);
        // Non-numeric values use the readout text, with an empty string when that returns null.
        return Shell.ValueReadout.Text(raw, localization) ?? string.Empty;
    }

    private static bool IsNumber(object? value)
        => value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

    /// <summary>
    /// Rejects NaN and infinities so they never reach the mapping or the output.
    /// </summary>
    private static double? FiniteReal(object? value)
        => ValueConversion.ToReal(value) is { } real && double.IsFinite(real) ? real : null;

    /// <summary>
    /// Keeps up to three decimals with invariant culture, so a dot separator is used; for example,
    /// 12.34567 becomes "12.346".
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string FormatPair(double first, double second) => Format(first) + " " + Format(second);
}
