using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>Add and manage reusable symbols and icons → /logic.</summary>
public partial class Logic : ObservingComponent
{
    /// <summary>Selects an icon without losing an existing inspector draft.</summary>
    public void SelectIcon(IconRow row)
    {
        // While the editor is open, clicks in the catalogue do not move the selection that the
        // draft belongs to.
        if (!_iconEditorOpen) _selectedIcon = row;
    }

    /// <summary>Starts creation of a reusable icon.</summary>
    public void NewIcon()
    {
        // Scroll is queued first so it records the state before the editor opens.
        QueueAssetScroll("enter");
        CancelIconAutosave();
        _iconEditorOpen = true; _iconCreating = true; _editingIconId = null;
        _iconDraftName = string.Empty; _iconDraftSvg = string.Empty; _iconDraftPreview = string.Empty;
        _iconLastValidPreview = string.Empty;
        // A new draft starts invalid with a message, so Create stays unavailable until both name
        // and markup are supplied.
        _iconDraftError = L["Icon_NameAndMarkupRequired"];
        // Bumping the session makes any save still pending from the previous draft stale.
        _iconDraftSession++;
    }

    /// <summary>Opens a user icon with its stored editable markup.</summary>
    public void EditIcon(IconRow row)
    {
        // Built-in icons are read-only; they can be selected but never opened for editing.
        if (row.IsSystem) return;
        QueueAssetScroll("enter");
        CancelIconAutosave();
        _selectedIcon = row; _iconEditorOpen = true; _iconCreating = false; _editingIconId = row.Id;
        _iconDraftName = row.Name; _iconDraftSvg = row.Value;
        // The stored value seeds the last valid preview so closing before any valid edit keeps the
        // original markup.
        _iconLastValidPreview = row.Value;
        _iconDraftSession++;
        ValidateIconDraft();
    }

    /// <summary>Records the icon name draft; identity is immutable while editing.</summary>
    public void UpdateIconName(string value)
    {
        // The name is the icon's identity and is only editable during creation; edits to an
        // existing icon ignore name changes.
        if (!_iconCreating) return;
        _iconDraftName = value;
        ValidateIconDraft();
    }

    /// <summary>Records the raw icon-markup draft.</summary>
    public void UpdateIconSvg(string value)
    {
        _iconDraftSvg = value;
        ValidateIconDraft();
        ScheduleIconAutosave();
    }

    /// <summary>Creates a durable per-user icon from the current draft.</summary>
    public async Task CreateIconAsync()
    {
        ValidateIconDraft();
        // Validation runs again here because the draft may have changed without passing through
        // the update handlers.
        if (!IconDraftValid) return;
        try
        {
            var (ok, saved) = await TryEngineeringAssetMutationAsync(
                () => State.SaveIconAsync(_iconDraftName, _iconDraftSvg));
            // A refused mutation or an empty result leaves the editor open with the draft intact.
            if (!ok || saved is null) return;
            _selectedIcon = saved;
            // Reveal runs before closing so focus returns to a row that is actually on the current
            // page.
            RevealIcon(saved);
            CloseIconEditor();
            Report(L["Icon_Created"]);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _iconDraftError = RefusalText(ex);
        }
    }

    /// <summary>Deletes a user icon after confirmation.</summary>
    public async Task DeleteIconAsync(IconRow row)
    {
        if (row.IsSystem || !await _confirm.ConfirmAsync(
            L["Icon_DeleteTitle"],
            ConfirmDialog.DeleteMessage(row.Name, L["Asset_DeleteAddressDetail"], SharedText))) return;
        if (!await TryEngineeringAssetMutationAsync(() => State.DeleteIconAsync(row))) return;
        if (_selectedIcon?.Id == row.Id) _selectedIcon = null;
        RebuildIconRows();
        Report(L["Icon_Deleted"]);
    }

    /// <summary>Leaves icon creation or editing and returns selection to the catalogue.</summary>
    public void CloseIconEditor()
    {
        // Captured before the flags reset, because the focus call needs to know whether a creation
        // was abandoned.
        var wasCreating = _iconCreating;
        QueueAssetScroll("leave");
        PreserveIconAutosave();
        _iconEditorOpen = false; _iconCreating = false; _editingIconId = null; _iconDraftError = null;
        // Focus returns to the selected icon's row, or to the New button when nothing is selected.
        QueueAssetFocus(_selectedIcon is { } row ? IconItemId(row) : "lg-new-icon", null, wasCreating);
    }

