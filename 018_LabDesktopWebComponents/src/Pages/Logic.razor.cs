using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Pages;

[Authorize(Policy = "LogicView")]
[Layout(typeof(AppShell))]
public partial class Logic : ObservingComponent
{
    private bool _assetCommandBusy;

    private bool _assetDraftsDisposed;

    public bool AssetCommandBusy => _assetCommandBusy;

    /// <summary>The concise reason disabled mutation controls explain themselves.</summary>
    public string? AssetCommandBlockReason => LogicConfigureSituationReason
        ?? (_assetCommandBusy ? L["Asset_CommandBusy"].Value : null);

    private AssetOrigin _colorOrigin;
    private ColorRow? _selectedColor;
    private bool _colorEditorOpen;
    private bool _colorCreating;
    private Guid? _editingColorId;
    private string? _colorDraftError;
    private long _colorDraftSession;
    private CancellationTokenSource? _colorSaveCts;

    private AssetOrigin _iconOrigin;
    private bool _iconRowsBuilt;
    private IconRow? _selectedIcon;
    private bool _iconEditorOpen;
    private bool _iconCreating;
    private Guid? _editingIconId;
    private string? _iconDraftError;
    private long _iconDraftSession;
    private CancellationTokenSource? _iconSaveCts;

    private Guid? _editingSymbolId;
    private string? _selectedSymbolReference;
    private bool _symbolEditorOpen;
    private bool _symbolCreating;
    private string? _symbolDraftError;
    private bool _symbolArtworkInvalid;
    private long _symbolInspectorDraftSession;
    private CancellationTokenSource? _symbolSaveCts;

    private AssetOrigin _imageOrigin;

    /// <summary>
    /// Whether a concrete origin admits this row. <see cref="AssetOrigin.Project"/> is a concrete
    /// origin, not a gap, and System is built in — so the two origins are complementary and the
    /// filter reveals exactly one population.
    /// </summary>
    private static bool ShowsOrigin(AssetOrigin origin, bool isSystem) =>
        origin is AssetOrigin.All || isSystem == (origin is AssetOrigin.System);

    /// <summary>Rows admitted by the chosen origin, so the page bounds what will be rendered.</summary>
    private static IReadOnlyList<T> ByOrigin<T>(IReadOnlyList<T> rows, AssetOrigin origin, Func<T, bool> isSystem) =>
        origin is AssetOrigin.All ? rows : [.. rows.Where(row => ShowsOrigin(origin, isSystem(row)))];

