namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Why an occurrence's current reading was observed.
/// </summary>
public enum OccurrenceObservationReason
{
    /// <summary>
    /// Explicit values stay fixed because observation reasons are stored.
    /// </summary>
    RunStarted = 0,
    RunResumed = 1,
    WatcherStarted = 2,
    OutsideRunResumed = 3,
    DefinitionChanged = 4,
}
