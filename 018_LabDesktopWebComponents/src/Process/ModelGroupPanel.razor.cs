/*
 * Renders a header for a group node followed by a card that lists the node's children as clickable
 * tiles. The header shows the node's glyph together with the Title and Sub values the parent
 * supplies. The card's title and note come from localized strings. Clicking a tile does not
 * navigate from here: it hands that child back to the parent through OpenNode, and the parent
 * decides what to open.
 */
namespace Lab.Desktop.Web.Components.Process;

using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

/// <summary>
/// The group panel.
/// The header names the group.
/// The tiles are the nodes that belong to it.
/// </summary>
public class ModelGroupPanel : ComponentBase
{
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>
    /// Required. Its Glyph feeds the header and its Children feed the tile grid, so a node with no
    /// children renders the card with an empty grid.
    /// </summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Optional subtitle forwarded to the header unchanged, including when it is null.
    /// </summary>
    [Parameter] public string? Sub { get; set; }

    /// <summary>
    /// Raised with the clicked child. If the parent binds nothing, invoking the default callback
    /// completes without doing anything, so a click opens nothing.
    /// </summary>
    [Parameter] public EventCallback<ProcessNode> OpenNode { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders.
        // Any new frame needs a number not already used in this method.
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "Sub", Sub);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenComponent<Card>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "span");
            content.AddAttribute(8, "class", "as-card-title");
            content.AddContent(9, L["GroupPanel_ContentsTitle"].Value);
            content.CloseElement();
            content.AddMarkupContent(10, "\r\n    ");

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "field-description");
            content.AddContent(13, L["GroupPanel_ContentsNote"].Value);
            content.CloseElement();
            content.AddMarkupContent(14, "\r\n    ");

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "as-tiles");
            // Every tile reuses the same sequence numbers, 17 to 35. With no key set, the renderer
            // matches repeated tiles by their position.
            foreach (var child in Node.Children)
            {
                content.OpenElement(17, "button");
                content.AddAttribute(18, "type", "button");
                content.AddAttribute(19, "class", "as-tile");
                // foreach gives each iteration a fresh child variable, so each tile's lambda opens
                // its own child and not the last one. Passing this as the receiver makes the panel
                // re-render once the callback finishes.
                content.AddAttribute(20, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNode.InvokeAsync(child)));

                content.OpenElement(21, "span");
                content.AddAttribute(22, "class", "as-tile-icon");
                content.OpenComponent<Icon>(23);
                content.AddComponentParameter(24, "Glyph", child.Glyph);
                content.AddComponentParameter(25, "Size", 21);
                content.CloseComponent();
                content.CloseElement();

                // Count tiles split into a count span and a name span, while other tiles get a
                // single label span, so styling depends on the different class names. For example,
                // ItemCount 4 renders the icon, then 4, then the display name.
                if (child.ShowsItemCount)
                {
                    content.OpenElement(26, "span");
                    content.AddAttribute(27, "class", "as-tile-count");
                    content.AddContent(28, child.ItemCount);
                    content.CloseElement();
                    content.AddMarkupContent(29, "\r\n                    ");
                    content.OpenElement(30, "span");
                    content.AddAttribute(31, "class", "as-tile-name");
                    content.AddContent(32, child.DisplayName(L));
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(33, "span");
                    content.AddAttribute(34, "class", "as-tile-label");
                    content.AddContent(35, child.DisplayName(L));
                    content.CloseElement();
                }

                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
