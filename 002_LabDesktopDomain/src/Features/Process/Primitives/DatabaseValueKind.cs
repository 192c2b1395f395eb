namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// One prepared parameter's carrier type.
/// </summary>
public enum DatabaseValueKind
{
    /// <summary>An empty column.</summary>
    Null,
    /// <summary>
    /// Local wall-clock text is sent as Text, never as DateTime.
    /// </summary>
    Text,
    Integer,
    Real,
    Boolean,

    /// <summary>Always UTC; local-wall-clock text arrives as plain text only.</summary>
    DateTime,
}
