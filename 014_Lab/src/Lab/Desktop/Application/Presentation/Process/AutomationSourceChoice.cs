using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// One option in the editor's "drives from" list. A value, not a node reference, so the page
/// can offer a tag and a variable together without comparing types.
/// </summary>
public sealed record AutomationSourceChoice(
    string Key,
    string Name,
    Guid? TagId,
    Guid? VariableId,
    ApplicationDataType? DataType,
    bool CanRead,
    bool CanWrite)
{
    /// <summary>
    /// The empty key marks "no source"; the choice has no tag, no variable, no type, and can be
    /// neither read nor written.
    /// </summary>
    public static AutomationSourceChoice None(IStringLocalizer vocabulary) =>
        new(string.Empty, UnsetNames.None(vocabulary), null, null, null, false, false);

    public bool IsBoolean => DataType == ApplicationDataType.Bool;

    public bool IsInteger => DataType == ApplicationDataType.Integer;

    public bool IsNumeric => DataType is ApplicationDataType.Integer or ApplicationDataType.Real;

    /// <summary>A tag rather than a variable (or no source).</summary>
    public bool IsTag => TagId is not null;

    /// <summary>
    /// Whether the source's value can fill a text metadata field: every plain value type reads as
    /// text; pictures, icons, colors and sources of unknown type do not.
    /// </summary>
    public bool IsMetadataCompatible => DataType is ApplicationDataType.Bool or ApplicationDataType.Integer
        or ApplicationDataType.Real or ApplicationDataType.String or ApplicationDataType.DateTime;

    public static AutomationSourceChoice Tag(Guid id, string name, OpcUaDataType type, bool canRead, bool canWrite, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The "tag:" prefix with the id in N format (32 hex digits, no hyphens) keeps tag keys
        // apart from variable keys built the same way.
        return new AutomationSourceChoice($"tag:{id:N}", text["Source_Tag", name], id, null, ToApplicationType(type), canRead, canWrite);
    }

    public static AutomationSourceChoice Variable(Guid id, string name, ApplicationDataType type, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A variable is offered as readable only, never writable.
        return new AutomationSourceChoice($"var:{id:N}", text["Source_Variable", name], null, id, type, true, false);
    }

    /// <summary>
    /// A reference to a tag that is no longer in the library.
    /// </summary>
    public static AutomationSourceChoice MissingTag(Guid id, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Same key as a live tag with this id, so a saved selection still matches; the name shows
        // the id in hyphenated D form. Null type and no access keep it from being offered.
        return new AutomationSourceChoice($"tag:{id:N}", text["Source_MissingTag", $"{id:D}"], id, null, null, false, false);
    }

    public static AutomationSourceChoice MissingVariable(Guid id, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new AutomationSourceChoice($"var:{id:N}", text["Source_MissingVariable", $"{id:D}"], null, id, null, false, false);
    }

    /// <summary>
    /// OPC UA types outside this mapping give a null type, so IsBoolean, IsInteger and IsNumeric
    /// are all false for them.
    /// </summary>
    private static ApplicationDataType? ToApplicationType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => ApplicationDataType.Bool,
        OpcUaDataType.SByte or OpcUaDataType.Byte or OpcUaDataType.Int16 or OpcUaDataType.UInt16
            or OpcUaDataType.Int32 or OpcUaDataType.UInt32 or OpcUaDataType.Int64 or OpcUaDataType.UInt64 => ApplicationDataType.Integer,
        OpcUaDataType.Float or OpcUaDataType.Double => ApplicationDataType.Real,
        OpcUaDataType.String or OpcUaDataType.Guid => ApplicationDataType.String,
        OpcUaDataType.DateTime => ApplicationDataType.DateTime,
        _ => null
    };
}
