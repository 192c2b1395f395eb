using System;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// What a typed entry may be, derived from the address's current value type (C027). An integer node takes only
/// whole figures — refusing the decimal that would otherwise round silently inside the client library, where the
/// operator is never told.
/// </summary>
internal readonly partial record struct InputEntry(
    InputEntryKind Kind,
    double? Minimum,
    double? Maximum,
    int? Decimals)
{
    /// <summary>
    /// Builds the entry rules for a variable or tag; any other target is free text. Limits given as
    /// NaN or infinity count as unset, and stated decimals are clamped to 0 through 15.
    /// </summary>
    internal static InputEntry For(object target, double? statedMinimum, double? statedMaximum,
        int? statedDecimals)
    {
        var kind = target switch
        {
            VariableDefinition variable => KindOf(variable.OutputType),
            Tag tag => KindOf(EngineeringCategoryOf(tag)),
            _ => InputEntryKind.Text,
        };
        // Text and flags take no band and no precision, so any stated limits are dropped here
        // rather than checked later.
        if (kind is InputEntryKind.Text or InputEntryKind.Flag)
        {
            return new InputEntry(kind, null, null, null);
        }

        // An integer target always gets zero places, whatever was stated, so 2.5 is refused where
        // 2 is taken.
        return new InputEntry(kind, TagLimits.Floor(target, Edge(statedMinimum)),
            TagLimits.Ceiling(target, Edge(statedMaximum)),
            kind == InputEntryKind.WholeNumber ? 0 : Places(statedDecimals));
    }

    /// <summary>Whether either end of a band is set.</summary>
    internal bool HasBand => Minimum is not null || Maximum is not null;

    /// <summary>Whether a numeric limit governs this entry.</summary>
    internal bool IsNumber
        => Kind is InputEntryKind.WholeNumber or InputEntryKind.DecimalNumber;

    /// <summary>
    /// Parses what the operator typed and CHECKS it, saying why not. <paramref name="number"/> is what the
    /// station reads — never the written form — and is meaningful only where <paramref name="refusal"/> is empty.
    /// </summary>
    internal bool TryTake(string? typedText, IStringLocalizer text, DecimalSeparatorStyle separator,
        out double number, out string refusal)
    {
        // Set before any refusal so the out value is defined on every path; callers use it only
        // when the refusal is empty.
        number = 0;
        var entered = typedText?.Trim();

        if (string.IsNullOrEmpty(entered))
        {
            refusal = Say(text, "Entry_RefusedEmpty");
            return false;
        }
        // Infinity and NaN are refused as not a number, so the band check below only ever sees
        // finite values.
        if (!StationDecimal.TryRead(entered, separator, out var read) || !double.IsFinite(read))
        {
            refusal = Say(text, "Entry_RefusedNotANumber", entered);
            return false;
        }
        // A value carries too many places when rounding changes it: with two places, 1.234 rounds
        // to 1.23 and is refused, while 1.23 stays and passes.
        if (Decimals is { } places && Math.Round(read, places) != read)
        {
            refusal = places switch
            {
                0 => Say(text, "Entry_RefusedInteger", Write(read, separator)),
                1 => Say(text, "Entry_RefusedOnePlace", Write(read, separator)),
                _ => Say(text, "Entry_RefusedPlaces", places, Write(read, separator)),
            };
            return false;
        }
        // Bounds are inclusive, so a value equal to the minimum or maximum is accepted; an unset
        // side does not constrain.
        if (Minimum is { } floor && read < floor || Maximum is { } ceiling && read > ceiling)
        {
            refusal = Say(text, "Entry_RefusedBand", Band(text, separator), Write(read, separator));
            return false;
        }
        number = read;
        refusal = string.Empty;
        return true;
    }

    /// <summary>
    /// Names what the operator may type, so refusing is answering — and the band is named in the separator the
    /// ACCEPTING station reads, never in the configuring station's (C031).
    /// </summary>
    internal string Accepts(IStringLocalizer text, DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
        => Kind switch
        {
            InputEntryKind.Flag => Say(text, "Entry_AcceptsFlag"),
            InputEntryKind.WholeNumber => HasBand
                ? Say(text, "Entry_AcceptsIntegerInBand", Band(text, separator))
                : Say(text, "Entry_AcceptsInteger"),
            InputEntryKind.DecimalNumber => Number(text, separator),
            _ => Say(text, "Entry_AcceptsText"),
        };

    /// <summary>
    /// Cases are tested in order, so a band with a precision of one picks the one-place wording
    /// before the general places wording.
    /// </summary>
    private string Number(IStringLocalizer text, DecimalSeparatorStyle separator) => Decimals switch
    {
        _ when HasBand && Decimals is null => Say(text, "Entry_AcceptsNumberInBand", Band(text, separator)),
        _ when HasBand && Decimals == 1 => Say(text, "Entry_AcceptsNumberInBandToOnePlace", Band(text, separator)),
        _ when HasBand => Say(text, "Entry_AcceptsNumberInBandToPlaces", Band(text, separator), (int)Decimals!),
        _ when Decimals == 1 => Say(text, "Entry_AcceptsNumberToOnePlace"),
        _ when Decimals is not null => Say(text, "Entry_AcceptsNumberToPlaces", (int)Decimals),
        _ => Say(text, "Entry_AcceptsNumber"),
    };

    private string Band(IStringLocalizer text, DecimalSeparatorStyle separator)
        => TagLimits.Band(Minimum, Maximum, text, separator);

    /// <summary>
    /// Without a localizer, or with a null value, the key itself is shown in place of a message.
    /// </summary>
    private static string Say(IStringLocalizer text, string key, params object[] arguments)
        => text?[key, arguments].Value ?? key;

    /// <summary>
    /// Up to fifteen optional places, so the refused value is echoed without trailing zeros, as 2.5
    /// and not 2.500.
    /// </summary>
    private static string Write(double value, DecimalSeparatorStyle separator)
        => StationDecimal.Write(value, "0.###############", separator);

    private static InputEntryKind KindOf(ApplicationDataType category) => category switch
    {
        ApplicationDataType.Bool => InputEntryKind.Flag,
        ApplicationDataType.Integer => InputEntryKind.WholeNumber,
        ApplicationDataType.Real => InputEntryKind.DecimalNumber,
        _ => InputEntryKind.Text,
    };

    private static ApplicationDataType EngineeringCategoryOf(Tag tag)
        => CategoryOf(tag.EngineeringType);

    /// <summary>
    /// The four values an address's reading can take, through the compatibility table that decides compilation
    /// too — not through the client address space as it stands now, which the designer cannot reach.
    /// </summary>
    /// <remarks>
    /// The order is the values' own: an integer before a decimal, because every integer reads as one but only
    /// text reads as every number.
    /// </remarks>
    private static ApplicationDataType CategoryOf(OpcUaDataType type)
    {
        // Boolean is tested first and integer before decimal: every integer type also reads as a
        // decimal, so a reversed order would never return Integer.
        if (ApplicationDataTypeCompatibility.IsCompatible(ApplicationDataType.Bool, type))
        {
            return ApplicationDataType.Bool;
        }
        if (ApplicationDataTypeCompatibility.IsCompatible(ApplicationDataType.Integer, type))
        {
            return ApplicationDataType.Integer;
        }
        if (ApplicationDataTypeCompatibility.IsCompatible(ApplicationDataType.Real, type))
        {
            return ApplicationDataType.Real;
        }
        return ApplicationDataType.String;
    }

    /// <summary>A non-finite sense of a limit is no limit at all — there is nothing to check against it.</summary>
    private static double? Edge(double? value) => value is { } given && double.IsFinite(given) ? given : null;

    /// <summary>Digits after the decimal point, within the range a binding accepts and a spinner draws.</summary>
    private static int? Places(int? decimals) => decimals is { } given ? Math.Clamp(given, 0, 15) : null;
}

/// <summary>
/// The settings of an input component: the address it writes, the band and precision it accepts, and how it
/// sizes itself.
/// </summary>
public sealed record InputProperties
{
    public string Address { get; init; } = string.Empty;

    public double? Minimum { get; init; }

    public double? Maximum { get; init; }

    /// <summary>Digits after the decimal point to accept; unset leaves the number open-ended.</summary>
    public int? Decimals { get; init; }

    /// <summary>How it sizes itself inside its slot, and the point size it asks for.</summary>
    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>
    /// Twelve points unless the settings give another size.
    /// </summary>
    public int FontSizePoints { get; init; } = 12;
}
