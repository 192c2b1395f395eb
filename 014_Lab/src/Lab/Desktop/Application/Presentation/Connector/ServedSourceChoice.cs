using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One choice for the station broker's source boxes, named the way the tree names it, built from a
/// handed-over id.
/// </summary>
/// <param name="Key">Identifies the object across renders, and is what the read side replays by.</param>
/// <param name="Name">As the tree would name it, or as the station configuration names a dangling pick.</param>
/// <param name="Kind">Which kind of point it is, or none while nothing is offered.</param>
/// <param name="Id">The point the choice stands for, absent while nothing is offered.</param>
/// <param name="TakesWrites">Whether the tag accepts writes, so the delivery boxes may hold it.</param>
public sealed record ServedSourceChoice(
    string Key, string Name, ServedSourceKind? Kind, Guid? Id, bool TakesWrites)
{
    /// <summary>
    /// The prefixes tell the kinds apart in one key, so a tag and a command sharing an id never
    /// collide; changing one orphans every stored key of that kind.
    /// </summary>
    private const string TagPrefix = "tag:";
    private const string VariablePrefix = "var:";
    private const string AlarmPrefix = "alarm:";
    private const string CommandPrefix = "cmd:";

    /// <summary>The box as the user left it: nothing offered.</summary>
    public static ServedSourceChoice None(IStringLocalizer vocabulary) =>
        new(string.Empty, UnsetNames.None(vocabulary), Kind: null, Id: null, TakesWrites: false);

    /// <summary>
    /// The key for a pick, or the empty key when the pick lacks a kind or an id.
    /// </summary>
    public static string KeyFor(ServedSourceKind? kind, Guid? id)
    {
        // A pick with only a kind or only an id reads as no pick at all and gets the same empty
        // key as None.
        if (kind is not ServedSourceKind pickedKind || id is not Guid pickedId)
        {
            return string.Empty;
        }

        // Any kind beyond the three named falls to the command prefix.
        var prefix = pickedKind switch
        {
            ServedSourceKind.Tag => TagPrefix,
            ServedSourceKind.Variable => VariablePrefix,
            ServedSourceKind.Alarm => AlarmPrefix,
            _ => CommandPrefix
        };
        // The N format is 32 hex digits with no hyphens, so "tag:" plus a Guid makes a
        // 36-character key that Parse reads back exactly.
        return $"{prefix}{pickedId:N}";
    }

    public static (ServedSourceKind? Kind, Guid? Id) Parse(string key)
    {
        // The empty key is what None and a half pick produce, so it parses back to nothing picked.
        if (string.IsNullOrEmpty(key))
        {
            return (null, null);
        }

        // The prefixes share no leading text, so the order here cannot make one swallow another.
        foreach (var (prefix, kind) in new[]
                 {
                     (TagPrefix, ServedSourceKind.Tag), (VariablePrefix, ServedSourceKind.Variable),
                     (AlarmPrefix, ServedSourceKind.Alarm), (CommandPrefix, ServedSourceKind.Command)
                 })
        {
            // The remainder must be exactly an N-format Guid; a hyphenated id or trailing text
            // fails and the key parses as no pick.
            if (key.StartsWith(prefix, StringComparison.Ordinal)
                && Guid.TryParseExact(key[prefix.Length..], "N", out var id))
            {
                return (kind, id);
            }
        }

        // A key with an unknown prefix or a broken id is treated as no pick rather than an error.
        return (null, null);
    }

    public static ServedSourceChoice Tag(
        Guid id, string name, bool takesWrites, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new(KeyFor(ServedSourceKind.Tag, id), text["Source_Tag", name], ServedSourceKind.Tag, id,
                   takesWrites);
    }

    public static ServedSourceChoice Variable(
        Guid id, string name, bool takesWrites, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new(KeyFor(ServedSourceKind.Variable, id), text["Source_Variable", name],
                   ServedSourceKind.Variable, id, takesWrites);
    }

    public static ServedSourceChoice Alarm(Guid id, string name, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new(KeyFor(ServedSourceKind.Alarm, id), text["Source_Alarm", name], ServedSourceKind.Alarm, id,
                   TakesWrites: false);
    }

    public static ServedSourceChoice Command(Guid id, string name, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new(KeyFor(ServedSourceKind.Command, id), text["Source_Command", name],
                   ServedSourceKind.Command, id, TakesWrites: false);
    }

    /// <summary>A tag that is disabled itself or sits under a disabled device.</summary>
    public static ServedSourceChoice HeldTag(
        Guid id, string name, bool tagDisabled, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Held tags never take writes, whatever the tag itself allows, so the delivery boxes
        // cannot hold a disabled point.
        return new(KeyFor(ServedSourceKind.Tag, id),
                   text[tagDisabled ? "Source_TagDisabled" : "Source_TagOfDisabledDevice", name],
                   ServedSourceKind.Tag, id, TakesWrites: false);
    }

    /// <summary>A command that is disabled itself or sits under a disabled device.</summary>
    public static ServedSourceChoice HeldCommand(
        Guid id, string name, bool commandDisabled, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new(
            KeyFor(ServedSourceKind.Command, id),
            text[commandDisabled ? "Source_CommandDisabled" : "Source_CommandOfDisabledDevice", name],
            ServedSourceKind.Command, id, TakesWrites: false);
    }

    /// <summary>
    /// A pick the configuration named but this project no longer offers, named by its id.
    /// </summary>
    public static ServedSourceChoice Missing(ServedSourceKind kind, Guid id, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // As in KeyFor, any kind beyond the three named is worded as a missing command.
        var key = kind switch
        {
            ServedSourceKind.Tag => "Source_MissingTag",
            ServedSourceKind.Variable => "Source_MissingVariable",
            ServedSourceKind.Alarm => "Source_MissingAlarm",
            _ => "Source_MissingCommand"
        };
        // The name is the id in D form, hyphenated, since no name is left to show; the key still
        // uses N form so it matches the stored pick.
        return new(KeyFor(kind, id), text[key, $"{id:D}"], kind, id, TakesWrites: false);
    }
}
