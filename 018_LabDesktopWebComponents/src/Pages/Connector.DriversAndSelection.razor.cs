using static Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot;
using System.Text.Json;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Web.Components.Shared;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// Configurator for the whole communication stack: drivers (the groups of
/// devices) first, the devices they reach underneath them, then each device's
/// tags. One tree shows every level of that structure, so tags are always
/// added, reached and read beneath their parent level.
/// </summary>
public partial class Connector : ObservingComponent
{
    /// <summary>
    /// Adopt this replacement everywhere the tag key is written.
    /// </summary>
    private async Task ReplaceAllUsagesAsync()
    {
        // Each mutating command asks ConfigureRefused first and stops there, so no lookup or write
        // runs for an operator who may not configure.
        if (ConfigureRefused())
        {
            return;
        }

        // The selection is captured once, so the reload at the end names the tag that was replaced
        // even if the selection moves while the awaits run.
        var replaced = _selectedTag;
        if (replaced is null || _selectedReplacementTag is not { } replacement)
        {
            return;
        }

        try
        {
            var usages = await TagReferences.FindUsagesAsync(
                replaced.TagKey,
                replaced.Alias);

            // Usages are found before the permission check because the answer depends on what the
            // usages are; a refusal leaves every reference untouched.
            if (!CanMutateUsages(usages, Gate.Can(LocalPermission.ProcessManage)))
            {
                Report(L["Replace_AllNeedsProcessManage"], isError: true);
                return;
            }

            var request = BuildReplacement(replaced, replacement);
            var changed = await TagReferences.ReplaceUsagesAsync(usages, request);

            // Zero replacements get their own message instead of "0 replaced", and one and many
            // take separate texts so the count reads correctly.
            Report(changed is 0 ? L["Replace_Nothing"]
                : L[changed is 1 ? "Replace_AllDoneOne" : "Replace_AllDoneMany",
                    changed, replacement.Alias],
                isError: false);
        }
        catch (Exception ex)
        {
            // A failure is reported, not thrown, so the usages reload below still runs after a
            // partial or refused swap.
            Report(L["Replace_AllFailed", ReplaceRefusal(ex)], isError: true);
        }

        // The swap may have changed which references exist; show what is true
        // now rather than the usages read before it.
        LoadUsagesAsync(replaced);
    }

    private static TagReplacement BuildReplacement(ChannelNode oldTag, ChannelNode newTag) =>
        new(OldTagKey: oldTag.TagKey,
            OldAlias: oldTag.Alias,
            NewTagKey: newTag.TagKey,
            NewAlias: newTag.Alias);

    /// <summary>Explains a failed replacement: a station lock, a Modbus server error, or the exception's own message.</summary>
    private string ReplaceRefusal(Exception ex) =>
        StationLockRefusalText.Of(ex, Vocabulary) ?? ModbusServerText.Of(ex, ModbusLayerText) ?? ex.Message;

    /*
     * Click-through navigation goes to the very position, so the things above it
     * have to be opened too — a page that is not on screen cannot be selected.
     * Every jump takes the operator to the node it names, not to one displayed
     * instead of it.
     */

    private void RevealDriver(DriverGroupNode driver)
    {
        // The drivers folder is opened as well as the driver, because a driver row under a closed
        // folder cannot be shown or selected.
        _expanded.Add(State.DriversFolder);
        _expanded.Add(driver);
    }

    private void SelectDriverGroup(DriverGroupNode driver)
    {
        RevealDriver(driver);
        SetSelection(driver);
        // Raising the reveal after the selection scrolls the tree to the row that is now open and
        // selected.
        _treeReveal.Raise();
    }

    private void SelectDevice(DriverGroupNode driver, DeviceNode device)
    {
        RevealDriver(driver);

        // A device on a serial line sits under that line, so the line has to
        // be opened as well.
        var line = State.FindLineOf(device);
        if (line is not null)
        {
            _expanded.Add(line);
        }

        // The same goes for the broker a cloud-facing device sits under.
        var broker = State.FindBrokerOf(device);
        if (broker is not null)
        {
            _expanded.Add(broker);
        }

        SetSelection(device);
        _treeReveal.Raise();
    }

    private void SelectSerialLine(DriverGroupNode driver, SerialLineNode line)
    {
        RevealDriver(driver);
        SetSelection(line);
        _treeReveal.Raise();
    }

