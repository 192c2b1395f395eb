namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// How a bound channel is used: read, written, or both.
/// </summary>
public enum ChannelRole
{
    /// <summary>
    /// Only write-capable roles can carry a recipe setpoint.
    /// </summary>
    ReadOnly,
    WriteOnly,
    ReadWrite,
}