    /// <summary>Pages the icon catalogue to the given icon, clearing the filter when it is hidden.</summary>
    private void RevealIcon(IconRow row)
    {
        RebuildIconRows();
        var iconIndex = _iconRows.FindIndex(candidate => SameIcon(candidate, row));
        // If the filter or origin hides the icon, they are reset to show everything and the search
        // is repeated; a still-missing icon passes -1 to Reveal.
        if (iconIndex < 0)
        {
            _iconFilter = string.Empty;
            _iconOrigin = AssetOrigin.All;
            RebuildIconRows();
            iconIndex = _iconRows.FindIndex(candidate => SameIcon(candidate, row));
        }
        _iconPage.Reveal(iconIndex);
    }

    /// <summary>Stable item id for focus after a late-bound icon delete.</summary>
    public static string IconItemId(IconRow row)
        => row.IsSystem ? "lg-icon-system-" + TagAddressing.Segment(row.Name) : $"lg-icon-{row.Id:N}";

    /// <summary>
    /// Rows are rebuilt lazily, only on first use or after the asset store's revision changes.
    /// </summary>
    private void EnsureIconRows() { if (!_iconRowsBuilt || _iconRowsRevision != State.AssetRevision) RebuildIconRows(); }

    private void ValidateIconDraft()
    {
        // A missing name is reported first; markup is sanitized only once a name exists.
        if (string.IsNullOrWhiteSpace(_iconDraftName))
        {
            _iconDraftPreview = string.Empty;
            _iconDraftError = L["Draft_NameRequired"].Value;
            return;
        }
        if (!State.TrySanitizeIconDraft(_iconDraftSvg, LayerText, out var preview, out var error))
        {
            _iconDraftPreview = string.Empty;
            _iconDraftError = error;
            return;
        }
        _iconDraftPreview = preview;
        // Only markup that passed sanitization is remembered, so an invalid edit never overwrites
        // the last good preview.
        _iconLastValidPreview = preview;
        _iconDraftError = null;
    }

    /// <summary>Coalesces durable icon edits after the operator pauses.</summary>
    private void ScheduleIconAutosave()
    {
        // Autosave applies only to an existing icon whose draft validates; creation must go
        // through CreateIconAsync.
        if (_iconCreating || _editingIconId is null || !IconDraftValid) return;
        // Each keystroke replaces the pending save, so only the last edit after a pause is
        // written.
        CancelIconAutosave();
        var cts = new CancellationTokenSource();
        _iconSaveCts = cts;
        // Session, id, name and markup are captured now so the delayed save writes this snapshot
        // even if the fields change or the editor closes before it runs.
        var session = _iconDraftSession;
        var editedId = _editingIconId!.Value;
        var name = _iconDraftName;
        var svg = _iconDraftSvg;
        _ = SaveIconAfterDelayAsync(cts, session, editedId, name, svg);
    }

    /// <summary>
    /// Writes the scheduled icon markup after the pause, while it is still the open draft's save or
    /// the one a close detached; the selection then takes the stored row.
    /// </summary>
    private async Task SaveIconAfterDelayAsync(CancellationTokenSource owner, long session, Guid id, string name, string svg)
    {
        try
        {
            await Task.Delay(AssetAutosaveDelay, owner.Token);
            if (session != _iconDraftSession && !IsDetachedIconAutosave(session, id)) return;
            await State.SaveIconAsync(name, svg, id);
            await InvokeAsync(() => ReconcileIconSelection(id));
        }
        catch (OperationCanceledException) { }
        catch (ConfigurationNameException caught) { ReportAssetSaveError(caught); }
        catch (StationReadOnlyException caught) { ReportAssetSaveError(caught); }
        finally { owner.Dispose(); }
    }

    /// <summary>
    /// The field is cleared before Cancel so no other path can cancel or dispose the same source
    /// twice.
    /// </summary>
    private void CancelIconAutosave()
    {
        var cts = _iconSaveCts;
        _iconSaveCts = null;
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
    }

