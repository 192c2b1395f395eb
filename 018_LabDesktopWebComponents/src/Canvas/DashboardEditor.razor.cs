/*
 * Holds the state of a Blazor component that edits a dashboard definition. Fixed icon glyphs and
 * option lists are static and shared by all instances. Each instance keeps its own selection,
 * tool-pane, icon-picker, grid and connection fields. The class is partial and implements
 * IAsyncDisposable, so the .NET object reference, the cancellation source and the disposal flag
 * are declared here alongside the render state.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Glyphs are read once from FluentIconGlyphs at type initialization and shared by every editor
    /// instance.
    /// </summary>
    private static readonly string AddAreaGlyph = FluentIconGlyphs.AddSquare;
    private static readonly string ComponentsAreaGlyph = FluentIconGlyphs.GridGrid;
    private static readonly string PropertiesAreaGlyph = FluentIconGlyphs.SlideTextSettings;
    private static readonly string DashboardAreaGlyph = FluentIconGlyphs.PanelInsetTopLeftThreequarterPanelLeftTopThreequarterFilled;
    private static readonly string CollapseToolsGlyph = FluentIconGlyphs.PanelLeftContract;
    private static readonly string PinToolsGlyph = FluentIconGlyphs.PanelRightContract;
    private static readonly string CloseToolsGlyph = FluentIconGlyphs.Dismiss;
    private static readonly string MenuDuplicateGlyph = FluentIconGlyphs.Copy;
    private static readonly string MenuDeleteGlyph = FluentIconGlyphs.Delete;
    private static readonly string MenuFrontGlyph = FluentIconGlyphs.ChevronUp;
    private static readonly string MenuBackGlyph = FluentIconGlyphs.ChevronDown;
    private static readonly string MenuRotateGlyph = FluentIconGlyphs.ArrowRotateClockwise;
    private static readonly string MenuFlipHGlyph = FluentIconGlyphs.ArrowDownUp;
    private static readonly string MenuFlipVGlyph = FluentIconGlyphs.ArrowSwapHorizontal;
    private static readonly string ConnectionPointGlyph = FluentIconGlyphs.NetworkAdapter;

    /// <summary>
    /// Each entry pairs an editor area with a name key and its glyph; entries are listed Add,
    /// Properties, Dashboard, Components, which is not the order the glyph fields above are
    /// declared in.
    /// </summary>
    private static readonly IReadOnlyList<(DashboardEditorArea Area, string NameKey, string Glyph)> EditorAreas =
    [
        (DashboardEditorArea.Add, "Area_Add", AddAreaGlyph),
        (DashboardEditorArea.Properties, "Area_Properties", PropertiesAreaGlyph),
        (DashboardEditorArea.Dashboard, "Area_Dashboard", DashboardAreaGlyph),
        (DashboardEditorArea.Components, "Area_Components", ComponentsAreaGlyph),
    ];

    /// <summary>
    /// Both lists start as empty arrays rather than null, so they can be enumerated before any
    /// component data is assigned.
    /// </summary>
    private IReadOnlyList<DashboardComponentListItem> _componentList = [];
    private IReadOnlyList<DashboardComponentListItem> _searchedComponentList = [];
    private bool _writtenElsewhere;

    /// <summary>
    /// Exactly three connection roles are offered: Input, Output and Bidirectional.
    /// </summary>
    private static readonly IReadOnlyList<DashboardConnectionRole> PointRoles =
    [
        DashboardConnectionRole.Input,
        DashboardConnectionRole.Output,
        DashboardConnectionRole.Bidirectional,
    ];

    /// <summary>
    /// The two connection type options are kept as plain strings rather than an enum.
    /// </summary>
    private static readonly IReadOnlyList<string> ConnectionTypeOptions =
        ["Process", "StateVariable"];

    private Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel? _screenModel;
    private ComponentViewModel? _selected;

    private Guid? _selectedComponentId;

    private bool _dashboardIconPickerOpen;
    private bool _dashboardIconWatching;
    private string? _gridError;
    private IReadOnlyList<FluentIconGlyph> _dashboardIconChoices = [];

    private int _gridRevision;

    /// <summary>
    /// A nullable bool gives three states: null before a value is set, then true or false.
    /// </summary>
    private bool? _startupPress;
    private long _liveRevision;

    private Guid? _focusApplied;

    private Microsoft.AspNetCore.Components.ElementReference _toolsPane;
    private Microsoft.AspNetCore.Components.ElementReference _toolsSplitter;
    private Microsoft.AspNetCore.Components.ElementReference _toolsRail;
    private Microsoft.AspNetCore.Components.ElementReference _activeAreaHeading;
    private Microsoft.AspNetCore.Components.ElementReference _dashboardIconPickerRoot;
    private bool _toolsCollapsed;
    private bool _toolsOverlayOpen;
    private bool _focusActiveAreaHeading;
    private bool _focusToolsRail;
    private bool _focusCanvas;
    private bool _addSymbolPicker;

    /// <summary>
    /// Lets JavaScript call back into this instance; it is null until created, and
    /// DotNetObjectReference is disposable.
    /// </summary>
    private DotNetObjectReference<DashboardEditor>? _ref;
    private Lab.Desktop.Web.Components.Shared.Navigation.ContextMenu? _canvasMenu;
    private Lab.Desktop.Web.Components.Shared.Feedback.ConfirmDialog? _confirm;
    private CancellationTokenSource? _tickCts;
    private DashboardDefinition? _loaded;

    private Guid? _selectedSegmentId;
    private Guid? _selectedConnectionNodeId;
    private string? _connectionError;
    private bool _connectionBusy;
    private bool _gridNeedsSync;

    /// <summary>
    /// Both stay null until a grid size has been recorded, so null is distinct from a size of zero.
    /// </summary>
    private int? _syncedGridColumns;
    private int? _syncedGridRows;

    private bool _disposed;
}
