namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What one line of a delimited file holds its fields apart with.</summary>
public enum FileFieldSeparator
{
    /// <summary>
    /// Automatic, the default, leaves the separator to be found from the file itself.
    /// </summary>
    Automatic,
    Semicolon,
    Comma,
    Tab
}
