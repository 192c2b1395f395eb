namespace Lab.Desktop.Domain.Components.Communication.Configuration;

using System;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// A SCPI tag's write command: the instrument program message sent to write the tag, with
/// an optional <c>{value}</c> or <c>{value:FORMAT}</c> placeholder where the written value
/// fits in (<c>SOURce:FREQuency {value}</c>). Without the placeholder the command is sent as
/// is (<c>*TRG</c>).
/// </summary>
/// <remarks>
/// A Boolean value is sent as <c>1</c> or <c>0</c>, a number in the invariant culture, with
/// <c>FORMAT</c> a .NET numeric format, and text as it stands; only printable ASCII travels.
/// </remarks>
public sealed class ScpiWriteCommand
{
    private const string Placeholder = "{value";

    private ScpiWriteCommand(string text, string before, string? format, string after, bool hasValue)
    {
        Text = text;
        Before = before;
        Format = format;
        After = after;
        HasValue = hasValue;
    }

    /// <summary>What is written: the command, placeholder included.</summary>
    public string Text { get; }

    /// <summary>Whether a value rides the command at all.</summary>
    public bool HasValue { get; }

    /// <summary><c>null</c> when the value is sent in its general form, otherwise the .NET format it is rendered with.</summary>
    public string? Format { get; }

    private string Before { get; }

    private string After { get; }

    /// <summary>
    /// Checks <paramref name="text"/>: required, readable, of at most
    /// <see cref="ScpiText.MaximumCommandLength"/>; its single <c>{value}</c> or
    /// <c>{value:FORMAT}</c> placeholder well formed, with a format that fits
    /// <paramref name="type"/>; and a command without placeholder only on a Boolean tag.
    /// </summary>
    public static ScpiTagFault Check(string? text, OpcUaDataType type)
        => TryParse(text, type, out _);

    /// <summary>
    /// Reads <paramref name="text"/> with <paramref name="type"/>; the verdict of
    /// <see cref="Check"/>, and the command on success.
    /// </summary>
    public static ScpiTagFault TryParse(string? text, OpcUaDataType type, out ScpiWriteCommand? command)
    {
        command = null;
        var trimmed = text?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return ScpiTagFault.WriteCommandRequired;

        if (trimmed.Length > ScpiText.MaximumCommandLength || !ScpiText.IsInstrumentText(trimmed))
            return ScpiTagFault.WriteCommandInvalid;

        // Only the first '{' opens a placeholder; later braces are rejected below, so one command
        // holds at most one.
        var open = trimmed.IndexOf('{', StringComparison.Ordinal);
        if (open < 0)
        {
            // A lone '}' without '{' is taken as a broken placeholder.
            if (trimmed.Contains('}', StringComparison.Ordinal))
                return ScpiTagFault.WriteCommandInvalid;

            // Without a placeholder only a Boolean tag may write: the command itself is the
            // action, as with *TRG.
            if (type != OpcUaDataType.Boolean)
                return ScpiTagFault.WriteCommandNeedsValue;

            // The whole text is kept as Before so a value-less render needs no special join.
            command = new ScpiWriteCommand(trimmed, trimmed, null, string.Empty, hasValue: false);
            return ScpiTagFault.None;
        }

        var close = trimmed.IndexOf('}', open);
        // Only "{value" opens a placeholder; "{val}" or "{x}" is invalid.
        if (close < 0 || !trimmed.AsSpan(open).StartsWith(Placeholder, StringComparison.Ordinal))
            return ScpiTagFault.WriteCommandInvalid;

        // What lies between "{value" and '}' is empty or ":FORMAT"; "{value:F3}" gives format
        // "F3".
        var argument = trimmed[(open + Placeholder.Length)..close];
        string? format = null;
        if (argument.Length > 0)
        {
            // "{value:}" names no format and is rejected rather than read as the general form.
            if (argument[0] != ':' || argument.Length == 1)
                return ScpiTagFault.WriteCommandInvalid;

            format = argument[1..];
        }

        var after = trimmed[(close + 1)..];
        // A brace before the placeholder or after it would be a second placeholder or stray text,
        // both refused.
        if (trimmed[..open].Contains('}', StringComparison.Ordinal)
            || after.Contains('{', StringComparison.Ordinal)
            || after.Contains('}', StringComparison.Ordinal))
            return ScpiTagFault.WriteCommandInvalid;

        // A format on a non-numeric tag, or one .NET cannot use, is a fault of its own.
        if (format is not null && !FormatsANumber(format, type))
            return ScpiTagFault.WriteFormatInvalid;

        command = new ScpiWriteCommand(trimmed, trimmed[..open], format, after, hasValue: true);
        return ScpiTagFault.None;
    }

