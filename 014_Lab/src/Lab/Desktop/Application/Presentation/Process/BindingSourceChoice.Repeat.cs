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
    public static BindingSourceChoice None(IStringLocalizer<ProcessEditorResources> vocabulary)
    {
        // The empty key belongs to no tag or variable; with both keys null this row clears the
        // binding.
        return new BindingSourceChoice(string.Empty, UnsetNames.None(vocabulary), null, null);
    }

    /// <summary>A live tag, offered whatever its direction.</summary>
    public static BindingSourceChoice Tag(string tagKey, string name, bool canRead, bool canWrite)
    {
        // The "tag:" prefix keeps a tag's key apart from a variable with the same key, so
        // "tag:Level" and "variable:Level" never collide.
        return new BindingSourceChoice("tag:" + tagKey, name, tagKey, null, true, canRead, canWrite);
    }

    /// <summary>A project variable, settable and readable alike.</summary>
    public static BindingSourceChoice Variable(
        string variableKey,
        string name,
        IStringLocalizer<ProcessEditorResources> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Variables keep the default read and write flags, so any channel role accepts them and
        // only tags are greyed for direction.
        return new BindingSourceChoice(
            "variable:" + variableKey,
            text["Source_Variable", name].Value,
            null,
            variableKey);
    }

    /// <summary>A binding that still names a tag whose definition is gone.</summary>
    public static BindingSourceChoice UnavailableTag(string tagKey, IStringLocalizer<ProcessEditorResources> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A gone tag keeps its key so the current binding still shows, but is never selectable;
        // both directions stay true so the gone reason stands.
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
        IStringLocalizer<ProcessEditorResources> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Same shape as the gone tag, with the key in VariableKey and its own prefix apart from
        // live variables.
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
    public BindingSourceChoice NotOfferedFor(ChannelRole role, IStringLocalizer<ProcessEditorResources> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only selectability and reason change; the key is copied, so the greyed row still matches
        // its binding.
        return this with
        {
            IsSelectable = false,
            UnavailableReason = role.IsReadable()
            ? text["Source_NotReadable"].Value
            : text["Source_NotWritable"].Value
        };
    }

    /// <summary>
    /// Both gone rows share this one reason.
    /// </summary>
    private static string GoneReason(IStringLocalizer<ProcessEditorResources> text)
    {
        return text["Source_Gone"].Value;
    }
}
