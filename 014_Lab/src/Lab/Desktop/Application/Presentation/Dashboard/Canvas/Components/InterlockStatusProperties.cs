namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The interlock status of one unit: the unit's id as text, empty where none is chosen.</summary>
public sealed record InterlockStatusProperties
{
    public string Unit { get; init; } = string.Empty;
}
