using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// The shell's dashboard tree: screens grouped by their folder path, the declared folders that are still
/// empty, and the active unit panels - everything the workspace displays and nothing else. It does not bind,
/// navigate, or reach the application. A folder is a filesystem-like path, one segment per level, and only
/// its last segment is shown on its row. Renaming renames that segment; the shell decides whether it stands.
///
/// Expansion is one set of full paths, handed in by the parent; selection and navigation stay with the parent.
/// </summary>
public class DashboardSubmenu : ComponentBase
{
    /// <summary>
    /// The control's own language. Every string is a DashboardStrings entry.
    /// </summary>
    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// Every saved screen in one language - it arrives already sorted.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<DashboardDefinition> Dashboards { get; set; } = [];

    /// <summary>
    /// Everything the panels are built on, under either name the catalog records it by.
    /// </summary>
    [Parameter]
    public UnitHomeEntries UnitEntries { get; set; } = new([], []);

    /// <summary>
    /// Folders the operator has named on his own, each by its full path.
    /// </summary>
    [Parameter]
    public IReadOnlyList<string> DeclaredFolders { get; set; } = [];

    /// <summary>
    /// The screens whose bindings miss something - the same question the screens' own tiles ask, so the
    /// tree never calls a screen fine that its tile calls wrong.
    /// </summary>
    [Parameter]
    public IReadOnlySet<Guid> MarkedDashboards { get; set; } = new HashSet<Guid>();

    /// <summary>
    /// The folders the tree shows open - one full path per folder and case-insensitive the way the path is
    /// matched.
    /// </summary>
    [Parameter]
    public IReadOnlySet<string> ExpandedFolders { get; set; } = new HashSet<string>(DashboardFolderPath.Comparer);

    /// <summary>
    /// Keyed by full path with the same comparer as the expanded set; each folder row adds or
    /// overwrites its own entry on every render, and the rename focus looks its target up here.
    /// </summary>
    private readonly Dictionary<string, ElementReference> _folderRows = new(DashboardFolderPath.Comparer);
    /// <summary>
    /// Starts true so the first render always happens; OnParametersSet sets it again on any real
    /// change, and OnAfterRenderAsync clears it.
    /// </summary>
    private bool _dirty = true;

    private static readonly string FolderGlyph = NodeGlyphs.Folder;
    private static readonly string ChevronGlyph = char.ConvertFromUtf32(0xE48A);

    [Parameter] public long Revision { get; set; }
    [Parameter] public DashboardDefinition? Selected { get; set; }
    [Parameter] public EventCallback<DashboardDefinition> OnSelect { get; set; }
    [Parameter] public EventCallback<string> OnToggleFolder { get; set; }
    [Parameter] public EventCallback<string> OnOpenFolder { get; set; }
    [Parameter] public string? OpenFolder { get; set; }
    [Parameter] public string? RenamingFolder { get; set; }
    [Parameter] public EventCallback<(string Path, string Name)> OnRenameFolder { get; set; }
    [Parameter] public EventCallback OnCancelRename { get; set; }
    [Parameter] public string? RenameRefusal { get; set; }
    [Parameter] public EventCallback<(DashboardDefinition Dashboard, double X, double Y)> OnDashboardMenu { get; set; }
    [Parameter] public EventCallback<(string Path, double X, double Y)> OnFolderMenu { get; set; }
    [Parameter] public bool MenusPermitted { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dnav-list");

        DashboardSubmenuTree tree = DashboardSubmenuTree.Create(Dashboards, DeclaredFolders);

        foreach (DashboardFolderNode folder in tree.Folders)
        {
            builder.AddContent(2, RenderFolder(folder));
        }

        foreach (DashboardDefinition dashboard in tree.RootDashboards)
        {
            builder.AddContent(3, RenderDashboard(dashboard, 0));
        }

        if (tree.UnitViews.Count > 0)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "dnav-group-header");
            builder.AddContent(6, L["Submenu_UnitPanels"].Value);
            builder.CloseElement();

