using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Logic;
/// <summary>
/// The right pane when a folder is selected: a small header, the selected
/// folder's HOS address (so the tree needn't widen to show it), and its
/// contained folders and points in a read-only grid (each row has an open button).
/// </summary>
public partial class LogicFolderPanel
{
    /// <summary>
    /// Shared with the tree's folder nodes so the panel header shows the same icon as the selected
    /// folder.
    /// </summary>
    private static readonly string FolderGlyph = NodeGlyphs.Folder;
    /// <summary>
    /// Built once from the code point and reused for every row's open button, rather than converted
    /// per render.
    /// </summary>
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);

    /// <summary>The page; carries the folder data, the marked-row state and handlers.</summary>
    [Parameter, EditorRequired]
    public Pages.Logic? Page { get; set; }

    /// <summary>
    /// Resolved by Blazor injection before the first render, so the markup can read it without a
    /// null check.
    /// </summary>
    [Inject]
    private IStringLocalizer<LogicStrings> L { get; set; } = default!;
}
