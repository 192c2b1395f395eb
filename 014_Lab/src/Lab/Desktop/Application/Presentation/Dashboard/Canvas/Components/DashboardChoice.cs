namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>A dashboard offered for selection, by identity and display name.</summary>
public sealed record DashboardChoice(Guid Id, string Name);
