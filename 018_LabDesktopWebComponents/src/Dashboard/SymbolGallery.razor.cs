using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// Searchable catalogue of circuit symbols. The page owns the data and decides what a selection means;
/// the gallery only filters, pages, and reports the chosen reference.
/// </summary>
public partial class SymbolGallery
{
    /// <summary>Shared symbol wording, used for the message shown when a drawing cannot be read.</summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Words { get; set; } = default!;

    /// <summary>Shared interface language, so the gallery's own labels follow the switcher without a reload.</summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.DashboardStrings> L { get; set; } = default!;

    // Each gallery needs its own filter ids, so the <label for> each filter carries stays
    // unambiguous when a page holds more than one gallery.
    private readonly string _searchId = "symbol-search-" + Guid.NewGuid().ToString("N");
    private readonly string _libraryId = "symbol-library-" + Guid.NewGuid().ToString("N");
    private readonly string _categoryId = "symbol-category-" + Guid.NewGuid().ToString("N");

    private string _query = "";
    private string _library = "";
    private string _category = "";
    private IReadOnlyList<LibraryOption> _libraries = Array.Empty<LibraryOption>();
    private IReadOnlyList<string> _categories = Array.Empty<string>();
    private IReadOnlyList<SymbolCatalogItem> _filtered = Array.Empty<SymbolCatalogItem>();

    [Parameter, EditorRequired]
    public IReadOnlyList<SymbolCatalogItem> Items { get; set; } = Array.Empty<SymbolCatalogItem>();

    /// <summary>Reference of the symbol being edited here, so its card is shown as selected.</summary>
    [Parameter]
    public string? SelectedReference { get; set; }

    [Parameter]
    public EventCallback<string> SelectedReferenceChanged { get; set; }

    /// <summary>Side-rail layout: fixed page size, no page-size picker and no library note.</summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// The signed-in user's own library could not be loaded, so the palette below shows only the
    /// built-in set. The panel surfaces this as a note rather than swallowing the failure — an
    /// unreachable store is not the same as an empty one.
    /// </summary>
    [Parameter]
    public bool UserLibraryUnavailable { get; set; }

    // Page size lives outside the gallery so the choice survives the gallery being recreated.
    [Parameter]
    public int? PageSize { get; set; }

    [Parameter]
    public EventCallback<int> PageSizeChanged { get; set; }

    /// <summary>Gives the selected card an id, so a rail can center it after reopening.</summary>
    [Parameter]
    public Func<SymbolCatalogItem, string>? ItemIdSelector { get; set; }

    /// <summary>Script run when a card starts being dragged; cards whose drawing cannot be read are not draggable.</summary>
    [Parameter]
    public Func<SymbolCatalogItem, string?>? CardDragStartScript { get; set; }

    /// <summary>
    /// Reveals the selected symbol when the gallery receives it, widening the filters if they hide it.
    /// </summary>
    [Parameter]
    public bool KeepSelectedInView { get; set; }

    private AssetPageCursor _page = default!;
    private AssetOrigin _origin;
    private string? _shownReference;

    private LibraryOption? SelectedLibrary =>
        _libraries.FirstOrDefault(option => string.Equals(option.Key, _library, StringComparison.OrdinalIgnoreCase));

    private bool IsSelected(SymbolCatalogItem item) => string.Equals(item.Reference, SelectedReference, StringComparison.Ordinal);

    /// <summary>
    /// PageSize is read once here to build the cursor. After that, OnParametersSet and
    /// OnPageSizeChanged only adjust it.
    /// </summary>
    protected override void OnInitialized() => _page = new(Compact ? CompactPageSize : PageSize ?? 48);

    /// <summary>The compact rail always shows the same twelve symbols per page.</summary>
    private const int CompactPageSize = 12;

