/*
 * Holds the editing state of the Logic page. That state covers drafts for variables, actions,
 * triggers and alarms, plus color, icon and symbol asset drafts, asset paging cursors and the
 * glyph strings the page shows. Four static DraftField tables describe each definition kind field
 * by field. Read turns one property into a comparable string, and Take copies that property into
 * the matching page field. Some Take entries also refresh dependent state, such as previews,
 * referenced tags or action choices. Each kind has its own LogicDraftBaseline.
 */
namespace Lab.Desktop.Web.Components.Pages;

using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

public partial class Logic : ObservingComponent
{
    /// <summary>
    /// The color, icon and image cursors are each built with 48, the same value SymbolPageSize
    /// starts at.
    /// </summary>
    private readonly AssetPageCursor _colorPage = new(48);
    private string _colorDraftName = string.Empty;
    /// <summary>
    /// The color text and value drafts start at the same string, so the two agree before any edit.
    /// </summary>
    private string _colorDraftText = "#0369A1";
    private string _colorDraftValue = "#0369A1";
    private readonly AssetPageCursor _iconPage = new(48);
    private string _iconFilter = string.Empty;
    private List<IconRow> _iconRows = [];
    private long _iconRowsRevision = -1;
    private string _iconDraftName = string.Empty;
    private string _iconDraftSvg = string.Empty;
    private string _iconDraftPreview = string.Empty;
    private string _iconLastValidPreview = string.Empty;
    /// <summary>
    /// Half-second delay named for asset autosaving; it is fixed for every instance.
    /// </summary>
    private static readonly TimeSpan AssetAutosaveDelay = TimeSpan.FromMilliseconds(500);
    private static readonly string VariableGlyph = NodeGlyphs.ExpressionVariable;
    private static readonly string ActionGlyph = NodeGlyphs.Action;
    private static readonly string TriggerGlyph = NodeGlyphs.Trigger;
    private static readonly string AlarmGlyph = NodeGlyphs.Alarm;
    private static readonly string IconAssetGlyph = NodeGlyphs.Icons;
    private static readonly string ColorAssetGlyph = NodeGlyphs.Colors;
    private static readonly string SymbolAssetGlyph = NodeGlyphs.Symbols;
    private static readonly string FolderGlyph = NodeGlyphs.Folder;
    /// <summary>
    /// RunGlyph and EnableGlyph are built from the same argument.
    /// </summary>
    private static readonly string MoveGlyph     = G(0xE10F);
    private static readonly string RenameGlyph   = G(0xE82D);
    private static readonly string RunGlyph      = G(0xEE5F);
    private static readonly string AckGlyph      = G(0xE45C);
    private static readonly string DeleteGlyph   = G(0xE667);
    private static readonly string EnableGlyph   = G(0xEE5F);
    private static readonly string DisableGlyph  = G(0xF14F);
    private static readonly string ImportGlyph   = G(0xE1AF);
    private static readonly string CopyGlyph     = G(0xE5D3);
    private static readonly string EmptyGlyph    = G(0xE54A);

    /// <summary>
    /// Enum.GetValues returns every member of the enum as an array, which serves as the read-only
    /// list. Each page instance builds these once.
    /// </summary>
    public IReadOnlyList<ApplicationDataType> OutputTypes { get; } = Enum.GetValues<ApplicationDataType>();
    public IReadOnlyList<VariableKind> Kinds { get; } = Enum.GetValues<VariableKind>();
    public IReadOnlyList<TriggerKind> TriggerKinds { get; } = Enum.GetValues<TriggerKind>();
    public IReadOnlyList<AlarmPriority> AlarmPriorities { get; } = Enum.GetValues<AlarmPriority>();
    public IReadOnlyList<AlarmNotificationKind> AlarmNotificationKinds { get; } = Enum.GetValues<AlarmNotificationKind>();
    public List<ActionChoice> ActionChoices { get; } = [];

    private string _name = string.Empty;
    private ApplicationDataType _outputType = ApplicationDataType.Real;
    private string _expression = string.Empty;
    private readonly List<ReferencedTagRow> _referencedTags = [];

    private readonly InteropGuard _interop = new(LogSource.Web, "Web logic");
    private readonly TreeRevealRequest _treeReveal = new();
    private bool _showEmptyState = true;

