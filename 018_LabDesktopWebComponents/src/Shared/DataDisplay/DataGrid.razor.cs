using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// Generic grid - WCAG: header cells carry <c>role="columnheader"</c><br />
/// Supports sorting via user clicking on column header (<para><see cref="DataColumn{TItem}.SortKey"/></para>)
/// <br /><br />
/// ----------------------------------------------------------
/// <para>
/// ■ <see cref="MinHeightPx"/>      - min height of body; grid won't collapse when 0 rows ⸻
/// ■ <see cref="MaxHeightPx"/>      - max height of grid and body, applied while the grid scrolls ⸻
/// ■ <see cref="PinnedColumns"/>    - sticky first N columns ⸻
/// ■ <see cref="GroupBy"/>          - non-selectable group header row per distinct key ⸻
/// ■ <see cref="Compact"/>          - toggle to compact UI ⸻
/// ■ <see cref="EmptyText"/>        - placeholder when no rows ⸻
/// ■ <see cref="Virtualized"/>      - virtualized body, true by default ⸻
/// </para>
/// <br /><br />
/// ----------------------------------------------------------
/// <para>
/// The header is rendered in &lt;div class="ui-grid-head"&gt; while <br />
/// the grid body is &lt;div class="ui-grid-body"&gt; holding either a Virtualize over the rows or the rows themselves
/// </para>
/// <br /><br />
/// ----------------------------------------------------------
/// <para>
/// NOTE: revealing a row calls into JS
/// </para>
/// </summary>
public class DataGrid<TItem> : ComponentBase, IDataGridColumnSink<TItem>
{
    /// <summary>Rows; will always come via parameter, may be empty</summary>
    [Parameter][EditorRequired]
    public IReadOnlyList<TItem> Items { get; set; } = [];

    /// <summary>defines columns in razor</summary>
    [Parameter]
    public RenderFragment? Columns { get; set; }

    // [CSS] //

    /// <summary>max height in pixels; only applied while the grid scrolls (pinned columns, groups or row actions)</summary>
    [Parameter]
    public int? MaxHeightPx { get; set; }

    /// <summary>Consumer-extension CSS hook, appended to the grid's root classes.
    /// <br/><i>Note: Consumer-extension means for developer to extend <see cref="Class"/> from it's own context of dev</i>
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary> groups rows under a header row per distinct key. </summary>
    [Parameter]
    public Func<TItem, string>? GroupBy { get; set; } = null;

    /// <summary>Orders the GROUPS by the returned key.
    /// But the order within a group remains untouched</summary>
    [Parameter]
    public Func<TItem, IComparable >? GroupOrder { get; set; } = null;



    /// <summary>Tighter rows; also drops to the .compact skin of the tokens</summary>
    [Parameter]
    public bool Compact { get; set; } = false; // default is compact=false

    /// <summary>
    /// first N columns stick on horizontal scroll (frozen master-data keys).
    /// default is 0, so nothing pins
    /// </summary>
    [Parameter]
    public int PinnedColumns { get; set; } = 0;





    /// <summary>minimum height of the grid body in pixels</summary>
    [Parameter]
    public int MinHeightPx { get; set; }

    /// <summary>if grid has zero Items to show, then will simply show zhis string - so that it wont look like a glitch</summary>
    [Parameter]
    public string? EmptyText { get; set; } = null;


    // [ROW SELECTION] //

    /// <summary>Row predicate; a selected row gets the "selected" class and aria-selected="true"</summary>
    [Parameter]
    public Func<TItem, bool>? IsRowSelected { get; set; } = null;

    /// <summary>raised with the row's item when a row that is not yet selected is clicked or focused.
    /// Optional for the caller - say somewhere in overview, so that when ie. user clicks on an entity in the grid,
    /// properties of that entity are shown, something like that</summary>
    [Parameter]
    public EventCallback<TItem> OnRowSelected { get; set; } = default;

    // [Virtualize Blazor component's params] // 

    /// <summary>Blazor native virtualize will kinda "hide" the rows that are not in the current view and will not make present in DOM</summary>
    [Parameter]
    public bool Virtualized { get; set; } = true; // should be true by default


    /// <summary>a row is selectable only when both the predicate and the callback are set.</summary>
    private bool Selectable
        => IsRowSelected is not null && OnRowSelected.HasDelegate;

