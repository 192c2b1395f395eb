using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

using DomainMqttBroker = Lab.Desktop.Domain.Components.Communication.Entities.MqttBroker;
using NetworkEntity = Lab.Desktop.Domain.Components.Communication.Entities.MatterNetwork;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    /// <summary>Adds a Matter Wi-Fi network to a driver and returns the drawn node, or <see langword="null"/> when the driver is not a Matter driver or the save was refused.</summary>
    public Task<MatterNetworkNode?> AddMatterWiFiNetworkAsync(DriverGroupNode driver)
    {
        if (driver is null || !driver.IsMatter)
            return Task.FromResult<MatterNetworkNode?>(null);
        // The SSID this computer is on, where the platform can say: a new Wi-Fi network that fits it starts
        // typed in rather than blank. Best-effort: a failure to read it is logged and the name starts empty.
        string? ssid = null;
        try { ssid = _currentWiFi?.ConnectedSsid(); }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Connector, "Connector page").Warning(exception, "The Wi-Fi this computer is on could not be read.");
        }
        // The SSID is used only if it passes the Wi-Fi name check and no network of this kind
        // already has it. Otherwise the name starts empty, so several new networks may all start
        // blank.
        return AddMatterNetworkAsync(driver, MatterNetworkKind.WiFi, existing =>
            ssid is not null && MatterNetwork.CheckWiFiName(ssid) is null && !existing.Contains(ssid) ? ssid : string.Empty);
    }

    /// <summary>Adds a Matter Thread network to a driver, under the default Thread name or that name with a number.</summary>
    public Task<MatterNetworkNode?> AddMatterThreadNetworkAsync(DriverGroupNode driver) =>
        driver is null || !driver.IsMatter ? Task.FromResult<MatterNetworkNode?>(null) :
        AddMatterNetworkAsync(driver, MatterNetworkKind.Thread, existing =>
            UniqueNetworkName(existing, _text["MatterNetwork_ThreadDefaultName"]));

    private async Task<MatterNetworkNode?> AddMatterNetworkAsync(
        DriverGroupNode driver, MatterNetworkKind kind, Func<IReadOnlySet<string>, string> name)
    {
        // Adds and saves of Matter networks queue on this gate, so two adds cannot both choose the
        // same free name from the names already drawn.
        await _networkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            HashSet<string> taken;
            using (_treeGate.EnterScope())
                taken = driver.MatterNetworks.Where(network => network.Kind == kind).Select(network => network.StoredName).ToHashSet(StringComparer.Ordinal);
            // The name is computed once, under the gate, from the names the tree already drew.
            var domain = new NetworkEntity { Kind = kind, Name = name(taken) };
            // While the store writes the new row, the id is marked as this page's own change, so
            // the change notice that follows can be told apart from an outside change.
            using (MarkSelfMutation(domain.Id))
            {
                // A network that is refused is never added to the tree, so the drawn list matches
                // what the store holds.
                try { await _provisioning.SaveMatterNetworkAsync(domain, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) { _feed.Report(_text["MatterNetwork_NotAdded", WriteRefusalText(exception)], isError: true); return null; }
                var node = new MatterNetworkNode(domain);
                using (_treeGate.EnterScope())
                    driver.SetMatterNetworks(OrderNetworks([.. driver.MatterNetworks, node]));
                Raise();
                return node;
            }
        }
        finally { _networkGate.Release(); }
    }

    /// <summary>Marks a Matter network for deferred saving, so a burst of edits writes the stored row once the edits settle; removal cancels the network's pending save.</summary>
    public void ScheduleSave(MatterNetworkNode network)
    {
        ArgumentNullException.ThrowIfNull(network);
        var pending = new CancellationTokenSource();
        // The entry is taken out and its removal tested under one hold, so a removal cannot land in the gap
        // between the two: either this edit settles before the removal (taking the entry the removal then
        // cancels and disposes), or the removal does, in which case this save is abandoned here.
        CancellationTokenSource? previous;
        bool removed;
        using (_pendingNetworkSaveGate.EnterScope())
        {
            // Any earlier timer for this network is taken out, so at most one deferred save waits
            // for each network.
            _pendingNetworkSaves.Remove(network.Id, out previous);
            removed = _removedNetworks.Contains(network.Id);
            if (!removed)
                _pendingNetworkSaves[network.Id] = pending;
        }
        // The earlier source is cancelled outside the hold, so the hold covers only the dictionary
        // work.
        CancelAndDispose(previous);
        if (removed)
        {
            // This source never went into the dictionary, so the only thing left to do with it is
            // dispose it.
            pending.Dispose();
            return;
        }
        _ = SaveNetworkAfterDelayAsync(network, pending);
    }

    private async Task SaveNetworkAfterDelayAsync(MatterNetworkNode network, CancellationTokenSource pending)
    {
        // If this wait is cancelled, the newer edit or the removal that cancelled it has already
        // taken the entry and disposed this source, so the timer only returns.
        try { await Task.Delay(SaveDebounceMs, pending.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // A newer edit or a removal that took this timer's entry leaves nothing for this save to write.
        using (_pendingNetworkSaveGate.EnterScope())
        {
            // A reference check rather than a key check: a newer edit that replaced the entry
            // after this timer fired has its own timer, and only that one may save.
            if (!_pendingNetworkSaves.TryGetValue(network.Id, out var current) || !ReferenceEquals(current, pending))
                return;
            _pendingNetworkSaves.Remove(network.Id);
        }
        pending.Dispose();
        await PersistMatterNetworkCoreAsync(network).ConfigureAwait(false);
    }

    /// <summary>Saves a Matter network now, cancelling any save still waiting on its timer; <see langword="true"/> when the stored row carries the network's values.</summary>
    public Task<bool> PersistMatterNetworkAsync(MatterNetworkNode network)
    {
        ArgumentNullException.ThrowIfNull(network);
        // A save still waiting on its timer is superseded by this one.
        CancellationTokenSource? pending;
        using (_pendingNetworkSaveGate.EnterScope())
            _pendingNetworkSaves.Remove(network.Id, out pending);
        // Any timer that is waiting is cancelled before the write, so it cannot write older values
        // after this save.
        CancelAndDispose(pending);
        return PersistMatterNetworkCoreAsync(network);
    }

    /// <summary>Writes a Matter network's current values; a refusal is shown on the network, any other failure is reported and the network reloaded from storage.</summary>
    private async Task<bool> PersistMatterNetworkCoreAsync(MatterNetworkNode network)
    {
        await _networkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A network that a removal has claimed, even if the delete is still running, is not
            // written again.
            if (IsRemovedNetwork(network.Id))
                return false;
            using (MarkSelfMutation(network.Id))
            {
                // The values are copied once and that same copy is written and accepted, so edits
                // made during the await stay marked as unsaved.
                var saving = network.ToDomain();
                try { await _provisioning.SaveMatterNetworkAsync(saving, CancellationToken.None).ConfigureAwait(false); }
                catch (MatterNetworkRefusalException rejected)
                {
                    // A refusal is shown on the network and its values are kept, so the user can
                    // correct them.
                    using (_treeGate.EnterScope())
                        network.Refusal = rejected.Refusal;
                    Raise();
                    return false;
                }
                catch (Exception exception)
                {
                    _feed.Report(_text["MatterNetwork_EditNotSaved", WriteRefusalText(exception)], isError: true);
                    // The editor goes back to the stored row, or drops a network that no longer has one.
                    await ReloadMatterNetworkAsync(network).ConfigureAwait(false);
                    Raise();
                    return false;
                }
                using (_treeGate.EnterScope())
                {
                    network.AcceptStored(saving);
                    var driver = MatterDriverOf(network);
                    // The list is sorted again because the stored name may have changed the
                    // network's place in it.
                    driver?.SetMatterNetworks(OrderNetworks(driver.MatterNetworks));
                }
                Raise();
                return true;
            }
        }
        finally { _networkGate.Release(); }
    }

    /// <summary>Removes a Matter network, and drops it from its driver's list on success; a refusal is reported and leaves the network in place.</summary>
    public async Task<bool> RemoveMatterNetworkAsync(MatterNetworkNode network)
    {
        ArgumentNullException.ThrowIfNull(network);
        // A pending save is cancelled and its row recorded removed under one hold, so a timer that already took
        // the gate finds the network gone and writes nothing.
        CancellationTokenSource? pending;
        using (_pendingNetworkSaveGate.EnterScope())
        {
            // The removal is recorded before the network gate is taken, so a save already queued
            // on that gate finds the network removed when it gets in and writes nothing.
            _pendingNetworkSaves.Remove(network.Id, out pending);
            _removedNetworks.Add(network.Id);
        }
        CancelAndDispose(pending);
        await _networkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            using (MarkSelfMutation(network.Id))
            {
                try { await _provisioning.DeleteMatterNetworkAsync(network.Id, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    // The network stays, and its saves may run again.
                    using (_pendingNetworkSaveGate.EnterScope())
                        _removedNetworks.Remove(network.Id);
                    _feed.Report(_text["MatterNetwork_NotRemoved", WriteRefusalText(exception)], isError: true);
                    return false;
                }
                using (_treeGate.EnterScope())
                {
                    var driver = MatterDriverOf(network);
                    driver?.SetMatterNetworks(driver.MatterNetworks.Where(candidate => candidate.Id != network.Id));
                }
                Raise();
                return true;
            }
        }
        finally { _networkGate.Release(); }
    }

    /// <summary>Reads the Matter networks afresh and merges them into the Matter driver's drawn list, keeping the nodes already drawn.</summary>
    private async Task ReloadMatterNetworksAsync()
    {
        IReadOnlyList<NetworkEntity> stored;
        await using (var scope = _scopeFactory.CreateAsyncScope())
            stored = await NetworkEntity.LoadAllAsync(scope.ServiceProvider.GetRequiredService<IConfigRepository>()).ConfigureAwait(false);
        using (_treeGate.EnterScope())
        {
            var group = _groups.FirstOrDefault(group => group.IsMatter);
            if (group is null)
                return;
            group.SetMatterNetworks(MergeNetworks(group.MatterNetworks, stored));
        }
        Raise();
    }

    /// <summary>Reloads one network's values from storage after a failed save; one with no stored row left is removed from its driver instead.</summary>
    private async Task ReloadMatterNetworkAsync(MatterNetworkNode network)
    {
        NetworkEntity? stored;
        await using (var scope = _scopeFactory.CreateAsyncScope())
            stored = await NetworkEntity.LoadAsync(network.Id, scope.ServiceProvider.GetRequiredService<IConfigRepository>()).ConfigureAwait(false);
        using (_treeGate.EnterScope())
        {
            if (stored is not null)
                network.ResetFrom(stored);
            else
            {
                var driver = MatterDriverOf(network);
                driver?.SetMatterNetworks(driver.MatterNetworks.Where(candidate => candidate.Id != network.Id));
            }
        }
    }

    /// <summary>The MQTT Broker with the given id, or <see langword="null"/>.</summary>
    public MqttBrokerNode? FindMqttBroker(Guid brokerId) =>
        DriverGroups.SelectMany(group => group.MqttBrokers).FirstOrDefault(broker => broker.Id == brokerId);

    /// <summary>Rebuilds the drawn networks against the stored ones, reusing a drawn node of the same id and kind so an open editor keeps its node; a node with a pending save keeps its values. Drawn networks with no stored row are dropped.</summary>
    private IEnumerable<MatterNetworkNode> MergeNetworks(
        IReadOnlyList<MatterNetworkNode> drawn, IReadOnlyList<NetworkEntity> stored)
    {
        var byId = drawn.ToDictionary(node => node.Id);
        var merged = new List<MatterNetworkNode>(stored.Count);
        foreach (var row in stored)
        {
            // The node is reused only when the kind also matches. If the same id now has a
            // different kind, a new node is built.
            if (byId.TryGetValue(row.Id, out var node) && node.Kind == row.Kind)
            {
                // A node that still has a save waiting keeps the edited values, so a reload does
                // not overwrite typing that has not been saved yet.
                if (!HasPendingNetworkSave(row.Id))
                    node.ResetFrom(row);
                merged.Add(node);
            }
            else
                merged.Add(new MatterNetworkNode(row));
        }
        return OrderNetworks(merged);
    }

    /// <summary>Networks by kind, then by name.</summary>
    private static IEnumerable<MatterNetworkNode> OrderNetworks(IEnumerable<MatterNetworkNode> networks) =>
        networks.OrderBy(network => network.Kind).ThenBy(network => network.StoredName, StringComparer.CurrentCultureIgnoreCase).ThenBy(network => network.StoredName, StringComparer.Ordinal);

    /// <summary>The driver group whose drawn networks hold this node.</summary>
    private DriverGroupNode? MatterDriverOf(MatterNetworkNode network) =>
        _groups.FirstOrDefault(group => group.MatterNetworks.Contains(network));

    /// <summary>Whether a network has a save waiting on its timer.</summary>
    private bool HasPendingNetworkSave(Guid networkId)
    {
        using (_pendingNetworkSaveGate.EnterScope())
            return _pendingNetworkSaves.ContainsKey(networkId);
    }

    /// <summary>Whether a removal has claimed this network, so its saves write nothing.</summary>
    private bool IsRemovedNetwork(Guid networkId)
    {
        using (_pendingNetworkSaveGate.EnterScope())
            return _removedNetworks.Contains(networkId);
    }

    /// <summary>Cancels and disposes every pending network save.</summary>
    private void CancelAllPendingNetworkSaves()
    {
        CancellationTokenSource[] pending;
        using (_pendingNetworkSaveGate.EnterScope())
        {
            pending = [.. _pendingNetworkSaves.Values];
            _pendingNetworkSaves.Clear();
        }
        foreach (var save in pending)
            CancelAndDispose(save);
    }

    /// <summary>The desired name, trimmed, or that name followed by the first number from 2 that is not taken.</summary>
    private static string UniqueNetworkName(IReadOnlySet<string> taken, string desired)
    {
        var trimmed = desired.Trim();
        if (!taken.Contains(trimmed))
            return trimmed;
        // The loop always ends, because the set of taken names is finite. For example, with
        // "Thread" and "Thread 2" taken, the result is "Thread 3".
        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{trimmed} {suffix}";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>Adds a disabled MQTT Broker to a driver under a unique name and returns the drawn node, or <see langword="null"/> when the driver is not an MQTT driver or the save was refused.</summary>
    public async Task<MqttBrokerNode?> AddMqttBrokerAsync(DriverGroupNode driver, string? desiredName = null)
    {
        if (driver is null || !driver.IsMqtt)
            return null;
        // Adds of Brokers queue on this gate, so two adds cannot both choose the same unique name.
        await _brokerAddGate.WaitAsync();
        try
        {
            string name;
            using (_treeGate.EnterScope())
                name = UniqueBrokerName(driver, desiredName ?? _text["Broker_DefaultName"]);
            // A new Broker starts disabled, so it does not connect until the user turns it on.
            var domain = new DomainMqttBroker { Name = name, Enabled = false };
            using (MarkSelfMutation(domain.Id))
            {
                try { await _provisioning.SaveMqttBrokerAsync(domain, CancellationToken.None); }
                catch (Exception exception) { _feed.Report(_text["Broker_NotAdded", WriteRefusalText(exception)], isError: true); return null; }
                var node = new MqttBrokerNode(domain);
                using (_treeGate.EnterScope())
                {
                    driver.SetMqttBrokers(driver.MqttBrokers.Append(node).OrderBy(broker => broker.Name, StringComparer.OrdinalIgnoreCase));
                    driver.RecalculateHealth();
                    RebuildTreeNodes();
                }
                Raise();
                return node;
            }
        }
        finally { _brokerAddGate.Release(); }
    }

    /// <summary>Marks an MQTT Broker for deferred saving, so a burst of edits writes it once the edits settle. A Broker whose delete is in progress is remembered as edited instead.</summary>
    public void ScheduleSave(MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        var pending = new CancellationTokenSource();
        // The token is read now because the source may be disposed by a newer edit before the
        // timer starts waiting.
        var token = pending.Token;
        CancellationTokenSource? previous;
        SemaphoreSlim? operationGate;
        long generation;
        using (_pendingBrokerSaveGate.EnterScope())
        {
            _pendingBrokerSaves.Remove(broker.Id, out previous);
            // A Broker already claimed by a delete gets no timer. While that delete is still
            // running, the edited node is kept so that a refused delete can save it afterwards.
            if (_deletedBrokers.Contains(broker.Id))
            {
                if (_brokerDeletesInProgress.Contains(broker.Id))
                    _dirtyBrokersDuringDelete[broker.Id] = broker;
                operationGate = null;
                generation = 0;
            }
            else
            {
                // The timer, the gate and the generation are taken under one hold with the deleted
                // set, so a delete that starts afterwards moves the generation past this save's.
                _pendingBrokerSaves[broker.Id] = pending;
                operationGate = GetBrokerOperationGateLocked(broker.Id);
                generation = AdvanceBrokerGenerationLocked(broker.Id);
            }
        }
        CancelAndDispose(previous);
        if (operationGate is null)
        {
            pending.Dispose();
            return;
        }
        _ = SaveBrokerAfterDelayAsync(broker, pending, token, operationGate, generation);
    }

    /// <summary>Saves a Broker now rather than after its pending delay.</summary>
    public Task<bool> FlushPendingMqttBrokerSaveAsync(MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        return PersistMqttBrokerAsync(broker);
    }

    private async Task SaveBrokerAfterDelayAsync(
        MqttBrokerNode broker, CancellationTokenSource pending, CancellationToken token, SemaphoreSlim operationGate, long generation)
    {
        try { await Task.Delay(SaveDebounceMs, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        if (!TryConsumePendingBrokerSave(broker.Id, pending))
            return;
        // A Broker that is not valid shows its hint here, and the save that follows then writes
        // nothing because of the check on validity.
        if (!broker.IsValid)
            _feed.ReportRefusal(broker.ValidationHint(_text), broker.Id);
        await PersistBrokerWithinBoundaryAsync(broker, operationGate, generation);
    }

    /// <summary>Saves a Broker now, cancelling any save still waiting on its timer; <see langword="false"/> for a deleted Broker.</summary>
    public Task<bool> PersistMqttBrokerAsync(MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        CancellationTokenSource? pending;
        SemaphoreSlim? operationGate;
        long generation;
        using (_pendingBrokerSaveGate.EnterScope())
        {
            _pendingBrokerSaves.Remove(broker.Id, out pending);
            if (_deletedBrokers.Contains(broker.Id))
            {
                operationGate = null;
                generation = 0;
            }
            else
            {
                operationGate = GetBrokerOperationGateLocked(broker.Id);
                generation = AdvanceBrokerGenerationLocked(broker.Id);
            }
        }
        CancelAndDispose(pending);
        if (operationGate is not null)
            return PersistBrokerWithinBoundaryAsync(broker, operationGate, generation);
        return Task.FromResult(false);
    }

    /// <summary>Saves a Broker under its operation gate, unless a newer operation has taken over or the Broker is not valid.</summary>
    private async Task<bool> PersistBrokerWithinBoundaryAsync(MqttBrokerNode broker, SemaphoreSlim operationGate, long generation)
    {
        await operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The generation goes up with each scheduled save, each immediate save and each
            // delete, so a save that waited here behind a newer operation writes nothing and lets
            // the newer one decide.
            if (!IsCurrentBrokerGeneration(broker.Id, generation) || !broker.IsValid)
                return false;
            return await SaveMqttBrokerAsync(broker, generation).ConfigureAwait(false);
        }
        finally { operationGate.Release(); }
    }

    /// <summary>Deletes an MQTT Broker, and its devices when asked, then drops them from the tree. A refused delete is reported, the Broker comes back, and an edit made while the delete ran is saved.</summary>
    public async Task<bool> DeleteMqttBrokerAsync(MqttBrokerNode broker, bool cascadeDevices)
    {
        ArgumentNullException.ThrowIfNull(broker);
        CancellationTokenSource? pending;
        SemaphoreSlim? operationGate;
        long deleteGeneration;
        using (_pendingBrokerSaveGate.EnterScope())
        {
            _pendingBrokerSaves.Remove(broker.Id, out pending);
            // A second delete of the same Broker returns false at once, so only one delete is ever
            // running for a given Broker.
            if (_deletedBrokers.Contains(broker.Id))
            {
                operationGate = null;
                deleteGeneration = 0;
            }
            else
            {
                operationGate = GetBrokerOperationGateLocked(broker.Id);
                deleteGeneration = AdvanceBrokerGenerationLocked(broker.Id);
                _deletedBrokers.Add(broker.Id);
                _brokerDeletesInProgress.Add(broker.Id);
            }
        }
        CancelAndDispose(pending);
        if (operationGate is null)
            return false;
        // Device saves are cancelled first, so a device timer cannot write a row that a cascading
        // delete is about to remove.
        foreach (var device in broker.Devices)
            CancelPendingSave(device.Id);
        List<Guid> marked = [broker.Id];
        marked.AddRange(broker.Devices.Select(device => device.Id));
        // Ids are marked before the call, so the change notices set off by this page's own delete
        // can be told apart from outside changes.
        using (MarkSelfMutation(marked.ToArray()))
        {
            Exception? deleteError = null;
            // The delete waits on the same per-Broker gate as saves, so no save of this Broker is
            // running while its stored row is being removed.
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                try { await _provisioning.DeleteMqttBrokerAsync(broker.Id, cascadeDevices, CancellationToken.None); }
                catch (Exception exception) { deleteError = exception; }
                // The delete is finished off inside the gate, before a save that is waiting behind
                // it can get in and check its generation.
                if (deleteError is null)
                    CompleteBrokerDelete(broker.Id, deleteGeneration);
            }
            finally { operationGate.Release(); }
            if (deleteError is not null)
            {
                // A refused delete puts the Broker back. Any edit recorded while the delete ran is
                // then saved under the generation handed back here, because the delete's own
                // generation is already out of date.
                ReactivateBrokerAfterFailedDelete(broker, deleteGeneration, out var edited, out var editedGeneration);
                _feed.Report(_text["Broker_NotDeleted", WriteRefusalText(deleteError)], isError: true);
                // The node saved is the one kept by ScheduleSave while the delete ran, and that
                // save still passes the validity and generation checks.
                if (edited is not null)
                    await PersistBrokerWithinBoundaryAsync(edited, operationGate, editedGeneration).ConfigureAwait(false);
                return false;
            }
            // The tree is changed only after the store accepts the delete, so a refused delete
            // leaves every node where it was.
            foreach (var device in broker.Devices)
                MarkDeviceRemoved(device.Id);
            ConnectorTreeSnapshot before;
            using (_treeGate.EnterScope())
            {
                // The snapshot is taken before the tree changes, so RaiseTreeChanged can compare
                // the tree as it was with the tree as it is now.
                before = ConnectorTreeSnapshot.Of(_groups);
                var driver = FindDriverOf(broker);
                if (driver is not null)
                {
                    var deletedDeviceIds = broker.Devices.Select(device => device.Id).ToHashSet();
                    driver.SetDevices(driver.Devices.Where(device => !deletedDeviceIds.Contains(device.Id)));
                    driver.SetMqttBrokers(driver.MqttBrokers.Where(candidate => !ReferenceEquals(candidate, broker)));
                    driver.RecalculateHealth();
                }
                RebuildPollIndex();
                RebuildTreeNodes();
            }
            RaiseTreeChanged(before);
            return true;
        }
    }

    /// <summary>Recalculates the health of a Broker's devices, the Broker, and its driver group.</summary>
    public void RecalculateMqttBrokerHealth(MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        using (_treeGate.EnterScope())
        {
            foreach (var device in broker.Devices)
                device.RecalculateHealth();
            broker.RecalculateHealth();
            FindDriverOf(broker)?.RecalculateHealth();
        }
    }

    /// <summary>The driver group that holds a Broker, or <see langword="null"/>.</summary>
    public DriverGroupNode? FindDriverOf(MqttBrokerNode broker) =>
        DriverGroups.FirstOrDefault(group => group.MqttBrokers.Contains(broker));

    /// <summary>The Broker that holds a device, or <see langword="null"/>.</summary>
    public MqttBrokerNode? FindBrokerOf(DeviceNode device) =>
        DriverGroups.SelectMany(group => group.MqttBrokers).FirstOrDefault(broker => broker.Devices.Contains(device));

    /// <summary>The Broker whose devices hold a tag, or <see langword="null"/>.</summary>
    public MqttBrokerNode? FindBrokerOf(ChannelNode tag) =>
        DriverGroups.SelectMany(group => group.MqttBrokers).FirstOrDefault(broker => broker.Devices.Any(device => device.Channels.Contains(tag)));
}
