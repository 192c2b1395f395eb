using System.Collections.Generic;
using System.Globalization;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One value Matter gives a name, how it is typed, and how a value is put into it.
///
/// A value a tag may change carries the command or attribute write that changes it. A value
/// the device reports on its own, because it is a measurement or a sensed state, is offered
/// for reading and for nothing else.
/// </summary>
internal sealed class MatterValueRow
{
    /// <summary>
    /// How close a value has to be to a whole number to be that number, allowing for the
    /// floating point the same value reads back with on a platform that keeps integers in
    /// floating point.
    /// </summary>
    private const double WholeTolerance = 1e-9;

    /// <summary>
    /// Private, so the factories below are the only way in. Each factory keeps Change, Layout and
    /// the command fields consistent with one another.
    /// </summary>
    private MatterValueRow(
        uint cluster,
        uint attribute,
        string name,
        string nameKey,
        MatterValueType type,
        long minimum,
        long maximum,
        MatterValueChange change,
        ushort command,
        string? commandName,
        ushort commandWhenFalse,
        string? commandWhenFalseName,
        MatterCommandLayout layout,
        uint requiredFeatures,
        double? scale,
        string? unit)
    {
        Cluster = cluster;
        Attribute = attribute;
        Name = name;
        NameKey = nameKey;
        Type = type;
        Minimum = minimum;
        Maximum = maximum;
        Change = change;
        Command = command;
        CommandName = commandName;
        CommandWhenFalse = commandWhenFalse;
        CommandWhenFalseName = commandWhenFalseName;
        Layout = layout;
        RequiredFeatures = requiredFeatures;
        Scale = scale;
        Unit = unit;
    }

    /// <summary>
    /// A value a device reports and no write changes: a measurement or a state, offered for
    /// reading and refused for both functions.
    /// </summary>
    internal static MatterValueRow ReadOnly(
        uint cluster,
        uint attribute,
        string name,
        string nameKey,
        MatterValueType type,
        long minimum,
        long maximum,
        double? scale = null,
        string? unit = null)
    {
        // Command 0 here means no command. Change being ReadOnly is what stops a write, because 0
        // is also a real command number: Off.
        return new MatterValueRow(
            cluster,
            attribute,
            name,
            nameKey,
            type,
            minimum,
            maximum,
            MatterValueChange.ReadOnly,
            command: 0,
            commandName: null,
            commandWhenFalse: 0,
            commandWhenFalseName: null,
            layout: MatterCommandLayout.ValueOnly,
            requiredFeatures: 0,
            scale,
            unit);
    }

    /// <summary>
    /// A value a cluster command sets, and that function substitutes the value into: its
    /// minimum and maximum are the ones that command accepts.
    /// </summary>
    internal static MatterValueRow ByCommand(
        uint cluster,
        uint attribute,
        string name,
        string nameKey,
        MatterValueType type,
        long minimum,
        long maximum,
        ushort command,
        string commandName,
        MatterCommandLayout layout,
        uint requiredFeatures = 0)
    {
        return new MatterValueRow(
            cluster,
            attribute,
            name,
            nameKey,
            type,
            minimum,
            maximum,
            MatterValueChange.Command,
            command,
            commandName,
            commandWhenFalse: 0,
            commandWhenFalseName: null,
            layout,
            requiredFeatures,
            scale: null,
            unit: null);
    }

    /// <summary>
    /// A Boolean value an on-off command pair sets: the tag's true is the one command, and its
    /// false the other. The attribute is only there to be read back, because On and Off are
    /// commands and a Boolean attribute is for reporting rather than for setting.
    /// </summary>
    internal static MatterValueRow ByOnOffCommands(
        uint cluster,
        uint attribute,
        string name,
        string nameKey,
        ushort onCommand,
        string onCommandName,
        ushort offCommand,
        string offCommandName)
    {
        // The range 0 to 1 is never checked on this path. A Boolean returns in TryPrepareWrite
        // before the range check.
        return new MatterValueRow(
            cluster,
            attribute,
            name,
            nameKey,
            MatterValueType.Boolean,
            0,
            1,
            MatterValueChange.Command,
            onCommand,
            onCommandName,
            offCommand,
            offCommandName,
            MatterCommandLayout.OnOrOff,
            requiredFeatures: 0,
            scale: null,
            unit: null);
    }

