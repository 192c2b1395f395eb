namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How a dropped value ends its line: by that operating system's own ending, or one the user names.</summary>
public enum FileLineEnd
{
    /// <summary>
    /// Automatic, the default, takes the operating system's own line ending.
    /// </summary>
    Automatic,
    CrLf,
    Lf
}
