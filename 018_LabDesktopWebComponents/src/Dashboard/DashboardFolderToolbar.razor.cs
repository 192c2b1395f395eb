using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// A mini window toolbar for one of the dashboard submenu's own top-level folders.
///
/// <para>
/// Renaming is a draft column inside the submenu (see <c>DashboardSubmenuTree</c>), not a
/// dialog, so this toolbar carries exactly two controls: Rename, which starts that draft, and
/// Remove, which forgets a folder.
/// </para>
/// </summary>
public class DashboardFolderToolbar : ComponentBase
{
    /// <summary>
    /// The header always shows the folder glyph; only the two action glyphs are supplied by the
    /// caller.
    /// </summary>
    private static readonly string FolderGlyph = NodeGlyphs.Folder;

    [Parameter]
    public string? RenameGlyph { get; set; }

    [Parameter]
    public string? DeleteGlyph { get; set; }

    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>The folder's first segment, as the menu header names it.</summary>
    [Parameter]
    public string? FolderName { get; set; }

    /// <summary>
    /// Passed to both buttons alike, so one permission governs rename and remove.
    /// </summary>
    [Parameter]
    public bool Permitted { get; set; }

    /// <summary>A save or import is in flight; both controls refuse.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Why the action cannot be taken right now, or null when it can. When set, it replaces
    /// the purpose text as both buttons' tooltip.
    /// </summary>
    [Parameter]
    public string? BlockReason { get; set; }

    [Parameter]
    public EventCallback OnRename { get; set; }

    [Parameter]
    public EventCallback OnRemove { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ui-md-toolbar dnav-stage-bar");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "ui-md-toolbar-left");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "ui-md-toolbar-title");
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Glyph", (object?)FolderGlyph);
        __builder.AddComponentParameter(8, "Size", (object?)16);
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\r\n            ");
        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "dnav-detail-title");
        __builder.AddContent(12, FolderName);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n        ");
        __builder.OpenComponent<ToolbarButton>(14);
        __builder.AddComponentParameter(15, "Glyph", (object?)RenameGlyph);
        // Resolved on every render, so the label follows the current UI culture.
        __builder.AddComponentParameter(16, "Label", (object?)(string)L["FolderToolbar_Rename"]);
        __builder.AddComponentParameter(17, "Permitted", (object?)Permitted);
        // A block reason replaces the purpose text, so the user sees why the button refuses rather
        // than what it does.
        __builder.AddComponentParameter(18, "Tooltip", (object?)(BlockReason ?? L["FolderToolbar_RenamePurpose"]));
        __builder.AddComponentParameter(19, "Disabled", (object?)Disabled);
        __builder.AddComponentParameter(20, "OnClick", (object?)EventCallback.Factory.Create(this, OnRename));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n    ");
        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "ui-md-toolbar-right");
        __builder.OpenComponent<ToolbarButton>(24);
        __builder.AddComponentParameter(25, "Glyph", (object?)DeleteGlyph);
        __builder.AddComponentParameter(26, "Label", (object?)(string)L["FolderToolbar_Remove"]);
        // Only Remove is marked as dangerous, since it forgets the folder.
        __builder.AddComponentParameter(27, "Danger", (object?)true);
        __builder.AddComponentParameter(28, "Permitted", (object?)Permitted);
        __builder.AddComponentParameter(29, "Tooltip", (object?)(BlockReason ?? L["FolderToolbar_RemovePurpose"]));
        __builder.AddComponentParameter(30, "Disabled", (object?)Disabled);
        __builder.AddComponentParameter(31, "OnClick", (object?)EventCallback.Factory.Create(this, OnRemove));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