    /// <summary>
    /// A tag sits under its device, which may sit under a serial line or a broker, so every level
    /// above it is opened before the tag is selected.
    /// </summary>
    private void SelectTag(DriverGroupNode driver, DeviceNode device, ChannelNode tag)
    {
        RevealDriver(driver);

        var line = State.FindLineOf(device);
        if (line is not null)
        {
            _expanded.Add(line);
        }

        var broker = State.FindBrokerOf(device);
        if (broker is not null)
        {
            _expanded.Add(broker);
        }

        // The device itself is opened too, because the tag row is drawn only inside it.
        _expanded.Add(device);
        SetSelection(tag);
        _treeReveal.Raise();
    }

    private async Task<bool> CopyToClipboardAsync(string text)
    {
        // Stays false when the interop call is skipped or fails, so the caller sees false whenever
        // the copy did not happen.
        var copied = false;
        await InteropGuard.OptionalAsync(async () =>
            copied = await JS.InvokeAsync<bool>("fentatiaClipboard.copy", text));
        return copied;
    }

    /// <summary>
    /// A note naming the missing prerequisite that keeps the driver from
    /// scanning at all, or null when nothing driver-wide is missing.
    /// </summary>
    private async Task<string?> MissingPrerequisiteScanNoteAsync(
        DriverKind kind, string driverName, CancellationToken cancellationToken)
    {
        // The linked source limits the prerequisite lookup to PrerequisiteScanPatience and still
        // honours the caller's cancellation; disposing it releases the timer.
        using var patience = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        patience.CancelAfter(PrerequisiteScanPatience);

        var missing = await State.LookForMissingPrerequisiteAsync(
            kind, patience.Token);

        // Only a prerequisite missing for the whole driver gives a note. One missing per device,
        // or one that names what needs it, returns null and the scan goes on.
        return missing is null || missing.PerDevice || missing.NeededBy is not null
            ? null
            : L["Discovery_PrerequisiteMissing", L[$"Prerequisite_{missing.Kind}_Title"].Value, driverName].Value;
    }

    /// <summary>
    /// What an empty scan result says: no charge points for the charging
    /// driver, no devices for every other one.
    /// </summary>
    private static string EmptyScanExplanation(DriverKind kind, string driverName, IStringLocalizer text) =>
        kind is DriverKind.Ocpp
            ? text["Discovery_NoChargePoints"].Value
            : text["Discovery_NoDevices", driverName].Value;

