using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// A glyph for a tag's value type — a boolean, a date or time, a number and
/// text each get their own.
/// </summary>
internal static class ConnectorGlyphs
{
    /// <summary>
    /// Boolean and DateTime are matched first; every other type is numeric only when its WoT type
    /// is integer or number, and text otherwise.
    /// </summary>
    internal static string ForTagType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => NodeGlyphs.BooleanValue,
        OpcUaDataType.DateTime => NodeGlyphs.DateTimeValue,
        _ => WotTypeMap.WotType(type) is "integer" or "number" ? NodeGlyphs.NumericValue : NodeGlyphs.TextValue,
    };
}