            foreach (DashboardDefinition view in tree.UnitViews)
            {
                builder.AddContent(7, RenderDashboard(view, 0));
            }
        }

        builder.CloseElement();
    }

    // A render the parameters do not ask for never reaches the diff - BuildRenderTree rebuilds the folder
    // tree on every pass the host asks for, and the host asks for a great many.
    protected override void OnParametersSet()
    {
        DashboardSubmenuInputs inputs = new()
        {
            Dashboards = Dashboards,
            Revision = Revision,
            UnitEntries = UnitEntries,
            DeclaredFolders = DeclaredFolders,
            Selected = Selected,
            MarkedDashboards = MarkedDashboards,
            ExpandedFolders = ExpandedFolders,
            OpenFolder = OpenFolder,
            RenamingFolder = RenamingFolder,
            RenameRefusal = RenameRefusal,
            MenusPermitted = MenusPermitted
        };

        // Equal inputs mean nothing shown has changed, so the flag stays as it is and ShouldRender
        // can skip the pass.
        if (inputs.Equals(_drawn))
        {
            return;
        }

        // The snapshot is stored before the render, so the next parameter set is compared against
        // what this render will draw.
        _drawn = inputs;
        _dirty = true;
    }

    protected override bool ShouldRender() => _dirty;

    // Placing the cursor is the component's job, not the input's: each input mounts with no focus.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Cleared first, so a render that leaves by one of the early returns below still counts as
        // drawn.
        _dirty = false;

        // Once per change of the folder being renamed.
        if (string.Equals(_focusedFolder, RenamingFolder, StringComparison.Ordinal))
        {
            return;
        }

        // The folder the editor was open for, kept before it is overwritten; it is the fallback
        // row to return to when no commit named a new path.
        string? leaving = _focusedFolder;

        _focusedFolder = RenamingFolder;
        // A new rename, or none, starts with no draft and no commit text, so Enter compares
        // against the folder's current name.
        _draft = null;
        _seen = null;

        if (RenamingFolder is not null)
        {
            // Selecting the text lets typing replace the old name outright.
            await ElementFocus.TryFocusAsync(_renameInput);

            return;
        }

        // The name the commit landed on is preferred over the row the editor left; the latter covers a
        // close whose commit never arrived.
        bool toRow = _returnToRow;
        string? name = _namedFolder ?? leaving;

        // One use only: a stale preference here would pull the tree back to a row the operator has left.
        _returnToRow = false;
        _namedFolder = null;

        // The row may be gone, for example when the shell refused the name or moved the folder, so
        // a missing entry simply leaves focus where it is.
        if (toRow && name is not null && _folderRows.TryGetValue(name, out ElementReference row))
        {
            await ElementFocus.TryFocusAsync(row);
        }
    }

    /// <summary>
    /// A block per folder, however deep it nests - depth is carried as a style variable on the row.
    /// </summary>
    private RenderFragment RenderFolder(DashboardFolderNode folder) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dnav-folder");

        // The folder being renamed renders the editor instead of its row.
        string? renaming = RenamingFolder;

        // Ordinal, so the editor opens only on the exact path the shell passed in, not on a path
        // that differs only by case.
        if (string.Equals(renaming, folder.Path, StringComparison.Ordinal))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dnav-folder-head renaming");
            builder.AddAttribute(5, "style", Indent(folder.Depth));

            // Present but empty: an editor that moved the row one step left would misread as a folder
            // nothing belongs to.
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "dnav-fold-spacer");
            builder.CloseElement();

            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, nameof(Icon.Glyph), FolderGlyph);
            builder.AddComponentParameter(10, nameof(Icon.Size), 15);
            builder.CloseComponent();

            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "class", "dnav-folder-input");
            builder.AddAttribute(13, "value", folder.Name);
            // This marks the input as handling Escape itself, so the keydown handler below can
            // cancel the rename.
            builder.AddAttribute(14, "data-own-escape");
            builder.AddAttribute(15, "aria-label", L["Submenu_FolderName"].Value);
            builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, NoteDraft));
            builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => CommitRenameAsync(folder.Path, e.Value?.ToString())));
            builder.AddAttribute(18, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this,
                _ => LeaveRenameAsync()));
            builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
                e => OnRenameKeyDown(e, folder)));

            builder.AddElementReferenceCapture(20, r => _renameInput = r);

            builder.CloseElement();
            builder.CloseElement();

            // The refusal is drawn under the editor only, and only while the editor is open, so it
            // disappears once the rename closes.
            if (!string.IsNullOrWhiteSpace(RenameRefusal))
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "field-description");
                builder.AddAttribute(23, "style", "color:var(--color-critical)");
                builder.AddAttribute(24, "role", "alert");

                builder.AddContent(25, RenameRefusal);

                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", $"dnav-folder-head {(IsOpen(folder.Path) ? "active" : null)}");
            builder.AddAttribute(29, "style", Indent(folder.Depth));

            builder.AddAttribute(31, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this,
                e => OnFolderMenu.InvokeAsync((folder.Path, e.ClientX, e.ClientY))));
            // The browser's own menu is suppressed only when menus are permitted; otherwise the
            // callback still fires but the native menu appears as well.
            builder.AddEventPreventDefaultAttribute(32, "oncontextmenu", MenusPermitted);

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "dnav-accent");
            builder.CloseElement();

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "dnav-folder-fold");
            builder.AddAttribute(38, "aria-expanded", IsExpanded(folder.Path) ? "true" : "false");
            builder.AddAttribute(39, "aria-label", IsExpanded(folder.Path)
                ? L["Submenu_HideFolder", [folder.Name]].Value
                : L["Submenu_ShowFolder", [folder.Name]].Value);
            builder.AddAttribute(40, "title", IsExpanded(folder.Path)
                ? L["Submenu_HideThisFolder"].Value
                : L["Submenu_ShowThisFolder"].Value);
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create(this,
                () => OnToggleFolder.InvokeAsync(folder.Path)));

            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", $"dnav-folder-chevron {(IsExpanded(folder.Path) ? "open" : null)}");

            builder.OpenComponent<Icon>(44);
            builder.AddComponentParameter(45, nameof(Icon.Glyph), ChevronGlyph);
            builder.AddComponentParameter(46, nameof(Icon.Size), 12);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // A sibling of the toggle, not a child.
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "dnav-folder-open");
            // The title says where the button goes - into the panel, when the container has one to go to.
            builder.AddAttribute(50, "title", CanOpenFolders
                ? L["Submenu_OpenFolder", [folder.Path]].Value
                : folder.Path);
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create(this,
                () => PressFolderAsync(folder.Path)));

            // Captured on the open button, not the toggle, so focus returning after a rename lands
            // on the control that carries the folder's name.
            builder.AddElementReferenceCapture(52, r => _folderRows[folder.Path] = r);

            builder.OpenComponent<Icon>(53);
            builder.AddComponentParameter(54, nameof(Icon.Glyph), FolderGlyph);
            builder.AddComponentParameter(55, nameof(Icon.Size), 15);
            builder.CloseComponent();

            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "dnav-folder-name");
            builder.AddContent(58, folder.Name);
            builder.CloseElement();

            if (IsMarked(folder))
            {
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "dnav-attention");
                builder.AddAttribute(61, "role", "img");
                builder.AddAttribute(62, "title", L["Submenu_FolderNotReading"].Value);
                builder.AddAttribute(63, "aria-label", L["Submenu_FolderNotReading"].Value);
                builder.CloseElement();
            }

            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "dnav-folder-count");
            // Total count of the folder and everything under it, shown even when the folder is
            // collapsed.
            builder.AddContent(66, folder.TotalCount);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Children and screens render only when expanded, but IsMarked still walks them, so a
        // collapsed folder carries the mark of any broken screen inside it.
        if (IsExpanded(folder.Path))
        {
            foreach (DashboardFolderNode child in folder.Children)
            {
                builder.AddContent(67, RenderFolder(child));
            }

            foreach (DashboardDefinition dashboard in folder.Dashboards)
            {
                builder.AddContent(68, RenderDashboard(dashboard, folder.Depth + 1));
            }
        }

        builder.CloseElement();
    };

    private RenderFragment RenderDashboard(DashboardDefinition dashboard, int depth) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // Compared by reference, so the selected screen is highlighted only when the parent hands
        // back the same instance that is in the list.
        builder.AddAttribute(2, "class", $"dnav-item {(ReferenceEquals(dashboard, Selected) ? "active" : null)}");
        builder.AddAttribute(3, "style", Indent(depth));
        builder.AddAttribute(4, "title", RowTooltip(dashboard));
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => OnSelect.InvokeAsync(dashboard)));

        builder.AddAttribute(6, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e =>
            OnDashboardMenu.InvokeAsync((dashboard, e.ClientX, e.ClientY))));
        builder.AddEventPreventDefaultAttribute(7, "oncontextmenu", MenusPermitted);

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "dnav-accent");

        builder.CloseElement();

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "dnav-fold-spacer");
        builder.CloseElement();

        string? glyph = DashboardCatalogState.RowGlyph(dashboard, UnitEntries);

        // A null or empty glyph draws no icon; the spacer above still keeps the label aligned.
        if (glyph is { Length: > 0 })
        {
            builder.OpenComponent<Icon>(13);
            builder.AddComponentParameter(14, nameof(Icon.Glyph), glyph);
            builder.AddComponentParameter(15, nameof(Icon.Size), 15);
            builder.CloseComponent();
        }

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "dnav-item-name");
        builder.AddContent(19, DashboardCatalogState.RowLabel(dashboard, UnitEntries));
        builder.CloseElement();

        if (MarkedDashboards.Contains(dashboard.Id))
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "dnav-attention");
            builder.AddAttribute(22, "role", "img");
            builder.AddAttribute(23, "title", L["Submenu_ScreenNotReading"].Value);
            builder.AddAttribute(24, "aria-label", L["Submenu_ScreenNotReading"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private string RowTooltip(DashboardDefinition dashboard)
    {
        // The description when there is one, the row's own label otherwise.
        return !string.IsNullOrWhiteSpace(dashboard.Description)
            ? dashboard.Description
            : DashboardCatalogState.RowLabel(dashboard, UnitEntries);
    }

    private bool IsExpanded(string path) => ExpandedFolders.Contains(path);

    /// <summary>
    /// A mark against a row that holds a screen whose bindings miss something - at any depth, because a
    /// folder that is shut does not stop needing the operator's attention.
    /// </summary>
    private bool IsMarked(DashboardFolderNode folder)
        => folder.Dashboards.Any(d => MarkedDashboards.Contains(d.Id)) || folder.Children.Any(IsMarked);

    private bool IsOpen(string path) => DashboardFolderPath.IsSame(OpenFolder, path);

    private bool CanOpenFolders => OnOpenFolder.HasDelegate;

    /// <summary>
    /// Opens the folder in the panel when the shell has one to open it into, and toggles it otherwise.
    /// </summary>
    private Task PressFolderAsync(string path)
    {
        // With no open handler bound, the open button falls back to toggling, so pressing a folder
        // name always does something.
        return CanOpenFolders ? OnOpenFolder.InvokeAsync(path) : OnToggleFolder.InvokeAsync(path);
    }

    private static string Indent(int depth) => $"--dnav-depth:{depth}";

    /// <summary>
    /// Keeps the text the input last reported, so a keyboard commit can tell whether a <i>change</i> is
    /// still to come.
    /// </summary>
    private void NoteDraft(ChangeEventArgs e) => _draft = e.Value?.ToString();

    /// <summary>
    /// Hands the committed edit to the shell and nothing here: the shell normalises, refuses or applies, a
    /// refusal comes back through <see cref="RenameRefusal"/>, and <see cref="RenamingFolder"/> only clears
    /// when it wants the editor closed.
    /// </summary>
    private Task CommitRenameAsync(string path, string? typed)
    {
        // A change event that arrives after the shell has closed the editor is dropped, so one
        // edit cannot be committed twice.
        if (RenamingFolder is null)
        {
            return Task.CompletedTask;
        }

        // Null is stored as empty, so a later Enter compares against text and does not fall back
        // to the folder name.
        _seen = typed ?? string.Empty;
        // Only a mouse or tab commit expects a blur to follow; a keyboard commit keeps focus and
        // then moves it back to the row.
        _leftAfterCommit = !_committingFromKeyboard;

        // A keyboard-submitted commit returns the cursor to the row once the editor closes.
        _returnToRow = _committingFromKeyboard;
        _committingFromKeyboard = false;

        // The folder a named folder lands in, so the focus after the close finds it under its new path and
        // not its old one. A name that does not combine falls back to the old path.
        _namedFolder = DashboardFolderPath.TryCombine(DashboardFolderPath.Parent(path), typed ?? string.Empty,
            out string? landed) && landed is not null
            ? landed
            : path;

        // An empty string is sent instead of null; the shell decides whether an empty name is
        // refused.
        return OnRenameFolder.InvokeAsync((path, typed ?? string.Empty));
    }

    /// <summary>
    /// Resolves a departure that is not a committed edit - a blur after a mouse commit is spent here and
    /// does nothing; any other blur while renaming is a cancel.
    /// </summary>
    private Task LeaveRenameAsync()
    {
        // The blur caused by a non-keyboard commit is consumed here once, so it is not mistaken
        // for a cancel.
        if (_leftAfterCommit)
        {
            _leftAfterCommit = false;
            return Task.CompletedTask;
        }

        if (RenamingFolder is null)
        {
            return Task.CompletedTask;
        }

        // A cancel by blur means the operator moved elsewhere, so focus is not pulled back to the
        // row.
        _returnToRow = false;

        return OnCancelRename.InvokeAsync();
    }

    private Task OnRenameKeyDown(KeyboardEventArgs e, DashboardFolderNode folder)
    {
        switch (e.Key)
        {
            // Enter marks the commit as the keyboard's. When the text has changed, the <i>change</i> that
            // follows performs the commit; when it has not, no <i>change</i> comes and the key commits here.
            case "Enter":
                _committingFromKeyboard = true;

                // With no input event yet, the draft is the unchanged folder name.
                string raw = _draft ?? folder.Name;

                // If the text differs from the last commit, the browser's change event will commit
                // it, so committing here would make a duplicate. For example, typing "Q3" over
                // "Q2" is left to onchange, while pressing Enter on an untouched "Q2" commits it
                // here.
                return !string.Equals(raw, _seen ?? folder.Name, StringComparison.Ordinal)
                    ? Task.CompletedTask
                    : CommitRenameAsync(folder.Path, raw);

            case "Escape":
                // The input loses focus once the parent stops rendering it, and that blur would otherwise
                // be taken for something else. Settle the leave up front and cancel from here instead.
                _leftAfterCommit = false;
                _committingFromKeyboard = false;
                // Escape returns focus to the row under its old path, because no new name applies.
                _returnToRow = true;
                _namedFolder = null;

                return OnCancelRename.InvokeAsync();

            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The rename editor's input, focused once it has been placed.
    /// </summary>
    private ElementReference _renameInput;

    /// <summary>
    /// The folder the editor was last focused for - equal to <see cref="RenamingFolder"/> when nothing has
    /// changed since.
    /// </summary>
    private string? _focusedFolder;

    /// <summary>
    /// Whether the cursor goes back to the folder's row once the editor closes.
    /// </summary>
    private bool _returnToRow;

    /// <summary>
    /// The path a committed folder lands under, cleared after each close, so the row looked up after the
    /// rename is found under its new path.
    /// </summary>
    private string? _namedFolder;

    /// <summary>
    /// Set by a commit that did not come from the keyboard, so the blur that follows it is not taken for a
    /// cancel.
    /// </summary>
    private bool _leftAfterCommit;

    /// <summary>
    /// Set by Enter ahead of the <i>change</i> it causes. <see cref="_draft"/> holds the text the input last
    /// reported, <see cref="_seen"/> the text last committed.
    /// </summary>
    private bool _committingFromKeyboard;
    private string? _draft;
    private string? _seen;

    /// <summary>
    /// The last inputs whose rendering stood, or null before the first one.
    /// </summary>
    private DashboardSubmenuInputs? _drawn;
}