    private void PreserveIconAutosave()
    {
        // When leaving an edit, the selected row takes the last markup that passed validation, so
        // the catalogue shows what autosave can persist rather than the stale stored value or an
        // invalid draft.
        if (_iconEditorOpen && !_iconCreating
            && _editingIconId is { } editingId
            && _selectedIcon is { } selected
            && selected.Id == editingId
            && _iconLastValidPreview.Length > 0)
            _selectedIcon = selected with { Value = _iconLastValidPreview };
        // A pending autosave is detached rather than cancelled: the field is cleared so a later
        // Cancel cannot reach it, and the session bump lets IsDetachedIconAutosave recognise it as
        // the one left running.
        if (_iconSaveCts is null) return;
        _iconSaveCts = null;
        _iconDraftSession++;
    }

    /// <summary>
    /// True only for the autosave that PreserveIconAutosave detached: the editor is closed, exactly
    /// one session bump happened since it was scheduled, and the same icon is still selected.
    /// </summary>
    private bool IsDetachedIconAutosave(long session, Guid id)
        => !_assetDraftsDisposed && !_iconEditorOpen && session + 1 == _iconDraftSession
        && _selectedIcon?.Id == id;

    private void ReconcileIconSelection(Guid id)
    {
        // The selection is rebuilt from fresh unfiltered rows, so it becomes null if the icon was
        // deleted meanwhile.
        _selectedIcon = State.BuildIconRows(string.Empty)
            .FirstOrDefault(row => !row.IsSystem && row.Id == id);
        RebuildIconRows();
        StateHasChanged();
    }

    /// <summary>
    /// Two rows match when they share a non-empty id, or when both are built-in with the same name
    /// compared ordinally.
    /// </summary>
    private static bool SameIcon(IconRow left, IconRow right)
        => (left.Id != Guid.Empty && left.Id == right.Id) || left is { IsSystem: true } && right is { IsSystem: true }
            && string.Equals(left.Name, right.Name, StringComparison.Ordinal);

    /// <summary>User-chosen name for a reusable symbol.</summary>
    public string NewSymbolName
    {
        get => _newSymbolName;
        set { _newSymbolName = value; SymbolDraftChanged(); }
    }

    /// <summary>Self-contained SVG markup for a reusable symbol.</summary>
    public string NewSymbolSvg
    {
        get => _newSymbolSvg;
        set { _newSymbolSvg = value; SymbolDraftChanged(); }
    }

    /// <summary>How symbol placements scale the artwork.</summary>
    public string SymbolFitMode
    {
        get => _symbolFitMode;
        set
        {
            // Any unrecognised or null mode, including different casing after normalisation fails,
            // falls back to "contain"; for example " Stretch-X " becomes "stretch-x".
            var normalized = value?.Trim().ToLowerInvariant() switch
            {
                "stretch" => "stretch", "stretch-x" => "stretch-x", "stretch-y" => "stretch-y",
                _ => "contain",
            };
            // Setting the current mode again is a no-op and does not mark the draft changed.
            if (string.Equals(_symbolFitMode, normalized, StringComparison.Ordinal)) return;
            _symbolFitMode = normalized;
            SymbolDraftChanged();
        }
    }

    /// <summary>Default placement width in grid cells.</summary>
    public int SymbolSuggestedWidth => _symbolSuggestedWidth;

    /// <summary>Default placement height in grid cells.</summary>
    public int SymbolSuggestedHeight => _symbolSuggestedHeight;

    /// <summary>Published, stable wiring terminals of the draft artwork.</summary>
    public int SymbolTerminalCount => _symbolTerminals.Count;

    /// <summary>Element ids available for design-time references from one slot.</summary>
    public IReadOnlyList<string> SymbolElementIds => _symbolElementIds;

    /// <summary>Records the draft default placement width.</summary>
    public void SetSymbolSuggestedWidth(string? value)
    {
        // Non-numeric input is ignored and keeps the previous width; numbers are clamped, so 30
        // becomes 24 and 0 becomes 1.
        if (!int.TryParse(value, out var width)) return;
        _symbolSuggestedWidth = Math.Clamp(width, 1, 24);
        SymbolDraftChanged();
    }

