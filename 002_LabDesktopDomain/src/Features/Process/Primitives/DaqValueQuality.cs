namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Domain projection of a channel sample's quality, independent of the
/// transport library in the desktop bridge.
/// </summary>
public enum DaqValueQuality
{
    /// <summary>
    /// Unavailable samples are untrusted and can push a criterion toward Indeterminate.
    /// </summary>
    Good,
    Unavailable,
}
