namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// Copy of one DAQ channel assignment as it was composed at run start (ADR-014).
/// Owned by its <see cref="DaqHistory"/>.
/// </summary>
public sealed class DaqChannelSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>FK to the owning <see cref="DaqHistory"/> aggregate root.</summary>
    public Guid HistoryId { get; set; }

    /// <summary>
    /// Navigation to the owning record; may be null when not loaded, while HistoryId holds the key.
    /// </summary>
    public DaqHistory? History { get; set; }
    public string? ChartGroup { get; set; }
    public int ChannelIndex { get; set; }
    public string? TagKey { get; set; }
    public int ChannelNumber { get; set; }
    public required string Name { get; set; }
    public string? Alias { get; set; }
    public string? EngineeringUnit { get; set; }
    public string? Color { get; set; }
    public bool VisibleOnChart { get; set; }
    /// <summary>
    /// Display position of the channel within the run's snapshot.
    /// </summary>
    public int Order { get; set; }
}
