namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>One palette category: a name and the components drawn under it.</summary>
public sealed record PaletteCategory(string Name, IReadOnlyList<ComponentDescriptor> Components);
