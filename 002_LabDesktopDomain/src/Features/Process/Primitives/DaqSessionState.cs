namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Session lifecycle. Created/Running/Held/Saving are the non-terminal states; the
/// three verdict-bearing terminals are written exactly once.
/// </summary>
public enum DaqSessionState
{
    /// <summary>
    /// A new session not yet running; it counts as active alongside Running.
    /// </summary>
    Created,

    /// <summary>
    /// Created, Running, Held and Saving are the only non-terminal states; a session in Saving already
    /// carries its final verdict, so recovery must not re-decide it.
    /// </summary>
    Running,

    /// <summary>
    /// Sampling paused and awaiting an operator resume. Resumable, never
    /// terminal.
    /// </summary>
    Held,

    /// <summary>
    /// Capture complete; the run's data folder commit is under way. The
    /// terminal verdict is already decided (Completed, Aborted or Failed)
    /// and survives this state even if the application stops here.
    /// </summary>
    Saving,

    /// <summary>Every ordered segment was delivered.</summary>
    Completed,

    /// <summary>
    /// The operator stopped the run. Terminal and verdict-bearing — an
    /// abort is an outcome to inspect, never a cancelled invisible run.
    /// </summary>
    Aborted,

    /// <summary>
    /// The engine itself failed mid-run (durability failure, cycle-timing
    /// fault, worker defect). Recorded once, never rewritten into Aborted
    /// after the fact.
    /// </summary>
    Failed,
}
