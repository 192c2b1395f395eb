using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// One native library region: icon/title header, optional notice, and the mode's work or chooser
/// content. It is a shell, not a selection component, so its API stays neutral between editing
/// and question construction.
/// </summary>
public class AssetLibraryShell : ComponentBase
{
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>Header glyph; the assets view supplies one from its local symbol vocabulary.</summary>
    [Parameter, EditorRequired] public string Glyph { get; set; } = string.Empty;

    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    [Parameter] public string? Description { get; set; }

    /// <summary>
    /// Declares the library's current purpose, rendered lowercase as the region's
    /// <c>data-mode</c> value and its <c>mode-</c> class.
    /// </summary>
    [Parameter] public AssetLibraryMode Mode { get; set; }

    /// <summary>
    /// When true the shell marks the whole library busy and announces that it is updating.
    /// Child controls still apply their own operation-level guards.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Visible reason shown as a caution note whenever it is set; no command-disable claim is made here.</summary>
    [Parameter] public string? ReadOnlyReason { get; set; }

    /// <summary>Optional count pills, still supplied by the concrete mode content.</summary>
    [Parameter] public RenderFragment? Pills { get; set; }

    /// <summary>The mode's work or chooser content.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; } = default!;

    /// <summary>Extra CSS classes for the region, for an existing visual rhythm.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Lowercase invariant, so the class and data-mode tokens do not shift with the interface
    /// culture.
    /// </summary>
    private string ModeToken => Mode.ToString().ToLowerInvariant();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        // A null Class concatenates as empty, leaving only a trailing space in the class list.
        builder.AddAttribute(1, "class", "lg-panel lg-asset-library-shell mode-" + ModeToken + " " + Class);
        builder.AddAttribute(2, "data-mode", ModeToken);
        // aria-busy is always written, as "false" when idle, so assistive tools see the state flip
        // rather than the attribute come and go.
        builder.AddAttribute(3, "aria-busy", Busy ? "true" : "false");
        builder.AddAttribute(4, "aria-label", Title);

        builder.OpenComponent<PanelHeader>(5);
        builder.AddComponentParameter(6, "Glyph", Glyph);
        builder.AddComponentParameter(7, "Title", Title);
        builder.AddComponentParameter(8, "Sub", Description);
        // Pills is wrapped in a fragment that is always passed, so the header gets content even
        // when the caller supplies none.
        builder.AddAttribute(9, "Pills", (RenderFragment)(pills => pills.AddContent(10, Pills)));
        builder.CloseComponent();

        if (Busy)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "lg-asset-library-busy");
            builder.AddAttribute(13, "role", "status");
            builder.AddAttribute(14, "aria-live", "polite");
            builder.AddContent(15, L["Asset_UpdatingLibrary"].Value);
            builder.CloseElement();
        }

        // An empty reason counts as none; only a non-empty string shows the caution note.
        if (!string.IsNullOrEmpty(ReadOnlyReason))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "ui-note-caution");
            builder.AddAttribute(18, "role", "note");
            builder.AddContent(19, ReadOnlyReason);
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "lg-asset-library-content");
        builder.AddContent(22, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }
}