    /// <summary>
    /// Renders the command with <paramref name="value"/> in place of the placeholder;
    /// without one the command is the text, untouched.
    /// </summary>
    /// <param name="value">The value written, under the tag's data type.</param>
    /// <param name="type">The data type of the tag writing it.</param>
    /// <param name="command">The program message sent.</param>
    /// <param name="refusal">Why a value no program message can carry.</param>
    /// <returns><c>true</c> when the command was rendered.</returns>
    public bool TryRender(object value, OpcUaDataType type, out string command, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(value);

        command = string.Empty;
        refusal = null;
        // A command without placeholder ignores the value entirely.
        if (!HasValue)
        {
            command = Text;
            return true;
        }

        string rendered;
        switch (type)
        {
            case OpcUaDataType.Boolean:
                if (!TryBoolean(value, out var flag))
                {
                    refusal = $"'{value}' is not a true or false value.";
                    return false;
                }

                // SCPI Boolean program data: 1 for true, 0 for false.
                rendered = flag ? "1" : "0";
                break;

            case OpcUaDataType.String:
                // The text is the program data itself, placed whole where the placeholder stands.
                rendered = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!ScpiText.IsInstrumentText(rendered))
                {
                    refusal = "The text holds a character outside printable ASCII, which the instrument cannot read.";
                    return false;
                }

                break;

            default:
                if (!TryNumber(value, type, out rendered, out refusal))
                    return false;

                break;
        }

        command = Before + rendered + After;
        // Length is checked after rendering, since a long value can push a valid command past the
        // limit.
        if (command.Length > ScpiText.MaximumCommandLength)
        {
            refusal = $"The command would be {command.Length} characters long; the driver sends at most {ScpiText.MaximumCommandLength}.";
            return false;
        }

        return true;
    }

    private bool TryNumber(object value, OpcUaDataType type, out string text, out string? refusal)
    {
        text = string.Empty;
        refusal = null;
        try
        {
            // Float is rendered through float, so 0.1f prints "0.1" rather than its double
            // widening.
            if (type is OpcUaDataType.Float or OpcUaDataType.Double)
            {
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (!double.IsFinite(number))
                {
                    refusal = number.ToString(CultureInfo.InvariantCulture) + " is not a number the instrument can be sent.";
                    return false;
                }

                text = Format is null
                    ? type == OpcUaDataType.Float
                        ? ((float)number).ToString(CultureInfo.InvariantCulture)
                        : number.ToString(CultureInfo.InvariantCulture)
                    : number.ToString(Format, CultureInfo.InvariantCulture);
                return true;
            }

            // Every other numeric type goes through long; a fractional value is rounded by
            // Convert, and one beyond long range fails as an overflow.
            var integer = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            text = Format is null
                ? integer.ToString(CultureInfo.InvariantCulture)
                : integer.ToString(Format, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            refusal = $"'{value}' is not a number a {type} tag writes.";
            return false;
        }
    }

    private static bool TryBoolean(object value, out bool flag)
    {
        if (value is bool boolean)
        {
            flag = boolean;
            return true;
        }

        // Text is parsed as "true"/"false" first; "1" or "0" then falls to the numeric conversion.
        if (value is string text && bool.TryParse(text, out flag))
            return true;

        try
        {
            // Any nonzero number is true, so 0.5 writes as 1.
            flag = Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            flag = false;
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="format"/> is a .NET numeric format that a numeric
    /// <paramref name="type"/> can use and that renders printable ASCII.
    /// </summary>
    private static bool FormatsANumber(string format, OpcUaDataType type)
    {
        if (!OpcUaClrType.IsNumeric(type))
            return false;

        try
        {
            // A Float or Double tag's value is formatted as a double and any other as a long, as
            // in TryNumber.
            var sample = type is OpcUaDataType.Float or OpcUaDataType.Double
                ? 12.5.ToString(format, CultureInfo.InvariantCulture)
                : 12L.ToString(format, CultureInfo.InvariantCulture);
            // A format whose literal text renders non-ASCII is refused like any other unreadable
            // command.
            return ScpiText.IsInstrumentText(sample);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
