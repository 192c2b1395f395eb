using System.Collections.Generic;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// One page's worth of asset cards and its pager — the shared card grid of the asset views.
/// The parent supplies the whole snapshot as <see cref="Rows"/> and an
/// <see cref="AssetPageCursor"/>; the grid slices that snapshot down to the page the cursor names,
/// renders <see cref="ItemTemplate"/> one item at a time so a card's buttons stay the
/// parent's render content, and serves the pager's own Previous / page / Next and the count
/// label from the cursor, in the caller's vocabulary. Once the snapshot is empty it renders
/// <see cref="EmptyState"/> in place of the grid and pager.
/// <para>
/// The supplied snapshot is the contract and stays the caller's to own. The page-scroll it owes
/// after a turn lives here, beside the cursor it listens to, once <see cref="_topOwed"/> is up.
/// </para>
/// </summary>
public class AssetCardGrid<TItem> : ComponentBase
{
    /// <summary>Guards the grid's script calls, logged under the web asset library.</summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Web asset library");

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;

    /// <summary>The full snapshot the caller's <see cref="Cursor"/> pages over; the parent owns it.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Rows { get; set; } = [];

    /// <summary>The page cursor; its total is re-synced from <see cref="Rows"/> whenever parameters are set.</summary>
    [Parameter, EditorRequired] public AssetPageCursor Cursor { get; set; } = null!;

    /// <summary>The caller's render content for one card; the parent owns each card's buttons and selection rings.</summary>
    [Parameter, EditorRequired] public RenderFragment<TItem> ItemTemplate { get; set; } = null!;

    /// <summary>Rendered once the snapshot is empty, instead of the grid and pager.</summary>
    [Parameter] public RenderFragment? EmptyState { get; set; }

    /// <summary>One item, as the counts name it — "word", "grammar form".</summary>
    [Parameter, EditorRequired] public string Noun { get; set; } = string.Empty;

    /// <summary>Plural of <see cref="Noun"/>, supplied by the caller.</summary>
    [Parameter, EditorRequired] public string NounPlural { get; set; } = string.Empty;

    /// <summary>
    /// The name the pager names itself by — "Words" / "Grammar forms" — so a screen reader meets
    /// the region as "Words, pages" rather than as an unnamed navigation; it falls back to the
    /// library's own name when the caller has nothing to say.
    /// </summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>
    /// The CSS grid class the card container carries; the column count lives in CSS, and this
    /// names which grid the caller wants.
    /// </summary>
    [Parameter] public string? GridClass { get; set; }

    private ElementReference _results;

    /// <summary>A turn's scroll the next render owes; raised on Previous / Next, cleared by <see cref="OnAfterRenderAsync"/>.</summary>
    private bool _topOwed;

    /// <summary>
    /// The shared "1 of 1 words" / "3 of 12 grammar forms" counter, reported in the caller's
    /// vocabulary.
    /// </summary>
    private string CountText => Cursor.Total == 1
        ? L["Asset_OneOf", Noun]
        : L["Asset_ManyOf", Cursor.Total, NounPlural];

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-asset-results");
        // The reference points at the counter wrapper, which renders even when the snapshot is
        // empty, so the scroll call always has a target ahead of the grid.
        builder.AddElementReferenceCapture(2, element => _results = element);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "role", "status");
        builder.AddAttribute(5, "aria-live", "polite");
        builder.AddContent(6, CountText);
        builder.CloseElement();

        // The range label shows only when there is something to count; with a zero total there is
        // no first or last item on the page.
        if (Cursor.Total > 0)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "ui-asset-range");
            builder.AddContent(9, L["Asset_Range", Cursor.FirstOnPage, Cursor.LastOnPage, Cursor.Total].Value);
            builder.CloseElement();
        }

        builder.CloseElement();

        // An empty snapshot ends the render here, after the counter, so the empty state replaces
        // both the grid and the pager while the count still reads zero.
        if (Cursor.Total == 0)
        {
            builder.AddContent(10, EmptyState);
            return;
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ui-asset-grid " + GridClass);
        // Only the current page's items render; the cursor does the slicing and Rows stays the
        // whole snapshot the parent owns.
        foreach (var item in Cursor.Slice(Rows))
        {
            // Each item reuses sequence 13 inside the loop, so the renderer diffs the cards by
            // position rather than by item identity.
            builder.AddContent(13, ItemTemplate(item));
        }
        builder.CloseElement();

        // A single page needs no pager, so nothing follows the grid then.
        if (Cursor.PageCount <= 1)
        {
            return;
        }

        // The caller's label wins, even an empty one; only null falls back to the library's own
        // name.
        var pagerName = Label ?? L["Asset_LibraryLabel"].Value;

        builder.OpenElement(14, "nav");
        builder.AddAttribute(15, "class", "ui-asset-pagination");
        builder.AddAttribute(16, "aria-label", L["Asset_PagesLabel", pagerName].Value);

        builder.OpenComponent<Button>(17);
        // Disabled buttons stay in the markup at either end, so the pager keeps its layout as the
        // cursor moves.
        builder.AddComponentParameter(18, "Disabled", !Cursor.CanPrevious);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create(this, PreviousPage));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, L["Asset_Previous"].Value)));
        builder.CloseComponent();

        builder.AddMarkupContent(22, "\r\n            ");

        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "aria-live", "polite");
        builder.AddContent(25, L["Asset_Page", Cursor.PageIndex + 1, Cursor.PageCount].Value);
        builder.CloseElement();

        builder.AddMarkupContent(26, "\r\n            ");

        builder.OpenComponent<Button>(27);
        builder.AddComponentParameter(28, "Disabled", !Cursor.CanNext);
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, NextPage));
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(content => content.AddContent(31, L["Asset_Next"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>Re-syncs the cursor's total to the snapshot in hand.</summary>
    protected override void OnParametersSet()
    {
        // Setting the total here, before each render, keeps the page count and range in step with
        // a snapshot that grew or shrank; the total is the row count of the snapshot as a whole,
        // not of the page.
        Cursor.SetTotal(Rows.Count);
    }

    private void PreviousPage()
    {
        Cursor.Previous();
        // The flag goes up after the cursor moves, so the render that follows the click carries
        // the new page and then owes the scroll.
        _topOwed = true;
    }

    private void NextPage()
    {
        Cursor.Next();
        _topOwed = true;
    }

    /// <inheritdoc />
    /// <remarks>
    /// After a turn the grid opens at its top — a card list can be taller than the page's room,
    /// and the pager's Next would otherwise sit past the fold while the rows changed above it.
    /// </remarks>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_topOwed)
        {
            return;
        }

        // The flag is cleared before the call, so a failed or slow scroll is never retried on
        // later renders that did not come from a turn.
        _topOwed = false;
        // The scroll runs after render so the element reference is set and the new cards are
        // already in the page.
        await _interop.WiringAsync("fentatiaAssets.gridTop", "a page turned in the library opens at the foot of the grid instead of at its first cards",
            () => JS.InvokeVoidAsync("fentatiaAssets.gridTop", _results).AsTask());
    }
}
