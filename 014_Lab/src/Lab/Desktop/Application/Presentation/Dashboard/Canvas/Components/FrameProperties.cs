namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The stored properties of a frame — a titled rectangle that contains other
/// components. Where it sits and how large it is are the component's bounds.
/// </summary>
public sealed record FrameProperties
{
    /// <summary>What the frame is named. Shown along its top edge; often empty.</summary>
    public string Title { get; init; } = string.Empty;
}