    /// <summary>Put one instruction for a chat model on the clipboard; the operator pastes it.</summary>
    private async Task CopySymbolChatInstructionAsync()
    {
        try
        {
            var copied = await JS.InvokeAsync<bool>("fentatiaClipboard.copy",
                "Create a Fentatia Lab symbol for me. Return ONLY the file content, either raw SVG or a single .fentatia-symbol.json v2 package, with no commentary, so I can save it as a file and import it unchanged. Follow this contract exactly:\n\n" +
                "FENTATIA SYMBOL — public v2 package contract.\r\n" +
                "\r\n" +
                "A Fentatia symbol is static SVG artwork plus safe, declarative Fentatia bindings and typed\r\n" +
                "connection terminals. Fentatia Lab owns every value mapping and animation; the SVG itself never\r\n" +
                "runs scripts, event handlers, embedded animation or network requests.\r\n" +
                "\r\n" +
                "TWO ACCEPTED INPUTS (auto-detected from the content):\r\n" +
                "- Raw SVG (content begins with \"<\"): imported as VISUAL-ONLY artwork — 0 connection terminals\r\n" +
                "  and no slots. Give elements stable id attributes so they can be bound in the app later.\r\n" +
                "- A .fentatia-symbol.json v2 package (content begins with \"{\"): the full contract below. Prefer\r\n" +
                "  this to ship slots and terminals with the symbol.\r\n" +
                "\r\n" +
                "PACKAGE ENVELOPE (every field required; the three arrays may be empty []):\r\n" +
                "  \"$schema\": \"https://schemas.example/schemas/fentatia-symbol-v2.schema.json\"\r\n" +
                "  \"format\": \"fentatia-symbol\"\r\n" +
                "  \"version\": 2\r\n" +
                "  \"name\": string\r\n" +
                "  \"svg\": sanitized static SVG whose root element carries a matching viewBox\r\n" +
                "  \"viewBox\": \"minX minY width height\" — four finite numbers, width>0, height>0, EXACTLY equal\r\n" +
                "             to the SVG root viewBox\r\n" +
                "  \"fit\": contain | stretch | stretch-x | stretch-y  (how artwork fills the dashboard cell)\r\n" +
                "  \"footprint\": { \"width\": 1..24, \"height\": 1..12 }  — suggested dashboard cells\r\n" +
                "  \"slots\": [ ... ]              — animation/presentation declarations\r\n" +
                "  \"typeConfigurations\": [ ... ] — shared terminal type choices\r\n" +
                "  \"terminals\": [ ... ]          — up to 16 connection terminals\r\n" +
                "  \"suggestions\": [ ... ]        — ordered authored compositions\r\n" +
                "\r\n" +
                "GLOBAL ANCHORS — the fixed 16-position perimeter catalog. A terminal stores only its anchorId;\r\n" +
                "the coordinates below are normalized fractions (x, y) of the viewBox and are never repeated in\r\n" +
                "the package:\r\n" +
                "  top-left (0,0), top-25 (0.25,0), top-50 (0.5,0), top-75 (0.75,0), top-right (1,0),\r\n" +
                "  right-25 (1,0.25), right-50 (1,0.5), right-75 (1,0.75),\r\n" +
                "  bottom-right (1,1), bottom-75 (0.75,1), bottom-50 (0.5,1), bottom-25 (0.25,1),\r\n" +
                "  bottom-left (0,1), left-75 (0,0.75), left-50 (0,0.5), left-25 (0,0.25).\r\n" +
                "\r\n" +
                "CONNECTION TYPES — the eight stable ids: liquid, gas, air-duct, electrical, signal, network,\r\n" +
                "material, mechanical-shaft.\r\n" +
                "\r\n" +
                "SLOTS — each: { \"name\": safe identifier (starts with a letter/_ then letters/digits/_/.:-,\r\n" +
                "unique across slots), \"elementId\": an existing SVG element id, \"kind\": one of\r\n" +
                "rotate | opacity | fill | visible | text | translate | scale | stroke | spin | spinEnabled |\r\n" +
                "fillColor | strokeColor | strokeWidth, \"inMin\",\"inMax\",\"outMin\",\"outMax\": finite numbers\r\n" +
                "mapping input to output, optional \"outMinSecondary\",\"outMaxSecondary\": Translate/Scale ONLY,\r\n" +
                "supply both or neither, \"onColor\",\"offColor\": safe paints }. rotate/spin/scale require the\r\n" +
                "target element to carry data-fentatia-pivot=\"x y\". text targets <text>/<tspan>; fill/fillColor\r\n" +
                "target fillable shapes. One element takes at most one slot per channel (fill, stroke, ...).\r\n" +
                "\r\n" +
                "THEME (light/dark) — ship ONE artwork that adapts by referencing theme tokens for paints:\r\n" +
                "var(--color-<name>), e.g. var(--color-success) and var(--color-symbol-off). Do not ship two\r\n" +
                "artworks; theme tokens (and hex / CSS-named colors) are the only safe dynamic paints.\r\n" +
                "\r\n" +
                "TYPE CONFIGURATIONS — each: { \"id\": stable key (lowercase letters/digits with single dashes,\r\n" +
                "starting alphanumeric), \"name\": string, \"allowedTypes\": nonempty unique list of connection\r\n" +
                "types, \"defaultType\": one of allowedTypes }.\r\n" +
                "\r\n" +
                "TERMINALS (at most 16; each anchor used at most once) — each: { \"anchorId\": a catalog id,\r\n" +
                "\"role\": input | output | bidirectional, EXACTLY ONE of \"type\": a connection type OR\r\n" +
                "\"typeConfiguration\": a typeConfigurations id, \"direction\": north | east | south | west,\r\n" +
                "\"internalPath\": [ {\"x\",\"y\"}, ... ] absolute viewBox points (at least one). The implicit start\r\n" +
                "is the anchor mapped into the viewBox — do NOT repeat it as the first point. Every segment\r\n" +
                "stays inside the viewBox, has nonzero length and is horizontal, vertical or exactly 45°;\r\n" +
                "consecutive segments turn by at most 90°. } A terminal is all-or-nothing: omit it rather than\r\n" +
                "declaring it partially. A raw-SVG import always yields zero terminals.\r\n" +
                "\r\n" +
                "SUGGESTIONS — each: { \"sourceAnchorId\": one of this symbol's terminal anchors,\r\n" +
                "\"targetSymbol\": \"system:<key>\" (a portable package may target only a system symbol),\r\n" +
                "\"targetAnchorId\": a catalog id, \"targetRotationDegrees\": 0 | 90 | 180 | 270,\r\n" +
                "\"targetFlipHorizontal\": bool, \"targetFlipVertical\": bool, optional \"connectionType\": required\r\n" +
                "unless both endpoints share one fixed type }.\r\n" +
                "\r\n" +
                "SANITIZER LIMITS: SVG at most 512 KB and at most 4096 elements; only inert SVG (shapes, text,\r\n" +
                "gradients, masks, clips, markers, patterns); NO <script>/<style>/<foreignObject>, NO event\r\n" +
                "handlers, NO external or data:/file:/http(s) URLs — only internal url(#id) and href=\"#id\"\r\n" +
                "references. A raw-SVG import repairs by removing unsafe items and reports what it removed; a\r\n" +
                "package is strict and is rejected instead of repaired.\r\n" +
                "\r\n" +
                "MINIMAL VALID PACKAGE (a tank body whose fill follows a value, with one liquid inlet):\r\n" +
                "{\r\n" +
                "  \"$schema\": \"https://schemas.example/schemas/fentatia-symbol-v2.schema.json\",\r\n" +
                "  \"format\": \"fentatia-symbol\",\r\n" +
                "  \"version\": 2,\r\n" +
                "  \"name\": \"Tank\",\r\n" +
                "  \"svg\": \"<svg xmlns=\\\"http://www.w3.org/2000/svg\\\" viewBox=\\\"0 0 100 100\\\"><rect id=\\\"body\\\" x=\\\"20\\\" y=\\\"20\\\" width=\\\"60\\\" height=\\\"60\\\" rx=\\\"6\\\" fill=\\\"var(--color-symbol-off)\\\"/></svg>\",\r\n" +
                "  \"viewBox\": \"0 0 100 100\",\r\n" +
                "  \"fit\": \"contain\",\r\n" +
                "  \"footprint\": { \"width\": 4, \"height\": 4 },\r\n" +
                "  \"slots\": [\r\n" +
                "    { \"name\": \"level\", \"elementId\": \"body\", \"kind\": \"fill\", \"inMin\": 0, \"inMax\": 100, \"outMin\": 0, \"outMax\": 100, \"onColor\": \"var(--color-success)\", \"offColor\": \"var(--color-symbol-off)\" }\r\n" +
                "  ],\r\n" +
                "  \"typeConfigurations\": [],\r\n" +
                "  \"terminals\": [\r\n" +
                "    { \"anchorId\": \"left-50\", \"role\": \"input\", \"type\": \"liquid\", \"direction\": \"west\", \"internalPath\": [ { \"x\": 20, \"y\": 50 } ] }\r\n" +
                "  ],\r\n" +
                "  \"suggestions\": []\r\n" +
                "}\n\n" +
                "When you are done, I will save the reply as an .svg or .fentatia-symbol.json file and import it with Logic > Assets > Symbols > Import symbol. The import creates a new asset and reports any sanitizer repairs.");
            // The script reports whether the copy happened; a refusal is reported as an error
            // rather than as success.
            Report(copied ? L["Symbol_ChatInstructionCopied"].Value : L["Clipboard_Refused"].Value, isError: !copied);
        }
        catch (Exception exception)
        {
            // Any interop failure is reported inline, so the copy never throws to the page.
            Report(L["Symbol_ChatInstructionFailed", exception.Message].Value, isError: true);
        }
    }