    /// <summary>
    /// A value <see cref="MatterValueWrite.WriteAttribute"/> writes directly, such as a thermostat setpoint.
    /// </summary>
    internal static MatterValueRow ByAttributeWrite(
        uint cluster,
        uint attribute,
        string name,
        string nameKey,
        MatterValueType type,
        long minimum,
        long maximum,
        double? scale = null,
        string? unit = null)
    {
        return new MatterValueRow(
            cluster,
            attribute,
            name,
            nameKey,
            type,
            minimum,
            maximum,
            MatterValueChange.WritableAttribute,
            command: 0,
            commandName: null,
            commandWhenFalse: 0,
            commandWhenFalseName: null,
            layout: MatterCommandLayout.ValueOnly,
            requiredFeatures: 0,
            scale,
            unit);
    }

    /// <summary>
    /// The cluster that holds it.
    /// </summary>
    internal uint Cluster { get; }

    /// <summary>
    /// The identifier inside the cluster, which is how a tag names it and how it is found.
    /// </summary>
    internal uint Attribute { get; }

    /// <summary>
    /// The name Matter gives it, which a tag is built from.
    /// </summary>
    internal string Name { get; }

    /// <summary>
    /// The key the application's translation file carries it under.
    /// </summary>
    internal string NameKey { get; }

    /// <summary>
    /// How the value is typed, so writing one checks that it is what the device takes.
    /// </summary>
    internal MatterValueType Type { get; }

    /// <summary>
    /// The smallest value Matter defines for it.
    /// </summary>
    internal long Minimum { get; }

    /// <summary>
    /// The largest value Matter defines for it.
    /// </summary>
    internal long Maximum { get; }

    /// <summary>
    /// How a value is put into it.
    /// </summary>
    internal MatterValueChange Change { get; }

    /// <summary>
    /// The command that sets it, for the commands that substitute a value into one command.
    /// </summary>
    internal ushort Command { get; }

    /// <summary>
    /// The command that sets it to false, for the pairs of On and Off commands.
    /// </summary>
    internal ushort CommandWhenFalse { get; }

    /// <summary>
    /// The name Matter gives <see cref="Command"/>, which the write is described by.
    /// </summary>
    private string? CommandName { get; }

    /// <summary>
    /// The name Matter gives <see cref="CommandWhenFalse"/>.
    /// </summary>
    private string? CommandWhenFalseName { get; }

    /// <summary>
    /// What writing the value takes beyond the value itself.
    /// </summary>
    internal MatterCommandLayout Layout { get; }

    /// <summary>
    /// The cluster feature bits a device must advertise for <see cref="Command"/> to be there
    /// to send, and zero for a command every device of the cluster takes.
    /// </summary>
    internal uint RequiredFeatures { get; }

    /// <summary>
    /// What a raw value is multiplied by for it to be in the unit it is tagged in, for the
    /// values Matter reports as a whole number of a fixed denominator, and null for a value
    /// that needs no scaling.
    /// </summary>
    internal double? Scale { get; }

    /// <summary>
    /// The unit of the value once scaled, when it has one.
    /// </summary>
    internal string? Unit { get; }

    /// <summary>
    /// A readable name for the value: the cluster's name, or its identifier when the cluster
    /// has no known name, followed by the attribute's name.
    /// </summary>
    internal string Label
    {
        get
        {
            // A cluster without a known name is shown in hex. Cluster 0x1234 with Name "X" gives
            // "Cluster 0x1234 X".
            string cluster = Matter.Core.MatterV13Clusters.IdToName.TryGetValue(Cluster, out string? name)
                ? name
                : string.Create(CultureInfo.InvariantCulture, $"Cluster 0x{Cluster:X4}");

            return cluster + ' ' + Name;
        }
    }

    /// <summary>
    /// Whether the cluster feature bits that address it are what the device advertises.
    /// </summary>
    internal bool AppliesTo(uint featureMap)
    {
        // Every required bit must be set, and extra bits are ignored. A featureMap of 0x11 meets a
        // requirement of 0x10, but 0x01 does not. A requirement of 0 is met by any map.
        return (featureMap & RequiredFeatures) == RequiredFeatures;
    }

