using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// /dashboard as a folder: a folder of the navigation tree has no fields or grid of its own to show
/// (a folder is browsable, not an item); what it DOES have is its sub-folders
/// and the screens filed under it. A marked screen is revealed with the shared <see cref="MarkReveal"/>.
/// Clicking a screen or a sub-folder emits it; this component knows nothing of the host's navigation
/// policy. The app-root label for a top-level folder is <see cref="TopLevelName"/>.
/// </summary>
public partial class DashboardFolderView
{
    /// <summary>
    /// Required: the markup and OnParametersSet read Folder's Dashboards and Children without a
    /// null check.
    /// </summary>
    [Parameter, EditorRequired] public DashboardFolderNode Folder { get; set; } = null!;
    [Parameter] public EventCallback<DashboardDefinition> OnOpen { get; set; }
    [Parameter] public EventCallback<string> OnOpenFolder { get; set; }
    [Parameter] public Guid? MarkedId { get; set; }

    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// Shared by the sub-folder buttons and the empty-state icon, so both show the same folder
    /// glyph.
    /// </summary>
    private static readonly string FolderGlyph = NodeGlyphs.Folder;

    /// <summary>
    /// Bound only when this folder has at least one screen; with none the wall div is not rendered
    /// and the reference stays default.
    /// </summary>
    private ElementReference _wall;
    private readonly MarkReveal _reveal = new("Folder view", LogSource.Web);

    /// <summary>A top-level screen's container as the folder view names it — the app-root label,
    /// not the container's literal name.</summary>
    public static string TopLevelName(IStringLocalizer<DashboardStrings> text)
        => text["FolderView_TopLevel"];

    // ── mark reveal — tracks the marked screen only when it is filed in this folder.

    protected override void OnParametersSet()
    {
        Guid? marked = MarkedId;
        // The reveal only tracks an id that matches a screen in this folder; a marked screen filed
        // elsewhere yields null, so no card here is revealed for it.
        _reveal.Track(marked is { } id && Folder.Dashboards.Any(screen => screen.Id == id) ? marked : null);
    }

    // After each render the mark reveal gets its turn on the screen wall.
    protected override async Task OnAfterRenderAsync(bool firstRender)
        => await _reveal.SpendAsync(JS, _wall);

    /// <summary>A card's glyph IS the screen's own mark — found in the same
    /// catalog the designer picks from. A screen whose mark isn't a catalog member (old data) falls back
    /// to the screen glyph.</summary>
    private static string Marking(DashboardDefinition screen)
        => FluentIconCatalog.FindGlyph(screen.Icon) is { Length: > 0 } glyph
            ? glyph
            : NodeGlyphs.Screen;

    /// <summary>This folder's opening row — what is filed under it.</summary>
    private string WhatThisShows
    {
        get
        {
            // Only screens are counted here: zero screens picks the folders-only or nothing-filed
            // line by whether sub-folders exist, one uses the singular string, and two or more
            // pass n into the format.
            int n = Folder.Dashboards.Count;
            return n == 0
                ? Folder.Children.Count > 0 ? L["FolderView_FoldersOnly"] : L["FolderView_NothingFiled"]
                : n == 1 ? L["FolderView_OneScreenFiled"] : L["FolderView_ScreensFiled", n];
        }
    }

    /// <summary>A sub-folder's count line: an empty one says so in words, never a bare "0".</summary>
    private string Holding(DashboardFolderNode child)
    {
        // TotalCount is the child's own count, not the number of cards shown here; it decides
        // between the none, one and many wordings.
        int n = child.TotalCount;
        return n == 0 ? L["FolderView_HoldsNone"] : n == 1 ? L["FolderView_HoldsOne"] : L["FolderView_HoldsMany", n];
    }
}
