namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// One observable transition the configured-action foundation dispatches on
/// (milestone 8).
/// </summary>
public enum ProcessActionTrigger
{
    /// <summary>
    /// Explicit values keep stored action triggers stable.
    /// </summary>
    Start = 0,

    Completion = 1,
}

/// <summary>
/// A configured-action kind.
/// </summary>
public enum ProcessActionKind
{
    /// <summary>
    /// Explicit values keep stored action kinds stable.
    /// </summary>
    Label = 0,

    Report = 1,

    LogicAction = 2,

    DatabaseRow = 3,
}