    private string? _pointAddress;

    private string? _pointValue;

    /// <summary>The typed rendering synchronized with the latest observed value line.</summary>
    private PointPicture? _pointPicture;

    /// <summary>The resolved quality label.</summary>
    private string? _pointQuality;

    /// <summary>The timestamp split apart from the quality label.</summary>
    private string? _pointTimestamp;

    private LogicFolder? _selectedFolder;

    /// <summary>The editable variable draft.</summary>
    private VariableKind _kind = VariableKind.Expression;
    /// <summary>The unit draft.</summary>
    private string? _unit;
    /// <summary>The description draft.</summary>
    private string? _description;
    private string? _initialValue;
    /// <summary>Whether a restart's boot pass leaves the stored outcome in place.</summary>
    private bool _retentive;
    /// <summary>The manual-write draft, entered in the form the current kind takes.</summary>
    private string? _writeValue;
    /// <summary>What the last write did.</summary>
    private string? _writeStatus;
    /// <summary>The evaluation result pending confirmation.</summary>
    private string? _resultValue;
    /// <summary>The primitive-owned validation message shown beside the literal field.</summary>
    private string? _validationMessage;

    private LogicNode? _renamingFolder;

    private LogicNode? _markedNode;

    private PointRow? _markedRow;

    private LogicNode? _revealNode;