    /// <summary>
    /// A null time yields null instead of formatted text. Any other value is formatted by
    /// DateTimeReadout with the page's Localization.
    /// </summary>
    private string? TimestampText(DateTimeOffset? at) =>
        at is { } value ? DateTimeReadout.Timestamp(value, Localization) : null;

    /// <summary>
    /// Prefers the application timestamp and falls back to the source timestamp. A snapshot with
    /// only a source time returns that time, and a null snapshot returns null.
    /// </summary>
    internal static DateTimeOffset? ReadingTime(TagSnapshot? reading) => reading?.ApplicationTimestamp ?? reading?.SourceTimestamp;

    private readonly List<PointRow> _folderChildren = [];
    private string _filterText = string.Empty;
    private string _actionName = string.Empty;
    private bool _actionEnabled = true;
    private string _script = string.Empty;
    private string _triggerName = string.Empty;
    private bool _triggerEnabled = true;
    /// <summary>
    /// The trigger interval and the alarm delays are held as text. Their Take entries write the
    /// millisecond count with ToString, so 1000 becomes "1000".
    /// </summary>
    private string _triggerIntervalText = "1000";
    private string _alarmName = string.Empty;
    private bool _alarmEnabled = true;
    private string _condition = string.Empty;
    private AlarmPriority _alarmPriority = AlarmPriority.Medium;
    private string _onDelayText = "0";
    private string _offDelayText = "0";
    private bool _alarmRequiresAck = true;
    /// <summary>
    /// One baseline per definition kind, so the four editors keep their drafts apart.
    /// </summary>
    private readonly LogicDraftBaseline _variableBaseline = new();
    private readonly LogicDraftBaseline _actionBaseline = new();
    private readonly LogicDraftBaseline _triggerBaseline = new();
    private readonly LogicDraftBaseline _alarmBaseline = new();