    /// <summary>
    /// Whether the function is one this row can be changed by, given the cluster's command list
    /// and whether the cluster's attribute list carries the attribute.
    /// </summary>
    internal bool IsChangeableOn(IReadOnlyCollection<uint> acceptedCommands, bool attributeListed)
    {
        ArgumentNullException.ThrowIfNull(acceptedCommands);

        // Whether the device accepts the command this row sends, so a value is not offered for
        // a command the device would answer with UnsupportedCommand.
        bool commandAccepted = Change == MatterValueChange.Command
            ? Layout == MatterCommandLayout.OnOrOff
                ? acceptedCommands.Contains(Command) && acceptedCommands.Contains(CommandWhenFalse)
                : acceptedCommands.Contains(Command)
            : false;

        // A read-only row is never changeable, whatever the device lists.
        return Change switch
        {
            MatterValueChange.Command => commandAccepted,
            MatterValueChange.WritableAttribute => attributeListed,
            _ => false,
        };
    }

    /// <summary>
    /// The write a tag's value becomes, or why it cannot become one.
    /// This path has no WriteRefusal to give the caller, so the reason arrives as text.
    /// </summary>
    internal bool TryPrepareWrite(ushort endpoint, object value, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MatterValueWrite? write, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? refusal)
    {
        // The coded reason is discarded, but the text refusal is still set on every failure.
        return TryPrepareWrite(endpoint, value, out write, out refusal, out _);
    }

    /// <summary>
    /// The write a tag's value becomes, or why it cannot become one, with the refusal spoken as a
    /// coded reason the caller renders for the operator.
    /// </summary>
    internal bool TryPrepareWrite(
        ushort endpoint,
        object value,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MatterValueWrite? write,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? refusal,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal? coded)
    {
        // A null value throws rather than becoming a refusal.
        ArgumentNullException.ThrowIfNull(value);

        // Both are cleared up front, so every refusal path leaves write null.
        write = null;
        coded = null;

        // This is checked first, so a read-only row is refused as a read-only point even when the value
        // is also of the wrong type.
        if (Change == MatterValueChange.ReadOnly)
        {
            refusal = Label + " is a value the device reports, and nothing from outside sets it, so the tag is read-only.";
            coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ReadOnlyPoint);
            return false;
        }

        // Handled before the whole-number read so that text such as "true" is accepted. A Boolean
        // row never reaches the range check.
        if (Type == MatterValueType.Boolean)
        {
            if (!TryReadBoolean(value, out bool on))
            {
                refusal = Label + " takes true or false, and " + Show(value) + " is neither.";
                coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                    Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueNotAccepted);
                return false;
            }

            // A command row sends Command for true and CommandWhenFalse for false, with no fields.
            // A Boolean attribute row writes the bool itself.
            write = Change == MatterValueChange.Command
                ? MatterValueWrite.Invoke(endpoint, Cluster, on ? Command : CommandWhenFalse, null, CommandDescription(on ? CommandName : CommandWhenFalseName, on ? Command : CommandWhenFalse, endpoint))
                : MatterValueWrite.WriteAttribute(endpoint, Cluster, Attribute, on, WriteDescription(endpoint));

