namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Everything wrong with a file device's own folder and name: that the folder is not an absolute path, or, per mode, a misspelt name, one that walks back out of the folder, a Windows-reserved name, a name carrying a wildcard, a naming pattern that could never present a name, a header row out of range, or writes asked of an inbox.</summary>
public enum FileDeviceFault
{
    /// <summary>
    /// None is the default, so an unset fault means the folder and name are usable.
    /// </summary>
    None,
    FolderNotAbsolute,
    FolderInvalid,
    NameRequired,
    NameNotRelative,
    NameEscapesFolder,
    NameInvalidCharacter,
    NameReserved,
    NameHasWildcard,
    InboxNameHasFolder,
    NamePatternInvalid,
    HeaderRowOutOfRange,
    WritesInInbox,
    /// <summary>
    /// Header text with a line break, which would split the header over two lines.
    /// </summary>
    HeaderTextHasLineBreak
}
