namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>One page colour with its on-disk origin, for the settings grid.</summary>
public sealed record ColorRow(Guid Id, string Name, string Hex, bool IsSystem, string Address);