    /// <summary>Records the draft default placement height.</summary>
    public void SetSymbolSuggestedHeight(string? value)
    {
        if (!int.TryParse(value, out var height)) return;
        // Height is clamped to 1..12, for example 20 becomes 12.
        _symbolSuggestedHeight = Math.Clamp(height, 1, 12);
        SymbolDraftChanged();
    }

    /// <summary>Stable selected bundled or per-user symbol reference.</summary>
    public string? SelectedSymbolReference => _selectedSymbolReference;

    /// <summary>Selected white-box catalogue entry.</summary>
    public SymbolCatalogItem SelectedSymbol => State.SymbolItems.FirstOrDefault(item =>
        string.Equals(item.Reference, _selectedSymbolReference, StringComparison.Ordinal));

    /// <summary>True while the inspector owns a symbol draft.</summary>
    public bool SymbolEditorOpen => _symbolEditorOpen;

    /// <summary>True while creating a symbol.</summary>
    public bool SymbolCreating => _symbolCreating;

    /// <summary>Validation/operation error for the selected symbol.</summary>
    public string? SymbolDraftError => _symbolDraftError;

    /// <summary>True while symbol name must be supplied before Save/Add.</summary>
    public bool SymbolNameInvalid => string.IsNullOrWhiteSpace(_newSymbolName);

    /// <summary>True while contained symbol artwork fails the strict formula grammar.</summary>
    public bool SymbolArtworkInvalid => _symbolArtworkInvalid;

    /// <summary>Identifies one slot card whose design value cannot be safely named.</summary>
    /// <param name="row">Mutable slot displayed by the inspector.</param>
    public bool IsSymbolSlotInvalid(SymbolSlotRowViewModel row) => _invalidSymbolSlots.Contains(row);

    /// <summary>Presentation state now supplied by AssetLibraryLayout.</summary>
    public AssetLibraryMode SymbolsMode => !_symbolEditorOpen
        ? (SelectedSymbol is null ? AssetLibraryMode.Browse : AssetLibraryMode.Detail)
        : _symbolCreating ? AssetLibraryMode.Create : AssetLibraryMode.Edit;

    /// <summary>Changes when the inspector changes between catalogue, creation, and editing.</summary>
    public string SymbolInspectorSourceKey => _symbolEditorOpen
        ? $"draft:{_symbolInspectorDraftSession}" : $"catalog:{_selectedSymbolReference ?? "none"}";

    /// <summary>Reactive symbol parsed from whichever source the inspector currently owns.</summary>
    public SymbolAssetDefinition? SymbolInspectorDefinition
        => _symbolEditorOpen ? BuildSymbolDraft() : SelectedSymbol is { } item ? DefinitionOf(item) : null;

    /// <summary>True while the inspector is a creation or editing draft.</summary>
    public bool SymbolInspectorIsDraft => _symbolEditorOpen;

    /// <summary>True while the active symbol draft has its own local save state.</summary>
    public bool SymbolInspectorUnsaved
        => SymbolSaveState.IsUnsaved(_symbolEditorOpen, _symbolCreating, _symbolDraftError);

    /// <summary>Display name of the effective symbol source.</summary>
    public string SymbolInspectorDraftName => string.IsNullOrWhiteSpace(_newSymbolName)
        ? L["Toolbar_NewSymbol"] : _newSymbolName.Trim();

    /// <summary>Selects an existing catalogue symbol without discarding an open draft.</summary>
    public void SelectSymbol(string reference)
    {
        // As with icons, catalogue clicks cannot replace the reference of the symbol being
        // drafted.
        if (!_symbolEditorOpen) _selectedSymbolReference = reference;
    }

    /// <summary>Adds one preserved wiring slot with a unique default name.</summary>
    public void AddSymbolSlot()
    {
        // Picks a "param" name not already used by any slot, so repeated adds never collide.
        var name = SymbolDraftNameGenerator.Next("param", SymbolSlots.Select(slot => slot.Name));
        SymbolSlots.Add(new(new SymbolBinding { Name = name }, SymbolDraftChanged, StationDecimal.Of(Localization)));
        SymbolDraftChanged();
    }

    /// <summary>Removes a wiring slot and its exact preserved JSON element.</summary>
    public void RemoveSymbolSlot(SymbolSlotRowViewModel row)
    {
        SymbolSlots.Remove(row);
        SymbolDraftChanged();
    }

