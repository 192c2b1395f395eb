using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The UI's spoken name for an options value's type, looked up from the engine's
/// type identity (<see cref="ApplicationDataType"/>), localized through the
/// host's localizer.
/// </summary>
public static class ValueCategoryNames
{
    /// <summary>The title-case name, "Text", "Decimal", ...</summary>
    public static string For(ApplicationDataType? type, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Throws on a null localizer, but a null type is accepted and resolves to the unknown
        // category.
        return text[Key(type)];
    }

    /// <summary>The lowercase prose form, "text", "decimal", ...</summary>
    public static string Lowercase(ApplicationDataType? type, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The key is the category key plus "Lower", e.g. Decimal looks up Category_RealLower, so
        // every category needs both entries.
        return text[Key(type) + "Lower"];
    }

    /// <summary>
    /// The noun for the recorded value statement: "text" in "matched text", or
    /// "type unknown" for no type or an unknown one.
    /// </summary>
    public static string Recorded(ApplicationDataType? type) => type switch
    {
        ApplicationDataType.Bool => "boolean",
        ApplicationDataType.Integer => "integer",
        ApplicationDataType.Real => "decimal",
        ApplicationDataType.String => "text",
        ApplicationDataType.DateTime => "date and time",
        ApplicationDataType.Image => "image",
        ApplicationDataType.Icon => "icon",
        ApplicationDataType.Color => "color",
        _ => "type unknown"
    };

    /// <summary>
    /// Resource keys do not always follow the enum names (Int maps to Category_Integer, Decimal to
    /// Category_Real), so resource files must use these exact keys. Null and unlisted types share
    /// Category_Unknown.
    /// </summary>
    private static string Key(ApplicationDataType? type) => type switch
    {
        ApplicationDataType.Bool => "Category_Bool",
        ApplicationDataType.Integer => "Category_Integer",
        ApplicationDataType.Real => "Category_Real",
        ApplicationDataType.String => "Category_String",
        ApplicationDataType.DateTime => "Category_DateTime",
        ApplicationDataType.Image => "Category_Image",
        ApplicationDataType.Icon => "Category_Icon",
        ApplicationDataType.Color => "Category_Color",
        _ => "Category_Unknown"
    };
}
