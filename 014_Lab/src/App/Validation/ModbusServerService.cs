namespace App.Validation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Mqtt;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The process-wide Modbus server: it owns the one listener, <see cref="ModbusTcpServer"/>, keeps its
/// row and map in step with the store, and starts and stops it with the runtime.
/// </summary>
internal sealed class ModbusServerService : IModbusServerService, IRuntimeModbusServerLifecycle, IAsyncDisposable, IDisposable
{
    private readonly Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory;

    private readonly ModbusTcpServer listener;

    private readonly IModbusGateway gateway;

    private readonly ModbusServerDiagnostics diagnostics;

    private readonly Lab.Desktop.Domain.Components.Communication.Abstractions.ICommunicationService communication;

    private readonly Lab.Desktop.Domain.Features.Logic.Abstractions.ILogicVariableRegistry variables;

    private readonly Lab.Desktop.Domain.Features.Configuration.Abstractions.IEngineeringLockService engineeringLock;

    private readonly Lab.Desktop.Domain.Features.Settings.Abstractions.IServerPortProbe portProbe;

    // The other servers this process runs, offered to the port rule.
    private readonly Lab.Desktop.Domain.Features.Settings.Abstractions.IWebAccessSettingsService webAccess;

    private readonly Lab.Desktop.Domain.Features.Settings.Abstractions.IMcpSettingsService agentAccess;

    private readonly Lab.Desktop.Domain.Components.Communication.Abstractions.IServerConfiguration opcUaServer;

    private readonly Lab.Desktop.Domain.Components.Communication.Abstractions.IStationBrokerService stationBroker;

    /// <summary>
    /// A single lock over reading, changing and saving the server, and over starting and stopping
    /// it with the runtime.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// The server's one row as last read or saved – the toggle, its port and its map.
    /// </summary>
    private volatile ModbusServer current = new ModbusServer();

    private volatile bool loaded;

    /// <summary>The port declared for this launch (never stored), in force until a port is set.</summary>
    private int? declaredPort;

    // Whether the listener should exist, separate from whether one does.
    private volatile bool runtimeWanted;

    /// <summary>Constructs the host and hooks its events; <see cref="LoadAsync"/> puts the data in.</summary>
    public ModbusServerService(
        Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopes,
        ModbusTcpServer host,
        IModbusGateway sources,
        ModbusServerDiagnostics journal,
        Lab.Desktop.Domain.Components.Communication.Abstractions.ICommunicationService communication,
        Lab.Desktop.Domain.Features.Logic.Abstractions.ILogicVariableRegistry variables,
        Lab.Desktop.Domain.Features.Configuration.Abstractions.IEngineeringLockService engineering = null,
        Lab.Desktop.Domain.Features.Settings.Abstractions.IServerPortProbe portProbe = null,
        Lab.Desktop.Domain.Features.Settings.Abstractions.IWebAccessSettingsService webAccess = null,
        Lab.Desktop.Domain.Features.Settings.Abstractions.IMcpSettingsService agentAccess = null,
        Lab.Desktop.Domain.Components.Communication.Abstractions.IServerConfiguration opcUaServer = null,
        Lab.Desktop.Domain.Components.Communication.Abstractions.IStationBrokerService stationBroker = null)
    {
        this.scopeFactory = scopes;
        this.listener = host;
        this.gateway = sources;
        this.diagnostics = journal;
        this.communication = communication;
        this.variables = variables;
        this.engineeringLock = engineering;
        this.portProbe = portProbe;
        this.webAccess = webAccess;
        this.agentAccess = agentAccess;
        this.opcUaServer = opcUaServer;
        this.stationBroker = stationBroker;
        this.listener.Changed += new EventHandler(this.OnListenerChanged);
    }

    /// <summary>Raised when the server, its status or its client list may have changed.</summary>
    public event EventHandler Changed;

    /// <summary>Whether the server's data has been read from the store.</summary>
    public bool IsLoaded => this.loaded;

    /// <summary>
    /// A copy of its row, not of the live object.
    /// </summary>
    public ModbusServer Configuration
    {
        get
        {
            return this.current.CreateDetachedCopy();
        }
    }

    /// <summary>
    /// What the listener is: disabled, starting while the runtime has not started it yet, or the
    /// listener's own status.
    /// </summary>
    public ModbusServerStatus Status
    {
        get
        {
            if (this.current.Enabled == false)
            {
                return ModbusServerStatus.Off;
            }

            // Until StartRuntimeAsync has run, an enabled server reports RuntimeStopped whatever
            // the listener says; after StopRuntimeAsync it goes back to RuntimeStopped, not to
            // the listener's Off.
            return this.runtimeWanted ? this.listener.Status : ModbusServerStatus.RuntimeStopped;
        }
    }