    /// <summary>Set amid a tick fault; false again after a clean tick, re-arming the journal.</summary>
    private bool _tickFaultJournaled;

    private string? _previewImagePath;

    private string? _previewGlyph;

    /// <summary>The colour a font-icon symbol is tinted with.</summary>
    private string? _previewColor;

    /// <summary>An action's description.</summary>
    private string? _actionDescription;

    /// <summary>The error for the action kind's fixed-form fields, already shown in place.</summary>
    private string? _actionValidationMessage;

    /// <summary>A rule's description.</summary>
    private string? _triggerDescription;

    /// <summary>The rule's shape.</summary>
    private TriggerKind _triggerKind = TriggerKind.Interval;

    /// <summary>The action a run rule asks for.</summary>
    private Guid? _triggerActionId;

    /// <summary>The error for the trigger shape's fixed-form fields.</summary>
    private string? _triggerValidationMessage;

    private ConfirmDialog? _confirm;

    /// <summary>An alarm's description.</summary>
    private string? _alarmDescription;

    /// <summary>The message the notification carries.</summary>
    private string? _alarmMessage;

    /// <summary>Where a notification goes.</summary>
    private AlarmNotificationKind _alarmNotification = AlarmNotificationKind.StatusBar;

    /// <summary>The error for the generated alarm editor's fixed-form fields.</summary>
    private string? _alarmValidationMessage;

    /// <summary>The alarm condition's own error.</summary>
    private string? _alarmConditionMessage;

    private ContextMenu? _treeMenu;

    /// <summary>Cancels the pending scan chain when the page leaves.</summary>
    private CancellationTokenSource? _tickCts;

    /// <summary>The row or status a settled asset action may move focus to.</summary>
    private string? _assetFocusTargetId;

    /// <summary>A stable pane fallback when its selected row left a filtered page.</summary>
    private string? _assetFocusFallbackId;

    /// <summary>Whether settlement may reveal its selected target.</summary>
    private bool _assetFocusReveal;

    /// <summary>Pane movement held until a successful inert draft close settles.</summary>
    private string? _assetScrollAction;

    /// <summary>The node the selection currently names, for the classifying extension.</summary>
    private LogicNode? _selectedNode;

    /// <summary>The variable the selection rests on, or none.</summary>
    private VariableDefinition? _selectedVariable;

    /// <summary>The action being inspected, or none.</summary>
    private ActionDefinition? _selectedAction;

    /// <summary>The rule being inspected, or none.</summary>
    private TriggerDefinition? _selectedTrigger;

    /// <summary>The alarm being inspected, or none.</summary>
    private AlarmDefinition? _selectedAlarm;

    /// <summary>The asset the pane is inspecting, or none. Distinct from every edit-draft.</summary>
    private AssetRow? _selectedAsset;

    /// <summary>Whether the generated editor is inspecting an asset or drafting a replacement.</summary>
    private bool _imageEditorOpen;

    /// <summary>What the current selection implies Create may build.</summary>
    private LogicSelectionContext _currentContext;

    /// <summary>Suppresses the change events an imperative reset raises, so closing drafts blindly cannot write.</summary>
    private bool _suspendAutoSave;

    private bool _showFolderPanel;