    /// <summary>
    /// Each entry pairs Read, which turns one property into a string through DraftText, DraftFlag,
    /// DraftNumber or ToString, with Take, which stores that property on the page. The lambdas are
    /// static and cannot capture, so the page comes in as Take's first argument. Entries line up
    /// with the variable's draft fields one to one.
    /// </summary>
    private static readonly DraftField<VariableDefinition>[] VariableDraftFields =
    [
        new(static v => DraftText(v.Name),
            static (page, v) => page._name = v.Name),
        new(static v => v.Kind.ToString(),
            static (page, v) => page._kind = v.Kind),
        new(static v => v.OutputType.ToString(),
            static (page, v) =>
            {
                // Changing the output type also clears the preview image path, glyph and color. A
                // preview chosen for the old type is then not carried over.
                page._outputType = v.OutputType;
                page._previewImagePath = null;
                page._previewGlyph = null;
                page._previewColor = null;
            }),
        new(static v => DraftText(v.EngineeringUnit),
            static (page, v) => page._unit = v.EngineeringUnit),
        new(static v => DraftText(v.Description),
            static (page, v) => page._description = v.Description),
        new(static v => v.Expression ?? string.Empty,
            static (page, v) =>
            {
                // A null expression is stored as empty text, matching what Read returns. Null and
                // empty expressions therefore read the same.
                page._expression = v.Expression ?? string.Empty;
                // This runs after _expression is assigned, so it sees the newly taken text rather
                // than the previous one.
                page.RebuildReferences();
            }),
        new(static v => DraftText(v.InitialValue),
            static (page, v) => page._initialValue = InitialValueShown(v, page.Localization)),
        new(static v => DraftFlag(v.Retentive),
            static (page, v) => page._retentive = v.Retentive),
    ];
    /// <summary>
    /// Script follows the same null-to-empty rule as the variable expression, in both Read and
    /// Take.
    /// </summary>
    private static readonly DraftField<ActionDefinition>[] ActionDraftFields =
    [
        new(static a => DraftText(a.Name),
            static (page, a) => page._actionName = a.Name),
        new(static a => DraftFlag(a.Enabled),
            static (page, a) => page._actionEnabled = a.Enabled),
        new(static a => DraftText(a.Description),
            static (page, a) => page._actionDescription = a.Description),
        new(static a => a.Script ?? string.Empty,
            static (page, a) => page._script = a.Script ?? string.Empty),
    ];
    /// <summary>
    /// ActionId is read with a null-conditional ToString, so a trigger with no action reads as
    /// null.
    /// </summary>
    private static readonly DraftField<TriggerDefinition>[] TriggerDraftFields =
    [
        new(static t => DraftText(t.Name),
            static (page, t) => page._triggerName = t.Name),
        new(static t => DraftFlag(t.Enabled),
            static (page, t) => page._triggerEnabled = t.Enabled),
        new(static t => DraftText(t.Description),
            static (page, t) => page._triggerDescription = t.Description),
        new(static t => t.Kind.ToString(),
            static (page, t) => page._triggerKind = t.Kind),
        new(static t => DraftNumber(t.IntervalMs),
            static (page, t) => page._triggerIntervalText = t.IntervalMs.ToString()),
        new(static t => t.ActionId?.ToString(),
            static (page, t) =>
            {
                // The action id is stored first, and then the action choices are refreshed with
                // that id already in place.
                page._triggerActionId = t.ActionId;
                page.RefreshActionChoices();
            }),
    ];
    /// <summary>
    /// Ten entries cover every alarm property this page edits. The condition maps null to empty
    /// text, and the delays are taken as text.
    /// </summary>
    private static readonly DraftField<AlarmDefinition>[] AlarmDraftFields =
    [
        new(static a => DraftText(a.Name),
            static (page, a) => page._alarmName = a.Name),
        new(static a => DraftFlag(a.Enabled),
            static (page, a) => page._alarmEnabled = a.Enabled),
        new(static a => DraftText(a.Description),
            static (page, a) => page._alarmDescription = a.Description),
        new(static a => a.Condition ?? string.Empty,
            static (page, a) => page._condition = a.Condition ?? string.Empty),
        new(static a => a.Priority.ToString(),
            static (page, a) => page._alarmPriority = a.Priority),
        new(static a => DraftText(a.Message),
            static (page, a) => page._alarmMessage = a.Message),
        new(static a => DraftNumber(a.OnDelayMs),
            static (page, a) => page._onDelayText = a.OnDelayMs.ToString()),
        new(static a => DraftNumber(a.OffDelayMs),
            static (page, a) => page._offDelayText = a.OffDelayMs.ToString()),
        new(static a => DraftFlag(a.RequiresAck),
            static (page, a) => page._alarmRequiresAck = a.RequiresAck),
        new(static a => a.Notification.ToString(),
            static (page, a) => page._alarmNotification = a.Notification),
    ];

    /// <summary>
    /// Symbol drafts start with the fit mode "contain" and a suggested size of 4 by 4.
    /// </summary>
    private readonly AssetPageCursor _imagePage = new(48);
    private string _newSymbolName = string.Empty;
    private string _newSymbolSvg = string.Empty;
    private string _symbolFitMode = "contain";
    private int _symbolSuggestedWidth = 4;
    private int _symbolSuggestedHeight = 4;
    private IReadOnlyList<SymbolTypeConfigurationDefinition> _symbolTypeConfigurations = Array.Empty<SymbolTypeConfigurationDefinition>();
    private IReadOnlyList<SymbolTerminalDefinition> _symbolTerminals = Array.Empty<SymbolTerminalDefinition>();
    private IReadOnlyList<SymbolCompositionSuggestion> _symbolSuggestions = Array.Empty<SymbolCompositionSuggestion>();
    private IReadOnlyList<string> _symbolElementIds = Array.Empty<string>();
    /// <summary>
    /// Symbol slot rows are kept in a set, so each row appears at most once.
    /// </summary>
    private readonly HashSet<SymbolSlotRowViewModel> _invalidSymbolSlots = [];
    public List<SymbolSlotRowViewModel> SymbolSlots { get; } = [];
    public int SymbolPageSize { get; set; } = 48;
    /// <summary>
    /// Element id of the page's focus-return target for the symbol editor.
    /// </summary>
    private string _symbolReturnFocusId = "lg-new-symbol";
    private IReadOnlyList<LogicUsage> _usedBy = Array.Empty<LogicUsage>();

    private readonly partial record struct DraftField<TDefinition>(
        Func<TDefinition, string> Read,
        Action<Logic, TDefinition> Take);
}