    /// <summary>
    /// Any health outside the three named states, including values added later, shows as a neutral
    /// dot.
    /// </summary>
    private static DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => DotState.Success,
        ConnectionHealth.Partial => DotState.Caution,
        ConnectionHealth.Offline => DotState.Critical,
        _ => DotState.Neutral
    };

    public override void Dispose()
    {
        // The flag is set first, so async work that finishes after disposal can check it and stop
        // touching the page.
        _componentDisposed = true;
        // Unsubscribing from State removes the handlers, so later tree events do not reach a
        // disposed component.
        State.DeviceChannelsReplaced -= OnDeviceChannelsReplaced;
        State.TreeRebuilt -= OnTreeRebuilt;
        CancelMatterPairingOnDispose();
        _addingDiscovered.Clear();

        // Discovery is cancelled and cleared before base disposal, while the fields it uses are
        // still live.
        CancelAndClearDiscovery(clearTarget: false);
        base.Dispose();

        // OnDeactivated runs only when activation happened, so a page disposed before it activated
        // does not deactivate State.
        if (_activated)
        {
            State.OnDeactivated();
        }
    }

    /// <summary>Why no driver can be added right now, or null.</summary>
    public string? AddDriverReason => DriverBusySituationReason;

    /// <summary>Why this driver cannot be removed: a busy situation, or children still drawn under it.</summary>
    public string? RemoveDriverReason(DriverGroupNode driver) =>
        DriverBusySituationReason
        ?? (driver.HasDrawnChildren ? LayerText["Driver_RemoveHasChildren"].Value : null);

    public Task AddDriverRowCommand(DriverGroupNode driver) => AddDriverAsync(driver);

    public Task RemoveDriverRowCommand(DriverGroupNode driver) => RemoveDriverAsync(driver);

    private async Task AddDriverAsync(DriverGroupNode driver)
    {
        if (ConfigureRefused())
        {
            return;
        }

        if (AddDriverReason is { } refusal)
        {
            // A busy situation is reported as a notice, not a refusal, unlike the remove path
            // below.
            Report(refusal, isError: false);
            return;
        }

        // A false answer means the add did not happen; nothing is landed on and no success is
        // reported.
        if (!await State.AddDriverAsync(driver))
        {
            return;
        }

        LandOn(driver);
        Report(L["Crud_DriverAdded", driver.Name], isError: false);
    }

    private async Task RemoveDriverAsync(DriverGroupNode driver)
    {
        if (ConfigureRefused())
        {
            return;
        }

        if (RemoveDriverReason(driver) is { } refusal)
        {
            Report(refusal, isError: true);
            return;
        }

        if (!await State.RemoveDriverAsync(driver))
        {
            return;
        }

        // The removed driver no longer exists, so a selection on it moves to the drivers folder.
        if (_selectedNode == driver)
        {
            SetSelection(State.DriversFolder);
            _treeReveal.Raise();
        }

        // A pending reveal on the removed row is dropped so the tree does not look for a row that
        // is gone.
        if (_revealRow == driver)
        {
            _revealRow = null;
        }

        ReapplyFilterIfActive();
        Report(L["Crud_DriverRemoved", driver.Name], isError: false);
    }

    private async Task AddTagToDevice(DeviceNode device)
    {
        if (ConfigureRefused())
        {
            return;
        }

        // A device with no driver was removed or moved after the page was drawn, so the click does
        // nothing.
        if (State.FindDriverOf(device) is null)
        {
            return;   // race: the device changed between render and click
        }

        await AddTagCoreAsync(device);
    }

    // ------------------------------------------------------------------
    // Filebasierte Entdeckung.
    // ------------------------------------------------------------------

    public bool IsFileDiscovery => _selectedDriver?.Kind == DriverKind.File;

    public Guid FileScanDeviceId
    {
        get => _fileScanDeviceId;
        set
        {
            // Only a real change invalidates the discovery scope, so setting the same value again
            // keeps current results.
            if (_fileScanDeviceId == value)
            {
                return;
            }

            _fileScanDeviceId = value;
            InvalidateDiscoveryScope();
        }
    }

    /// <summary>
    /// Guid.Empty stands for the typed-file entry, not a saved device; FileScanDevices puts it at
    /// index 0.
    /// </summary>
    public bool FileScanIsTyped => _fileScanDeviceId == Guid.Empty;

    /// <summary>Index 0 ist der typisierte Scan. Danach folgen die gespeicherten Einheiten.</summary>
    public IReadOnlyList<Guid> FileScanDevices =>
        [Guid.Empty, .. FileScanDeviceNodes.Select(device => device.Id)];

    /// <summary>Name eines gespeicherten Geräts oder der Eintrag für die eingetippte Datei.</summary>
    public string FileScanDeviceName(Guid id) => id == Guid.Empty
        ? L["FileScan_TypedFile"].Value
        : FileScanDeviceNodes.FirstOrDefault(device => device.Id == id)?.Name ?? string.Empty;

    public string FileScanFolder
    {
        get => _fileScanFolder;
        set
        {
            // Input is trimmed and null becomes empty, so whitespace-only edits compare equal and
            // do not invalidate the scope.
            var normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(_fileScanFolder, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _fileScanFolder = normalized;
            InvalidateDiscoveryScope();
        }
    }

    public string FileScanName
    {
        get => _fileScanName;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(_fileScanName, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _fileScanName = normalized;
            InvalidateDiscoveryScope();
        }
    }

    public FileDeviceMode FileScanMode
    {
        get => _fileScanMode;
        set
        {
            if (_fileScanMode == value)
            {
                return;
            }

            _fileScanMode = value;
            InvalidateDiscoveryScope();
        }
    }

    public FileContentFormat FileScanFormat
    {
        get => _fileScanFormat;
        set
        {
            if (_fileScanFormat == value)
            {
                return;
            }

            _fileScanFormat = value;
            InvalidateDiscoveryScope();
        }
    }

    public string? FileScanRefusal => IsFileDiscovery
        && !TryGetFileOptions(out _, out var error)
        ? error
        : null;

    /// <summary>
    /// The list is empty unless the selected driver is a file driver, and it is sorted by name
    /// ignoring case in the current culture.
    /// </summary>
    private IReadOnlyList<DeviceNode> FileScanDeviceNodes => _selectedDriver is not
    {
        Kind: DriverKind.File
    }
        ? Array.Empty<DeviceNode>()
        : [.. _selectedDriver.Devices.OrderBy(
            device => device.Name,
            StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Any ArgumentException from building or checking the plan becomes a refusal text; success
    /// leaves error null.
    /// </summary>
    private bool TryGetFileOptions(out FileDiscoveryOptions options, out string? error)
    {
        try
        {
            // A saved device id that is no longer under the driver is refused as an unavailable
            // target, not used as a stale id.
            if (_fileScanDeviceId != Guid.Empty)
            {
                var device = FileScanDeviceNodes.FirstOrDefault(candidate =>
                    candidate.Id == _fileScanDeviceId)
                    ?? throw new ConnectorInputRefusalException(
                        ConnectorRefusal.For(ConnectorRefusalReason.DiscoveryTargetUnavailable));
                options = new FileDiscoveryOptions(DeviceId: device.Id);

                // Prüft, ob das gespeicherte Gerät eingelesen werden kann.
                FileDiscoveryPlan.ForDevice(device.ToDevice());
            }
            else
            {
                // For a typed scan, the options are taken from the folder, name, mode and format
                // fields.
                options = new FileDiscoveryOptions(
                    Folder: _fileScanFolder,
                    Name: _fileScanName,
                    Mode: _fileScanMode,
                    Format: _fileScanFormat);
                FileDiscoveryPlan.ForTyped(options);
            }

            error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            options = null;
            error = ConnectorRefusalText.Of(ex, LayerText);
            return false;
        }
    }

    /// <summary>Schreibt eine offene Änderung, bevor die gewählte Liste eingelesen wird.</summary>
    private async Task<bool> FlushFileScanDeviceAsync()
    {
        // The typed entry, or a device no longer found, has nothing to flush and counts as
        // success.
        var device = _fileScanDeviceId == Guid.Empty
            ? null
            : FileScanDeviceNodes.FirstOrDefault(candidate => candidate.Id == _fileScanDeviceId);
        return device is null || await State.FlushPendingDeviceSaveAsync(device);
    }

    /// <summary>
    /// This writes the fields directly, bypassing the setters, so a reset does not invalidate the
    /// discovery scope once per field.
    /// </summary>
    private void ResetFileScanScope()
    {
        _fileScanDeviceId = Guid.Empty;
        _fileScanFolder = string.Empty;
        _fileScanName = string.Empty;
        _fileScanMode = FileDeviceMode.SingleFile;
        _fileScanFormat = FileContentFormat.Text;
    }

    /*
     * Folders group devices beneath their driver for the view only; the
     * devices themselves stay as they are.
     */

    /// <summary>Why a folder cannot take another folder inside it.</summary>
    private string FolderNestCapReason =>
        L["Folder_NestCap"];

    /// <summary>
    /// Only a folder at depth 0 or 1 can take a child, so folders nest at most three levels deep.
    /// </summary>
    private static bool CanNestInFolder(DeviceFolderNode folder) =>
        DeviceFolderPath.Depth(folder.Path) < 2;

    /// <summary>Adds a device to the folder's driver, filed into this folder.</summary>
    private Task AddDeviceToFolderCommand(DeviceFolderNode folder) =>
        FolderNewDeviceReason(folder) is null
        && DriverOfFolder(folder) is { } driver
            ? AddDeviceToDriver(driver, folder.Path)
            : Task.CompletedTask;

    /// <summary>
    /// Why no device can be added to this folder: the general block, or a
    /// Matter driver without a usable network.
    /// </summary>
    private string? FolderNewDeviceReason(DeviceFolderNode folder) =>
        NewBlockReason is { } blocked
            ? blocked
            : DriverOfFolder(folder) is { IsMatter: true } driver
                ? MatterNetworkMissingReason(driver.HasUsableMatterNetwork, L)
                : null;

    /// <summary>Nesting and the blocked-driver reason, then the same create a driver fires.</summary>
    private Task NewFolderInFolderCommand(DeviceFolderNode folder) =>
        NewBlockReason is null
            && CanNestInFolder(folder)
            && DriverOfFolder(folder) is { } driver
            ? NewFolderAsync(driver, folder.Path, null)
            : Task.CompletedTask;

    /// <summary>
    /// Creates a folder under the given parent and starts renaming it. When a
    /// device is filed into it, the device is moved there and its page stays
    /// selected; otherwise the new folder takes the selection.
    /// </summary>
    private async Task NewFolderAsync(DriverGroupNode driver, string parent, DeviceNode? device)
    {
        if (ConfigureRefused())
        {
            return;
        }

        // UniqueFolderPath returns null when no free name exists under the parent; then nothing is
        // created.
        if (NewBlockReason is not null || State.UniqueFolderPath(driver, parent) is not { } path)
        {
            return;
        }

        var created = await State.CreateTagFolderAsync(driver, path);
        if (created is null)
        {
            return;   // the refusal is already shown
        }

        // When a device is filed into the new folder, the move reports the result, so the create
        // message is shown only for an empty folder.
        if (device is not null)
        {
            await MoveDeviceAsync(device, created);
        }
        else
        {
            Report(L["Folder_Created", DeviceFolderPath.Name(created)], isError: false);
        }

        // One rebuild had settled the tree by now, so the node exists unless
        // the driver changed under us while it ran.
        if (State.FindFolderNode(driver, created) is { } folderNode)
        {
            // Open the level that now holds the folder, so the new row and
            // its rename field can be seen.
            RevealDriver(driver);

            // A nested folder's parent row is opened too, otherwise the new row would be hidden
            // inside a closed folder.
            if (DeviceFolderPath.Parent(created) is { } fileParent
                && State.FindFolderNode(driver, fileParent) is { } parentNode)
            {
                _expanded.Add(parentNode);
            }

            _expanded.Add(folderNode);
            // Setting both rename fields opens the rename field on the new row straight away.
            _renamingDriver = driver;
            _renamingFolder = folderNode;

            // Only a folder created on its own takes the selection.
            if (device is null)
            {
                SetSelection(folderNode);
                _treeReveal.Raise();
            }
        }
    }

    /// <summary>Double click and F2; Enter commits, Escape comes back as null.</summary>
    private void StartFolderRename(DeviceFolderNode folder)
    {
        // Rename never starts while configuration is not allowed, engineering is locked, or the
        // folder has no driver.
        if (!CanConfigureConnector || EngineeringLocked || DriverOfFolder(folder) is not { } driver)
        {
            return;
        }

        _renamingDriver = driver;
        _renamingFolder = folder;
    }

    private void CancelFolderRename() => _renamingFolder = null;

    /// <summary>
    /// Asks the operator first, naming how many devices the folder holds.
    /// </summary>
    private async Task RemoveFolderAsync(DeviceFolderNode folder)
    {
        if (DriverOfFolder(folder) is not { } driver)
        {
            return;
        }

        if (ConfigureRefused())
        {
            return;
        }

        // The count picks the confirmation text: empty, one device, or several.
        var contained = State.CountInFolder(driver, folder.Path);
        LocalizedString message = contained switch
        {
            0 => L["Folder_RemoveEmpty", folder.Name],
            1 => L["Folder_RemoveOneDevice", folder.Name, driver.Name],
            _ => L["Folder_RemoveDevices", folder.Name, contained, driver.Name]
        };

        if (!await _confirm.ConfirmAsync(L["Folder_RemoveTitle"], message))
        {
            return;
        }

        // The parents are read before the delete, because after it the folder and its place in the
        // tree are gone.
        var parents = ParentsOf(folder);
        if (await State.RemoveFolderAsync(driver, folder.Path))
        {
            LandOnParent(parents);
        }

        // The filter is reapplied even when the remove did not happen, so the view matches
        // whatever the tree holds now.
        ReapplyFilterIfActive();
    }

    /// <summary>Keeps a folder open after a rebuild if it was open before, and the same for its children.</summary>
    private void CarryFolderExpansion(
        DeviceFolderNode previous, DeviceFolderNode landed, IReadOnlySet<object> openBefore)
    {
        // The old and new nodes are different objects after a rebuild, so expansion is carried by
        // matching child names with the folder path comparer.
        if (openBefore.Contains(previous))
        {
            _expanded.Add(landed);
        }

        foreach (var child in landed.Children)
        {
            var formerChild = previous.Children.FirstOrDefault(row => DeviceFolderPath.Comparer.Equals(row.Name, child.Name));
            if (formerChild is not null)
            {
                CarryFolderExpansion(formerChild, child, openBefore);
            }
        }
    }

    /// <summary>
    /// A null row is never marked, even when _markedRow is null.
    /// </summary>
    public bool IsMarkedRow(object row) =>
        row is not null && (_markedRow == row || _markedRows.Contains(row));

    /// <summary>
    /// Marking one row drops the pending reveal and any multi-row marks, so only this row stays
    /// marked.
    /// </summary>
    public void MarkRow(object row)
    {
        _markedRow = row;
        _revealRow = null;
        _markedRows.Clear();
    }

    public object? RevealRow => _revealRow;

    /// <summary>
    /// Opens the levels above something just created, shows the page it
    /// belongs on and marks its row. A create the tree cannot place lands
    /// nowhere at all.
    /// </summary>
    private void LandOn(object created)
    {
        ConnectorLanding? landing;
        // The landing is worked out under the tree gate so a concurrent rebuild cannot change the
        // tree while it is read.
        using (State.TreeGate.EnterScope())
        {
            landing = ConnectorCreationLanding.Of(State.DriversFolder, created);
        }

        if (landing is null)
        {
            return;
        }

        foreach (var open in landing.Open)
        {
            _expanded.Add(open);
        }

        // The selection is set only when the page differs, so landing on the page already shown
        // does not reselect it.
        if (_selectedNode != landing.Page)
        {
            SetSelection(landing.Page);
        }

        _treeReveal.Raise();
        _markedRow = landing.Marked;
        _revealRow = landing.Marked;
        ReapplyFilterIfActive();
    }

    /// <summary>Same place as <see cref="LandOn"/>, without leaving the page: for
    /// a device filed into a collection in place.</summary>
    private void MarkWhereItStands(object created)
    {
        ConnectorLanding? landing;
        using (State.TreeGate.EnterScope())
        {
            landing = ConnectorCreationLanding.Of(State.DriversFolder, created);
        }

        if (landing is not null)
        {
            foreach (var open in landing.Open)
            {
                _expanded.Add(open);
            }
        }

        // The row is marked even when the tree cannot place it, and the selected page stays as it
        // is.
        _markedRow = created;
        _revealRow = created;
        ReapplyFilterIfActive();
    }

    /// <summary>
    /// What the deleted thing sat inside, from the tree as it was - the holder
    /// itself is gone once the delete has answered. Empty for a driver, the one
    /// thing with no row to return to.
    /// </summary>
    private IReadOnlyList<ConnectorTreePlace> ParentsOf(object deleted)
    {
        using (State.TreeGate.EnterScope())
        {
            return ConnectorDeletionLanding.ParentsOf(deleted, State.DriverGroups);
        }
    }

    /// <summary>
    /// Parents first and the thing they contained last, so the receiving
    /// level's own page is the one left displayed and its row is drawn too.
    /// </summary>
    private void LandOnParent(IReadOnlyList<ConnectorTreePlace> parents)
    {
        DeletionLanding<object> landing;
        using (State.TreeGate.EnterScope())
        {
            landing = ConnectorDeletionLanding.Of(State.DriversFolder, parents);
        }

        foreach (var open in landing.Open)
        {
            _expanded.Add(open);
        }

        if (_selectedNode != landing.Page)
        {
            SetSelection(landing.Page);
        }

        _treeReveal.Raise();
        ReapplyFilterIfActive();
    }

    private void ClearMark()
    {
        _markedRow = null;
        _revealRow = null;
        _markedRows.Clear();
    }

    // ------------------------------------------------------------------
    // LoRaWAN-Station-Wurzelzertifikat
    // ------------------------------------------------------------------

    public DateTime? LoRaWanCertificateValidUntil => _stationRoot?.ValidUntil;

    /// <summary>
    /// False when no station root certificate is loaded.
    /// </summary>
    public bool LoRaWanCertificateWasReplaced => _stationRoot?.ReplacedThisRun ?? false;

    /// <summary>File name of the public certificate.</summary>
    public string? LoRaWanCertificateFileName => _stationRoot is null
        ? null
        : Path.GetFileName(_stationRoot.PublicFile);

    /// <summary>Full path of the public certificate file.</summary>
    public string? LoRaWanCertificatePath => _stationRoot?.PublicFile;

    public bool ShowMatterPairing => _showMatterPairing;
    public bool IsPairingMatter => _isPairingMatter;

    public bool IsDriverOperationActive
        => _isDiscovering || _isPairingMatter;

    public bool IsMatterPairingCancellationRequested
        => _matterPairingCancellationRequested;
}