    /// <summary>Whether the workspace is inspecting one observable address.</summary>
    private bool _showPointDetails;

    private bool _showAssetsOverview;

    private bool _showImagesPanel;

    private bool _showAlarmActions;

    /// <summary>The filtered copy of the tree; null while no filter is in effect.</summary>
    private List<LogicNode>? _filteredRoots;

    private ITreeExpansion? _expansion;

    private bool _deletingOwnDefinition;

    private bool _usedByLoaded;

    private bool _usedByFailed;

    private Guid _usedByTarget;

    /// <summary>Colour rows, so the page cursor selects only the bounded slice that paints.</summary>
    public AssetPageCursor ColorPage => _colorPage;

    /// <summary>The origin this library is narrowed to.</summary>
    public AssetOrigin ColorOrigin
    {
        get => _colorOrigin;
        set
        {
            // Setting the same origin again leaves the page and selection untouched.
            if (_colorOrigin == value)
            {
                return;
            }

            _colorOrigin = value;
            // A new origin shifts row indexes, so paging restarts from the first page.
            _colorPage.First();
            // A selection hidden by the new origin is cleared so inspection never shows a row that
            // is not listed.
            if (_selectedColor is { } kept && !ShowsOrigin(value, kept.IsSystem))
            {
                _selectedColor = null;
            }
        }
    }

    /// <summary>Built in colours then applicable project colours, narrowed by the origin.</summary>
    public IReadOnlyList<ColorRow> ColorRows => ByOrigin(State.ColorItems, _colorOrigin, row => row.IsSystem);

    public ColorRow? SelectedColor => _selectedColor;
    public bool ColorEditorOpen => _colorEditorOpen;
    public bool ColorCreating => _colorCreating;
    public string? ColorDraftName => _colorDraftName;
    public string? ColorDraftText => _colorDraftText;
    public string? ColorDraftValue => _colorDraftValue;
    public string? ColorDraftError => _colorDraftError;
    public bool ColorNameInvalid => string.IsNullOrWhiteSpace(_colorDraftName);
    public bool ColorValueInvalid => !TryNormalizeColor(_colorDraftText, out _);
    public bool ColorDraftValid => _colorDraftError is null && !string.IsNullOrWhiteSpace(_colorDraftName);

    /// <summary>The mode the active draft owns, for one canonical asset surface.</summary>
    public AssetLibraryMode ColorsMode => _colorEditorOpen
        ? _colorCreating ? AssetLibraryMode.Create : AssetLibraryMode.Edit
        : _selectedColor is null ? AssetLibraryMode.Browse : AssetLibraryMode.Detail;

    public void SelectColor(ColorRow row)
    {
        // While an editor is open the selection stays fixed to the row being edited.
        if (!_colorEditorOpen)
        {
            _selectedColor = row;
        }
    }

    public void NewColor()
    {
        QueueAssetScroll("enter");
        CancelColorAutosave();
        _colorEditorOpen = true;
        _colorCreating = true;
        _editingColorId = null;
        // A new draft starts with an empty name, so it is invalid until named; the error is set up
        // front to match.
        _colorDraftName = string.Empty;
        // The text field and the committed value start equal; they split only while typed text
        // fails to normalise.
        _colorDraftText = _colorDraftValue = "#0369A1";
        _colorDraftError = L["Draft_NameRequired"].Value;
        // Bumping the session invalidates any delayed save captured under an earlier session.
        _colorDraftSession++;
    }

    public void EditColor(ColorRow row)
    {
        // Built-in colours are read-only, so editing them is ignored.
        if (row.IsSystem)
        {
            return;
        }

        QueueAssetScroll("enter");
        CancelColorAutosave();
        _selectedColor = row;
        _colorEditorOpen = true;
        _colorCreating = false;
        _editingColorId = row.Id;
        _colorDraftName = row.Name;
        _colorDraftText = _colorDraftValue = row.Hex;
        _colorDraftError = null;
        _colorDraftSession++;
    }

    public void UpdateColorName(string value)
    {
        // The name of an existing colour is fixed; only a draft being created accepts name input.
        if (_colorCreating)
        {
            _colorDraftName = value;
            ValidateColorDraft();
        }
    }