    /// <summary>
    /// A click or focus on a row that is already selected raises nothing. This way, focusin after a
    /// click does not fire the callback twice.
    /// </summary>
    private Task SelectRow(TItem item) => !(IsRowSelected?.Invoke(item) ?? false)
            ? OnRowSelected.InvokeAsync(item)
            : Task.CompletedTask;


    [Parameter]
    public TItem? RevealRow { get; set; } = default;


    [Parameter]
    public Func<TItem, object>? RowKey { get; set; } = null;





    protected override void OnParametersSet()
    {
        // nowhere to reveal
        if (RevealRow == null)
        { _revealed = null; return; }

        // a new row to reveal, or just a parameter refresh
        object? key = KeyOf(RevealRow);
        // The same key arriving again on a parameter refresh must not scroll the grid back to that
        // row. Only a different key queues a new reveal.
        if (Equals(key, _revealed))
            return;

        _revealed = key;
        _revealPending = key;
    }
    private object? KeyOf(TItem item)
        => RowKey is { } f ? f(item) : item; // object key, or default i/e. row itself

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The pending key is cleared before the await. A render that happens during the JS call
        // then cannot reveal the same row a second time.
        if (_revealPending is not { } key)
            return;
        _revealPending = null;

        // The index counts group header rows, so it matches the row's position in the list handed
        // to Virtualize. For example, with one header and three rows, the second item has index 2.
        int index = RevealIndex(Rows(), key);
        if (index < 0)
            return;

