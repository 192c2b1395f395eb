using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
///     One candidate for a unit modeling binding's source: a realtime tag, an
///     interactive variable, or the unset row. A candidate that cannot serve the
///     channel's role is offered but not selectable, and says why.
/// </summary>
public sealed record BindingSourceChoice(
    string Key,
    string Name,
    string? TagKey,
    string? VariableKey,
    bool IsSelectable = true,
    bool CanRead = true,
    bool CanWrite = true,
    string? UnavailableReason = null)
{
    /// <summary>The unset row: naming nothing, never greyed.</summary>
    public static BindingSourceChoice None(IStringLocalizer? vocabulary)
    {
        // The empty key belongs to no tag or variable; with both keys null this row clears the
        // binding.
        return new BindingSourceChoice(string.Empty, UnsetNames.None(vocabulary), null, null);
    }

    /// <summary>A live tag, offered whatever its direction.</summary>
    public static BindingSourceChoice Tag(string tagKey, string name, bool canRead, bool canWrite)
    {
        // The "tag:" prefix keeps a tag's key apart from a variable with the same key, so
        // "tag:Level" and "variable:Level" never collide as choice keys.
        return new BindingSourceChoice("tag:" + tagKey, name, tagKey, null, true, canRead, canWrite);
    }

    /// <summary>A project variable, settable and readable alike.</summary>
    public static BindingSourceChoice Variable(
        string variableKey,
        string name,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Variables leave CanRead and CanWrite at their defaults, so any channel role accepts them
        // and only tags are ever greyed for direction.
        return new BindingSourceChoice(
            "variable:" + variableKey,
            text["Source_Variable", name].Value,
            null,
            variableKey);
    }

    /// <summary>A binding that still names a tag whose definition is gone.</summary>
    public static BindingSourceChoice UnavailableTag(string tagKey, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A gone tag keeps its key so the current binding still shows, but is never selectable;
        // both directions stay true so the gone reason is not replaced by a direction reason.
        return new BindingSourceChoice(
            "unavailable-tag:" + tagKey,
            text["Source_UnavailableTag", tagKey].Value,
            tagKey,
            null,
            false,
            true,
            true,
            GoneReason(text));
    }

    /// <summary>A binding that still names a variable whose definition is gone.</summary>
    public static BindingSourceChoice UnavailableVariable(
        string variableKey,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Same shape as the gone tag, with the stale key in VariableKey instead, and a prefix of
        // its own so it never shares a key with a live variable.
        return new BindingSourceChoice(
            "unavailable-variable:" + variableKey,
            text["Source_UnavailableVariable", variableKey].Value,
            null,
            variableKey,
            false,
            true,
            true,
            GoneReason(text));
    }

    /// <summary>
    ///     Greys this candidate out for a channel whose role it cannot serve,
    ///     carrying the reason the learner is shown.
    /// </summary>
    public BindingSourceChoice NotOfferedFor(ChannelRole role, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the selectability and reason change; key, name and source keys are copied, so the
        // greyed row still matches the binding it stands for.
        return this with
        {
            IsSelectable = false,
            UnavailableReason = role.IsReadable()
            ? text["Source_NotReadable"].Value
            : text["Source_NotWritable"].Value
        };
    }

    /// <summary>
    /// Both gone rows share this one reason, whatever kind of source vanished.
    /// </summary>
    private static string GoneReason(IStringLocalizer text)
    {
        return text["Source_Gone"].Value;
    }
}
