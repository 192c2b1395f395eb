using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Logic : ObservingComponent
{
    // ---- Symbols ------------------------------------------------------

    private Application.Presentation.Dashboard.Canvas.Components.SymbolAssetDefinition BuildSymbolDraft() => new()
    {
        Svg = _newSymbolSvg.Trim(),
        Slots = [.. SymbolSlots.Select(slot => slot.ToSlot())], FitMode = _symbolFitMode, SuggestedWidth = _symbolSuggestedWidth, SuggestedHeight = _symbolSuggestedHeight, TypeConfigurations = _symbolTypeConfigurations, Terminals = _symbolTerminals, Suggestions = _symbolSuggestions
    };

    private string UniqueSymbolName(string requested)
    {
        // A blank request falls back to the localized imported name. Otherwise the name is trimmed
        // before comparing.
        var baseName = string.IsNullOrWhiteSpace(requested) ? L["Symbol_ImportedName"].Value : requested.Trim();
        // Only user symbols count as taken, compared case-insensitively. A system symbol's name
        // can therefore be reused.
        var taken = State.SymbolItems.Where(item => !item.IsSystem).Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;
        // Numbering starts at 2. For example, if "Pump" and "pump 2" are taken, the result is
        // "Pump 3".
        var n = 2;
        while (taken.Contains($"{baseName} {n}")) n++;
        return $"{baseName} {n}";
    }

    private static string SymbolExportFileStem(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Invalid file-name characters become '-', then leading and trailing spaces and dots are
        // stripped. For example, "a/b." becomes "a-b" on a platform where '/' is invalid.
        var stem = new string(name.Trim().Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim(' ', '.');
        // A name that is empty after cleaning still yields a usable stem.
        return string.IsNullOrWhiteSpace(stem) ? "symbol" : stem;
    }

    /// <summary>Copies everything an asset definition is made of — including its editor
    /// metadata — out of an in-memory browse item.</summary>
    private static Application.Presentation.Dashboard.Canvas.Components.SymbolAssetDefinition DefinitionOf(SymbolCatalogItem item) => new()
    {
        Svg = item.Svg,
        Slots = item.Slots,
        ViewBox = item.ViewBox,
        FitMode = item.FitMode,
        SuggestedWidth = item.SuggestedWidth,
        SuggestedHeight = item.SuggestedHeight,
        TypeConfigurations = item.TypeConfigurations,
        Terminals = item.Terminals,
        Suggestions = item.Suggestions
    };

    private void SymbolDraftChanged()
    {
        ValidateSymbolDraft();
        ScheduleSymbolAutosave();
    }

    /// <summary>Checks the form's drafts: marks invalid artwork and slots, and keeps the
    /// first error found.</summary>
    private void ValidateSymbolDraft()
    {
        _symbolArtworkInvalid = false;
        _invalidSymbolSlots.Clear();

        var inspection = Application.Presentation.Dashboard.Canvas.Components.SymbolAssetDefinition.InspectDraft(BuildSymbolDraft());
        _symbolElementIds = inspection.ElementIds;
        _symbolArtworkInvalid = inspection.ArtworkError is not null;
        // The loop stops at the shorter of the two lists, so an inspection with more or fewer
        // slots than the form never indexes out of range.
        for (int i = 0; i < inspection.Slots.Count && i < SymbolSlots.Count; i++)
        {
            if (!inspection.Slots[i].IsValid) _invalidSymbolSlots.Add(SymbolSlots[i]);
        }

        // The artwork and slot markers above are set before this check, so they still show when
        // the name is the only thing missing.
        if (string.IsNullOrWhiteSpace(_newSymbolName))
        {
            _symbolDraftError = L["Draft_NameRequired"].Value;
            return;
        }
        // The artwork error takes priority, then the first invalid slot's error. Later slot errors
        // are not reported.
        _symbolDraftError = inspection.ArtworkError ?? inspection.Slots.FirstOrDefault(slot => !slot.IsValid)?.Error;
        if (_symbolDraftError is not null) return;

        // Serializing is the final check. A draft that passes inspection can still be refused
        // here, and the argument's message becomes the draft error.
        try { Application.Presentation.Dashboard.Canvas.Components.SymbolAssetDefinition.Serialize(BuildSymbolDraft()); }
        catch (ArgumentException e) { _symbolDraftError = e.Message; }
    }

    private void ScheduleSymbolAutosave()
    {
        // Any earlier pending write is cancelled first, so at most one delayed symbol save is
        // armed at a time.
        CancelSymbolAutosave();

        // No autosave is armed while a symbol is still being created, when no symbol is being
        // edited, or while the draft has an error. The earlier pending write has already been
        // cancelled either way.
        if (_symbolCreating || _editingSymbolId is null || _symbolDraftError is not null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _symbolSaveCts = cts;

        // The session, id, name and definition are captured now, so a write that fires after the
        // delay saves the draft as it stood when it was armed, even if the form has moved on
        // since.
        _ = SaveSymbolAfterDelayAsync(cts, _symbolInspectorDraftSession, _editingSymbolId.Value, _newSymbolName, BuildSymbolDraft());
    }

    private async Task SaveSymbolAfterDelayAsync(CancellationTokenSource owner, long session, Guid id, string name, Application.Presentation.Dashboard.Canvas.Components.SymbolAssetDefinition definition)
    {
        try
        {
            await Task.Delay(AssetAutosaveDelay, owner.Token);
            await State.SaveSymbolAsync(name, definition, id);

            // The pending write counts as the current draft's only while its token was never
            // cancelled and no new draft session has started. Only then may it clear the creating
            // flag and publish.
            if (!owner.IsCancellationRequested && session == _symbolInspectorDraftSession)
            {
                _symbolCreating = false;
                PublishSetting();
            }
            // The pin behind the inspector picked a different symbol: write
            // the picked definition under its own id — the very document the
            // library alone would have created — and leave the pin alone.
            else if (IsDetachedSymbolAutosave(session, id))
            {
                // The captured id is passed, so the picked definition lands on the symbol it was
                // edited from rather than as a new one. The inspector's pin is not touched.
                await State.SaveSymbolAsync(name, definition, id);
                PublishSetting();
            }
        }
        catch (OperationCanceledException) { }
        catch (ConfigurationNameException caught) { ReportAssetSaveError(caught); }
        catch (StationReadOnlyException caught) { ReportAssetSaveError(caught); }
        finally { owner.Dispose(); }
    }

    /// <summary>A delayed save finishes off the render thread: the page is redrawn on it.</summary>
    private void PublishSetting() => _ = InvokeAsync(StateHasChanged);

    /// <summary>A delayed asset save the store refused names its refusal in the feed.</summary>
    private void ReportAssetSaveError(Exception caught) => _ = InvokeAsync(() => Report(caught, isError: true));

    private void CancelSymbolAutosave()
    {
        var cts = _symbolSaveCts;
        _symbolSaveCts = null;
        if (cts is null) return;

        // The token is cancelled before it is disposed, so the delay in SaveSymbolAfterDelayAsync
        // ends with OperationCanceledException rather than running on.
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>
    /// This detaches the pending write without cancelling it. Dropping the reference keeps a later
    /// CancelSymbolAutosave from cancelling it. Bumping the session makes it fail the
    /// current-session check when it fires, so it can only complete through
    /// IsDetachedSymbolAutosave.
    /// </summary>
    private void PreserveSymbolAutosave()
    {
        if (_symbolSaveCts is null) return;

        _symbolSaveCts = null;
        ++_symbolInspectorDraftSession;
    }

    /// <summary>True when a write armed in the previous draft session still belongs to the
    /// user symbol now picked in the library, with the drafts alive and the editor closed.</summary>
    private bool IsDetachedSymbolAutosave(long session, Guid id)
        => !_assetDraftsDisposed
           && !_symbolEditorOpen
           && session + 1L == _symbolInspectorDraftSession
           && _selectedSymbolReference == SymbolReference.ForUser(id);

    // ---- Images (user image assets) ------------------------------------

    public AssetPageCursor ImagePage => _imagePage;

    public AssetOrigin ImageOrigin
    {
        get => _imageOrigin;
        set
        {
            if (_imageOrigin == value) return;
            _imageOrigin = value;
            // A different origin can change the row count, so paging goes back to the first page.
            // A picked image the new origin hides is unpicked.
            _imagePage.First();
            if (_selectedAsset is not null && !ShowsOrigin(value, _selectedAsset.IsSystem)) _selectedAsset = null;
        }
    }

    public IReadOnlyList<AssetRow> ImageRows => ByOrigin(State.Assets, _imageOrigin, a => a.IsSystem);

    /// <summary>An image card's pick; ignored while the image editor is open.</summary>
    public void SelectAsset(AssetRow asset)
    {
        if (!_imageEditorOpen) _selectedAsset = asset;
    }

    /// <summary>Whether the image editor is open (see
    /// <see cref="AssetLibraryMode"/>).</summary>
    public bool ImageEditorOpen => _imageEditorOpen;

    /// <summary>The active rendering mode: the editor while it is open, else
    /// the picked card's detail, else the list.</summary>
    public AssetLibraryMode ImagesMode => _imageEditorOpen
        ? AssetLibraryMode.Edit
        : _selectedAsset is not null ? AssetLibraryMode.Detail : AssetLibraryMode.Browse;

    /// <summary>The picked image as it appears where a process references
    /// it: under the images folder.</summary>
    public string SelectedImageAddress => _selectedAsset is null
        ? string.Empty
        : "Assets.Images." + TagAddressing.Segment(_selectedAsset.Name);

    /// <summary>The HTML id of an image list item.</summary>
    public static string ImageItemId(Guid id) => $"lg-image-{id:N}";

    /// <summary>Reveals <paramref name="id"/>'s row in the image list — widening
    /// the origin when it hides user images, and jumping to the row's page.</summary>
    private void RevealImage(Guid id)
    {
        // The revealed id is a user image, so an origin that hides user images is widened first.
        // The page must not be left showing a list without the row.
        if (!ShowsOrigin(_imageOrigin, false)) _imageOrigin = AssetOrigin.All;
        var rows = ImageRows;
        // The total is refreshed before revealing, because the import just changed the row count.
        // If the id is not found, the page stays where it is.
        _imagePage.SetTotal(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Id != id) continue;
            _imagePage.Reveal(i);
            return;
        }
    }

    /// <summary>
    /// The list card's edit button: picks the card and opens the editor.
    /// System images are not edited.
    /// </summary>
    public void EditAsset(AssetRow asset)
    {
        if (asset.IsSystem) return;

        _selectedAsset = asset;
        QueueAssetScroll("enter");
        _imageEditorOpen = true;
    }

    public void CloseImageEditor()
    {
        QueueAssetScroll("leave");
        _imageEditorOpen = false;
        QueueAssetFocus(_selectedAsset is not null ? ImageItemId(_selectedAsset.Id) : "lg-image-input");
    }

    /// <summary>The picked image's file type: its extension in capitals, else
    /// the unknown category's name.</summary>
    public string AssetTypeText
    {
        get
        {
            var extension = _selectedAsset?.Path is { } path ? Path.GetExtension(path) : null;
            // A bare "." extension (length 1) counts as none and falls back to the unknown
            // category's name.
            return extension is { Length: > 1 }
                ? extension.TrimStart('.').ToUpperInvariant()
                : ValueCategoryNames.For(null, Vocabulary);
        }
    }

    public string AssetSizeText
    {
        get
        {
            if (_selectedAsset?.Path is not { } path) return "—";

            try
            {
                var info = new FileInfo(path);
                return info.Exists ? FileSizeReadout.Of(info.Length, Localization) : "—";
            }
            // One card's unreadable file must not be able to fault the page.
            catch { return "—"; }
        }
    }

    public async Task DeleteAssetRowAsync(AssetRow asset)
    {
        if (asset.IsSystem) return;
        if (!await _confirm.ConfirmAsync(L["Image_DeleteTitle"],
                ConfirmDialog.DeleteMessage(asset.Name, L["Image_DeleteDetail"], SharedText))) return;

        if (!await TryEngineeringAssetMutationAsync(() => State.DeleteAssetAsync(asset), interactive: true)) return;

        // Deleting the picked image also closes its editor, because the editor would otherwise
        // have no image to show.
        if (_selectedAsset?.Id == asset.Id) { _selectedAsset = null; _imageEditorOpen = false; }
        Report(L["Image_Deleted"]);
    }

    private async Task OnImagePickedAsync(InputFileChangeEventArgs e)
    {
        if (e.File is not { } file) return;

        // Browser file streams are single-pass while the library needs a real
        // file path — so stage to temp (size-capped during the copy), import,
        // and delete the temp folder.
        var dir = Path.Combine(Path.GetTempPath(), "fentatia-img-" + Guid.NewGuid().ToString("N"));
        string? tmp = null;
        try
        {
            tmp = await BrowserFileStaging.StageImageAsync(file,
                dir,
                16L * 1024 * 1024,
                LayerText);
            var (recorded, imageable) = await TryEngineeringAssetMutationAsync(
                () => State.ImportImageAsync(tmp, ImportedImageFile.SuggestedName(file.Name)), interactive: true);
            // The image is only picked and revealed when the mutation was recorded and returned an
            // asset. Failures were already reported inside the mutation helper.
            if (recorded && imageable is { } asset)
            {
                _selectedAsset = asset;
                RevealImage(asset.Id);
                QueueAssetFocus(ImageItemId(asset.Id), "lg-image-input", true);
                Report(L["Image_Imported"]);
            }
        }
        catch (Exception ex)
        {
            Report(L["Image_ImportFailed", ex.Message], isError: true);
        }
        finally
        {
            // Cleanup runs on success and failure alike. A failed delete is swallowed so it cannot
            // replace the import's own outcome.
            try { Directory.Delete(dir, recursive: true); } catch { /* temp */ }
        }

        // The file input handler can finish off the render cycle, so the render is marshalled
        // through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Applies one engineering-asset mutation. A refusal the store raises (read-only station, a
    /// name clash, a running Unit's lock, a file the store could not write) is relayed once in
    /// the handlers below and leaves the result unrecorded.
    /// </summary>
    /// <remarks>
    /// The result flag lets import callers publish only a returned identity: every fault
    /// from the pre-import checks through the store's own commit still relays exactly
    /// once and returns <see langword="false"/>.
    /// </remarks>
    private async Task<bool> TryEngineeringAssetMutationAsync(Func<Task> mutation, bool interactive = false)
        => (await TryEngineeringAssetMutationAsync(async () =>
        {
            await mutation();
            return true;
        }, interactive)).recorded;

    /// <inheritdoc cref="TryEngineeringAssetMutationAsync(Func{Task}, bool)"/>
    /// <typeparam name="T">The committed mutation's result when it completed (default when it did not).</typeparam>
    private async Task<(bool recorded, T? value)> TryEngineeringAssetMutationAsync<T>(Func<Task<T>> mutation, bool interactive = false)
    {
        try
        {
            return (true, await mutation());
        }
        catch (IOException caught)
        {
            // The store could not write its file; the operator repeats the action once it can.
            Report(caught, isError: true);
            return (false, default);
        }
        catch (StationReadOnlyException caught)
        {
            Report(caught, isError: true);
            return (false, default);
        }
        catch (ConfigurationNameException caught)
        {
            Report(caught, isError: true);
            return (false, default);
        }
        catch (EngineeringLockedException)
        {
            // A running Unit holds the configuration; the message says what blocks the save.
            Report(L["Asset_ReserveLocked"], isError: true);
            return (false, default);
        }
    }

    /// <summary>
    /// Marks the asset drafts disposed and detaches the color, icon and symbol autosaves
    /// still armed at the moment the page detaches.
    /// </summary>
    private void DisposeAssetDrafts()
    {
        _assetDraftsDisposed = true;
        PreserveColorAutosave();
        PreserveIconAutosave();
        PreserveSymbolAutosave();
    }

    /// <summary>
    /// Resets the operator's place in the asset tabs, the station's asset editors to
    /// their library views, and every asset draft, so the page restarts clean.
    /// </summary>
    private void ResetAssetEditors()
    {
        QueueAssetScroll("reset");
        _imageEditorOpen = false;
        PreserveColorAutosave();
        _colorEditorOpen = false;
        _colorCreating = false;
        _editingColorId = null;
        _colorDraftError = null;
        PreserveIconAutosave();
        _iconEditorOpen = false;
        _iconCreating = false;
        _editingIconId = null;
        _iconDraftError = null;
        PreserveSymbolAutosave();
        _symbolEditorOpen = false;
        _symbolCreating = false;
        _editingSymbolId = null; _symbolDraftError = null; _newSymbolName = string.Empty; _newSymbolSvg = string.Empty; _symbolFitMode = "contain"; _symbolSuggestedWidth = 4; _symbolSuggestedHeight = 4; _symbolTypeConfigurations = []; _symbolTerminals = []; _symbolSuggestions = []; SymbolSlots.Clear();
    }

    /// <summary>
    /// The function picker's whole tree, as the state builds it.
    /// </summary>
    public List<LogicNode> BuildPickerRoots() => State.BuildPickerRoots();

    /// <summary>
    /// Completion values for the token currently at the caret, as the state computes them.
    /// </summary>
    public IReadOnlyList<string> ComputeCompletions(string? token) => State.ComputeCompletions(token);

    /// <summary>LogicConfigure — maintaining definitions and settings.</summary>
    public bool HasLogicConfigure => Gate.Can(LocalPermission.LogicConfigure);

    /// <summary>LogicOperate — acknowledging alarms and running functions.</summary>
    public bool HasLogicOperate => Gate.Can(LocalPermission.LogicOperate);

    public bool CanConfigureLogic => LogicCommandGate.CanConfigure(HasLogicConfigure, EngineeringLocked);

    /// <summary>The situation's reason for refusing configuring rights, or null
    /// when the engineering lock is not what refuses them.</summary>
    public string? LogicConfigureSituationReason => EngineeringLocked ? MutationBlockReason : null;

    /// <summary>
    /// This combines rights, the engineering lock and the situation's reason into one message. Null
    /// means configuring may go ahead.
    /// </summary>
    private string? LogicConfigureBlockReason
        => LogicCommandGate.ConfigureBlockReason(HasLogicConfigure, EngineeringLocked, MutationBlockReason, LayerText);

    private bool ConfigureRefused()
    {
        var reason = LogicConfigureBlockReason;
        if (reason is null) return false;

        Report(reason, isError: true);
        return true;
    }

    /// <summary>
    /// Operating is refused by the station being read-only, not by the engineering lock that gates
    /// configuring.
    /// </summary>
    public string? LogicOperateSituationReason => StationReadOnly ? MutationBlockReason : null;

    private string? LogicOperateBlockReason
        => LogicCommandGate.OperateBlockReason(HasLogicOperate, StationReadOnly, MutationBlockReason, LayerText);

    private bool OperateRefused()
    {
        var reason = LogicOperateBlockReason;
        if (reason is null) return false;

        Report(reason, isError: true);
        return true;
    }

    /// <summary>
    /// The EXACT denial for configuring with no lock in the way — what the view
    /// shows beside a disabled configuring button — or null when the account may
    /// configure or the lock is what refuses it.
    /// </summary>
    public string? LogicConfigurePermissionReason
        => EngineeringLocked || HasLogicConfigure ? null : LogicCommandGate.ConfigureDenied(LayerText);

    /// <summary>Who a written acknowledgment says it was: the signed-in operator.</summary>
    private string AnsweringIdentity => RunActor.ForUser(Gate.Operator?.Id, Gate.Operator?.DisplayName).Display;

    /// <summary>Acknowledges whichever alarm is selected on the board.</summary>
    public async Task AcknowledgeSelectedAsync()
    {
        if (_selectedAlarm is { } alarm) await AcknowledgeAlarmAsync(alarm);
    }

    private async Task AcknowledgeAlarmAsync(AlarmDefinition alarm)
    {
        if (OperateRefused()) return;

        try
        {
            // The state is compared before and after, so a press that changed nothing reports that
            // there was nothing to acknowledge rather than a success.
            var before = alarm.CurrentState;
            await State.AcknowledgeAlarmAsync(alarm, AnsweringIdentity);
            Report(alarm.CurrentState == before
                ? NothingToAcknowledgeReason
                : L["Feed_Acknowledged"]);
        }
        // The gate was current when the button rendered; a freeze landing after
        // that is answered here, in the operator's sentence.
        catch (StationReadOnlyException caught)
        {
            Report(caught, isError: true);
        }
    }

    /// <summary>Says a press had nothing to acknowledge.</summary>
    private string NothingToAcknowledgeReason => LogicCommandGate.NothingToAcknowledge(LayerText);

    /// <summary>Whether the selected alarm is waiting for an answer and operating
    /// is not refused by the situation.</summary>
    public bool CanAcknowledgeSelected
        => LogicOperateSituationReason is null && _selectedAlarm is { } alarm
           && LogicCommandGate.IsWaitingForAnswer(alarm.CurrentState);

    public string? AcknowledgeSelectedBlockReason => _selectedAlarm is { } alarm
        ? AcknowledgeBlockReason(alarm)
        : LogicOperateSituationReason;

    private string AcknowledgeBlockReason(AlarmDefinition alarm) => LogicCommandGate.IsWaitingForAnswer(alarm.CurrentState)
        ? LogicOperateSituationReason!
        : NothingToAcknowledgeReason;

    /// <summary>Per-row gate for the condition table: acknowledging stands on
    /// the row's OWN alarm.</summary>
    public bool CanAcknowledgeRow(PointRow row) => row.Alarm is { } alarm
        && AcknowledgeBlockReason(alarm) is null;

    public string AcknowledgeRowBlockReason(PointRow row) => row.Alarm is { } alarm
        ? AcknowledgeBlockReason(alarm)
        : LogicOperateSituationReason!;

    public Task AcknowledgeRowAsync(PointRow row)
        => row.Alarm is { } alarm ? AcknowledgeAlarmAsync(alarm) : Task.CompletedTask;

    private string NothingWaitingReason => LogicCommandGate.NothingWaiting(LayerText);

    /// <summary>
    /// This needs both an open situation and at least one pending alarm. AcknowledgeAllBlockReason
    /// gives the situation's refusal before "nothing waiting".
    /// </summary>
    public bool CanAcknowledgeAll => LogicOperateSituationReason is null && State.PendingAlarmCount > 0;

    public string? AcknowledgeAllBlockReason
        => LogicOperateSituationReason ?? (State.PendingAlarmCount > 0 ? null : NothingWaitingReason);

    public async Task AcknowledgeAllAsync()
    {
        if (OperateRefused()) return;

        try
        {
            // The pending count is read before acknowledging, since the call itself brings it to
            // zero.
            var pending = State.PendingAlarmCount;
            await State.AcknowledgeAllAlarmsAsync(AnsweringIdentity);
            Report(pending == 0 ? NothingWaitingReason : L["Alarms_AllAcknowledged"].Value);
        }
        catch (StationReadOnlyException caught)
        {
            Report(caught, isError: true);
        }
    }

    public async Task RunActionAsync()
    {
        var action = _selectedAction;
        if (action is null) return;
        if (OperateRefused()) return;

        // A draft whose name cannot be saved is refused before anything runs.
        if (RunNameRefusal is { } nameRefusal)
        {
            Report(nameRefusal, isError: true);
            return;
        }

        // Save the function's unsaved configuration first, when configuring is available.
        if (CanConfigureLogic)
        {
            try
            {
                await State.SaveActionAsync(BuildActionDraft(action.Id));
            }
            catch (StationReadOnlyException caught)
            {
                ReloadSelectedDraft();
                Report(caught, isError: true);
                return;
            }
            catch (ConfigurationNameException caught)
            {
                Report(caught, isError: true);
                return;
            }
            catch (EngineeringLockedException caught)
            {
                ReloadSelectedDraft();
                Report(caught, isError: true);
            }
        }

        // The registered runtime instance when there is one, else the selected function itself.
        var target = ((ILogicActionRegistry)State.Runtime).ResolveActionById(action.Id) ?? action;
        try
        {
            var result = await State.RunActionAsync(target);
            Report(result.Success
                ? RunSucceededLine(result)
                : L["Run_Failed", result.Error ?? string.Empty],
                isError: !result.Success);
        }
        catch (StationReadOnlyException caught)
        {
            Report(caught, isError: true);
        }
    }

    /// <summary>When some writes of a run failed: how many and what the first
    /// refusal says. Null for none.</summary>
    public string? FailedWritesLine(IReadOnlyList<ActionWriteFailure>? failedWrites)
    {
        if (failedWrites is not { Count: > 0 } failures) return null;

        var first = failures[0];
        // Only the first failure's target and reason are named. With more than one, just the count
        // is added.
        return failures.Count == 1
            ? L["Action_WriteFailedOne", first.Target, first.Reason].Value
            : L["Action_WriteFailedMany", failures.Count, first.Target, first.Reason].Value;
    }

    private string RunSucceededLine(ActionRunResult result)
    {
        // The duration is shown in whole milliseconds. For example, 12.6 ms reads as "13" under
        // the current localization.
        var took = Application.Presentation.Dashboard.Canvas.Components.ScalarReadout.Number(result.Duration.TotalMilliseconds, 0, Localization);
        var failed = FailedWritesLine(result.FailedWrites);
        return failed is null ? L["Run_Succeeded", took].Value : L["Run_SucceededWithFailedWrites", took, failed].Value;
    }

    public bool CanRunAction => _selectedAction is not null && RunActionBlockReason is null;

    public string? RunActionBlockReason => LogicOperateSituationReason ?? RunNameRefusal;

    // The name refusal is about the SAVE of the draft Run starts from, which only ever
    // happens when configuring is actually available.
    private string? RunNameRefusal
        => CanConfigureLogic && _selectedAction is { } action ? ActionNameRefusal(BuildActionDraft(action.Id)) : null;
}
