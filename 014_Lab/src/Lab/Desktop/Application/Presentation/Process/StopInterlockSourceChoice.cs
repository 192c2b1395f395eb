namespace Lab.Desktop.Application.Presentation.Process;

using Microsoft.Extensions.Localization;

using Lab.Desktop.Application.Shell;

/// <summary>
/// One entry in the stop-interlock source picker. At most one of TagId and VariableId is set, and
/// Key always carries the matching "tag:" or "var:" prefix, so it can be compared to a recorded
/// row's key.
/// </summary>
public sealed record StopInterlockSourceChoice(string Key, string Name, Guid? TagId, Guid? VariableId)
{
    /// <summary>
    /// The "no source" entry uses an empty key, which is also what KeyFor returns when neither id
    /// is given.
    /// </summary>
    public static StopInterlockSourceChoice None(IStringLocalizer vocabulary) => new(string.Empty, UnsetNames.None(vocabulary), null, null);

    /// <summary>
    ///     The record key for a source, mirroring the GUI logic type's input key shape so a picker pick is
    ///     comparable to a recorded row directly.
    /// </summary>
    public static string KeyFor(Guid? tagId, Guid? variableId) =>
        (tagId, variableId) switch
        {
            (not null, _) => $"tag:{tagId:N}",
            (_, not null) => $"var:{variableId:N}",
            _ => string.Empty
        };

    public static StopInterlockSourceChoice Tag(Guid id, string name, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The tag id is formatted as 32 hex digits with no hyphens ("N"), which is the same form
        // KeyFor produces.
        return new StopInterlockSourceChoice($"tag:{id:N}", text["Source_Tag", name], id, null);
    }

    public static StopInterlockSourceChoice Variable(Guid id, string name, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return new StopInterlockSourceChoice($"var:{id:N}", text["Source_Variable", name], null, id);
    }

    /// <summary>
    ///     A saved source the catalog can no longer resolve, kept selectable so reopening the conveyor
    ///     never reads as though a source was simply never chosen.
    /// </summary>
    public static StopInterlockSourceChoice MissingTag(Guid id, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // This has the same key as Tag for the same id, so a saved selection still matches after
        // the tag disappears from the catalog.
        return new StopInterlockSourceChoice($"tag:{id:N}", text["Source_MissingTag", id], id, null);
    }

    public static StopInterlockSourceChoice MissingVariable(Guid id, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return new StopInterlockSourceChoice($"var:{id:N}", text["Source_MissingVariable", id], null, id);
    }
}
