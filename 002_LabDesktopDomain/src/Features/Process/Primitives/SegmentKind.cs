namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The behaviour a temporal profile segment produces for its channel
/// (milestone 6): Step is a held target, Ramp an interpolation from the
/// current value, Soak holds the current value for the segment's length.
/// </summary>
public enum SegmentKind
{
    /// <summary>
    /// Ramp starts from the current value, not from the last target.
    /// </summary>
    Step,
    Ramp,
    Soak,
}
