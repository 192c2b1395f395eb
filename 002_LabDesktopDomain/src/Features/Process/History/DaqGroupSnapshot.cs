namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// Copy of one DAQ channel group as it was composed at run start (ADR-014). Owned by
/// its <see cref="DaqHistory"/>; every groupable attribute is a real column so the historical
/// composition is queryable without JSONB.
/// </summary>
public sealed class DaqGroupSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>FK to the owning <see cref="DaqHistory"/> aggregate root.</summary>
    public Guid HistoryId { get; set; }

    /// <summary>
    /// Navigation to the owning record; may be null when not loaded, while HistoryId holds the key.
    /// </summary>
    public DaqHistory? History { get; set; }
    public required string Name { get; set; }
    public string? EngineeringUnit { get; set; }
    /// <summary>
    /// Display position of the group within the run's snapshot.
    /// </summary>
    public int Order { get; set; }
}
