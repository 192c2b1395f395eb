namespace Lab.Desktop.Domain.Repository;

/// <summary>The counts of a history index rebuild that ran and finished.</summary>
public sealed record HistoryIndexRescanResult(int Recovered, int Removed, int Unreadable, int Total);
