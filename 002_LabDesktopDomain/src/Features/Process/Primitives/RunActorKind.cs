namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Who commanded a run transition. Station = the local interface's own
/// automatic transitions.
/// </summary>
public enum RunActorKind
{
    /// <summary>
    /// Station means the interface's own automatic transitions.
    /// </summary>
    Station,
    User,
    Automation,
    Agent,
}
