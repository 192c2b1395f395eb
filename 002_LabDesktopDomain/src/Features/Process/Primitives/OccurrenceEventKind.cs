namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// What one occurrence watcher transition records (milestone 7).
/// </summary>
public enum OccurrenceEventKind
{
    /// <summary>
    /// Explicit values stay fixed, so stored records keep their meaning when members are added.
    /// </summary>
    Activated = 0,
    Cleared = 1,
    Unavailable = 2,
    Restored = 3,
}
