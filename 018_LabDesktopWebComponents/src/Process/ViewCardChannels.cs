using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Process;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Render-only card that wraps the standard runtime chart (the same
/// <see cref="ChartView"/> worksheets use) in a <see cref="ViewCardHead"/>
/// titled with the canonical Channels slot name.
/// </summary>
public sealed class ViewCardChannels : ComponentBase
{
    /// <summary>Live chart source.</summary>
    [Parameter, EditorRequired] public IChartSource Source { get; set; } = default!;

    /// <summary>Chart-tool linkage handed to the chart.</summary>
    [Parameter] public ChartTool? Tools { get; set; }

    /// <summary>Note shown by the chart (e.g. the current channel selection).</summary>
    [Parameter] public string? Notice { get; set; }

    /// <summary>Drawing options handed to the chart.</summary>
    [Parameter] public ChartDrawing Drawing { get; set; } = ChartDrawing.Default;

    /// <summary>
    /// Localizer for the application-layer strings; the Channels title is resolved from it through
    /// ProcessViewCardNames so it matches the canonical slot name.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> LayerText { get; set; } = default!;

    /// <summary>
    /// Localizer for the web-layer strings, a different ProcessStrings type from the one above
    /// despite the shared name.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = default!;

    /// <summary>
    /// The card chrome is a Card whose child content is the separate BuildCardContent fragment, so
    /// the head and chart get their own sequence numbers starting again at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ViewCardHead>(0);
        // The title comes from the shared slot-name lookup rather than a literal, so this card's
        // heading cannot drift from the name used elsewhere for the Channels slot.
        builder.AddComponentParameter(1, nameof(ViewCardHead.Title), ProcessViewCardNames.For(ProcessViewCardKind.ChannelChart, LayerText));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "unit-view-stage unit-overview-chart");
        // Source, Tools, Drawing and Notice are passed through unchanged; this card holds no chart
        // state of its own.
        builder.OpenComponent<ChartView>(5);
        builder.AddComponentParameter(6, "Source", Source);
        builder.AddComponentParameter(7, "Tools", Tools);
        builder.AddComponentParameter(8, "Drawing", Drawing);
        builder.AddComponentParameter(9, "Notice", Notice);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
