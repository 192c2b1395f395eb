/*
 * Renders a templates library view for one process node: a panel header with the node's glyph and
 * localized title, then a card holding a title, a note and one button tile per child of the node.
 * Nothing is stored between renders; every tile is rebuilt from Node, and clicking a tile only
 * raises OpenNode with that child, leaving navigation to the parent.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using WebProcessStrings = Lab.Desktop.Web.Resources.ProcessStrings;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The templates library panel: a header, then the node's children as navigation tiles, each with its glyph, item
/// count and display name.
/// </summary>
public class TemplatesPanel : ComponentBase
{
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    /// <summary>
    /// Fires with the clicked tile's <b>child</b> node.
    /// </summary>
    [Parameter] public EventCallback<ProcessNode> OpenNode { get; set; }

    [Inject] private IStringLocalizer<WebProcessStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        // The header takes the current node's glyph, while each tile below takes its child's
        // glyph.
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        builder.AddComponentParameter(2, "Title", (string)L["Templates_Title"]);
        builder.AddComponentParameter(3, "Sub", (string)L["Templates_Sub"]);
        builder.CloseComponent();

        builder.OpenComponent<Card>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "span");
            content.AddAttribute(8, "class", "as-card-title");
            content.AddContent(9, (string)L["Templates_LibrariesTitle"]);
            content.CloseElement();

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "field-description");
            content.AddContent(13, (string)L["Templates_LibrariesNote"]);
            content.CloseElement();

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "as-tiles");
            // Tiles follow the order Node.Children enumerates; with no children the tile container
            // still renders, empty, under the title and note. The loop reuses the same sequence
            // numbers on each pass, so tiles are diffed by position without keys.
            foreach (var child in Node.Children)
            {
                content.OpenElement(17, "button");
                content.AddAttribute(18, "type", "button");
                content.AddAttribute(19, "class", "as-tile");
                // The foreach variable is fresh on each pass, so each lambda captures its own
                // child: clicking the third tile raises OpenNode with the third child, not the
                // last.
                content.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNode.InvokeAsync(child)));

                content.OpenElement(21, "span");
                content.AddAttribute(22, "class", "as-tile-icon");
                content.OpenComponent<Icon>(23);
                content.AddComponentParameter(24, "Glyph", child.Glyph);
                content.AddComponentParameter(25, "Size", 21);
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(27, "span");
                content.AddAttribute(28, "class", "as-tile-count");
                content.AddContent(29, child.ItemCount);
                content.CloseElement();

                content.OpenElement(31, "span");
                content.AddAttribute(32, "class", "as-tile-name");
                // The name comes from the child's DisplayName given this panel's localizer, rather
                // than a resource key read here.
                content.AddContent(33, child.DisplayName(L));
                content.CloseElement();

                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
