namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The immediate result of one automation start command. Only
/// <see cref="Accepted"/> proves a run started.
/// </summary>
public enum UnitAutomationCommandResult
{
    /// <summary>
    /// Only Accepted proves a run started; the others started nothing.
    /// </summary>
    Idle,
    Accepted,
    UnitNotReady,
    InvalidSelection,
    InvalidMetadata,
    IncompatibleCommand,
    ConflictingCommands,
    InternalFailure,
}