    /// <summary>
    /// Why it is not running, when <see cref="Status"/> is <see cref="ModbusServerStatus.Failed"/>.
    /// </summary>
    public string Failure => this.Status == ModbusServerStatus.Failed ? this.listener.Failure : null;

    /// <summary>The clients connected to the listener.</summary>
    public IReadOnlyList<ModbusServerClient> Clients => this.listener.Clients;

    /// <summary>
    /// The port the listener is bound to right now, or nothing when it is not bound.
    /// </summary>
    internal int? ListeningPort => this.listener.BoundPort;

    /// <summary>
    /// Reads the server – its one row and its map – from the store.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            await this.LoadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            this.gate.Release();
        }

        this.RaiseChanged();
    }

    /// <summary>
    /// Starts the server with the runtime, where it is enabled, reading it first when it has not been
    /// read yet. A failure to start is logged rather than thrown.
    /// </summary>
    public async Task StartRuntimeAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            if (!this.loaded)
            {
                await this.LoadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            // Set before the start is tried, so a start that throws still leaves the runtime
            // wanting the listener; a later port move or toggle tries again instead of staying
            // silent.
            this.runtimeWanted = true;
            if (this.current.Enabled)
            {
                await this.listener.StartAsync(this.current.Port, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.diagnostics.LogConfigurationError("start with the runtime", ex);
        }
        finally
        {
            this.gate.Release();
        }

        this.RaiseChanged();
    }

    /// <summary>Stops the listener and every connection – what closing the application does.</summary>
    public async Task StopRuntimeAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // Cleared first, so a toggle or port move that waits on the gate behind this stop
            // cannot start the listener again.
            this.runtimeWanted = false;
            await this.listener.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            this.gate.Release();
        }

        this.RaiseChanged();
    }

    /// <summary>Stops the listener and lets go of it.</summary>
    public async ValueTask DisposeAsync()
    {
        this.listener.Changed -= new EventHandler(this.OnListenerChanged);
        await this.listener.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        this.listener.Changed -= new EventHandler(this.OnListenerChanged);
        this.listener.Dispose();
    }

    /// <summary>
    /// Turns the listener on or off, saves that, and starts or stops it where the runtime runs.
    /// </summary>
    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default(CancellationToken))
    {
        return this.RunLockedAsync(() => this.ApplyEnabledAsync(enabled, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Moves it to another port, saves that, and restarts it there where it runs.
    /// </summary>
    public Task SetPortAsync(int port, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (port < 1 || port > 65535)
        {
            throw Refuse(ModbusServerRefusalReason.PortOutOfRange, 1, 65535);
        }

        return this.RunLockedAsync(() => this.ApplyPortAsync(port, cancellationToken), cancellationToken);
    }

    /// <summary>Moves it to a port for this launch, unsaved, the engineering lock and the port checks notwithstanding.</summary>
    public async Task DeclarePortAsync(int port, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (port < 1 || port > 65535)
        {
            throw Refuse(ModbusServerRefusalReason.PortOutOfRange, 1, 65535);
        }

        // This path bypasses RunLockedAsync, so it takes neither the engineering lock nor the port
        // check; it still takes the gate so it cannot interleave with other changes.
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            ModbusServer server = await this.ReadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The port is declared for this launch only and never saved; each row read from the
            // store is applied with it (until a port is set), and the server marked loaded, so it
            // also works as a reload.
            this.declaredPort = port;

            // The listener is not restarted here; a running listener keeps its old port until the
            // next start.
            this.Apply(server);
            this.loaded = true;
        }
        finally
        {
            this.gate.Release();
        }

        this.RaiseChanged();
    }

    /// <summary>
    /// Why <paramref name="port"/> may not be this server's port, or nothing when it may – the
    /// other servers and the probe are optional, so each may be absent.
    /// </summary>
    private ModbusServerRefusal CheckPort(int port)
    {
        // A missing optional service gives a null port, which the rule treats as no clash; with no
        // probe the port counts as free, so only the known servers are checked.
        int? webPort = this.webAccess?.Settings.EffectiveWebPort;
        int? agentPort = this.agentAccess?.Settings.Port;
        int? opcUaPort = this.opcUaServer?.Port;
        Lab.Desktop.Domain.Features.Settings.Abstractions.IServerPortProbe probe = this.portProbe;
        bool isFree;
        if (probe == null)
        {
            isFree = true;
        }
        else
        {
            isFree = probe.IsFree(port);
        }

        // The argument passed as null is never compared; the broker port is taken from the broker
        // configuration when there is one.
        switch (StationPortRule.Of(port, webPort, agentPort, opcUaPort, isFree, null, this.stationBroker?.Configuration.Port))
        {
            case StationPortClash.WebServer:
                return ModbusServerRefusal.For(ModbusServerRefusalReason.PortIsWebServer, port);
            case StationPortClash.AgentAccess:
                return ModbusServerRefusal.For(ModbusServerRefusalReason.PortIsAgentAccess, port);
            case StationPortClash.OpcUaServer:
                return ModbusServerRefusal.For(ModbusServerRefusalReason.PortIsOpcUaServer, port);
            case StationPortClash.MqttBroker:
                return ModbusServerRefusal.For(ModbusServerRefusalReason.PortIsMqttBroker, port);
            case StationPortClash.InUse:
                return ModbusServerRefusal.For(ModbusServerRefusalReason.PortInUse, port);
            default:
                return null;
        }
    }

    /// <summary>
    /// Adds an entry to its map and saves it.
    /// </summary>
    public Task<ModbusMapEntry> AddEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken = default(CancellationToken))
    {
        return this.UpsertEntryAsync(entry, true, cancellationToken);
    }

    /// <summary>
    /// Saves an entry already in its map.
    /// </summary>
    public Task<ModbusMapEntry> SaveEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken = default(CancellationToken))
    {
        return this.UpsertEntryAsync(entry, isNew: false, cancellationToken);
    }

    private async Task<ModbusMapEntry> UpsertEntryAsync(ModbusMapEntry entry, bool isNew, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry, "entry");
        // The copy is the one validated, saved and returned, so the caller's object is never
        // changed, and ServerId always points at the single server row whatever the caller set.
        ModbusMapEntry modbusMapEntry = new ModbusMapEntry(entry) { ServerId = ModbusServer.SingletonId };
        // The entry's own checks run outside the gate and the engineering lock, so a malformed
        // entry is refused without touching the store.
        ModbusServerRefusal modbusServerRefusal = modbusMapEntry.CheckStorable();
        if (modbusServerRefusal != null)
        {
            throw new ModbusServerRefusalException(modbusServerRefusal);
        }

        await this.RunLockedAsync(
            async () =>
            {
                ModbusServer server = await this.ReadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                ModbusMapEntry existing = server.Entries.FirstOrDefault((ModbusMapEntry x) => x.Id == modbusMapEntry.Id);
                // An add whose Id already exists is not refused here; it falls through and updates
                // that entry in place.
                if (!isNew && existing == null)
                {
                    throw Refuse(ModbusServerRefusalReason.RowGone);
                }

                // The checks against the rest of the map come first; the source lookups, which can
                // go to devices and the variable registry, run only when the map has no objection.
                ModbusServerRefusal refusal = server.CheckEntry(modbusMapEntry)
                    ?? await this.ValidateEntryAsync(modbusMapEntry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                if (refusal != null)
                {
                    throw new ModbusServerRefusalException(refusal);
                }

                // The store is written before the in-memory row changes, so a failed save leaves
                // current and the listener's map as they were.
                await this.WriteRepositoryAsync(repository => repository.SaveEntryAsync(modbusMapEntry, cancellationToken))
                    .ConfigureAwait(continueOnCapturedContext: false);
                if (existing == null)
                {
                    // Stores its own copy, so the object returned to the caller is never the one
                    // inside the live row.
                    server.Entries.Add(new ModbusMapEntry(modbusMapEntry));
                }
                else
                {
                    existing.CopyStateFrom(modbusMapEntry);
                }

                this.Apply(server);
                this.diagnostics.LogConfigurationChange($"{modbusMapEntry.Place} {(existing == null ? "added" : "saved")}, {(modbusMapEntry.Writable ? "read and write" : "read only")}");
            },
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // A further copy, so changes the caller makes to the result do not reach the map.
        return new ModbusMapEntry(modbusMapEntry);
    }

    /// <summary>Forgets an entry and saves that.</summary>
    public Task DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default(CancellationToken))
    {
        return this.RunLockedAsync(
            async () =>
            {
                ModbusServer server = await this.ReadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                ModbusMapEntry modbusMapEntry = server.Entries.FirstOrDefault((ModbusMapEntry x) => x.Id == entryId);
                // Deleting an unknown Id is not an error; the row is still re-applied from the
                // store, and Changed is still raised by RunLockedAsync.
                if (modbusMapEntry == null)
                {
                    this.Apply(server);
                    return;
                }

                // A delete that returns nothing is routed through the read helper; either helper
                // opens its own scope.
                await this.ReadRepositoryAsync(repository => repository.DeleteEntryAsync(entryId, cancellationToken))
                    .ConfigureAwait(continueOnCapturedContext: false);
                server.Entries.Remove(modbusMapEntry);
                this.Apply(server);
                this.diagnostics.LogConfigurationChange(modbusMapEntry.Place + " deleted");
            },
            cancellationToken);
    }

    /// <summary>What a client is given for one request, now.</summary>
    public ModbusServedReading Read(Guid entryId)
    {
        // The map is replaced whole by Apply, so a reading sees either the old map or the new one,
        // never one half-built; an entry removed meanwhile reads as missing.
        RegisterPoint point = this.listener.Map.FindById(entryId);
        if (point == null)
        {
            return ModbusServedReading.Missing(ModbusServedGap.SourceRemoved);
        }

        return ModbusRequestHandler.ConvertReading(point, this.gateway.ReadServedValue(point));
    }

    /// <summary>
    /// Why the source of <paramref name="entry"/> cannot be served from its place, or nothing when it can.
    /// </summary>
    private async Task<ModbusServerRefusal> ValidateEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken)
    {
        bool isStructure = entry.DataType == OpcUaDataType.String;
        Guid? tagId = entry.SourceTagId;
        if (tagId.HasValue)
        {
            (Device, Tag)? couple = await DeviceTagLocator.FindDeviceTagAsync(this.communication, this.scopeFactory, tagId.GetValueOrDefault(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // A tag that cannot be found is allowed for a read-only entry, which serves a gap, but
            // refused for a writable one, since nothing could receive the write.
            if (!couple.HasValue)
            {
                return entry.Writable ? Refusal(ModbusServerRefusalReason.SourceNotWritable) : null;
            }

            (Device device, Tag tag) = couple.GetValueOrDefault();
            // As for a variable below, a tag of a type declared after Double (text and the other
            // non-numeric types) fits only a text place; other places take the tag whole.
            if (!isStructure && tag.OpcUaType > OpcUaDataType.Double)
            {
                return Refusal(ModbusServerRefusalReason.LengthOutOfRange);
            }

            return entry.Writable && !DeviceTagLocator.CanWriteTag(device, tag) ? Refusal(ModbusServerRefusalReason.SourceNotWritable) : null;
        }

        Guid? variableId = entry.SourceVariableId;
        if (!variableId.HasValue)
        {
            return null;
        }

        Guid id = variableId.GetValueOrDefault();
        VariableDefinition variableDefinition = this.variables.Variables.FirstOrDefault((VariableDefinition x) => x.Id == id);
        if (variableDefinition == null)
        {
            return entry.Writable ? Refusal(ModbusServerRefusalReason.SourceNotWritable) : null;
        }

        // This depends on the order of ApplicationDataType: every type declared after Double
        // counts as too large for a place that is not a structure.
        if (!isStructure && variableDefinition.OutputType > ApplicationDataType.Real)
        {
            return Refusal(ModbusServerRefusalReason.LengthOutOfRange);
        }

        // Only Memory variables take writes from clients; every other kind is served read only.
        return entry.Writable && variableDefinition.Kind != VariableKind.Memory ? Refusal(ModbusServerRefusalReason.SourceNotWritable) : null;
    }

    /// <summary>
    /// Turns it on or off; starts or stops the listener where the runtime runs.
    /// </summary>
    private async Task ApplyEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        ModbusServer server = await this.ReadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Nothing is saved or logged when the state is unchanged, but the fresh row is still
        // applied, so an outside change to the store is picked up.
        if (server.Enabled == enabled)
        {
            this.Apply(server);
            return;
        }

        server.Enabled = enabled;
        await this.SaveServerAsync(server, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        this.Apply(server);
        this.diagnostics.LogConfigurationChange(enabled ? "turned on, port " + server.Port.ToString(CultureInfo.InvariantCulture) : "turned off");
        // With the runtime not started only the saved setting changes; StartRuntimeAsync reads it
        // later.
        if (this.runtimeWanted)
        {
            if (enabled)
            {
                await this.listener.StartAsync(server.Port, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                await this.listener.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }

    /// <summary>
    /// Moves it to a port after checking it; restarts the listener there where it runs.
    /// </summary>
    private async Task ApplyPortAsync(int port, CancellationToken cancellationToken)
    {
        ModbusServer server = await this.ReadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Checking equality before the port rule means re-applying the current port never fails
        // because the server's own listener holds it.
        if (server.Port == port)
        {
            this.declaredPort = null;
            this.Apply(server);
            return;
        }

        ModbusServerRefusal modbusServerRefusal = this.CheckPort(port);
        if (modbusServerRefusal != null)
        {
            throw new ModbusServerRefusalException(modbusServerRefusal);
        }

        server.Port = port;
        await this.SaveServerAsync(server, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        this.declaredPort = null;
        this.Apply(server);
        this.diagnostics.LogConfigurationChange("moved to port " + port.ToString(CultureInfo.InvariantCulture));
        // StartAsync is handed the new port while the old one may still be bound, so the listener
        // has to handle moving from one port to another; when disabled or not running, only the
        // saved port changes.
        if (this.runtimeWanted && server.Enabled)
        {
            await this.listener.StartAsync(port, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> under the lock – and under the engineering lock, where there is
    /// one – and reports a change afterwards.
    /// </summary>
    private async Task RunLockedAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        // The engineering lock is taken outside the gate, always in that order, so the two locks
        // cannot deadlock one another.
        async Task RunUnderGateAsync()
        {
            await this.gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                await action().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                this.gate.Release();
            }
        }

        try
        {
            if (this.engineeringLock == null)
            {
                await RunUnderGateAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                await this.engineeringLock.RunMutationAsync(RunUnderGateAsync, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        finally
        {
            // Raised even when the action throws, because a refusal may follow an Apply that
            // already picked up a fresh row.
            this.RaiseChanged();
        }
    }

    private async Task LoadServerAsync(CancellationToken cancellationToken)
    {
        ModbusServer server = await this.ReadServerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        this.Apply(server);
        this.loaded = true;
    }

    /// <summary>
    /// The row and the listener's map are always replaced together, so Read serves exactly the
    /// entries Configuration shows.
    /// </summary>
    private void Apply(ModbusServer server)
    {
        server.Port = this.declaredPort ?? server.Port;
        this.current = server;
        this.listener.Map = RegisterPointMap.FromEntries(server.Entries);
    }

    private Task<ModbusServer> ReadServerAsync(CancellationToken cancellationToken)
    {
        return this.ReadRepositoryAsync(repository => ModbusServer.LoadAsync(repository, cancellationToken));
    }

    private Task SaveServerAsync(ModbusServer server, CancellationToken cancellationToken)
    {
        return this.WriteRepositoryAsync(repository => server.SaveAsync(repository, cancellationToken));
    }

    /// <summary>Writes through the repository in a scope of its own.</summary>
    private async Task WriteRepositoryAsync(Func<IModbusServerRepository, Task> write)
    {
        // Each store access gets a fresh scope, so repositories and their contexts never outlive
        // the call; this service is process-wide while the repository is scoped.
        await using AsyncServiceScope scope = this.scopeFactory.CreateAsyncScope();
        await write(scope.ServiceProvider.GetRequiredService<IModbusServerRepository>())
            .ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>Reads through the repository in a scope of its own.</summary>
    private async Task<T> ReadRepositoryAsync<T>(Func<IModbusServerRepository, Task<T>> read)
    {
        await using AsyncServiceScope scope = this.scopeFactory.CreateAsyncScope();
        return await read(scope.ServiceProvider.GetRequiredService<IModbusServerRepository>())
            .ConfigureAwait(continueOnCapturedContext: false);
    }

    private static ModbusServerRefusal Refusal(ModbusServerRefusalReason reason, params object[] arguments)
    {
        return ModbusServerRefusal.For(reason, arguments);
    }

    private static ModbusServerRefusalException Refuse(ModbusServerRefusalReason reason, params object[] arguments)
    {
        return new ModbusServerRefusalException(ModbusServerRefusal.For(reason, arguments));
    }

    private void OnListenerChanged(object sender, EventArgs e)
    {
        this.RaiseChanged();
    }

    private void RaiseChanged()
    {
        try
        {
            // Handlers run on whatever thread raised the change, including the listener's own
            // events.
            this.Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // A handler cannot be allowed to bring down whatever raised this.
        }
    }
}