    /// <summary>
    /// The raw text is always kept so the field shows what was typed. The committed value advances
    /// only on valid input, so an invalid entry leaves the last good value in place.
    /// </summary>
    public void UpdateColorText(string value)
    {
        _colorDraftText = value;
        if (TryNormalizeColor(value, out var normalized))
        {
            _colorDraftValue = normalized;
        }

        ValidateColorDraft();
        ScheduleColorAutosave();
    }

    public void UpdateColorPicker(ChangeEventArgs e)
    {
        // Picker values that do not normalise are dropped entirely rather than shown as an error.
        if (!TryNormalizeColor(e.Value?.ToString(), out var normalized))
        {
            return;
        }

        _colorDraftText = _colorDraftValue = normalized;
        ValidateColorDraft();
        ScheduleColorAutosave();
    }

    public async Task CreateColorAsync()
    {
        // Validate again before saving because the name or value may never have passed through an
        // update handler.
        ValidateColorDraft();
        if (!ColorDraftValid)
        {
            return;
        }

        try
        {
            var (ran, row) = await TryEngineeringAssetMutationAsync(
                () => State.SaveColorAsync(_colorDraftName!, _colorDraftValue));
            // False means the mutation did not run, for example while another asset command is
            // busy. A null row means there was nothing to select, so the editor stays open.
            if (!ran || row is null)
            {
                return;
            }

            _selectedColor = row;
            // Reveal before closing so the focus target chosen by CloseColorEditor is on the
            // visible page.
            RevealColor(row);
            CloseColorEditor();
            Report(L["Color_Created"].Value, isError: false);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            _colorDraftError = RefusalText(exception);
        }
    }

    public void CloseColorEditor()
    {
        // Captured before the reset, because only a close that leaves creation restores focus.
        var closing = _colorCreating;
        QueueAssetScroll("leave");
        // Must run while the editor flags still describe the open draft, since it checks
        // _colorEditorOpen and _editingColorId.
        PreserveColorAutosave();
        _colorEditorOpen = false;
        _colorCreating = false;
        _editingColorId = null;
        _colorDraftError = null;
        // Focus goes to the kept row, or to the new-colour control when nothing is selected.
        QueueAssetFocus(_selectedColor is { } kept ? ColorItemId(kept) : "lg-new-color", reveal: closing);
    }

    public async Task DeleteColorAsync(ColorRow row)
    {
        // Short-circuits: built-in rows never reach the confirmation dialog, and a declined dialog
        // also returns.
        if (row.IsSystem || await _confirm!.ConfirmAsync(L["Color_DeleteTitle"].Value,
                ConfirmDialog.DeleteMessage(row.Name, L["Asset_DeleteAddressDetail"].Value, SharedText)) is false)
        {
            return;
        }

        if (!await TryEngineeringAssetMutationAsync(() => State.DeleteColorAsync(row)))
        {
            return;
        }

        // Compared by Id; a matching selection would otherwise point at a removed row.
        if (_selectedColor?.Id == row.Id)
        {
            _selectedColor = null;
        }

        Report(L["Color_Deleted"].Value, isError: false);
    }

    /// <summary>Stable DOM/action identity for one colour row.</summary>
    public static string ColorItemId(ColorRow row) => row.IsSystem
        ? "lg-color-system-" + Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing.Segment(row.Name)
        : $"lg-color-{row.Id:N}";

    private void RevealColor(ColorRow row)
    {
        // If the current origin would hide the row, widen it to All so the row can be found and
        // paged to.
        if (!ShowsOrigin(_colorOrigin, row.IsSystem))
        {
            _colorOrigin = AssetOrigin.All;
        }

        var rows = ColorRows;
        // The total is reset from the current filtered list so Reveal's index falls within the
        // cursor's range.
        _colorPage.SetTotal(rows.Count);
        for (var index = 0; index < rows.Count; index++)
        {
            if (SameColor(rows[index], row))
            {
                _colorPage.Reveal(index);
                return;
            }
        }
    }

    /// <summary>
    /// System rows match by ordinal name and project rows by Id; a system row never equals a
    /// project row.
    /// </summary>
    private static bool SameColor(ColorRow left, ColorRow right) =>
        left.IsSystem == right.IsSystem && (left.IsSystem
            ? string.Equals(left.Name, right.Name, StringComparison.Ordinal)
            : left.Id == right.Id);