    protected override void OnParametersSet()
    {
        // The compact rail keeps its fixed size even when a PageSize arrives, so the parent's
        // choice only applies to the full layout.
        if (!Compact && PageSize is { } size) _page.PageSize = size;
        // Symbols with a blank library key never become picker options. The name and description
        // of each library come from its first symbol, and keys are grouped case-insensitively.
        _libraries = Items
            .Where(item => !string.IsNullOrWhiteSpace(item.LibraryKey))
            .GroupBy(item => item.LibraryKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new LibraryOption(group.Key, group.First().Library, group.First().LibraryDescription, group.Count()))
            .ToList();
        // The chosen library can disappear when Items changes. It falls back to "all" so the
        // filter never points at a key the picker cannot show.
        if (_library.Length > 0 && !_libraries.Any(option => string.Equals(option.Key, _library, StringComparison.OrdinalIgnoreCase)))
        {
            _library = "";
        }
        _categories = Items
            .Where(item => _library.Length == 0 || string.Equals(item.LibraryKey, _library, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Category).Where(category => !string.IsNullOrWhiteSpace(category)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase).ToList();
        // Runs after the categories are rebuilt for the library that is still valid, so a category
        // that no longer exists there is dropped as well.
        if (_category.Length > 0 && !_categories.Contains(_category, StringComparer.OrdinalIgnoreCase)) _category = "";
        // A parameter update is not a user action. The reader stays on the current page, and
        // SetTotal is left to handle a total that has shrunk.
        Refresh(resetPage: false);
        // Must follow Refresh, because ShowSelected searches the freshly filtered list to decide
        // whether to widen the filters.
        ShowSelected();
    }

    /// <summary>
    /// Brings the selected symbol into view, widening a stale filter if it no longer matches.
    /// </summary>
    private void ShowSelected()
    {
        if (!KeepSelectedInView) return;
        var reference = SelectedReference;
        // Nothing happens when no reference is selected, when this reference was already revealed,
        // or when the catalogue does not hold it. Remembering the reference in _shownReference
        // means later parameter updates leave the reader's paging alone until the selection
        // changes.
        if (reference is null || string.Equals(reference, _shownReference, StringComparison.Ordinal) || !Items.Any(item => string.Equals(item.Reference, reference, StringComparison.Ordinal))) return;
        _shownReference = reference;
        // The filters are widened only when the current result hides the selection. A selection
        // that is already visible keeps the user's filters as they are.
        if (!_filtered.Any(item => string.Equals(item.Reference, reference, StringComparison.Ordinal))) ClearFilters();
        // The position inside _filtered decides the page. For example, with a page size of 12,
        // index 30 lands on the third page.
        for (var index = 0; index < _filtered.Count; index++)
        {
            if (!string.Equals(_filtered[index].Reference, reference, StringComparison.Ordinal)) continue;
            _page.Reveal(index);
            return;
        }
    }

    private void OnSearch(string text)
    {
        _query = text;
        Refresh();
    }

    /// <summary>
    /// The Category picker's options: the localizable &ldquo;all&rdquo; choice first, then the
    /// distinct categories of the current library as stored.
    /// </summary>
    private IReadOnlyList<string> CategoryFilterOptions => ["", .. _categories];

    /// <summary>The localizable label for a Category filter option; the "" sentinel is "All".</summary>
    private string CategoryFilterLabel(string category)
        => category.Length == 0 ? L["Gallery_AllCategories"] : category;

    /// <summary>
    /// The Library picker's options: the localizable &ldquo;every library&rdquo; choice first, then
    /// the keys of the real libraries.
    /// </summary>
    private IReadOnlyList<string> LibraryFilterOptions => ["", .. _libraries.Select(library => library.Key)];

    /// <summary>The localizable label for a Library filter option; the "" sentinel is "All".</summary>
    private string LibraryFilterLabel(string key)
    {
        // The "all" option's count is the whole catalogue, including symbols with no library key.
        if (key.Length == 0) return L["Gallery_AllLibraries", Items.Count];
        var library = _libraries.FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase));
        // Falls back to the raw key only if the option list and _libraries disagree.
        return library is null ? key : L["Gallery_LibraryOption", library.Name, library.Count];
    }

    private void OnCategoryChanged(string value)
    {
        _category = value;
        Refresh();
    }

    private void OnLibraryChanged(string value)
    {
        _library = value;
        // The old category may not exist in the new library, so it is cleared before the
        // categories are rebuilt.
        _category = "";
        // The categories must be rebuilt before Refresh, so the picker and the filtered list agree
        // on one library.
        RefreshCategories();
        Refresh();
    }

    private void OnOriginChanged(AssetOrigin origin)
    {
        _origin = origin;
        Refresh();
    }

    private Task OnPageSizeChanged(int size)
    {
        _page.PageSize = size;
        // Only the full layout shows the page-size picker, so the compact rail never reports a
        // size. The parent is told about the new size so the choice survives if the gallery is
        // recreated.
        return PageSizeChanged.InvokeAsync(size);
    }

    /// <summary>
    /// Back to the whole catalogue. Shared by the toolbar's Reset and the empty state, which is often
    /// the only way out when a filter matches nothing and the toolbar is the thing hiding the rows.
    /// </summary>
    private void ClearFilters()
    {
        _query = "";
        _library = "";
        _category = "";
        // The origin is reset along with the text filters, because any of them alone can hide
        // every row.
        _origin = AssetOrigin.All;
        RefreshCategories();
        Refresh();
    }

    /// <summary>Applies the search text, library, category and origin filters to the catalogue.</summary>
    private void Refresh(bool resetPage = true)
    {
        // A change made by the user starts again at the first page, since the old page number may
        // point past the new total.
        if (resetPage) _page.First();
        // Every filter uses an empty string to mean "no constraint". Library and category are
        // compared case-insensitively, to match how the picker options were grouped.
        _filtered = Items
            .Where(item => item.Matches(_query))
            .Where(item => _library.Length == 0 || string.Equals(item.LibraryKey, _library, StringComparison.OrdinalIgnoreCase))
            .Where(item => _category.Length == 0 || string.Equals(item.Category, _category, StringComparison.OrdinalIgnoreCase))
            .Where(item => _origin switch
            {
                AssetOrigin.System => item.IsSystem,
                AssetOrigin.Mine => !item.IsSystem,
                _ => true
            })
            .ToList();
        _page.SetTotal(_filtered.Count);
    }

    /// <summary>Rebuilds the distinct categories of the current library.</summary>
    private void RefreshCategories()
    {
        // This uses the same rules as the category list built in OnParametersSet. The two must
        // stay in step, or the picker will disagree with the filter.
        _categories = Items
            .Where(item => _library.Length == 0 || string.Equals(item.LibraryKey, _library, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Category).Where(category => !string.IsNullOrWhiteSpace(category)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The symbol card's tooltip: the symbol's name, then its long-form description when it has one.
    /// Falls back to the bare name when no description is loaded, and to the unreadable-drawing
    /// message when the drawing cannot be read.
    /// </summary>
    private string CardTitle(SymbolCatalogItem item)
    {
        if (item.DrawingUnreadable) return Unreadable(item);
        // A description made only of whitespace counts as none, so the tooltip shows the bare
        // name.
        return string.IsNullOrWhiteSpace(item.Description) ? item.Name : L["Gallery_CardTitle", item.Name, item.Description].Value;
    }

    /// <summary>The accessible label for a card.</summary>
    private string CardLabel(SymbolCatalogItem item)
        => item.DrawingUnreadable
            ? $"{item.Name}, {item.Library}, {Unreadable(item)}"
            : $"{item.Name}, {item.Library}, {item.Category}";

    /// <summary>
    /// This wording comes from the shared localizer rather than the gallery's own, so the message
    /// matches the one used elsewhere for the same symbol.
    /// </summary>
    private string Unreadable(SymbolCatalogItem item) => Words["Symbol_DrawingUnreadable", item.Name].Value;

    private string RailText(SymbolCatalogItem item) => item.DrawingUnreadable ? Unreadable(item) : CapabilityText(item);

    /// <summary>The one-line summary a symbol gets in its grid card.</summary>
    private string CapabilityText(SymbolCatalogItem item)
    {
        // The first part of the summary depends on the number of slots: none, exactly one, or a
        // count for two or more.
        var signals = item.Slots.Count switch
        {
            0 => L["Gallery_Static"].Value,
            1 => L["Gallery_OneInput"].Value,
            _ => L["Gallery_Inputs", item.Slots.Count].Value
        };
        // When there are no terminals the slot wording stands alone. Otherwise the two parts are
        // joined by the Gallery_Capability template.
        return item.Terminals.Count switch
        {
            0 => signals,
            1 => L["Gallery_Capability", signals, L["Gallery_OneTerminal"]].Value,
            _ => L["Gallery_Capability", signals, L["Gallery_Terminals", item.Terminals.Count]].Value
        };
    }

    /// <summary>One library in the Library picker, with how many symbols it holds.</summary>
    private sealed record LibraryOption(string Key, string Name, string Description, int Count);
}
