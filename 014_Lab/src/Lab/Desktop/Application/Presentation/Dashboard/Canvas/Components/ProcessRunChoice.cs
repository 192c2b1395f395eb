namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>One unit a procedure widget can be scoped to: its id and its "model · unit" name.</summary>
public sealed record ProcessRunChoice(Guid Id, string Name);