    /// <summary>
    /// The name is checked first, so an empty name hides a format error in the value.
    /// </summary>
    private void ValidateColorDraft() =>
        _colorDraftError = string.IsNullOrWhiteSpace(_colorDraftName)
            ? L["Draft_NameRequired"].Value
            : !TryNormalizeColor(_colorDraftText, out _)
                ? L["Color_FormatRefusal"].Value
                : null;

    private void ScheduleColorAutosave()
    {
        // Only an existing, valid project colour autosaves; a new draft waits for
        // CreateColorAsync, and an invalid draft schedules nothing and leaves any earlier pending
        // save in place.
        if (_colorCreating || _editingColorId is null || !ColorDraftValid)
        {
            return;
        }

        // Each edit restarts the delay, so a burst of keystrokes produces one save holding the
        // last value.
        CancelColorAutosave();
        var owner = new CancellationTokenSource();
        _colorSaveCts = owner;
        // Session, id, name and value are captured now so the delayed save writes what was
        // scheduled even if the fields change later.
        var session = _colorDraftSession;
        var id = _editingColorId!.Value;
        var name = _colorDraftName!;
        var value = _colorDraftValue;
        // Fire-and-forget; the delayed save owns its token source and session, which is how it
        // later judges whether it is stale.
        _ = SaveColorAfterDelayAsync(owner, session, id, name, value);
    }

    /// <summary>
    /// Writes the scheduled colour after the pause, while it is still the open draft's save or the
    /// one a close detached; the selection then takes the stored row.
    /// </summary>
    private async Task SaveColorAfterDelayAsync(CancellationTokenSource owner, long session, Guid id, string name, string value)
    {
        try
        {
            await Task.Delay(AssetAutosaveDelay, owner.Token);
            if (session != _colorDraftSession && !IsDetachedColorAutosave(session, id)) return;
            await State.SaveColorAsync(name, value, id);
            await InvokeAsync(() => ReconcileColorSelection(id));
        }
        catch (OperationCanceledException) { }
        catch (ConfigurationNameException caught) { ReportAssetSaveError(caught); }
        catch (StationReadOnlyException caught) { ReportAssetSaveError(caught); }
        finally { owner.Dispose(); }
    }

    /// <summary>
    /// The field is cleared before Cancel so nothing reading it can see a cancelled or disposed
    /// source. Calling this when nothing is pending does nothing.
    /// </summary>
    private void CancelColorAutosave()
    {
        var owner = _colorSaveCts;
        _colorSaveCts = null;
        if (owner is null)
        {
            return;
        }

        owner.Cancel();
        owner.Dispose();
    }

    /// <summary>
    /// Closing the editor keeps a pending autosave running instead of cancelling it. The selected
    /// row first takes the draft hex so inspection shows the value about to be saved. The token
    /// source is detached rather than cancelled, and the session is bumped once so
    /// IsDetachedColorAutosave can recognise this save.
    /// </summary>
    private void PreserveColorAutosave()
    {
        if (_colorEditorOpen && !_colorCreating && _editingColorId is { } id
            && _selectedColor is { } selected && selected.Id == id)
        {
            _selectedColor = selected with { Hex = _colorDraftValue };
        }

        if (_colorSaveCts is null)
        {
            return;
        }

        // Detaching without Cancel lets the in-flight delayed save finish; the detached source is
        // not disposed here.
        _colorSaveCts = null;
        _colorDraftSession++;
    }

    /// <summary>
    /// A delayed colour save may still apply only after a close detached it: the editor is shut,
    /// exactly one session bump has happened since the save was scheduled (the one
    /// PreserveColorAutosave makes), and the same row is still selected. A second bump, such as
    /// reopening or creating, makes it stale.
    /// </summary>
    private bool IsDetachedColorAutosave(long session, Guid id) => !_assetDraftsDisposed
        && !_colorEditorOpen && session + 1 == _colorDraftSession && _selectedColor?.Id == id;

    private void ReconcileColorSelection(Guid id)
    {
        // Null if the project colour is gone; built-in rows are excluded so a Guid cannot match
        // them.
        _selectedColor = State.ColorItems.FirstOrDefault(row => !row.IsSystem && row.Id == id);
        StateHasChanged();
    }

