namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What a write to a device's single file does to what is already there: add one row of its own, or take the file's place.</summary>
public enum FileWriteMode
{
    /// <summary>
    /// AppendLine is the default, so a write adds a row rather than replacing the file.
    /// </summary>
    AppendLine,
    ReplaceFile
}