    /// <summary>Starts creation of one versioned reusable symbol asset.</summary>
    public void NewSymbol()
    {
        QueueAssetScroll("enter");
        CancelSymbolAutosave();
        // Incrementing the draft session changes SymbolInspectorSourceKey, so the inspector treats
        // each new draft as a fresh source.
        _symbolEditorOpen = true; _symbolCreating = true; _symbolInspectorDraftSession++;
        _editingSymbolId = null; _symbolReturnFocusId = "lg-new-symbol";
        _newSymbolName = string.Empty; _newSymbolSvg = string.Empty; _symbolFitMode = "contain";
        _symbolSuggestedWidth = 4;
        _symbolSuggestedHeight = 4;
        _symbolTypeConfigurations = []; _symbolTerminals = []; _symbolSuggestions = []; _symbolElementIds = [];
        SymbolSlots.Clear(); ValidateSymbolDraft();
    }

    /// <summary>Opens a user symbol for metadata and bounded wiring-param editing only.</summary>
    public void EditSymbol(SymbolCatalogItem item)
    {
        // Only user symbols with a stored asset id can be edited; built-in ones must be duplicated
        // first.
        if (item.IsSystem || item.UserAssetId is not { } id) return;
        // The definition is parsed before any state changes, so a parse failure leaves the current
        // editor untouched.
        var definition = DefinitionOf(item);
        QueueAssetScroll("enter");
        CancelSymbolAutosave();
        _symbolEditorOpen = true; _symbolCreating = false; _symbolInspectorDraftSession++;
        _editingSymbolId = id; _symbolReturnFocusId = SymbolItemId(item.Reference); _selectedSymbolReference = item.Reference;
        _newSymbolName = item.Name; _newSymbolSvg = definition.Svg; _symbolFitMode = definition.FitMode;
        _symbolSuggestedWidth = definition.SuggestedWidth; _symbolSuggestedHeight = definition.SuggestedHeight;
        _symbolTypeConfigurations = definition.TypeConfigurations;
        _symbolTerminals = definition.Terminals; _symbolSuggestions = definition.Suggestions;
        SymbolSlots.Clear();
        foreach (var slot in definition.Slots)
            SymbolSlots.Add(new(slot, SymbolDraftChanged, StationDecimal.Of(Localization)));
        ValidateSymbolDraft();
    }

    /// <summary>Persists the current symbol draft as a user asset.</summary>
    public async Task SaveSymbolAsync()
    {
        // The definition is built before validation so the saved copy matches what was validated.
        var def = BuildSymbolDraft();
        ValidateSymbolDraft();
        if (_symbolDraftError is not null) return;
        try
        {
            var (ok, saved) = await TryEngineeringAssetMutationAsync(() =>
                State.SaveSymbolItemAsync(_newSymbolName, def, _editingSymbolId));
            if (!ok) return;
            // A completed mutation that returns nothing is shown as a draft error and keeps the
            // editor open.
            if (saved is null) { _symbolDraftError = L["Symbol_NameAndMarkupRequired"]; return; }
            _selectedSymbolReference = saved.Reference; _symbolReturnFocusId = SymbolItemId(saved.Reference);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _symbolDraftError = RefusalText(ex);
            return;
        }
        CloseSymbolEditor(); Report(L["Symbol_Created"]);
    }

