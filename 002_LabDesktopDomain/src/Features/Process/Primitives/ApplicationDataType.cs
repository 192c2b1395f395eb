namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Application-level data type of a logic element. This is intentionally independent of
/// device tag data types.
/// </summary>
public enum ApplicationDataType
{
    /// <summary>
    /// Element types stay separate from device tag types, so adding a tag type never changes this
    /// list.
    /// </summary>
    Bool,
    Integer,
    Real,
    String,
    DateTime,
    Image,
    Icon,
    Color,
}
