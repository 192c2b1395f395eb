/*
 * Renders one tree row line for the OPC UA server, showing its icon, localized name, summary and a
 * health dot. Every value except the name comes from Workspace.Node. OnInitialized passes the
 * workspace to the base component's Observe, so the line renders from the workspace's current node
 * state.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

public class OpcUaServerRow : ObservingComponent
{
    [Inject]
    private OpcUaServerWorkspace Workspace { get; set; } = default!;

    [Inject]
    private IStringLocalizer<OpcUaServerStrings> LayerText { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");

        builder.OpenComponent<Icon>(2);
        // The icon comes from the node itself, not from a fixed glyph in this component.
        builder.AddComponentParameter(3, "Glyph", Workspace.Node.Glyph);
        builder.AddComponentParameter(4, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n    ");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ui-tree-label");
        builder.AddAttribute(8, "style", "font-weight:var(--font-weight-semibold);");
        // The name comes from a static method on OpcUaServerNode, so it does not depend on the
        // workspace. The same text serves as both the tooltip and the visible label.
        builder.AddAttribute(9, "title", OpcUaServerNode.Name(LayerText));
        builder.AddContent(10, OpcUaServerNode.Name(LayerText));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "ui-tree-info");
        // Summary is read from the workspace's node and localized with the server string
        // resources; the same text is used for the tooltip and the content.
        builder.AddAttribute(14, "title", Workspace.Node.Summary(LayerText));
        builder.AddContent(15, Workspace.Node.Summary(LayerText));
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");

        builder.OpenComponent<StateDot>(17);
        // The node's health is converted to one of the dot's display states by HealthDot.
        builder.AddComponentParameter(18, "State", HealthDot(Workspace.Node.Health));
        builder.AddComponentParameter(19, "Size", 8);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Observe(Workspace);
    }

    /// <summary>
    /// Online maps to Success, Partial to Caution and Offline to Critical. Any other health value
    /// falls back to Neutral.
    /// </summary>
    private static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => StateDot.DotState.Success,
        ConnectionHealth.Partial => StateDot.DotState.Caution,
        ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral,
    };
}
