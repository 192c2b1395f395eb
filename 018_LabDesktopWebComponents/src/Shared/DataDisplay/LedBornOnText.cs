using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>The word a newly placed lamp shows while on (its default on-text).</summary>
public class LedBornOnText : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        builder.AddContent(0, new LedProperties().OnText);
}
