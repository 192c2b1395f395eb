/*
 * Turns an operator's numeric entry into a write on a logic variable or a communication tag
 * through ILogicRuntime. It returns null on success or a localized message explaining why nothing
 * was written. Variables are checked against their output type and integer rules before
 * WriteMemoryAsync. Tags are checked against integer rules and their limits, then converted by
 * EngineeringOf into the value their OPC UA type takes before WriteTagAsync. Any other target gets
 * the not-writable message, and both writes name "Operator" as the writer.
 */
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;
using LabComm = Lab.Desktop.Domain.Components.Communication;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
internal static class PointCommand
{
    internal static async Task<string?> WriteAsync(ILogicRuntime runtime, object? target, double value, IStringLocalizer text, IStringLocalizer? vocabulary = null, DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        if (target is VariableDefinition variable)
        {
            // A null coercion means the value can't take the variable's output type; the type is
            // named in lowercase from the vocabulary when one is given, otherwise by its recorded
            // name.
            if (variable.CoerceToOutputType(value) is null)
            {
                return Say(text, "Command_PointHolds", vocabulary is not null ? ValueCategoryNames.Lowercase(variable.OutputType, vocabulary) : ValueCategoryNames.Recorded(variable.OutputType), Write(value, separator));
            }

            var refusal = IntegerPoint.Refusal(variable, value, text, separator);
            if (refusal is not null)
            {
                return refusal;
            }

            var written = await runtime.WriteMemoryAsync(variable, value, "Operator");
            return Refusal(written, text);
        }

        if (target is LabComm.Entities.Tag tag)
        {
            var refusal = IntegerPoint.Refusal(tag, value, text, separator);
            if (refusal is not null)
            {
                return refusal;
            }

            // Limits are checked only after the integer rule, so a value failing both reports the
            // integer refusal.
            var limited = TagLimits.Refusal(tag, value, text, separator);
            if (limited is not null)
            {
                return limited;
            }

            // Conversion runs after both checks; a null result means the tag's OPC UA type would
            // not take the value.
            var engineering = EngineeringOf(tag, value);
            if (engineering is null)
            {
                return Say(text, "Command_NotThatType", Write(value, separator), tag.OpcUaType);
            }

            return Refusal(await runtime.WriteTagAsync(tag, engineering, "Operator"), text);
        }

        return Say(text, "Command_PointNotWritable");
    }

    internal static object? EngineeringOf(LabComm.Entities.Tag tag, object? value)
    {
        ArgumentNullException.ThrowIfNull(tag);
        if (value is null)
        {
            return null;
        }

        // Non-numeric OPC UA types are converted entirely by CoerceToOpcUaType.
        if (!LabComm.Configuration.OpcUaClrType.IsNumeric(tag.OpcUaType))
        {
            return LabComm.Primitives.ValueConversion.CoerceToOpcUaType(value, tag.OpcUaType);
        }

        // For integer types, a whole number becomes long when it fits, otherwise ulong when it is
        // non-negative and within ulong.MaxValue; anything else is returned as given.
        if (LabComm.Configuration.OpcUaClrType.IsInteger(tag.OpcUaType) && LabComm.Primitives.ValueConversion.TryGetWholeNumber(value, out var whole))
        {
            if (whole >= long.MinValue && whole <= long.MaxValue)
            {
                return (long)whole;
            }

            return whole >= 0 && whole <= ulong.MaxValue
                ? (ulong)whole
                : value;
        }

        // Other numeric types, and integer types whose value is not a whole number, are converted
        // by ToReal.
        return LabComm.Primitives.ValueConversion.ToReal(value);
    }

    /// <summary>
    /// A write that started triggered logic counts as success even if it did not report Written.
    /// </summary>
    private static string? Refusal(LogicWriteOutcome outcome, IStringLocalizer text) =>
        outcome.Written || outcome.Status == LogicWriteStatus.TriggeredLogicStarted ? null : RefusalText(outcome, text);

    /// <summary>
    /// Only device refusal and no response have their own messages; every other status uses the
    /// outcome's own reason, falling back to the not-writable text.
    /// </summary>
    internal static string? RefusalText(LogicWriteOutcome outcome, IStringLocalizer text) => outcome.Status switch
    {
        LogicWriteStatus.DeviceRefused => Say(text, "Command_DeviceRefused"),
        LogicWriteStatus.NoResponse => Say(text, "Command_DeviceNoAnswer"),
        _ => outcome.Reason ?? Say(text, "Command_PointNotWritable"),
    };

    /// <summary>
    /// The key itself is returned when the localizer is null or gives a null value, so a message is
    /// always produced.
    /// </summary>
    private static string Say(IStringLocalizer text, string key, params object?[] arguments) => text?[key, arguments].Value ?? key;

    /// <summary>
    /// The pattern keeps at least one integer digit and up to fifteen optional decimals, dropping
    /// trailing zeros.
    /// </summary>
    internal static string Write(double value, DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point) =>
        StationDecimal.Write(value, "0.###############", separator);

    /// <summary>
    /// Rounds finite values to 12 decimals with halves away from zero, so 0.30000000000000004
    /// becomes 0.3; NaN and infinities pass unchanged.
    /// </summary>
    internal static double Tidy(double value) => double.IsFinite(value) ? Math.Round(value, 12, MidpointRounding.AwayFromZero) : value;
}
