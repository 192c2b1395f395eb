/*
 * Holds a refusal of one Modbus server setting as a reason plus the ordered values its message
 * needs, and builds English text only when ToString runs. For captures the values from a params
 * array. ToString copies them into an object array, picks the template for the reason and fills
 * {0}, {1} and so on by position with string.Format under the invariant culture. Templates take
 * zero to four values, so the caller of For must pass at least as many values as its reason's
 * template names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// Why the Modbus server saves one setting, decided without drawing a word.
/// </summary>
/// <param name="Reason">The reason.</param>
/// <param name="Arguments">The values the message is filled with, in order.</param>
public sealed record ModbusServerRefusal(
    ModbusServerRefusalReason Reason,
    IReadOnlyList<object?> Arguments)
{
    /// <summary>A refusal over the given values, front to back.</summary>
    public static ModbusServerRefusal For(
        ModbusServerRefusalReason reason,
        params object?[] arguments) => new(reason, arguments);

    /// <inheritdoc />
    public override string ToString()
    {
        // string.Format takes an object array, while Arguments is a read-only list of nullable
        // objects, so the values are copied in order. A null entry prints as empty text.
        var values = Arguments.Select(argument => argument as object).ToArray();

        // Under the invariant culture a fractional value prints with a dot whatever the machine's
        // locale. Too few values for the template's placeholders make string.Format throw
        // FormatException, while extra values are ignored.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            Sentence(Reason), values);
    }

    /// <summary>
    /// For example, For(PortOutOfRange, 1, 65535) gives "Port must be between 1 and 65535." Overlap
    /// needs four values and PastAddressSpace three. An unlisted reason throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string Sentence(ModbusServerRefusalReason reason) => reason switch
    {
        ModbusServerRefusalReason.PortOutOfRange => "Port must be between {0} and {1}.",

        ModbusServerRefusalReason.PortIsWebServer =>
            "Port {0} is already the web server. Pick another port, or move the web server first.",

        ModbusServerRefusalReason.PortIsAgentAccess =>
            "Port {0} is already agent access. Pick another port, or move agent access first.",

        ModbusServerRefusalReason.PortIsOpcUaServer =>
            "Port {0} is already the OPC UA server. Pick another port, or move the server first.",

        ModbusServerRefusalReason.PortIsMqttBroker =>
            "Port {0} is already the MQTT broker. Pick another port, or move the MQTT broker first.",

        ModbusServerRefusalReason.PortInUse =>
            "Port {0} is in use on this machine. Close what is holding it, or pick another port.",

        ModbusServerRefusalReason.RegisterOutOfRange =>
            "The register number must be between {0} and {1}.",

        ModbusServerRefusalReason.TypeNotCarried => "A Modbus point carries {0}.",

        ModbusServerRefusalReason.BitClassNeedsBoolean =>
            "A coil or a discrete input carries a Boolean.",

        ModbusServerRefusalReason.LengthOutOfRange => "A text takes {0} to {1} registers.",

        ModbusServerRefusalReason.PastAddressSpace =>
            "Registers {0} to {1} run past register {2}.",

        ModbusServerRefusalReason.Overlap =>
            "Registers {0} to {1} overlap the row at {2} {3}.",

        ModbusServerRefusalReason.ClassReadOnly =>
            "An input register or a discrete input is read only for a client: "
            + "only a holding register or a coil takes writes.",

        ModbusServerRefusalReason.SourceRequiredForWrites =>
            "A row that takes writes needs the tag or the variable they go to.",

        ModbusServerRefusalReason.SourceNotWritable =>
            "The source cannot be written: pick a tag with write access or a memory "
            + "variable, or keep the row read only.",

        ModbusServerRefusalReason.SourceHoldsText =>
            "The source holds text or a date, which only a String row carries.",

        ModbusServerRefusalReason.AlarmReadOnly =>
            "A row that serves an alarm is read only: a client reads the alarm's state "
            + "and never writes it.",

        ModbusServerRefusalReason.RowGone =>
            "This row of the register map no longer exists. Reload and retry.",

        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
    };
}