            refusal = null;
            return true;
        }

        if (!TryReadWhole(value, out long whole))
        {
            refusal = Label + " takes a whole number, and " + Show(value) + " is not one.";
            coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueNotAccepted);
            return false;
        }

        // No scaling is applied before this check, so the whole number is compared in the row's
        // raw units. For a thermostat setpoint that is -27315 to 32767, and 40000 is refused.
        if (whole < Minimum || whole > Maximum)
        {
            refusal = string.Create(
                CultureInfo.InvariantCulture,
                $"{Show(value)} is outside the range Matter defines for {Label}: {Minimum} to {Maximum}.");

            coded = Lab.Desktop.Domain.Components.Communication.Definitions.WriteRefusal.For(
                Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ValueOutOfRange,
                Minimum,
                Maximum);

            return false;
        }

        // These casts do not check for overflow, so the range check above is what keeps them
        // exact. Without it, 300 would become the byte 44. Signed16 takes the default arm.
        object typed = Type switch
        {
            MatterValueType.Unsigned8 => (byte)whole,
            MatterValueType.Unsigned16 => (ushort)whole,
            _ => (short)whole,
        };

        // The typed value goes first among the command fields. An attribute write carries it
        // alone.
        write = Change == MatterValueChange.Command
            ? MatterValueWrite.Invoke(endpoint, Cluster, Command, Fields(typed), CommandDescription(CommandName, Command, endpoint))
            : MatterValueWrite.WriteAttribute(endpoint, Cluster, Attribute, typed, WriteDescription(endpoint));

        refusal = null;
        return true;
    }

    /// <summary>
    /// The command fields a command takes beyond the value, in the order the cluster takes
    /// them: a transition time and its two modes after a level or a saturation, additionally a
    /// direction after a hue, and nothing after a position.
    /// </summary>
    private object[] Fields(object value)
    {
        // The device reads the fields by position, so their order matters, and every extra field
        // is zero. A level of 128 sends [128, 0, 0, 0]. A hue sends [hue, 0, 0, 0, 0], with the
        // direction byte second.
        return Layout switch
        {
            MatterCommandLayout.ValueWithTransition => [value, (ushort)0, (byte)0, (byte)0],
            MatterCommandLayout.HueWithTransition => [value, (byte)0, (ushort)0, (byte)0, (byte)0],
            MatterCommandLayout.ValueOnly => [value],
            _ => null,
        };
    }

    private string CommandDescription(string? name, ushort command, ushort endpoint)
    {
        // X2 pads to two hex digits, so command 4 shows as 0x04 and command 10 as 0x0A.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"The Matter command {name} (0x{command:X2}) that changes {Label} on output {endpoint}");
    }

    private string WriteDescription(ushort endpoint)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"The Matter write of {Label} on output {endpoint}");
    }

    /// <summary>
    /// Reads a Boolean from the values a tag's writer produces: the bool itself, its text, or
    /// the whole numbers 0 and 1.
    /// </summary>
    private static bool TryReadBoolean(object value, out bool on)
    {
        if (value is bool typed)
        {
            on = typed;
            return true;
        }

        // bool.TryParse ignores case, so "TRUE" and "false" pass, while "yes" and "on" do not.
        if (value is string text && bool.TryParse(text.Trim(), out bool parsed))
        {
            on = parsed;
            return true;
        }

        // Only 0 and 1 count, so 2 and 1.5 are refused. The text "1" fails bool.TryParse and lands
        // here as 1.
        if (TryReadWhole(value, out long whole) && whole is 0 or 1)
        {
            on = whole == 1;
            return true;
        }

        on = false;
        return false;
    }

    /// <summary>
    /// Reads a whole number from what arrives, because a tag's value is text or one of
    /// several numeric types and the range has to be checked on a number, and refuses the
    /// ones that carry a fraction rather than rounding them.
    /// </summary>
    private static bool TryReadWhole(object value, out long number)
    {
        // Every integral type up to long converts exactly.
        switch (value)
        {
            case sbyte:
            case byte:
            case short:
            case ushort:
            case int:
            case uint:
            case long:
                number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                return true;

            // A ulong past long.MaxValue is pinned to long.MaxValue rather than wrapping to a
            // negative number, so the range check refuses it.
            case ulong unsigned:
                number = unsigned > (ulong)long.MaxValue ? long.MaxValue : (long)unsigned;
                return true;

            case float:
            case double:
            case decimal:
                double asDouble = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // NaN and the infinities are not whole numbers and are refused.
                if (!double.IsFinite(asDouble))
                {
                    number = 0;
                    return false;
                }

                // Math.Round sends halves to the even neighbour, but a half such as 2.5 is refused
                // by the tolerance test below anyway.
                double rounded = Math.Round(asDouble);
                // The tolerance grows with size: above 1, the allowed gap is 1e-9 times the value.
                // 3.0000000001 passes as 3, and 2.5 is refused.
                if (Math.Abs(asDouble - rounded) > WholeTolerance * Math.Max(1, Math.Abs(asDouble)))
                {
                    number = 0;
                    return false;
                }

                asDouble = rounded;
                // Clamped because casting an out-of-range double to long gives an unspecified
                // result. The clamped value is then refused by the range check.
                number = asDouble >= long.MaxValue
                    ? long.MaxValue
                    : asDouble <= long.MinValue
                        ? long.MinValue
                        : (long)asDouble;
                return true;

            // NumberStyles.Integer allows a sign and surrounding spaces but no decimal point. The
            // text "2.0" is refused even though the double 2.0 is accepted.
            case string text:
                return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);

            default:
                number = 0;
                return false;
        }
    }

    private static string Show(object value)
    {
        // Invariant culture, so 2.5 shows as "2.5" on every machine.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