    /// <summary>Copies a bundled symbol as an independent per-user draft.</summary>
    public async Task DuplicateSystemSymbolAsync(SymbolCatalogItem item)
    {
        try
        {
            var (ok, saved) = await TryEngineeringAssetMutationAsync(() => State.DuplicateSystemSymbolAsync(item.Reference));
            if (!ok) return;
            // A null result means the reference was not a built-in symbol, so nothing was copied.
            if (saved is null) { Report(L["Symbol_OnlySystemDuplicated"], true); return; }
            _selectedSymbolReference = saved.Reference;
            QueueAssetFocus(SymbolItemId(saved.Reference), "lg-new-symbol");
            Report(L["Symbol_CopiedToMine"]);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { Report(ex, true); }
    }

    /// <summary>Imports one browser-staged Fentatia symbol package as a user asset.</summary>
    public async Task OnSymbolPickedAsync(InputFileChangeEventArgs e)
    {
        if (e.File is not { } file) return;
        try
        {
            // The staged file is capped at 1048576 bytes (1 MiB) before parsing.
            var payload = await BrowserFileStaging.ReadSymbolTextAsync(file, 1048576L, LayerText);
            var imported = FentatiaSymbolPackageSerializer.Import(file.Name, payload);
            // The imported name is made unique so an import never collides with an existing
            // symbol.
            var name = UniqueSymbolName(imported.Name);
            var (ok, saved) = await TryEngineeringAssetMutationAsync(() => State.SaveSymbolItemAsync(name, imported.Definition));
            if (!ok) return;
            if (saved is null) return;
            _selectedSymbolReference = saved.Reference;
            QueueAssetFocus(SymbolItemId(saved.Reference), "lg-symbol-input");
            var warningCount = imported.SanitizationWarnings.Count;
            // Repair counts choose singular or plural text; importer notes are appended after the
            // summary.
            var warnings = warningCount is 0 ? L["Symbol_Imported"].Value
                : L[warningCount is 1 ? "Symbol_ImportedWithRepairsOne" : "Symbol_ImportedWithRepairsMany", warningCount].Value;
            Report(imported.Notes.Count is 0 ? warnings : warnings + " " + string.Join(" ", imported.Notes));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
        {
            Report(L["Symbol_ImportFailed", ex.Message], true);
        }
        // The callback may run outside the render cycle, so the refresh is marshalled through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Exports the selected symbol as its portable official document.</summary>
    public async Task ExportSymbolAsync(SymbolCatalogItem item)
    {
        try
        {
            var text = FentatiaSymbolPackageSerializer.Serialize(item.Name, DefinitionOf(item));
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            // The stream and its reference are disposed once the browser download call returns.
            await using var stream = new MemoryStream(bytes, false);
            using var streamRef = new DotNetStreamReference(stream);
            var fileName = SymbolExportFileStem(item.Name) + ".fentatia-symbol.json";
            await JS.InvokeVoidAsync("fentatiaDownload.saveAsFile", fileName, "application/vnd.fentatia.symbol+json", streamRef);
            Report(L["Symbol_Exported", fileName]);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JSException or JSDisconnectedException)
        {
            Report(L["Symbol_ExportFailed", ex.Message], true);
        }
    }

    /// <summary>Deletes a user symbol after confirmation.</summary>
    public async Task DeleteSymbolAsync(SymbolCatalogItem item)
    {
        if (item.IsSystem || item.UserAssetId is not { } id || !await _confirm.ConfirmAsync(
            L["Symbol_DeleteTitle"], ConfirmDialog.DeleteMessage(item.Name, L["Symbol_DeleteDetail"], SharedText))) return;
        if (!await TryEngineeringAssetMutationAsync(() => State.DeleteSymbolAsync(id))) return;
        // If the deleted symbol is open in the editor, the editor closes first so no draft points
        // at a missing asset.
        if (_editingSymbolId == id) CloseSymbolEditor();
        _selectedSymbolReference = null;
        Report(L["Symbol_Deleted"]);
    }

    /// <summary>Leaves symbol creation or metadata editing and returns to the cards.</summary>
    public void CloseSymbolEditor()
    {
        // Read before the reset so the focus call knows whether a creation was abandoned.
        var wasCreating = _symbolCreating;
        QueueAssetScroll("leave");
        PreserveSymbolAutosave();
        _symbolEditorOpen = false; _symbolCreating = false; _editingSymbolId = null;
        _newSymbolName = string.Empty; _newSymbolSvg = string.Empty; _symbolFitMode = "contain";
        _symbolSuggestedWidth = 4;
        _symbolSuggestedHeight = 4;
        _symbolTypeConfigurations = []; _symbolTerminals = []; _symbolSuggestions = []; _symbolElementIds = [];
        // Focus returns to the card the editor came from, falling back to the New Symbol button.
        _symbolDraftError = null; SymbolSlots.Clear(); QueueAssetFocus(_symbolReturnFocusId, "lg-new-symbol", wasCreating);
    }

    /// <summary>Stable, safe id of one symbol catalogue card.</summary>
    /// <param name="reference">Opaque versioned reference emitted by the card.</param>
    public static string SymbolItemId(string reference) => "lg-symbol-" + reference;
}
