/*
 * Renders one tree row for the Modbus server: an icon with the node's glyph, a semibold name, a
 * summary and a small state dot set by the node's connection health. The name comes from the
 * static ModbusServerNode.Name and the summary from the workspace's node, both localized through
 * LayerText. OnInitialized passes the workspace to Observe before the first render.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

public class ModbusServerRow : ObservingComponent
{
	[Inject] private ModbusServerWorkspace Workspace { get; set; } = null!;

	[Inject] private IStringLocalizer<Application.Resources.ModbusServerStrings> LayerText { get; set; } = null!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		var name = ModbusServerNode.Name(LayerText);
		var summary = Workspace.Node.Summary(LayerText);

		// Sequence numbers are fixed literals so Blazor's diffing matches each frame to the same
		// frame on later renders.
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "ui-tree-rowline");

		builder.OpenComponent<Icon>(2);
		builder.AddComponentParameter(3, "Glyph", Workspace.Node.Glyph);
		builder.AddComponentParameter(4, "Size", 16);
		builder.CloseComponent();
		builder.AddMarkupContent(5, "\r\n    ");

		builder.OpenElement(6, "span");
		builder.AddAttribute(7, "class", "ui-tree-label");
		builder.AddAttribute(8, "style", "font-weight:var(--font-weight-semibold);");
		// The title repeats the text so it also shows as a hover tooltip.
		builder.AddAttribute(9, "title", name);
		builder.AddContent(10, name);
		builder.CloseElement();
		builder.AddMarkupContent(11, "\r\n    ");

		builder.OpenElement(12, "span");
		builder.AddAttribute(13, "class", "ui-tree-info");
		builder.AddAttribute(14, "title", summary);
		builder.AddContent(15, summary);
		builder.CloseElement();
		builder.AddMarkupContent(16, "\r\n    ");

		builder.OpenComponent<StateDot>(17);
		builder.AddComponentParameter(18, "State", HealthDot(Workspace.Node.Health));
		builder.AddComponentParameter(19, "Size", 8);
		builder.CloseComponent();

		builder.CloseElement();
	}

	protected override void OnInitialized() => Observe(Workspace);
	/// <summary>
	/// Any health value other than Online, Partial or Offline falls back to Neutral.
	/// </summary>
	private static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
	{
		ConnectionHealth.Online => StateDot.DotState.Success,
		ConnectionHealth.Partial => StateDot.DotState.Caution,
		ConnectionHealth.Offline => StateDot.DotState.Critical,
		_ => StateDot.DotState.Neutral
	};
}
