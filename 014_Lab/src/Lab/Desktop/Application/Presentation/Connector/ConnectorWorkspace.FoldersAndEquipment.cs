using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.EdgeRuntime.Hosting;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Pairing;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    /// <summary>
    /// The supervisor's word about this device, landed into the tree on whichever thread heard it. Only an identity the
    /// tree carries changes it; another device's name is not this device's saving. A device the tree does not carry yet
    /// returns false, so its save reports through the save that made it. Nothing here persists: the value is already
    /// what the store says.
    /// </summary>
    private bool TryApplyExternalDevice(Device stored)
    {
        DeviceNode landed = null;
        ConnectorTreeSnapshot before;
        lock (_treeGate)
        {
            DriverGroupNode driver = _groups.FirstOrDefault(candidate => candidate.Kind == stored.DriverKind);
            if (driver == null) return false;
            SerialLineNode line = null;
            if (stored.UsesSerialLine)
            {
                line = driver.SerialLines.FirstOrDefault(candidate => candidate.Id == stored.SerialLineId);
                if (line == null) return false;
            }
            MqttBrokerNode broker = null;
            if (stored.DriverKind == DriverKind.Mqtt)
            {
                broker = driver.MqttBrokers.FirstOrDefault(candidate => candidate.Id == stored.MqttBrokerId);
                if (broker == null) return false;
            }
            DeviceNode node = _groups.SelectMany(candidate => candidate.Devices).FirstOrDefault(device => device.Id == stored.Id);
            // An existing device is only updated in place when it already sits under the same
            // driver, the same serial line and the same broker the stored value names; one filed
            // elsewhere returns false rather than being moved here.
            if (node != null
                && (!driver.Devices.Contains(node)
                    || (line != null && !line.Devices.Contains(node))
                    || (line == null && driver.SerialLines.Any(candidate => candidate.Devices.Contains(node))
                    || broker != null && !broker.Devices.Contains(node))))
                return false;
            // Taken only after every refusal above, so a false return raises nothing and the
            // snapshot describes the tree as it was just before this change.
            before = ConnectorTreeSnapshot.Of(_groups);
            if (node == null)
            {
                node = new DeviceNode(stored);
                // New lists are set rather than added to, so whoever holds the old list still sees
                // the membership it had before.
                driver.SetDevices([.. driver.Devices, node]);
                line?.SetDevices([.. line.Devices, node]);
                broker?.SetDevices([.. broker.Devices, node]);
            }
            else
            {
                // Only an existing node raises DeviceChannelsReplaced below; a new node has no
                // page cards bound to it yet. Its channels are built anew, so the errors they carry
                // are taken across as a reload takes them.
                var carried = OwnErrorsOf([driver]);
                node.ResetFrom(stored);
                CarryOwnErrorsLocked(carried);
                // The device keeps its row: cards on the page hold it, and a new object would divorce them.
                driver.SetDevices(driver.Devices);
                landed = node;
            }
            driver.RecalculateHealth();
            RebuildPollIndex();
            RebuildTreeNodes();
        }
        // Events are raised outside the tree lock so handlers that read the tree back cannot
        // deadlock against it.
        ApplyHealthSnapshot();
        if (landed != null)
        {
            DeviceChannelsReplaced?.Invoke(this, landed);
        }
        TreeRebuilt?.Invoke(this, before);
        Raise();
        return true;
    }
    /// <summary>
    /// Disposing the scope leaves the mark; the counts let overlapping scopes on one device nest,
    /// so the device stays marked until the last one is disposed.
    /// </summary>
    ConnectorWorkspace.SelfMutationScope MarkSelfMutation(params Guid[] subjectIds)
        => new(this, subjectIds);
    void EnterSelfMutation(Guid[] subjectIds)
    {
        lock (_selfMutationGate)
        {
            foreach (Guid subject in subjectIds)
            {
                // A missing subject reads as zero, so the first entry stores 1.
                _selfMutations[subject] = _selfMutations.GetValueOrDefault(subject) + 1;
            }
        }
    }
    void LeaveSelfMutation(Guid[] subjectIds)
    {
        lock (_selfMutationGate)
        {
            foreach (Guid subject in subjectIds)
            {
                int count = _selfMutations.GetValueOrDefault(subject);
                // A subject left more often than entered is removed rather than going negative, so
                // IsSelfMutating never sees a stale entry.
                if (count <= 1)
                    _selfMutations.Remove(subject);
                else
                    _selfMutations[subject] = count - 1;
            }
        }
    }
    bool IsSelfMutating(Guid subjectId)
    {
        lock (_selfMutationGate)
        {
            return _selfMutations.ContainsKey(subjectId);
        }
    }
    public FileDeviceStatus FileStatus(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!device.IsFile)
        {
            return null;
        }
        // Null when no file service is attached, as well as for a device that is not a file.
        return _files?.StatusOf(device.AssetName);
    }

    /// <summary>
    /// Adds the values a file device's scan found as read-only tags of it, under names still free on the device. A
    /// refused save takes the additions back off.
    /// </summary>
    public async Task<IReadOnlyList<ChannelNode>> AddDiscoveredFileTagsAsync(
        DeviceNode device, IReadOnlyList<Tag> offered)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(offered);
        if (device.Kind != DriverKind.File)
        {
            throw new ArgumentException("Only a device of the file driver takes the values its scan found.", nameof(device));
        }
        if (!device.IsValid)
        {
            return null;
        }
        IReadOnlyList<ChannelNode> added;
        lock (_treeGate)
        {
            // The free-name helper of the Matter points is shared here, so file tags and Matter
            // tags are numbered past existing names by the same rule.
            HashSet<string> taken = MatterDevicePoints.TakenNames(device.Channels);
            List<Tag> additions =
            [
                .. FileDevicePoints.NotYetOn(offered, device).Select(tag => new Tag(tag)
                {
                    DeviceId = device.Id,
                    Name = MatterDevicePoints.FreeName(tag.Name, taken),
                    AccessType = TagAccessType.ReadOnly
                })
            ];
            // Nothing new to add returns an empty list, distinct from the null of a refused save
            // or an invalid device.
            if (additions.Count == 0)
            {
                return [];
            }
            added = device.AddChannels(additions);
            RebuildPollIndex();
        }
        // The save runs outside the lock; the tree already holds the added channels while it is
        // awaited, and they are removed again if it is refused.
        if (await PersistDeviceAsync(device).ConfigureAwait(false))
        {
            return added;
        }
        lock (_treeGate)
        {
            foreach (ChannelNode channel in added)
                device.RemoveChannel(channel);
            RebuildPollIndex();
        }
        Raise();
        return null;
    }
    /// <summary>
    /// The folder a new device should go into, shown as the path it will be saved with. The folder is opened under the
    /// given parent rather than starting over at the top, and a name a device filed at that level has is numbered past,
    /// since a folder and a device cannot share a name.
    /// </summary>
    public string UniqueFolderPath(DriverGroupNode driver, string parent = null)
    {
        ArgumentNullException.ThrowIfNull(driver);
        // Modbus RTU devices are filed by serial line, not by folder, so no folder path is offered
        // for that driver.
        if (driver.IsModbusRtu)
        {
            return null;
        }
        lock (_treeGate)
        {
            // Folder paths are copied under the lock so the loop compares against one consistent
            // view of device and declared folders.
            string[] taken = [.. DrawnFolderPaths(driver)];
            HashSet<string> takenNames = driver.Devices
                .Where(device => DeviceFolderPath.IsSame(device.FolderPath, parent))
                .Select(device => TagAddressing.Segment(device.Name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Tries the plain default name first, then numbered ones from 2 up; after 99 taken
            // candidates null is returned rather than looping on.
            for (int n = 1; n <= 99; n++)
            {
                string segment = n == 1
                    ? _text["Folder_DefaultName"]
                    : _text["Folder_DefaultNameNumbered", n];
                // A candidate is refused when any drawn path lies within it, so a name already
                // used deeper down is skipped too, not only an exact match.
                if (DeviceFolderPath.TryCombine(parent, segment, out string candidate)
                    && candidate is not null
                    && !taken.Any(path => DeviceFolderPath.IsWithin(path, candidate))
                    && !takenNames.Contains(TagAddressing.Segment(segment)))
                {
                    return candidate;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// How many devices sit in a folder, deeper ones included, for the line that says what removing it would file
    /// elsewhere before the operator agrees to put them.
    /// </summary>
    public int CountInFolder(DriverGroupNode driver, string folderPath)
    {
        ArgumentNullException.ThrowIfNull(driver);
        // A blank path names the driver's top level, not a folder, so nothing is counted as lying
        // within it.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return 0;
        }
        lock (_treeGate)
        {
            return driver.Devices.Count(device => DeviceFolderPath.IsWithin(device.FolderPath, folderPath));
        }
    }
    /// <summary>
    /// The tree node the page is showing for a folder, or nothing when the tree holds no such folder. The page keeps
    /// this instance rather than its own copy of the fields, so the editor it opens on it and the page's own list can
    /// never describe the same folder two different ways.
    /// </summary>
    public DeviceFolderNode FindFolderNode(DriverGroupNode driver, string path)
    {
        ArgumentNullException.ThrowIfNull(driver);
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        lock (_treeGate)
        {
            return FindFolderRow(driver.Folders, path);
        }
    }

    /// <summary>
    /// Every device moved and every file rewritten to its new place, before the tree is rebuilt, so the page is repainted
    /// once when the work is done rather than once some of the way through it.
    /// </summary>
    async Task<(int Moved, int Rewritten, string Failure)> RefileAllAsync(
        DriverGroupNode driver, IReadOnlyList<DeviceNode> filed, string folder, string destination)
    {
        int moved = 0;
        int rewritten = 0;
        string failure = null;
        // Every moved device is marked before any save, so the store's echo of these saves is
        // recognised as this workspace's own and not applied as an outside change.
        ConnectorWorkspace.SelfMutationScope mark = MarkSelfMutation(filed.Select(device => device.Id).ToArray());
        try
        {
            ConnectorTreeSnapshot before;
            lock (_treeGate)
            {
                before = ConnectorTreeSnapshot.Of(_groups);
            }
            try
            {
                foreach (DeviceNode device in filed)
                {
                    // Computed from the folder path still on the node; the node is only refiled
                    // after both the save and the rewrite succeed.
                    string rebased = DeviceFolderPath.Rebase(device.FolderPath, folder, destination);
                    if (!await PersistDeviceAsync(device))
                    {
                        failure = _text["Folder_MoveNotSaved", device.Name];
                        // The first failure stops the loop; devices already moved stay moved, and
                        // the count returned says how many.
                        break;
                    }
                    try
                    {
                        rewritten += await _renames.RefileDeviceAsync(device.Id, rebased);
                    }
                    catch (Exception exception)
                    {
                        failure = _text["Folder_MoveFailed", device.Name, RefusalText(exception)];
                        break;
                    }
                    lock (_treeGate)
                    {
                        device.FileUnder(rebased);
                    }
                    moved++;
                }
            }
            finally
            {
                lock (_treeGate)
                {
                    // Runs in the finally so a partial move, or an exception escaping the loop,
                    // still leaves the tree and poll index rebuilt and one change raised.
                    driver.SetDevices(driver.Devices);
                    driver.RecalculateHealth();
                    RebuildPollIndex();
                    RebuildTreeNodes();
                }
                RaiseTreeChanged(before);
            }
            return (moved, rewritten, failure);
        }
        finally
        {
            mark?.Dispose();
        }
    }
    /// <summary>
    /// Each shelf of every device of a driver, drawn even where it holds nothing yet. Excepting the device being edited
    /// is what lets a new device ask for a name that is still free.
    /// </summary>
    static IEnumerable<string> DrawnFolderPaths(DriverGroupNode driver, DeviceNode except = null)
        => driver.Devices.Where(device => device != except).Select(device => device.FolderPath)
            .Concat(driver.DeclaredFolders);
    /// <summary>The page's scope, as webserver.device-folders joins it.</summary>
    static string ScopeOf(DriverGroupNode driver) => driver.Kind.ToString();

    /// <summary>
    /// Read once rather than once a driver, since the grids under each driver chip all draw every folder.
    /// </summary>
    async Task<Dictionary<DriverKind, IReadOnlyList<string>>> ReadDeclaredFoldersAsync(
        System.Collections.Generic.IEnumerable<DriverKind> kinds)
    {
        Dictionary<DriverKind, IReadOnlyList<string>> declared = [];
        // Modbus RTU has no declared folders, and duplicates are skipped so each scope is read
        // once.
        foreach (DriverKind kind in kinds.Where(kind => kind != DriverKind.ModbusRtu).Distinct())
        {
            declared[kind] = await _folderRegister.ListAsync(DeclaredFolderArea.ConnectorDevices, kind.ToString());
        }
        return declared;
    }
    async Task RefreshDeclaredFoldersAsync(DriverGroupNode driver)
    {
        if (driver.IsModbusRtu)
        {
            return;
        }
        IReadOnlyList<string> declared = await _folderRegister.ListAsync(
            DeclaredFolderArea.ConnectorDevices, ScopeOf(driver));
        ConnectorTreeSnapshot before;
        lock (_treeGate)
        {
            before = ConnectorTreeSnapshot.Of(_groups);
            // The register list is read before taking the lock, so no await happens while the tree
            // lock is held.
            driver.SetDeclaredFolders(declared);
            driver.RecalculateHealth();
            RebuildTreeNodes();
        }
        RaiseTreeChanged(before);
    }

    /// <summary>
    /// A rename or a removal that cannot carry its registration record over is still the change that was asked for: the
    /// files have moved and saying so is the contract. The shelf, though, goes by the record, so naming what was left
    /// behind is the only thing that stops the page from still drawing the old folder beside the new one. A removal
    /// gives the record no destination, which is what takes it off the library for good.
    /// </summary>
    async Task CarryDeclarationAsync(DriverGroupNode driver, string folder, string destination)
    {
        if (driver.IsModbusRtu)
        {
            return;
        }
        string scope = ScopeOf(driver);
        try
        {
            if (destination is null)
                await _folderRegister.WithdrawAsync(DeclaredFolderArea.ConnectorDevices, scope, folder);
            else
                await _folderRegister.RebaseAsync(DeclaredFolderArea.ConnectorDevices, scope, folder, destination);
        }
        catch (Exception exception)
        {
            // A register failure is reported but not rethrown: the files have already moved, and
            // the refresh below still runs.
            _feed.Report(_text["Folder_RecordLeftBehind", DeviceFolderPath.Name(folder), RefusalText(exception)],
                isError: true);
        }
        // The register is upserted and deleted key by key, so reading it back is the whole truth of what is declared:
        // the record drawn for a new name, the one withdrawn, and the missing row of a folder that was never declared.
        await RefreshDeclaredFoldersAsync(driver);
    }

    /// <summary>
    /// The device filed at a level whose name takes the same path segment a folder of the given name would.
    /// </summary>
    static DeviceNode DeviceOwningSegment(DriverGroupNode driver, string level, string folderName)
    {
        string segment = TagAddressing.Segment(folderName);
        return driver.Devices.FirstOrDefault(device => DeviceFolderPath.IsSame(device.FolderPath, level)
            && string.Equals(TagAddressing.Segment(device.Name), segment, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Adds how many references were rewritten, and says nothing of it when none were.</summary>
    string WithReferenceCount(string message, int rewritten) => rewritten switch
    {
        0 => message,
        1 => $"{message} {_text["Folder_OneReferenceUpdated"]}",
        _ => $"{message} {_text["Folder_ReferencesUpdated", rewritten]}"
    };
    string RefusalText(Exception exception)
    {
        // A lock report takes precedence, then connector refusals, either direct or wrapped once
        // as the inner exception.
        if (LockRefusalText(exception) is { } shelfReport)
        {
            return shelfReport;
        }
        if (exception is IConnectorRefusal || exception?.InnerException is IConnectorRefusal)
        {
            return ConnectorRefusalText.Of(exception, _text);
        }
        // Without a vocabulary the exception's own message is shown unchanged.
        return _vocabulary is null
            ? exception.Message
            : ConfigurationNameRefusalText.Of(exception, _vocabulary);
    }

    /// <summary>
    /// The tree holds the folders the store does, so the live object already carries any edit the page has made since.
    /// </summary>
    static DeviceFolderNode FindFolderRow(IReadOnlyList<DeviceFolderNode> folders, string path)
    {
        foreach (DeviceFolderNode folder in folders)
        {
            // Depth first: a folder is compared before its children, and the first match anywhere
            // in the tree is returned.
            if (DeviceFolderPath.Comparer.Equals(folder.Path, path))
                return folder;
            DeviceFolderNode found = FindFolderRow(folder.Children, path);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// What one device driver needs of its host for the supervisor to take the device, and whether the host is ready to
    /// give it. Null for a driver every station is already ready for. Callable before the service starts: the response
    /// port, the catalogue and the page's address are settled during host construction, anything later being merely
    /// whatever address this host happened to be given.
    /// </summary>
    public InboundEquipmentPreparation PreparationOf(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // An endpoint the operator left out, and the driver an archive named that is gone, cannot be answered for any more
        // than a device with no driver: the runtime could open nothing for it.
        if (ServerOf(device) is not { } server || device.IsDriverMissing)
        {
            return null;
        }
        return new InboundEquipmentPreparation(
            server,
            IdentityOf(device, server),
            StationRootCertificate.PublicFile(Program.WorkingDirectory),
            EquipmentHasConnected(device)) { StationName = InboundEquipmentIdentity.StationName, StationFileChanged = StationRootCertificate.WasReplacedThisRun(Program.WorkingDirectory) };
    }

    /// <summary>
    /// Whether this station has ever had a party open a connection to a device that is polled inward, for the advice that
    /// names the single most common cause of <i>no TCP connection has ever reached this device</i> and is reappraised
    /// before every render because a connection may have arrived while the page is open. The desktop process owns no
    /// server of its own, so a device whose endpoint has never been reachable sits with its health unknown and nothing
    /// to count against it.
    /// </summary>
    public bool EquipmentHasConnected(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Recording the current health first means a connection that arrived since the last render
        // counts on this call.
        NoteEquipmentConnection(device, device.ReportedHealth);
        return _equipmentSeenConnected.ContainsKey(device.Id);
    }

    internal void NoteEquipmentConnection(DeviceNode device, ConnectionHealth health)
    {
        // Only healthy or connected-without-data counts as a connection; once recorded, a device
        // stays recorded even if its health later drops.
        if (health is ConnectionHealth.Online or ConnectionHealth.Partial)
        {
            // TryAdd keeps the first sighting, and the dictionary is used as a set, so the stored
            // value is always 0.
            if (ServerOf(device) is not null)
                _equipmentSeenConnected.TryAdd(device.Id, 0);
        }
    }

    /// <summary>
    /// Which passive station endpoint a device's own identity is addressed at, null otherwise. OCPP and LoRaWAN are
    /// the two carriers aimed at a device by its own identifier rather than by one endpoint for a whole community:
    /// a charge point's identity on the OCPP endpoint, and <c>Webserver-LoRaWan-devEui-…</c> on the one endpoint.
    /// </summary>
    internal static InboundEquipmentServer? ServerOf(DeviceNode device) => device.Kind switch
    {
        DriverKind.Ocpp => InboundEquipmentServer.Ocpp,
        DriverKind.LoRaWan when device.IsLoRaConcentrator => InboundEquipmentServer.LoRaWan,
        _ => null
    };

    /// <summary>
    /// The hardware identifier a device is addressed by. Null names the one case a LoRaWAN device is in: it still awaits
    /// its identifier, so it has no endpoint of its own yet, and may be saved all the same.
    /// </summary>
    static string IdentityOf(DeviceNode device, InboundEquipmentServer server)
        => server == InboundEquipmentServer.LoRaWan
            ? LoRaWanEndpoint.AwaitsEui(device.Identifier, device.Name)
                ? null
                : LoRaWanEndpoint.BareEui(string.IsNullOrWhiteSpace(device.Identifier) ? device.Name.Trim() : device.Identifier.Trim())
            : !string.IsNullOrWhiteSpace(device.Identifier)
                ? device.Identifier.Trim()
                : TagAddressing.DeviceSegment(device.ToDevice());

    /// <summary>
    /// Adopts the Matter device this workspace just commissioned, as what the operator would otherwise have typed on
    /// the page: the desired name, its settings as text and the accepted routing. The tags the board picked up are
    /// added next, each under the device: the path the operator saw is the path the device is given, which is why two
    /// tags with one spelling are rejected outright rather than one of them being spelt away from what was displayed.
    /// </summary>
    public Task<DeviceNode> PairMatterDeviceAsync(
        DriverGroupNode driver, string desiredName,
        MatterPairingRequest request, System.IProgress<MatterPairingProgress> progress, CancellationToken cancellationToken)
        => PairMatterDeviceAsync(driver, desiredName, folderPath: null, request, progress, cancellationToken);

    /// <summary>
    /// <see cref="PairMatterDeviceAsync(DriverGroupNode, string, MatterPairingRequest, System.IProgress{MatterPairingProgress}, CancellationToken)"/>
    /// with its folder decided before it starts, since pairing is the first thing that gives the device a name it can
    /// file by.
    /// </summary>
    public async Task<DeviceNode> PairMatterDeviceAsync(
        DriverGroupNode driver, string desiredName, string folderPath,
        MatterPairingRequest request, System.IProgress<MatterPairingProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(request);
        if (driver.Kind != DriverKind.Matter)
        {
            throw new ArgumentException("Pairing requires the Matter driver.", nameof(driver));
        }
        // The network is checked before the gate is awaited, so an unusable network fails at once
        // without waiting behind another add.
        if (request.Network.CheckUsable() is not null)
        {
            // The two trailing arguments are passed as their default values.
            throw new MatterPairingException(request.Network.Kind == MatterNetworkKind.Thread
                    ? MatterPairingFailure.InvalidThreadDataset
                    : MatterPairingFailure.InvalidWiFiCredentials, default, default);
        }
        // Taken before the serialized mutation run and released after it, so only one device add
        // is in flight at a time and the gate is freed even if pairing throws or is cancelled.
        await _deviceAddGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _configurationMutations.RunSerializedAsync(
                () => PairMatterDeviceAsync(driver, request, desiredName, folderPath, progress, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _deviceAddGate.Release();
        }
    }

    /// <summary>
    /// Adds the points the device's own metadata describes as tags of it, the discovered-option flow not having written
    /// them from anywhere. The offered values are named so a point is added once whether the bridge describes it or
    /// only the function group that holds it does, and whichever names it holds still land under it here.
    /// </summary>
    public async Task<IReadOnlyList<ChannelNode>> AddDiscoveredMatterTagsAsync(
        DeviceNode device, IReadOnlyList<Tag> offered)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(offered);
        if (device.Kind != DriverKind.Matter)
        {
            throw new ArgumentException("Only a Matter device takes the values its scan found.", nameof(device));
        }
        if (!device.IsValid)
        {
            return null;
        }
        IReadOnlyList<ChannelNode> added;
        lock (_treeGate)
        {
            HashSet<string> taken = MatterDevicePoints.TakenNames(device.Channels);
            List<Tag> additions =
            [
                .. MatterDevicePoints.NotYetOn(offered, device.Channels).Select(tag => new Tag(tag)
                {
                    DeviceId = device.Id,
                    Name = MatterDevicePoints.FreeName(tag.Name, taken)
                })
            ];
            if (additions.Count == 0)
            {
                return [];
            }
            added = device.AddChannels(additions);
            RebuildPollIndex();
        }
        // The added channels stay on the tree while the save is awaited; a refused save removes
        // them and repaints, returning null.
        if (await PersistDeviceAsync(device).ConfigureAwait(false))
        {
            return added;
        }
        lock (_treeGate)
        {
            foreach (ChannelNode channel in added)
                device.RemoveChannel(channel);
            RebuildPollIndex();
        }
        Raise();
        return null;
    }
}
