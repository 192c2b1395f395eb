namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The run mode of a procedure.
/// </summary>
public enum ProcessMode
{
    /// <summary>
    /// Instant needs an instant recipe; Temporal needs a duration and a temporal recipe.
    /// </summary>
    Instant,
    Temporal,

    /// <summary>
    /// The closed-loop procedure (Milestone 17): a controlled instant
    /// recipe whose runs drive the channel toward the goal by trimming a
    /// single static setpoint.
    /// </summary>
    Controlled,
}
