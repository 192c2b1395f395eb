using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// Tree footer: a commands row for the tree's own writes (supplied by the
/// caller), an ordering row of reorder commands when the caller supplies
/// them and allows reordering, and a view row of deep (all-levels) expand
/// and collapse actions when an expansion is given. The view row's buttons
/// stay shown but disabled while the tree has no branch.
/// </summary>
public class TreeFooter : ComponentBase
{
  [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = null!;

  // The icon-font glyphs for "expand all" and "collapse all".
  private static readonly string ExpandAllGlyph = char.ConvertFromUtf32(0xE0EB);
  private static readonly string CollapseAllGlyph = char.ConvertFromUtf32(0xE0C3);

  [Parameter] public RenderFragment? ChildContent { get; set; }
  /// <summary>Expansion mutations over the whole tree; gates the view row.</summary>
  [Parameter] public ITreeExpansion? Expansion { get; set; }
  /// <summary>The reorder commands, supplied by the caller; gates the row itself.</summary>
  [Parameter] public RenderFragment? Ordering { get; set; }
  /// <summary>Whether the ordering row shows (the caller's own condition).</summary>
  [Parameter] public bool CanReorder { get; set; } = true;

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "div"); // ui-md-tree-footer
    __builder.AddAttribute(1, "class", "ui-md-tree-footer");
    __builder.OpenElement(2, "div"); // ui-md-tree-footer-commands
    __builder.AddAttribute(3, "class", "ui-md-tree-footer-commands");
    // Always rendered, even when ChildContent is null, so the ordering and view rows come after
    // the same container each time.
    __builder.AddContent(4, ChildContent);
    __builder.CloseElement();

    // The row appears only when both hold: a caller that passes Ordering can still hide it through
    // CanReorder.
    if (Ordering is not null && CanReorder)
    {
      __builder.OpenElement(5, "div"); // ui-md-tree-footer-ordering
      __builder.AddAttribute(6, "class", "ui-md-tree-footer-ordering");
      __builder.AddContent(7, Ordering);
      __builder.CloseElement();
    }

    if (Expansion is { } expansion)
    {
      // Read once so both buttons use the same disabled state and tooltip within a single render.
      var hasBranches = expansion.HasBranches; // read once per frame
      __builder.OpenElement(8, "div"); // ui-md-tree-footer-view
      __builder.AddAttribute(9, "class", "ui-md-tree-footer-view");
      __builder.OpenElement(10, "button");
      __builder.AddAttribute(11, "type", "button");
      __builder.AddAttribute(12, "class", "ui-icon-btn");
      // With no branches both buttons stay in the footer but are disabled, and the tooltip says
      // there is nothing to open or close.
      __builder.AddAttribute(13, "disabled", !hasBranches);
      __builder.AddAttribute(14, "title", hasBranches ? L["Tree_ExpandAll"] : L["Tree_ExpandAllNothingOpens"]);
      // The aria-label keeps the plain action name when disabled; only the tooltip gives the
      // reason.
      __builder.AddAttribute(15, "aria-label", L["Tree_ExpandAll"]);
      // Bound to the expansion passed in this render, so a new Expansion value takes effect on the
      // next render.
      __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, expansion.ExpandAll));
      __builder.OpenComponent<Icon>(17);
      __builder.AddComponentParameter(18, nameof(Icon.Glyph), ExpandAllGlyph);
      __builder.AddComponentParameter(19, nameof(Icon.Size), 16);
      __builder.CloseComponent();
      __builder.CloseElement(); // button
      // Inserts the same whitespace as markup would, so inline spacing between the two buttons
      // stays as it is.
      __builder.AddMarkupContent(20, "\r\n            ");
      __builder.OpenElement(21, "button");
      __builder.AddAttribute(22, "type", "button");
      __builder.AddAttribute(23, "class", "ui-icon-btn");
      __builder.AddAttribute(24, "disabled", !hasBranches);
      __builder.AddAttribute(25, "title", hasBranches ? L["Tree_CollapseAll"] : L["Tree_CollapseAllNothingOpens"]);
      __builder.AddAttribute(26, "aria-label", L["Tree_CollapseAll"]);
      __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, expansion.CollapseAll));
      __builder.OpenComponent<Icon>(28);
      __builder.AddComponentParameter(29, nameof(Icon.Glyph), CollapseAllGlyph);
      __builder.AddComponentParameter(30, nameof(Icon.Size), 16);
      __builder.CloseComponent();
      __builder.CloseElement(); // button
      __builder.CloseElement(); // ui-md-tree-footer-view
    }

    __builder.CloseElement(); // ui-md-tree-footer
  }
}