    private static bool TryNormalizeColor(string? value, out string normalized)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // Accepts only '#' plus six hex digits after trimming, e.g. " #0369a1 " normalises to
        // "#0369A1". Shorthand such as "#FFF" and eight-digit alpha are refused.
        var valid = trimmed.Length == 7 && trimmed[0] == '#'
            && trimmed.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
        // On failure the output is empty and callers must not use it.
        normalized = valid ? trimmed.ToUpperInvariant() : string.Empty;
        return valid;
    }

    /// <summary>Icon rows, so the page cursor selects only the bounded slice that paints.</summary>
    public AssetPageCursor IconPage
    {
        get
        {
            EnsureIconRows();
            return _iconPage;
        }
    }

    /// <summary>The text narrowing the page. Reassigning it re-filters from the first page.</summary>
    public string IconFilter
    {
        get => _iconFilter;
        set
        {
            if (_iconFilter == value)
            {
                return;
            }

            _iconFilter = value;
            NarrowIcons();
        }
    }

    /// <summary>The origin this library is narrowed to.</summary>
    public AssetOrigin IconOrigin
    {
        get => _iconOrigin;
        set
        {
            if (_iconOrigin == value)
            {
                return;
            }

            _iconOrigin = value;
            NarrowIcons();
        }
    }

    /// <summary>Showing every bundled icon with no filtering at all</summary>
    public void ClearIconFilters()
    {
        // Nothing changes when both filters are already clear, so the page and rows stay as they
        // are.
        if (_iconFilter.Length == 0 && _iconOrigin is AssetOrigin.All)
        {
            return;
        }

        _iconFilter = string.Empty;
        _iconOrigin = AssetOrigin.All;
        NarrowIcons();
    }

    private void NarrowIcons()
    {
        // Return to the first page before rebuilding so the new total never leaves the cursor past
        // the end.
        _iconPage.First();
        RebuildIconRows();
        // A selection that the new filters exclude is dropped.
        if (_selectedIcon is not null && !_iconRows.Any(row => SameIcon(row, _selectedIcon)))
        {
            _selectedIcon = null;
        }
    }

    /// <summary>Built in packs then applicable project symbols, narrowed by the text filter and origin.</summary>
    public IReadOnlyList<IconRow> IconRows
    {
        get
        {
            EnsureIconRows();
            return _iconRows;
        }
    }

    /// <summary>The row whose metadata is shown, or none on an empty selection.</summary>
    public IconRow? SelectedIcon => _selectedIcon;
    public bool IconEditorOpen => _iconEditorOpen;
    public bool IconCreating => _iconCreating;
    public string? IconDraftName => _iconDraftName;
    public string? IconDraftSvg => _iconDraftSvg;
    public string? IconDraftPreview => _iconDraftPreview;
    public string? IconDraftError => _iconDraftError;
    public bool IconNameInvalid => string.IsNullOrWhiteSpace(_iconDraftName);

    /// <summary>The name validates but the artwork does not.</summary>
    public bool IconSvgInvalid => !IconNameInvalid && _iconDraftError is not null;

    public bool IconDraftValid => _iconDraftError is null && !string.IsNullOrWhiteSpace(_iconDraftName);

    /// <summary>The mode the active draft owns, for one canonical asset surface.</summary>
    public AssetLibraryMode IconsMode => _iconEditorOpen
        ? _iconCreating ? AssetLibraryMode.Create : AssetLibraryMode.Edit
        : _selectedIcon is null ? AssetLibraryMode.Browse : AssetLibraryMode.Detail;

    /// <summary>Rebuilds the icon rows only when their actual source changed.</summary>
    public void RebuildIconRows()
    {
        // The text filter is applied by State and the origin filter here; the result is
        // materialised so paging indexes into a stable list.
        _iconRows = ByOrigin(State.BuildIconRows(_iconFilter), _iconOrigin, row => row.IsSystem).ToList();
        _iconRowsBuilt = true;
        // The revision is recorded so EnsureIconRows can tell when the asset source has changed
        // since this build.
        _iconRowsRevision = State.AssetRevision;
        _iconPage.SetTotal(_iconRows.Count);
    }
}
