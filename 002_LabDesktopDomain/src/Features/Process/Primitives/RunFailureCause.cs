namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Why a run ended in the Failed state (distinct from an operator abort).
/// </summary>
public enum RunFailureCause
{
    /// <summary>A run file write or rotation failed and was not recovered.</summary>
    RunFileWrite,

    /// <summary>The asynchronous sampler faulted.</summary>
    Sampling,

    /// <summary>The evaluation heartbeat faulted.</summary>
    Heartbeat,

    /// <summary>The recipe engine faulted.</summary>
    RecipeEngine,

    /// <summary>Temporal cycle boundary or stage wait exceeded its bound.</summary>
    CycleTiming,

    /// <summary>Start-time engine initialization or contract fence failed.</summary>
    Start,

    /// <summary>Resume-time engine/fence construction failed before scheduling.</summary>
    Resume,

    /// <summary>An interrupted save could not be resumed.</summary>
    InterruptedSave,

    /// <summary>Captured-data finalization/product persistence failed.</summary>
    Finalization,

    /// <summary>An acquisition's criterion-window admission failed before its row was stored.</summary>
    Admission,

    /// <summary>The run's model failed to take a stored acquisition.</summary>
    Model,

    /// <summary>The acquisition store could not be written (its heartbeat failed).</summary>
    DatabaseWriteFailure,
}

/// <summary>
/// The result of indexing a just-closed run's search metadata.
/// </summary>
public enum RunMetadataIndexOutcome
{
    /// <summary>
    /// Filled means the metadata was read and indexed.
    /// </summary>
    Filled,

    /// <summary>
    /// Still not readable on the final attempt, or no closed file exists.
    /// </summary>
    Unreadable,

    /// <summary>Nothing changed; no read was attempted.</summary>
    Unchanged,
}