        await _interop.WiringAsync("fentatiaGrid.reveal",
        "the row a create made is not brought into view",
        async () => await JS.InvokeVoidAsync("fentatiaGrid.reveal", _gridElement, index));
    }

    /// <summary>The row index of the revealed item within these (for a virtualized grid: absolute) rows</summary>
    private int RevealIndex(List<GridRow> rows, object key)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            GridRow row = rows[i];

            if (row.IsGroupHeader)
                continue;
            if (row.Item is { } item && Equals(KeyOf(item), key))
                return i;

        } return -1;
    }


    private bool IsRevealRow(TItem item) =>
        _revealed is { } key && item != null && Equals(KeyOf(item), key);





    // [...] //


    /// <summary>columns reported by the child column components</summary>
    private readonly List<DataColumn<TItem>> _columns = [];

    /// <summary>bumped only when the column set changes for real; see <see cref="BuildRenderTree"/></summary>
    private int _columnGeneration;

    private bool _rebuilding;
    private bool _collecting;



    /// <summary>seperated column pass to simply collect columns, so that there's no useless re-render</summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        this.BeginColumnPass();

        __builder.OpenComponent<CascadingValue<IDataGridColumnSink<TItem>>>(0);
        __builder.AddComponentParameter(1, "Value", this);
        __builder.AddComponentParameter(2, "IsFixed", true);


        // /[COLUMN PASS: ]\ // // // // // // // // // // // // // // // // // // // // // // // // 
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(4, "div");
            __builder2.AddAttribute(5, "class", "ui-grid-columns-sink");
            __builder2.AddAttribute(6, "style", "display:none");
            // The key changes only when the column generation is bumped. The new key makes Blazor
            // dispose the old column components and create new ones, so they report again into the
            // cleared list in declaration order.
            __builder2.SetKey(this._columnGeneration);
            __builder2.AddContent(7, Columns);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent(); 
        __builder.AddMarkupContent(8, "\r\n\r\n");


        // /[GRID: ]\ // // // // // // // // // // // // // // // // // // // // // // // // 
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "ui-grid " + Class + " " + (Compact ? "compact" : null) + " " + (Pins ? "pin-first" : null) + " " + (Groups ? "grouped" : null) + " " + (RowActions ? "row-actions" : null));
        __builder.AddAttribute(11, "style", GridStyle);
        __builder.AddAttribute(12, "role", "table");
        __builder.AddElementReferenceCapture(13, (__value) => {
            this._gridElement = __value;
        });




        // /[HEADER DIV: ]\ // // // // // // // // // // // // // // // // // // // // // // // // 
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "ui-grid-head");
        __builder.AddAttribute(16, "role", "row");
        foreach (DataColumn<TItem> column in this._columns)
        {
            int num3 = this._columns.IndexOf(column);
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "ui-grid-cell ui-grid-th " + (column.AlignEnd ? "end" : null) + " " + (column.SortKey != null ? "sortable" : null) + " " + this.PinClass(num3) + " " + this.ActionsClass(num3));
            __builder.AddAttribute(19, "role", "columnheader");
            __builder.AddAttribute(20, "aria-sort", this.SortState(column));
            __builder.AddAttribute(21, "style", this.PinOffset(num3));
            __builder.AddAttribute(22, "title", (string.IsNullOrWhiteSpace(column.Header) ? null : column.Header));
            __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create((object)this, new Action(() => OnHeaderClick(column))));
            __builder.OpenElement(24, "span");
            __builder.AddContent(25, column.Header);
            __builder.CloseElement();
            if (object.ReferenceEquals(this._sortColumn, column))
            {
                __builder.OpenElement(26, "span");
                __builder.AddAttribute(27, "class", "ui-grid-sort");
                __builder.AddContent(28, this._sortDescending ? "▼" : "▲");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement(); // HEADER DIV
        __builder.AddMarkupContent(29, "\r\n\r\n    ");


        // /[BODY DIV: ]\ // // // // // // // // // // // // // // // // // // // // // // // // 
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "ui-grid-body");
        __builder.AddAttribute(32, "role", "rowgroup");
        __builder.AddAttribute(33, "style", this.BodyStyle);
        List<GridRow> list = this.Rows();

        //[Empty] //
        if (list.Count == 0)
        {
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "ui-grid-empty");
            // An empty string in EmptyText is used as given. Only a null value falls back to the
            // localized text.
            __builder.AddContent(36, EmptyText ?? (string)L["Grid_NoRows"]);
            __builder.CloseElement();
        }


        //[Virtualized] //
        else if (this.Virtualized)
        {
            __builder.OpenComponent<Virtualize<GridRow>>(37);
            // Group header rows are virtualized items too, so they take up an ItemSize slot just
            // like item rows do.
            __builder.AddComponentParameter(38, "Items", list);
            __builder.AddComponentParameter(39, "ItemContent", (RenderFragment<GridRow>)this.RenderRow);
            // This must match the CSS row height. Virtualize uses it to size its spacers, and the
            // reveal index is multiplied against this size in the scroll position.
            __builder.AddComponentParameter(40, "ItemSize", 36.0F);
            __builder.CloseComponent();
        }
        else
        { // [Not Virtualized] =>
            __builder.AddContent(41, this.RenderRows(list));
        }
        __builder.CloseElement();
        __builder.CloseElement(); // TABLE DIV -> GRID
    }

    private bool Pins          //  root receives ".pin-first"
        => PinnedColumns > 0;
    private bool Groups        //  root receives ".grouped"
        => GroupBy != null;
    /// <summary>
    /// Pinned columns, groups and row actions make the grid itself the scroll viewport. Only in
    /// those cases does MaxHeightPx apply to both the grid and the body.
    /// </summary>
    private bool GridScrolls   //  grid viewport creator
        => Pins || Groups ||
           RowActions;


    private string GridStyle   // base grid stylesheet
        => $"--grid-cols:{string.Join(' ', _columns.Select(TrackSize))};"
          + $"--grid-min-width:{MinContentWidth}px"
           + (Pins ? $";--grid-pin-width:{PinnedWidth}px" : "")
            + (RowActions ? $";--grid-actions-width:{Floor(_columns[^1])}px" : "")
             + (GridScrolls && MaxHeightPx is { } h ? $";max-height:{h}px" : "");



    private string BodyStyle // basically the set height
        => $"max-height:{(GridScrolls && MaxHeightPx is { } h ? h + "px" : "none")};min-height:{MinHeightPx}px";






    // <-- row actions: the last column is a headerless template column <-
    private bool RowActions
        => _columns.Count > 1
           && _columns[^1] is { } last && last.CellTemplate != null
                 && string.IsNullOrWhiteSpace(last.Header);

    private string? ActionsClass(int index)
        => RowActions && index == _columns.Count - 1 ? "ui-grid-actions-cell" : null;

    private int PinCount
        => Math.Clamp(PinnedColumns, 0, _columns.Count);

    // if given index is pinned, return its pin classes
    private string? PinClass(int index)
        => (uint)index < (uint)PinCount
            ? index == PinCount - 1 ? "ui-grid-pin ui-grid-pin-edge" : "ui-grid-pin"
            : null;

    private string? PinOffset(int index)
        => index <= 0 || index >= PinCount
            ? null
            : $"left:{_columns.Take(index).Sum(Floor)}px";
    private int PinnedWidth
        => _columns.Take(PinCount).Sum(Floor); // total width of the pinned columns
    // // column widths: "*" or "n*" become fr tracks, anything else is used as is // // // // //

    private static string TrackSize(DataColumn<TItem> column)
    {
        string? width = column.Width;
        if (string.IsNullOrWhiteSpace(width))
            return "auto";

        string t = width.Trim();
        if (!t.EndsWith('*'))
            return t;

        string unit = t[..^1];
        string floor = Pixels(column.MinWidth) is { } px ? $"{px}px" : "0";

        // For "2*" with MinWidth "90px", this gives minmax(90px,2fr). A bare "*" gives
        // minmax(0,1fr).
        return $"minmax({floor},{(unit.Length == 0 ? "1" : unit)}fr)";
    }
    /// <summary>Sum of the columns' pixel floors; the grid's minimum width</summary>
    private int MinContentWidth
        => _columns.Sum(Floor);


    // needed for <th style	= "@PinOffset(index)">
    private static int Floor(DataColumn<TItem> column)
        => Pixels(column.Width) ?? Pixels(column.MinWidth) ?? 0;

    private static int? Pixels(string? width)
    {   if (string.IsNullOrWhiteSpace(width))
            return null;

        string t = width.Trim();

        // Only whole values in px are read, parsed with the invariant culture so the result does
        // not depend on the user's locale. Values like "10rem" or "12.5px" yield null.
        return t.EndsWith("px", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(t[..^2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int px)
               ? px : null;
    }
   
    /// <summary>renders a single row, either a group header or an item row</summary>
    private RenderFragment RenderRow(GridRow row) => (__builder) =>
        {
            // [Group header (non-selectable; there's no area of a cell in this row)] //
            if (row.IsGroupHeader)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "ui-grid-group-head");
                    __builder.OpenElement(2, "span");
                    __builder.AddAttribute(3, "class", "ui-grid-group-name");
                    __builder.AddContent(4, row.GroupName);

                        __builder.OpenElement(5, "span");
                        __builder.AddAttribute(6, "class", "ui-grid-group-count");
                        __builder.AddContent(7, " (" + row.GroupCount + ")");
                        __builder.CloseElement();//paranthesis

                    __builder.CloseElement(); // text
                __builder.CloseElement(); // div
                return;
            }

            // This is evaluated only when Selectable is true, so the null-forgiving call on
            // IsRowSelected cannot hit a null predicate.
            bool isSelected = Selectable && IsRowSelected!(row.Item!);

            // [Row] //
            __builder.OpenElement(10, "div");

            // A key lets Blazor keep a row's DOM and focus when sorting or grouping moves it,
            // rather than reusing elements by position.
            if (row.Key is { } key)
                __builder.SetKey(key);

            __builder.AddAttribute(11, "class", isSelected ? "ui-grid-row selected" : "ui-grid-row");
                __builder.AddAttribute(12, "role", "row");

            // [attributes for selectable rows] //
            if (Selectable)
            {
                __builder.AddAttribute(13, "aria-selected", isSelected ? "true" : "false");

                TItem item = row.Item!; // non-null: this branch is not a group header
                EventCallback callSelect = EventCallback.Factory.Create(this, () => SelectRow(item));

                    __builder.AddAttribute(14, "onclick", callSelect);
                    // Focus selects a row as well as a click does, so keyboard users who tab into
                    // a row select it too.
                    __builder.AddAttribute(15, "onfocusin", callSelect);
                    __builder.AddAttribute(16, "tabindex", "0");
            }

            // /[For highlighting after a new entity is notifed as inserted]\ >  >  >  >  >  > 
            if (IsRevealRow(row.Item!)) // JS reads this and opens created row for scrolling visibility
                __builder.AddAttribute(17, "data-grid-reveal", "true");




            // /[Cell of a row] //

            int sequnceNr = 20;
            for (int i = 0; i < _columns.Count; i++)
            {
                DataColumn<TItem> column = _columns[i];
                string? pinClass = PinClass(i);

                bool isPinned = pinClass != null;
                __builder.OpenElement(sequnceNr++, "div");

                __builder.AddAttribute(sequnceNr++, "class", "ui-grid-cell " + (column.AlignEnd ? "end" : "") + " " + (column.CellClass ??
                    "") + (isPinned ? " " + pinClass : "") + ((ActionsClass(i) is { } actions) ? " " + actions : ""));
                __builder.AddAttribute(sequnceNr++, "role", "cell");


                if (PinOffset(i) is { } pinOffset)
                    __builder.AddAttribute(sequnceNr++, "style", pinOffset);


                // [text cells get a title, so cut-off text can still be read] //
                string? textColumn = null;
                if (column.CellTemplate == null && column.TextSelector != null)
                {
                    textColumn = column.TextSelector(row.Item!);
                    // The title falls back to the cell text, so text cut off by CSS can still be
                    // read on hover. A blank title omits the attribute.
                    string? title = column.TitleSelector?.Invoke(row.Item!) ?? textColumn;
                    __builder.AddAttribute(sequnceNr++, "title", string.IsNullOrWhiteSpace(title) ? null : title);
                }


                // [pinned cells wrap their content] =>
                if (isPinned)
                {
                    // Pinned cells wrap their content in an extra div. Sequence numbers are
                    // counted up instead of fixed, so they stay consistent as long as the same
                    // branches are taken for a column.
                    __builder.OpenElement(sequnceNr++, "div");
                    __builder.AddAttribute(sequnceNr++, "class", "ui-grid-pin-content");
                }


                // [CONTENT OF A CELL] // 
                if (column.CellTemplate != null)
                {
                    // A template takes precedence over the TextSelector, which is why a templated
                    // cell gets no title.
                    __builder.AddContent(sequnceNr++, column.CellTemplate(row.Item!));
                }
                else if (column.TextSelector != null)
                {
                    __builder.AddContent(sequnceNr++, textColumn);
                }

                if (isPinned)
                    __builder.CloseElement();



                // [closing values]
                __builder.CloseElement();
            }
            // [get 'out']
            __builder.CloseElement(); // div -> grid row
        
    };


    // /[Sort state, and modifying them accordingly]\ >  >  >  >  >  >  >  >  >  >  >  >  >  >  >  >  >  >
    private DataColumn<TItem>? _sortColumn;
    private bool _sortDescending;

    /// <summary>aria-sort is per-column and only given on columns that are sortable</summary>
    private string? SortState(DataColumn<TItem> column) =>
        column.SortKey is null ? null
        : !ReferenceEquals(_sortColumn, column) ? "none"
        : _sortDescending ? "descending" : "ascending";


    /// <summary>Clicking the sorted column flips its direction; clicking another sortable column sorts by it ascending</summary>
    private void OnHeaderClick(DataColumn<TItem> column)
    {
        if (column.SortKey is null) return; // not sortable


        // [if header is <current sort column> => reverse the order] //
        if (ReferenceEquals(_sortColumn, column))  _sortDescending = !_sortDescending; // if it is the same column then reverse order 
        else
        {   // user clicked on different column
            _sortColumn = column;
            _sortDescending = false; // = new sort is ascending
        }
    }






    [Inject]
    private IJSRuntime JS { get; set; } = default!;
    [Inject]
    private IStringLocalizer<SharedStrings> L { get; set; } = default!;


    /// <summary>if grid is not wired correctly, then all this will do is stop this element from painting</summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Data grid");
    private Microsoft.AspNetCore.Components.ElementReference _gridElement;
    private object? _revealed;
    private object? _revealPending;


    /// <summary>One rendered row: either a group header or an item row, with its optional key</summary>
    private readonly record struct GridRow(bool IsGroupHeader, string GroupName, int GroupCount, TItem Item, object? Key = null);



    /// <summary>Evaluates the items to a render list; complies with grouping and sorting, if applicable</summary>
    private List<GridRow> Rows()
    {
        // ## [ Retrieve the rows from the Items parameter, and sort them if a sort column has been set ] ## //
        //
        IEnumerable<TItem> loadingRows = Items;


        // The sort key is read from the column on every call to Rows, so a click takes effect on
        // the re-render that the header click event causes.
        Func<TItem, IComparable>? sortedBy = _sortColumn?.SortKey; // sorting tied to the clicked header column
        if (sortedBy != null)
            loadingRows = _sortDescending
                ? loadingRows.OrderByDescending(i => sortedBy(i))
                : loadingRows.OrderBy(i => sortedBy(i));

        List<TItem> rows = loadingRows.ToList();


        // ## [ now finally grouping; without GroupBy every item is a plain row ] ## //

        if (GroupBy == null)
        {
            return Keyed(rows.Select(i => new GridRow(false, string.Empty, 0, i)).ToList());
        }


        // # [ then grouping itself, groups ordered by GroupOrder or by their key ] # //
        var sortedByGroup = rows.GroupBy(GroupBy).OrderBy(g => GroupOrder is null ? g.Key : GroupOrder(g.First()));
        List<GridRow> rows2 = []; // ## [ also add header-rows ] ## //
        foreach (var group in sortedByGroup)
        {
            List<TItem> inGroup = group.ToList();
            // The header row carries a default item. Every path that reads an item skips rows
            // where IsGroupHeader is set.
            rows2.Add(new GridRow(true, group.Key, inGroup.Count, default!)); // header row
            foreach (TItem item in inGroup)
                rows2.Add(new GridRow(false, string.Empty, 0, item));
        } return Keyed(rows2);
    }

    /// <summary>gives each item row its key (first occurrence of a key only)<para/>
    /// group headers and rows with a duplicate or null key stay unkeyed</summary>
    private List<GridRow> Keyed(List<GridRow> rows)
    {
        HashSet<object> keyed = [];
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].IsGroupHeader)
                continue;

            // Only the first row with a given key gets that key. A second SetKey with the same
            // value among siblings would make Blazor throw. Rows with a null key, and later
            // duplicates, render unkeyed.
            if (KeyOf(rows[i].Item) is { } key && keyed.Add(key))
                rows[i] = rows[i] with { Key = key };
        }
        return rows;
    }
    /// <summary> Returns a <see cref="RenderFragment"/> that renders all rows in place, <br/>
    /// used for the body when the grid is not virtualized </summary>
    private RenderFragment RenderRows(List<GridRow> rows) =>
        (RenderTreeBuilder builder) =>
    {
        foreach (GridRow row in rows)
            RenderRow(row)(builder);
    };





    /// <summary>
    /// <br/>- A rebuild requested by a column report ⇒ wipe, then collect again.
    /// <br/>- Columns are collected while none are known yet. <br/>
    /// <br/>- The sort column is kept valid across rebuilds.
    /// </summary>
    private void BeginColumnPass()
    {
        // A rebuild was requested by a late report. The list is wiped here, before the sink
        // renders, so the recreated columns refill it from scratch.
        if (_rebuilding)
        {
            _rebuilding = false;
            _columns.Clear();
        }

        // Columns are collected only while the list is empty, meaning the first pass or a pass
        // right after a rebuild wipe. A report in any later pass is a change to the column set and
        // triggers a rebuild instead.
        _collecting = _columns.Count == 0;
        // This runs before the header reads the sort column. Otherwise a rebuild would leave the
        // sort pointing at a disposed column instance, and no header would show the arrow.
        RepairSort();
    }

    /// <summary>If the sorted column instance is gone, find it again by its header, or drop the sort.</summary>
    private void RepairSort()
    {
        // While the list is empty, for example right after a rebuild wipe, the sort is kept as it
        // stands. Dropping it here would lose it before the columns have reported again.
        if (_columns.Count == 0) return;

        var sorted = _sortColumn;

        if (sorted != null && !_columns.Contains(sorted))
        {
            // The column is matched again by its header text, so a rebuild keeps the user's sort.
            // If two columns share a header, the first one wins.
            _sortColumn = _columns.FirstOrDefault(c => c.Header == sorted.Header);

            if (_sortColumn == null)
                _sortDescending = false;
        }
    }

    /// <inheritdoc/>
    void IDataGridColumnSink<TItem>.Report(DataColumn<TItem> column)
    {
        // Each column reports on every render of the sink, so duplicates are ignored here. Without
        // this check, the header and the cells would repeat a column once per render.
        if (_columns.Contains(column))
            return;

        _columns.Add(column);

        // A column that turns up after collection has finished means the set really changed.
        // Bumping the generation re-keys the hidden sink div, so every column component is
        // recreated and reports again in a clean order. Requests that arrive during collection or
        // during a pending rebuild are not counted twice.
        if (!_collecting && !_rebuilding)
        {
            _rebuilding = true;
            _columnGeneration++;
        }

        // InvokeAsync, not StateHasChanged: a column may report from outside the renderer's synchronisation context.
        _ = InvokeAsync(StateHasChanged);
    }


    /// <inheritdoc/>
    void IDataGridColumnSink<TItem>.Remove(DataColumn<TItem> column)
    {
        if (!_columns.Remove(column))
            return;

        _ = InvokeAsync(StateHasChanged);
    }
}
