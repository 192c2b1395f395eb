/*
 * Shows the reserve screen of a given process node: when the node's dashboard has no components it
 * draws an empty-state block with the node's glyph and a localized message, otherwise it hands the
 * dashboard to ProcessScreenHost. The choice is made again on every render, so once a component is
 * added to the dashboard the next render switches from the empty state to the host.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>Reserve screen, the second tab of the Model workspace. Empty until a panel function creates one.</summary>
public class ModelScreenPanel : ComponentBase
{
    /// <summary>
    /// Localizer for the panel's own text; only the empty-state message is read from it.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    /// <summary>The reserve screen's node, its content always present and never retargeted.</summary>
    [Parameter, EditorRequired]
    public ProcessNode Node { get; set; } = default!;

    /// <summary>Its dashboard, on which the shared host renders it. A node's dashboard is never absent.</summary>
    private DashboardDefinition Screen => Node.Screen!;

    /// <summary>
    /// Screen dereferences Node.Screen with no null check, so Node and its Screen must both be set
    /// before the first render or this throws.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Zero components gives the empty state; one or more goes straight to the host with no
        // extra wrapper.
        if (Screen.Components.Count == 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "ui-empty-state");
            __builder.OpenComponent<Icon>(2);
            __builder.AddComponentParameter(3, "Glyph", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Node.Glyph));
            __builder.AddComponentParameter(4, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(40));
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n        ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "ui-empty-text");
            __builder.AddContent(8, (string)(L["ModelScreen_Empty"]));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<ProcessScreenHost>(9);
            // The host receives the same dashboard instance the node holds.
            __builder.AddComponentParameter(10, "Screen", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DashboardDefinition>(Screen));
            __builder.AddComponentParameter(11, "FillsDetail", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.CloseComponent();
        }
    }
}
