/*
 * Draws the single tree row for the station broker: an icon, a fixed localized name, a summary
 * line and a health dot, all read from the injected StationBrokerWorkspace. The row takes no
 * parameters. Its data comes only from the workspace, which OnInitialized hands to Observe from
 * the ObservingComponent base before the first render.
 */
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Connector;
public class StationBrokerRow : ObservingComponent
{
    /// <summary>
    /// Workspace.Node supplies the glyph, summary and health. The row's name comes from the static
    /// StationBrokerNode.Name instead, so it does not depend on the node's state.
    /// </summary>
    [Inject] private StationBrokerWorkspace Workspace { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.StationBrokerStrings> LayerText { get; set; } = default!;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ui-tree-rowline");
        __builder.OpenComponent<Icon>(2);
        __builder.AddComponentParameter(3, "Glyph", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Workspace.Node.Glyph));
        __builder.AddComponentParameter(4, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n    ");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "ui-tree-label");
        __builder.AddAttribute(8, "style", "font-weight:var(--font-weight-semibold);");
        // The title attribute repeats the visible text so it can also be read as a tooltip; the
        // summary span does the same.
        __builder.AddAttribute(9, "title", StationBrokerNode.Name((IStringLocalizer)LayerText));
        __builder.AddContent(10, StationBrokerNode.Name((IStringLocalizer)LayerText));
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n    ");
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "ui-tree-info");
        __builder.AddAttribute(14, "title", Workspace.Node.Summary((IStringLocalizer)LayerText));
        // Summary is computed twice per render, once for the title and once for the content, so
        // both always show the same node state.
        __builder.AddContent(15, Workspace.Node.Summary((IStringLocalizer)LayerText));
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n    ");
        __builder.OpenComponent<StateDot>(17);
        // The 8-pixel dot takes its state from HealthDot, which maps the node's current
        // ConnectionHealth.
        __builder.AddComponentParameter(18, "State", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState>(HealthDot(Workspace.Node.Health)));
        __builder.AddComponentParameter(19, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(8));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// Blazor calls OnInitialized once before the first render, so observation of the workspace is
    /// set up before any of its data is drawn.
    /// </summary>
    protected override void OnInitialized() => Observe(Workspace);
    /// <summary>
    /// Online (serving) maps to success, Partial (blocked) to caution and Offline to critical. Any other health value,
    /// including one added later, falls back to the neutral dot instead of throwing.
    /// </summary>
    private static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => StateDot.DotState.Success,
        ConnectionHealth.Partial => StateDot.DotState.Caution,
        ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral
    };
}
