namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// When an occurrence watches: only during a procedure, or always.
/// </summary>
public enum OccurrenceArmedMode
{
    /// <summary>
    /// Always keeps watching outside runs as well.
    /// </summary>
    DuringProcedure,
    Always,
}
