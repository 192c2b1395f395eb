using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>The Driver tree: every driver, its devices, subscription folders, and
/// terminal channels — plus the polling that keeps the live values fresh.
/// Presents only; loading, validating, saving, discovery and polling all live in
/// the services it calls on.</summary>
// Partial class keeps ConnectorWorkspace's lifecycle (polling, save coalescing) apart
// from persistence and the structural-edit operations the context menu drives.
public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    /// <summary>
    /// Trailing-edge delay in milliseconds. Each further edit of the same device within 400 ms
    /// restarts the wait, so a burst of keystrokes produces a single save 400 ms after the last
    /// one.
    /// </summary>
    const int SaveDebounceMs = 400;

    /// <summary>A new scope per use — a singleton needs the factory itself to reach
    /// a scoped repository.</summary>
    private readonly IServiceScopeFactory _scopeFactory;

    private readonly ICommunicationService _service;

    /// <summary>Manual setpoint/actuate writes go through the same edge as every
    /// automatic one, so the existing safety gate (ExecutionLocked, write filter,
    /// actuation ledger, telemetry) applies to them unchanged.</summary>
    private readonly ILogicWriteFunnel _logicWrites;

    /// <summary>The whole shell's answer to "is this driver actually running", so the
    /// kind dots here can never contradict the shell status pill beside them.</summary>
    private readonly IConnectionHealthService _health;

    private readonly IConnectorProvisioningService _provisioning;
    private readonly IDeviceDiscoveryService _discovery;

    /// <summary>"Can this equipment be paired" is a fact with exactly one owner — the
    /// same host seam discovery and publication run through.</summary>
    private readonly IMatterPairingService _matterPairing;

    private readonly IStringLocalizer<ConnectorStrings> _text;

    /// <summary>The shared vocabulary. Appended to the connector's own text the way
    /// the logic and mapping pages append it, for the generic kind names and the
    /// shared monitoring states. Optional: some hosts build a connector page without
    /// resources and every lookup must still fall back to the raw name.</summary>
    private readonly IStringLocalizer<SharedStrings>? _vocabulary;

    /// <summary>The current WiFi network. Optional.</summary>
    private readonly ICurrentWiFiNetwork? _currentWiFi;

    private readonly ILocalizationService _localization;

    /// <summary>The record a refused structural operation lands on — the same feed
    /// the rest of the shell carries its own refusals on, so there is exactly one
    /// place to look for "what the application has just refused or warned about".</summary>
    private readonly IActionFeed _feed;

    /// <summary>The serialisation a device's own read-modify-write runs under, where
    /// they are shared — the same instance the mapping page's column save runs under,
    /// so a rename of a device the other page does not know yet can neither interleave
    /// with nor overwrite a save the other page is mid-way through.</summary>
    private readonly ConfigurationMutationGate _configurationMutations;

    /// <summary>The one place a name becomes storage keys. A device's keys cover every
    /// point on its card and outlive a folder its points have left, so this never
    /// withdraws what the register made reusable — it widens what it will accept.</summary>
    private readonly IConfigurationRenameService _renames;

    /// <summary>The mapping register used when a device is added, moved, renamed or
    /// removed.</summary>
    private readonly IDeclaredFolderService _folderRegister;

    /// <summary>Whether a driver can run at all in this deployment.</summary>
    private readonly IDriverAvailabilityService _driverAvailability;

    private readonly IPointWritabilityService? _pointWritability;
    private readonly IInstrumentInformationService? _instruments;
    private readonly INiDaqmxInformationService? _daqmx;
    private readonly IFileDeviceInformationService? _files;
    private readonly IDeviceIdentityService? _identities;
    private readonly IEquipmentSettingService? _equipmentSettings;
    private readonly IDriverPrerequisiteService? _prerequisites;

    /// <summary>The trailing-edge debounce for metadata autosave. Keyed per device so
    /// editing device B cannot cancel device A's pending save — the same reasoning
    /// as <see cref="PersistDeviceAsync"/>'s per-device mutation keys.</summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _pendingSaves = [];
    private readonly Lock _pendingSaveGate = new();

    /// <summary>Devices this page issued a structural delete for. A debounced save
    /// that reaches storage after the delete committed would otherwise recreate the
    /// device record under the erased asset key while its driver keeps ownership.</summary>
    private readonly HashSet<Guid> _removedDevices = [];

    private readonly Dictionary<Guid, CancellationTokenSource> _pendingLineSaves = [];
    private readonly Lock _pendingLineSaveGate = new();
    private readonly Dictionary<Guid, SemaphoreSlim> _serialLineOperationGates = [];
    private readonly Dictionary<Guid, long> _serialLineGenerations = [];
    private readonly HashSet<Guid> _deletedSerialLines = [];
    private readonly HashSet<Guid> _serialLineDeletesInProgress = [];
    private readonly Dictionary<Guid, SerialLineNode> _dirtySerialLinesDuringDelete = [];

    /// <summary>The driver instances in the tree, in structural order. Owned here and
    /// replaced wholesale on <see cref="ReloadTreeAsync"/>.</summary>
    private readonly List<DriverGroupNode> _groups = [];
    private readonly Lock _treeGate = new();

    /// <summary>Serialises discovery so a second invocation waits for the first's
    /// entries, which then read as duplicates (already in the tree).</summary>
    private readonly SemaphoreSlim _deviceAddGate = new(1, 1);
    private readonly SemaphoreSlim _serialLineAddGate = new(1, 1);

    private readonly Lock _activationGate = new();

    /// <summary>Fast enough that a value change registers while still reading live.</summary>
    public int PollIntervalMs { get; set; } = 1000;

    /// <summary>Every driver the engine carries, in tree order — typed choice at the
    /// boundary, convert to <see cref="DriverGroupNode"/> at the working seam.</summary>
    public IReadOnlyList<DriverGroupNode> DriverGroups { get; private set; } =
        Array.Empty<DriverGroupNode>();

    /// <summary>The Drivers folder: its own constant, its own name, and its children.
    /// Sits above everything else the tree holds.</summary>
    public DriversFolderNode DriversFolder { get; } = new();

    /// <summary>The driver kinds this page created since it last loaded. The store
    /// cannot tell a newly chosen driver with no device beneath it from a saved one
    /// that has simply never been told (an external pull that loaded before the
    /// device was configured): both are an enabled driver and an empty device list.
    /// Published on save so the pull schema starts carrying what the tree shows.</summary>
    private readonly HashSet<DriverKind> _addedDrivers = [];

    internal Task ImpliedDriversRecorded { get; private set; } = Task.CompletedTask;

    /// <summary>Every save this page started and has not finished, keyed by the
    /// device it wrote. Together with the debounce map this is how the page knows
    /// a save of its own is in flight, so an external change arriving meanwhile is
    /// deferred rather than raced against.</summary>
    private readonly Dictionary<Guid, int> _selfMutations = [];
    private readonly Lock _selfMutationGate = new();

    internal Task ExternalChangeApplied { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Tag keys are compared case-insensitively. Two channel keys that differ only in case map to a
    /// single entry.
    /// </summary>
    private readonly Dictionary<string, ChannelNode> _channelsByTag =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, DeviceNode> _devicesByAsset =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The devices this page has watched report connected. A later loss of
    /// that connection is the equipment leaving (a gateway moved to another network,
    /// a device powered down); a failed driver never earned an entry.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _equipmentSeenConnected = new();

    private int _activeViewers;
    private CancellationTokenSource? _pollCts;
    private Task? _pollLoop;

    private bool _disposed;

    private int _driverEdits;

    private readonly Dictionary<Guid, CancellationTokenSource> _pendingNetworkSaves = [];
    private readonly Lock _pendingNetworkSaveGate = new();
    private readonly HashSet<Guid> _removedNetworks = [];
    private readonly SemaphoreSlim _networkGate = new(1, 1);

    private readonly Dictionary<Guid, CancellationTokenSource> _pendingBrokerSaves = [];
    private readonly Lock _pendingBrokerSaveGate = new();

    private readonly Dictionary<Guid, SemaphoreSlim> _brokerOperationGates = [];
    private readonly Dictionary<Guid, long> _brokerGenerations = [];
    private readonly HashSet<Guid> _deletedBrokers = [];
    private readonly HashSet<Guid> _brokerDeletesInProgress = [];
    private readonly Dictionary<Guid, MqttBrokerNode> _dirtyBrokersDuringDelete = [];
    private readonly SemaphoreSlim _brokerAddGate = new(1, 1);

    private long _treeVersion;
    private long _publishedTreeVersion;
    private volatile bool _loaded;

    /// <summary>How many lines are held for devices the tree did not hold when a
    /// journalled line arrived.</summary>
    private const int UnplacedLineCapacity = 64;

    /// <summary>Health monitoring's pusher. Optional — a bare workspace polls on the
    /// fixed interval.</summary>
    private readonly IHealthMonitorClock? _healthClock;

    private int _healthChangePending;

    /// <summary>Recorded lines are handed here instead of acted on: the recording
    /// side is synchronous and holds the driver's own lock at the time, so the
    /// tree work runs the next time the host is free of it.</summary>
    private readonly ConcurrentQueue<Log> _recordedLogs = new();

    /// <summary>The lines held for the subtree that holds the failure they describe.</summary>
    private readonly Dictionary<string, (Log Log, DateTimeOffset ReceivedAt)>
        _unplacedDeviceLines = new(StringComparer.OrdinalIgnoreCase);

    private int _livePassRunning;
    private bool _pollFaultJournaled;

    /// <summary>The recorded-log drain, and only one runs at a time — a second
    /// invocation while one is draining returns without starting another, so two
    /// drains cannot interleave their journal reads.</summary>
    private int _logDrainRunning;

    public ConnectorWorkspace(
        IServiceScopeFactory scopeFactory,
        ICommunicationService service,
        ILogicWriteFunnel logicWrites,
        IConnectionHealthService health,
        IConnectorProvisioningService provisioning,
        IDeviceDiscoveryService discovery,
        IMatterPairingService matterPairing,
        ILocalizationService localization,
        IActionFeed feed,
        ConfigurationMutationGate configurationMutations,
        IConfigurationRenameService renames,
        IDeclaredFolderService folderRegister,
        IDriverAvailabilityService driverAvailability,
        IStringLocalizer<ConnectorStrings> text,
        IStringLocalizer<SharedStrings>? vocabulary = null,
        ICurrentWiFiNetwork? currentWiFi = null,
        IPointWritabilityService? pointWritability = null,
        IInstrumentInformationService? instruments = null,
        INiDaqmxInformationService? daqmx = null,
        IFileDeviceInformationService? files = null,
        IDeviceIdentityService? identities = null,
        IDriverPrerequisiteService? prerequisites = null,
        IEquipmentSettingService? equipmentSettings = null)
    {
        _equipmentSettings = equipmentSettings;
        _currentWiFi = currentWiFi;
        _prerequisites = prerequisites;
        _files = files;
        _identities = identities;
        _pointWritability = pointWritability;
        _instruments = instruments;
        _daqmx = daqmx;
        _scopeFactory = scopeFactory;
        _service = service;
        _logicWrites = logicWrites;
        _health = health;
        _provisioning = provisioning;
        _discovery = discovery;
        _matterPairing = matterPairing;
        _localization = localization;
        _feed = feed;
        _configurationMutations = configurationMutations;
        _renames = renames;
        _folderRegister = folderRegister;
        _driverAvailability = driverAvailability;
        _text = text;
        _vocabulary = vocabulary;
        // The services hold these handlers. While they stay subscribed, this workspace receives
        // their events.
        _service.LogRecorded += OnLogRecorded;
        // A workspace made after the runtime started takes the lines already logged as well.
        foreach (var entry in _service.Logs) OnLogRecorded(this, entry);
        _health.Changed += OnHealthChanged;
        // The clock is optional and is found by a type test on the health service. Without it,
        // only the fixed poll interval applies.
        _healthClock = health as IHealthMonitorClock;
        if (_healthClock != null) _healthClock.Ticked += OnHealthTicked;
        _provisioning.Changed += OnProvisioningChanged;
    }

    /// <summary>Raised when the device's channels were replaced, so the view can
    /// show that instead of leaving the old rows looking current.</summary>
    public event EventHandler<DeviceNode>? DeviceChannelsReplaced;

    /// <summary>Raised when the tree was rebuilt wholesale, so the view's selection
    /// can be repaired rather than left dangling at nodes that no longer exist.
    /// Carries the whole new tree.</summary>
    public event EventHandler<ConnectorTreeSnapshot>? TreeRebuilt;

    /// <summary>What the column shows when it has nothing of its own to say. On an
    /// empty tree that is the Drivers folder, so its administration is one
    /// selection away; once there is anything to show this is null.</summary>
    public object? ColumnOpensOn => _loaded && DriversFolder.IsEmpty ? DriversFolder : null;

    /// <summary>The lock every reader of the tree must hold while it looks and a
    /// device's channel collection while it iterates. The editor also holds it
    /// across its apply-then-persist steps so a store reload cannot interleave
    /// between them.</summary>
    public Lock TreeGate => _treeGate;

    /// <summary>What the given driver kind can do about discovery, so the status
    /// line and the Scan gate agree with the driver's own behaviour.</summary>
    public DiscoverySupport DiscoverySupportFor(DriverKind kind) =>
        _discovery.GetDiscoverySupport(kind);

    /// <summary>Whether a kind can be offered at all in this deployment.</summary>
    public bool IsDriverAvailable(DriverKind kind) => _driverAvailability.IsAvailable(kind);

    /// <summary>The user's local format for a timestamp this page displays —
    /// converted here, at the moment of display, never applied to the stored value,
    /// so no other code has to honour it.</summary>
    public string FormatTimestamp(DateTimeOffset value) => _localization.FormatTimestamp(value);

    /// <summary>Drops every pending save and reloads the tree. A page re-entered with
    /// the same store must reload, never show the stale tree it had.</summary>
    public async Task LoadAsync()
    {
        // Pending saves are dropped before the reload. A debounced save must never write an old
        // node's values over a freshly reloaded tree.
        CancelAllPendingSaves();
        await ReloadTreeAsync();
    }

    /// <summary>Debounces a metadata save for one device.</summary>
    public void ScheduleSave(DeviceNode device)
    {
        if (RefuseRemovedDevice(device)) return;

        // Cancel-and-replace under the gate, so exactly one save per device is
        // in flight and a superseded one can always be cancelled.
        var replacement = new CancellationTokenSource();
        CancellationTokenSource? replaced;
        // The gate is held only for the swap. Cancelling the replaced source happens outside it,
        // for the same reason as in CancelPendingSave.
        using (_pendingSaveGate.EnterScope())
        {
            _pendingSaves.Remove(device.Id, out replaced);
            _pendingSaves[device.Id] = replacement;
        }
        CancelAndDispose(replaced);
        // This call is deliberately not awaited. The caller returns immediately, and the delay
        // task decides later whether it is still the current save.
        _ = SaveAfterDelayAsync(device, replacement);
    }

    private async Task SaveAfterDelayAsync(DeviceNode device, CancellationTokenSource pending)
    {
        try { await Task.Delay(SaveDebounceMs, pending.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // Only the task whose token is still the registered one goes on to save. A superseded
        // task, or one a direct PersistDeviceAsync has taken over, returns here.
        if (!TryConsumePendingSave(device.Id, pending)) return;

        // Nothing to save, and nothing it produced is discarded: the tree keeps what
        // was typed and the feed shows why it is held.
        if (!device.IsValid) _feed.ReportRefusal(device.ValidationHint(_text), device.Id);
        // PersistDeviceAsync rejects an invalid device itself without reporting anything, so this
        // line is the only place where that refusal reaches the feed.
        await PersistDeviceAsync(device);
    }

    /// <summary>Saves the device. Returns false when the save was refused, which is
    /// reported on the feed; a rejected save leaves the stored record untouched.</summary>
    public async Task<bool> PersistDeviceAsync(DeviceNode device)
    {
        // A direct save makes any debounced save for this device redundant. Cancelling it here
        // keeps the same values from being written twice.
        CancelPendingSave(device.Id);
        if (RefuseRemovedDevice(device) || !device.IsValid) return false;
        // The self-mutation mark stays held until this method returns, including during the reload
        // after a rejection. External changes to this device are deferred for that whole span.
        using var mark = MarkSelfMutation(device.Id);

        Device? domain = null;
        bool validAtSnapshot = true;
        bool removedAtSnapshot = false;
        bool saved;
        try
        {
            await _configurationMutations.RunOptimisticAsync(async () =>
            {
                using (_treeGate.EnterScope())
                {
                    // Removal and validity are checked a second time under the tree lock. A
                    // structural delete or an edit may have landed between the entry check and
                    // this snapshot.
                    removedAtSnapshot = IsDeviceRemoved(device.Id);
                    validAtSnapshot = !removedAtSnapshot && device.IsValid;
                    if (validAtSnapshot)
                        domain = device.ToDevice();
                }

                // The provider call runs outside the tree lock, so readers of the tree are not
                // blocked while storage is written. Only the snapshot taken into domain is sent.
                if (domain is not null)
                    await _provisioning.SaveDeviceAsync(domain).ConfigureAwait(false);
            }, CancellationToken.None).ConfigureAwait(false);
            // When the device had become invalid or removed by snapshot time, nothing was written.
            // saved then ends up false, and the early returns below handle that without a reload.
            saved = validAtSnapshot;
        }
        catch (Exception ex)
        {
            // A credential can ride through the provisioner's exception. "Could not
            // save" is layered on top of it, so remove its exact value before
            // interpolation.
            var reason = WriteRefusalText(ex);
            // Without a snapshot there are no credential values to strip, so the reason is used as
            // it is.
            var detail = domain is null
                ? reason
                : (new AssetCredentials(domain.Username, domain.Password,
                        domain.BearerToken, null)).Redact(reason);
            _feed.ReportRefusal(_text["Device_EditNotSaved", detail], device.Id);
            saved = false;
        }
        // A removal seen at snapshot time outranks any exception. The device is reported as gone
        // rather than as a failed save, and no reload is attempted.
        if (removedAtSnapshot)
        {
            _feed.ReportRefusal(_text["Device_Gone", device.Name], device.Id);
            return false;
        }
        if (!validAtSnapshot) return false;

        // Only a save that actually failed reaches this block. A refusal for invalidity or removal
        // never reloads, so whatever was typed stays in the tree.
        if (!saved)
        {
            // Revert the UI to the stored values so it doesn't claim the rejected save.
            await ReloadDeviceAsync(device);
            // Raise runs after the reload so that views redraw with the stored values, not with
            // the rejected ones.
            Raise();
            return false;
        }

        using (_treeGate.EnterScope())
        {
            // Identity rules can change with the save. Recompute every indexed tag's
            // canonical address before raising.
            RebuildPollIndex();
            // Health is recalculated for every driver, not just this device's, because the index
            // rebuild can change which devices register.
            foreach (var group in _groups) group.RecalculateHealth();
        }
        // A successful save clears this device's earlier refusals from the feed, including one
        // reported by the debounce path.
        _feed.Withdraw(device.Id);
        Raise();
        return true;
    }


    /// <summary>Reloads one device's fields from storage, used to undo a rejected
    /// edit without discarding whatever the UI had.</summary>
    private async Task ReloadDeviceAsync(DeviceNode device)
    {
        // Resolve the replacement outside the page lock (its repository pull), then
        // publish the reset under the tree lock.
        var fresh = await LoadDeviceFromStoreAsync(device.Id);
        bool replaced = false;
        ConnectorTreeSnapshot? vanished = null;
        // The device is marked removed before the tree lock is taken. Any debounced save still
        // pending for it is cancelled, and later saves are refused.
        if (fresh is null)
        {
            // Another page session already deleted the stored record.
            MarkDeviceRemoved(device.Id);
        }
        using (_treeGate.EnterScope())
        {
            if (fresh is null)
            {
                // The snapshot is taken under the lock, before the node is detached, and is
                // carried by TreeRebuilt once the lock has been released.
                vanished = ConnectorTreeSnapshot.Of(_groups);
                // The record is gone, so the node leaves its driver, serial line and
                // broker rather than keep working while its driver entry disappeared.
                var host = FindDriverOf(device);
                if (host is not null)
                {
                    // The node is detached from its driver, and from whichever serial line or
                    // broker holds it, so no parent keeps a reference to a device that has no
                    // record.
                    host.SetDevices(host.Devices.Where(d => d != device));
                    var line = host.SerialLines.FirstOrDefault(candidate => candidate.Devices.Contains(device));
                    line?.SetDevices(line.Devices.Where(candidate => candidate != device));
                    var broker = host.MqttBrokers.FirstOrDefault(candidate => candidate.Devices.Contains(device));
                    broker?.SetDevices(broker.Devices.Where(candidate => candidate != device));
                    host.RecalculateHealth();
                }
                RebuildTreeNodes();
            }
            else
            {
                device.ResetFrom(fresh);
                FindDriverOf(device)?.RecalculateHealth();
                replaced = true;
            }
            RebuildPollIndex();
        }
        // Both events are raised after the tree lock has been released, so handlers may take
        // TreeGate themselves.
        if (replaced) DeviceChannelsReplaced?.Invoke(this, device);
        if (vanished is not null) TreeRebuilt?.Invoke(this, vanished);
    }

    /// <summary>Resolves a device's persisted form inside a fresh scope: the scoped
    /// repository's own context, not this page's cached one, which reflects the
    /// store as of its last save through this page rather than as of now.</summary>
    private async Task<Device?> LoadDeviceFromStoreAsync(Guid id)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        return await Device.LoadAsync(id, repository);
    }

    private void MarkDeviceRemoved(Guid deviceId)
    {
        // Removed tracking is mutation-critical even though it has a dedicated gate:
        // a debounced save may ask whether it was superseded by the structural edit,
        // and comparing against an unsynchronized HashSet would race that decision.
        using (_pendingSaveGate.EnterScope())
        {
            _removedDevices.Add(deviceId);
        }
        CancelPendingSave(deviceId);
    }

    private bool IsDeviceRemoved(Guid deviceId)
    {
        // Read under the same gate that guards the pending-save map. A removal and a save decision
        // therefore cannot interleave.
        using (_pendingSaveGate.EnterScope()) return _removedDevices.Contains(deviceId);
    }

    /// <summary>Refuses, on the feed, a save of a device this page has removed.</summary>
    private bool RefuseRemovedDevice(DeviceNode device)
    {
        if (!IsDeviceRemoved(device.Id)) return false;
        _feed.ReportRefusal(_text["Device_Gone", device.Name], device.Id);
        return true;
    }

    private void CancelPendingSave(Guid deviceId)
    {
        // Extract the old CTS under the gate, then cancel/dispose outside it.
        CancellationTokenSource? old;
        // Cancelling inside the gate would run the token's continuations while the lock is held.
        // That is why the cancel and dispose happen after it is released.
        using (_pendingSaveGate.EnterScope()) _pendingSaves.Remove(deviceId, out old);
        CancelAndDispose(old);
    }

    private bool HasPendingSave(Guid deviceId)
    {
        using (_pendingSaveGate.EnterScope()) return _pendingSaves.ContainsKey(deviceId);
    }

    private bool TryConsumePendingSave(Guid deviceId, CancellationTokenSource pending)
    {
        // Ownership transfer must be one atomic handshake. Otherwise a rapidly edited
        // row can cancel this token after the trailing task has decided to persist it.
        CancellationTokenSource? current;
        using (_pendingSaveGate.EnterScope())
        {
            // The comparison is by reference. A newer ScheduleSave has already swapped in its own
            // source, so a stale trailing task finds a different instance and drops out without
            // saving.
            if (!_pendingSaves.TryGetValue(deviceId, out current) || current != pending)
                return false;
            _pendingSaves.Remove(deviceId);
        }
        // Once the source has been taken out of the map, nothing else can reach it to cancel it.
        // It is disposed here, and this task now owns the save.
        pending.Dispose();
        return true;
    }

    private void CancelAllPendingSaves()
    {
        var pending = new CancellationTokenSource[0];
        var pendingLine = new CancellationTokenSource[0];
        using (_pendingSaveGate.EnterScope())
        {
            pending = _pendingSaves.Values.ToArray();
            _pendingSaves.Clear();
        }
        // Each source is cancelled after the gate has been released, so continuations never run
        // under the lock.
        foreach (var cancellationSource in pending) CancelAndDispose(cancellationSource);
        using (_pendingLineSaveGate.EnterScope())
        {
            pendingLine = _pendingLineSaves.Values.ToArray();
            _pendingLineSaves.Clear();
        }
        foreach (var cancellationSource in pendingLine) CancelAndDispose(cancellationSource);
        CancelAllPendingNetworkSaves();
    }

    /// <summary>
    /// The token is cancelled before it is disposed. This wakes the awaiting delay, which then
    /// exits through its OperationCanceledException handler.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? pending)
    {
        if (pending is null) return;
        pending.Cancel();
        pending.Dispose();
    }

    private void RebuildPollIndex()
    {
        // Both maps are rebuilt from scratch. Any entry for a renamed, disabled or removed device
        // disappears rather than being left stale.
        _channelsByTag.Clear();
        _devicesByAsset.Clear();

        // Computed BEFORE any device is stored in the dictionaries. Keying by the
        // asset name alone let two devices resolve to the same key with no
        // diagnostic, and whichever was saved last silently won: a tag
        // address could not say which device it meant. Each device below is also
        // re-keyed by what it registers under, so its channels, its card, and the
        // driver's own keying are the same string by construction.
        var devices = _groups.SelectMany(group => group.Devices).ToArray();
        // Disabled devices stay registered so panel lookups still resolve, but
        // only an enabled device bearing the collided name is latched as
        // ambiguous. Selecting one of those two duplicate definitions cannot
        // "fix" the collision — the computed name is identical either way —
        // while a disabled device carrying that name was never the reason
        // automation was refused in the first place.
        var ambiguousAssets = devices
            .Where(device => device.IsOperationallyEnabled)
            .GroupBy(device => device.ComputedAssetName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Skip(1).Any())
            .SelectMany(group => group)
            .Select(device => device.Id)
            .ToHashSet();

        foreach (var device in devices)
        {
            // AssetName is overwritten on every rebuild, so it always follows the current name,
            // folder and kind.
            var assetName = device.ComputedAssetName;
            device.AssetName = assetName;
            // Structural refusal, collision-latch membership AND name length decide
            // whether the device registers. An operationally disabled device's
            // channels are unreachable, and a refused device never registers at all,
            // so indexing its channels could only ever misroute a consumer.
            bool registrable = device.IsOperationallyEnabled
                && assetName.Length <= 128
                && !ambiguousAssets.Contains(device.Id);
            // Names are matched case-insensitively. For example, "Pump" and "PUMP" on two enabled
            // devices are both latched as ambiguous, and neither registers.
            if (registrable) _devicesByAsset.TryAdd(assetName, device);

            foreach (var channel in device.Channels)
            {
                // The key and alias are assigned even to channels of an unregistered device.
                // Panels can still show them, but a lookup by tag never returns them.
                channel.TagKey = TagAddressing.GatewayKey(assetName, channel.Name);
                // Captured at the model seam. Every consumer that wants the join of
                // what the application shows and what the bus carries reads this, so
                // a write can never target a key the engine did not register for.
                channel.Alias =
                    "Connector." + TagAddressing.Alias(device.Kind, device.FolderPath, device.Name, channel.Name);
                // WriteRaw and the services are reattached on every rebuild. Channels created
                // since the last rebuild therefore pick them up too.
                channel.WriteRaw = WriteTagValue;
                channel.Writability = _pointWritability;
                channel.Localization = _localization;
                // TryAdd keeps the first channel for a key. A second channel that produces the
                // same key on the same device is left out of the index.
                if (registrable) _channelsByTag.TryAdd(channel.TagKey, channel);
            }
        }

        // Held lines are placed only after both maps are complete, so they resolve against the
        // current asset names.
        PlaceHeldDeviceLines();
    }

    /// <summary>Rebuilds the tag lookup. External for the host's startup replay, which
    /// must settle indexes strictly before notifying the items it activates.</summary>
    public void RebuildIndexes()
    {
        // The lock is taken here because RebuildPollIndex assumes its caller already holds it.
        using (_treeGate.EnterScope()) RebuildPollIndex();
    }

    /// <summary>The seam that finally puts the engine's write path under operator
    /// control. Every channel in the tree carries this as its <c>WriteRaw</c>;
    /// there is no second writer, single-flight queue, or comparison cache here,
    /// because all of those already live one layer down.
    ///
    /// Passing <c>"Operator"</c> as the initiator is deliberate: a channel's manual
    /// Write must remain an ordinary operator value write even when the channel also
    /// has governed automation.</summary>
    private Task<LogicWriteOutcome> WriteTagValue(string tagKey, object value) =>
        _logicWrites.WriteTagDeviceValueAsync(tagKey, value, "Operator");

    /// <summary>Applies a rename made through a name editor: the name, and every key
    /// derived from it. A device's keys change with its asset name, so the poll index
    /// is rebuilt rather than patched.</summary>
    public void ApplyRenamedDevice(DeviceNode device, string newName)
    {
        using (_treeGate.EnterScope())
        {
            device.Name = newName;
            // The rebuild runs under the same lock as the name change, so no reader ever sees the
            // new name paired with old keys.
            RebuildPollIndex();
        }
        Raise();
    }

    /// <summary>The channel's own keys under its device's current asset name.</summary>
    public void ApplyRenamedTag(ChannelNode tag, string newName)
    {
        using (_treeGate.EnterScope())
        {
            tag.Name = newName;
            // The sort is by name, so the rename can change a channel's place.
            FindDeviceOf(tag)?.SortChannels();
            // The channel's key follows the asset name, so the rebuild below
            // repositions and re-registers it.
            RebuildPollIndex();
        }
        Raise();
    }

    /// <summary>Where a new device's name starts, clear of every name already on that
    /// driver's devices. Not validated here: the row's editor opens on what this
    /// returns and the viewer commits what they want.</summary>
    private static string UniqueDeviceName(DriverGroupNode driver, string desired)
    {
        // For example, with "Pump" and "pump 2" already taken, the desired name "Pump" yields
        // "Pump 3", because the comparison ignores case. The loop always ends, since the set of
        // taken names is finite.
        var baseName = string.IsNullOrWhiteSpace(desired) ? "New device" : desired.Trim();
        var taken = driver.Devices.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;

        var counter = 2;
        while (true)
        {
            var candidate = $"{baseName} {counter}";
            if (!taken.Contains(candidate)) return candidate;
            counter++;
        }
    }

    /// <summary>
    /// The settings the driver declined to hold, as the viewer reads them on the
    /// broker's own row. Empty unless the broker is enabled and reported failed.
    /// </summary>
    public IReadOnlyList<EquipmentSettingFinding> EquipmentSettingsOfBroker(MqttBrokerNode broker)
    {
        // A null broker throws instead of returning an empty list.
        ArgumentNullException.ThrowIfNull(broker);
        // Read only for a connection that is enabled and still reported failed.
        if (_equipmentSettings is not null && broker.Enabled && broker.HasError)
            return _equipmentSettings.RefusedSettingsOfBroker(broker.Id);
        return Array.Empty<EquipmentSettingFinding>();
    }
}
