using System.Globalization;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace App.Mqtt;

/// <summary>
/// Settings service for this station's own MQTT broker. Persists its configuration,
/// guards the configured port against the station's other listeners and drives the
/// broker host together with the runtime.
/// </summary>
internal sealed class StationBrokerService : IStationBrokerService, IRuntimeStationBrokerLifecycle, IAsyncDisposable, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IServiceProvider _services;
    private readonly StationBrokerHost _host;
    private readonly BrokerLog _log;

    private readonly IEngineeringLockService _engineeringLock;      // when not null, mutations run through it
    private readonly IServerPortProbe _portProbe;                   // free check on the station's ports
    private readonly IWebAccessSettingsService _webAccess;          // web access port
    private readonly IMcpSettingsService _mcpSettings;              // agent access port
    private readonly IServerConfiguration _opcUaServer;             // OPC UA server port
    private readonly IConnectorProvisioningService _provisioning;   // registers the broker entry in the configuration
    private readonly IStringLocalizer<StationBrokerStrings> _text;  // localized name of this station

    // Single writer gate for loading, persisting and applying
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    // Set once the configuration has been loaded
    private volatile bool _loaded;

    // Set while the runtime is started
    private volatile bool _runtimeStarted;

    /// <summary>
    /// Configuration currently in effect, as last loaded or saved.
    /// </summary>
    private volatile StationBroker _current = new StationBroker();

    /// <summary>The port declared for this launch (never stored), in force until a port is set.</summary>
    private int? _declaredPort;

    /// <summary>
    /// Every dependency after journal is optional. Null means that collaborator is absent, and each
    /// use guards against it.
    /// </summary>
    public StationBrokerService(
        IServiceScopeFactory             scopes,
        IServiceProvider                 services,
        StationBrokerHost                host,
        BrokerLog                        journal,
        IEngineeringLockService          engineering = null,
        IServerPortProbe                 portProbe   = null,
        IWebAccessSettingsService        webAccess   = null,
        IMcpSettingsService              agentAccess = null,
        IServerConfiguration             opcUaServer = null,
        IConnectorProvisioningService    provisioning    = null,
        IStringLocalizer<StationBrokerStrings> text  = null)
    {
        _scopeFactory = scopes;
        _services     = services;
        _host         = host;
        _log          = journal;
        _engineeringLock = engineering;
        _portProbe    = portProbe;
        _webAccess    = webAccess;
        _mcpSettings  = agentAccess;
        _opcUaServer  = opcUaServer;
        _provisioning = provisioning;
        _text         = text;

        // Forward the host's changes (runtime state, clients)
        _host.Changed += OnHostChanged;
    }

    /// <inheritdoc />
    public event EventHandler Changed;

    // ===== state
    /// <inheritdoc />
    public bool IsLoaded => _loaded;

    /// <inheritdoc />
    public StationBroker Configuration => _current.CreateDetachedCopy();   // Deep copy

    /// <inheritdoc />
    public StationBrokerStatus Status
        => _current.Enabled
            ? (_runtimeStarted ? _host.Status : StationBrokerStatus.Off)
            : StationBrokerStatus.Off;

    /// <inheritdoc />
    public string Failure
        => Status == StationBrokerStatus.Failed ? _host.Failure : null;

    /// <summary>
    /// Connected MQTT clients.
    /// </summary>
    public IReadOnlyList<StationBrokerClient> Clients => _host.Clients;

    // ===== boot

    /// <summary>
    /// Load the broker configuration from the datastore. Does not bind the port;
    /// that happens in <see cref="StartRuntimeAsync"/>.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InitialLoadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }

        // Changed is raised only after the gate is released. SemaphoreSlim is not reentrant, so a
        // handler that calls back into a gated method would otherwise wait on the gate its own
        // caller still holds.
        RaiseChanged();    // publish after the gate is released
    }

    /// <summary>
    /// Mark the runtime as started and start the broker when it is enabled.
    /// Loads the configuration first when that has not happened yet.
    /// </summary>
    public async Task StartRuntimeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Start failures, other than cancellation, are journaled and swallowed, so the rest of
            // the runtime start continues without the broker.
            try
            {
                // DeclarePortAsync may already have loaded the configuration. In that case the
                // stored state is not read a second time.
                if (!_loaded)
                    await InitialLoadAsync(cancellationToken).ConfigureAwait(false);

                // The flag is set before the broker is started. If the start throws, the runtime
                // still counts as started, so Status reports the host's state (for example Failed)
                // rather than Stopped.
                _runtimeStarted = true;
                if (_current.Enabled)  // Start broker (with port) when enabled
                    await _host.StartOnPortAsync(_current.Port, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _log.ReportStepFailure("start with the runtime", ex); }
        }
        finally { _gate.Release(); }
        RaiseChanged();
    }

    /// <summary>
    /// Mark the runtime as stopped and stop the broker. Does not change the configuration.
    /// </summary>
    public async Task StopRuntimeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _runtimeStarted = false;
            // The broker is stopped whatever Enabled says. The configuration itself is left
            // untouched.
            await _host.StopAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        RaiseChanged();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Unsubscribe before disposing the host, so events raised during its disposal are not
        // forwarded.
        _host.Changed -= OnHostChanged;
        await _host.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous variant of <see cref="DisposeAsync"/>.
    /// </summary>
    public void Dispose()
    {
        _host.Changed -= OnHostChanged;
        _host.Dispose();
    }

    // ===== mutations (run through the engineering lock when there is one)

    /// <summary>
    /// Turn the broker on or off, persist it and apply it to the running broker.
    /// </summary>
    /// <param name="enabled">on/off setting to apply.</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
        => RunMutationAsync(async () =>
        {
            var broker = await LoadBrokerAsync(cancellationToken).ConfigureAwait(false);
            if (broker.Enabled == enabled)
            {
                // Even when nothing changes, the stored state is applied again. This refreshes
                // _current and the host's sign-in terms from the datastore.
                Apply(broker);
            }
            else
            {
                broker.Enabled = enabled;
                await SaveBrokerAsync(broker, cancellationToken).ConfigureAwait(false);
                Apply(broker);

                _log.ReportConfigurationChange(enabled ? "turned on, port " + _current.Port.ToString(CultureInfo.InvariantCulture)
                                                       : "turned off");
                // Before the runtime starts, only the setting is saved. StartRuntimeAsync starts
                // the broker later if it is enabled.
                if (_runtimeStarted)
                {
                    if (enabled) await _host.StartOnPortAsync(_current.Port, cancellationToken).ConfigureAwait(false);
                    else         await _host.StopAsync().ConfigureAwait(false);
                }
            }

            // This runs on every enable request, changed or not, with creation allowed, so a
            // missing configuration entry is created. Disabling never removes an existing entry.
            if (enabled)
                await ApplyBrokerAsync(broker, true, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Change the broker's port, persist it, and rebind if the broker is running.
    /// Throws when the port is out of range, used by another component of this station
    /// or taken by another program.
    /// </summary>
    /// <param name="port">New port, 1..65535.</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task SetPortAsync(int port, CancellationToken cancellationToken = default)
    {
        // The range is checked before the lock and the gate are taken, so an out-of-range port is
        // refused without touching the datastore.
        if (port is < 1 or > 65535)
            throw Refuse(StationBrokerRefusalReason.PortOutOfRange, 1, 65535);

        return RunMutationAsync(async () =>
        {
            var broker = await LoadBrokerAsync(cancellationToken).ConfigureAwait(false);
            // Setting the current port again skips the clash check. The station's own running
            // broker may hold that port, and the probe would report it in use.
            if (broker.Port == port)
            {
                _declaredPort = null;
                Apply(broker);
                return;
            }

            // The clash check runs inside the gate, after the stored port has been read, so two
            // concurrent requests cannot both pass it against the same state.
            var refusal = CheckPortClash(port);
            if (refusal is not null)
                throw new StationBrokerRefusalException(refusal);

            broker.Port = port;
            await SaveBrokerAsync(broker, cancellationToken).ConfigureAwait(false);
            _declaredPort = null;
            Apply(broker);

            _log.ReportConfigurationChange("moved to port " + port.ToString(CultureInfo.InvariantCulture));
            // StartOnPortAsync is what moves a running broker to the new port. It is called only
            // while the runtime is started and the broker is enabled.
            if (_runtimeStarted && broker.Enabled) await _host.StartOnPortAsync(port, cancellationToken).ConfigureAwait(false);
            // Creation is not allowed here, so a port change updates an existing entry but never
            // creates a missing one.
            await ApplyBrokerAsync(broker, false, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Declare the broker's port before the runtime starts, for this launch only: it is never
    /// stored. Unlike <see cref="SetPortAsync"/> this does not check the port
    /// against other listeners.
    /// </summary>
    /// <param name="port"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="StationBrokerRefusalException"></exception>
    public async Task DeclarePortAsync(int port, CancellationToken cancellationToken = default)
    {
        // This method takes only the gate, not the engineering lock, and applies no clash check.
        if (port is < 1 or > 65535)
            throw Refuse(StationBrokerRefusalReason.PortOutOfRange, 1, 65535);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var broker = await LoadBrokerAsync(cancellationToken).ConfigureAwait(false);
            // Each row read from the store is applied with the declared port (until a port is set).
            _declaredPort = port;
            Apply(broker);
            // Marks the configuration as loaded, so StartRuntimeAsync does not reload it and
            // override the declared port.
            _loaded = true;
        }
        finally { _gate.Release(); }

        RaiseChanged();
    }

    /// <summary>
    /// Set how clients must sign in to connect to this broker.
    /// </summary>
    /// <param name="mode"></param>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task SetSignInAsync(
        StationBrokerAuthMode? mode, string username, string password, CancellationToken cancellationToken = default)
    {
        return RunMutationAsync(async () =>
        {
            var       stored     = await LoadBrokerAsync(cancellationToken).ConfigureAwait(false);
            // The request is laid over a copy. That way the stored instance stays intact for the
            // change comparison below and for Apply when nothing changed.
            var broker = stored.CreateDetachedCopy();

            // Lay the request over the stored configuration; absent values stay as they are
            var authModeChangedToUsernamePassword  = mode is not null && mode != stored.AuthMode;
            if (mode is not null) broker.AuthMode              = mode.Value;
            if (username is not null) broker.Username = username;
            if (password is not null) broker.Password = password;
            // Normalization happens before validation and comparison. Both therefore see the
            // normalized values, not the raw request.
            broker.Normalize();

            // Validate before anything is saved
            var refusal  = broker.CheckStorable() ?? broker.CheckSignIn(authModeChangedToUsernamePassword);
            if (refusal is not null)
                throw new StationBrokerRefusalException(refusal);

            var usernameChanged = !string.Equals(broker.Username, stored.Username, StringComparison.Ordinal);
            var passwordChanged = !string.Equals(broker.Password, stored.Password, StringComparison.Ordinal);
            if (!authModeChangedToUsernamePassword && !usernameChanged && !passwordChanged)
            {
                // No change still refreshes _current and the host terms from storage.
                Apply(stored);  // No changes
                return;
            }

            await SaveBrokerAsync(broker, cancellationToken).ConfigureAwait(false);
            Apply(broker);

            _log.ReportConfigurationChange(DescribeSignInChange(broker, authModeChangedToUsernamePassword, usernameChanged, passwordChanged));

            await ApplyBrokerAsync(broker, false, cancellationToken).ConfigureAwait(false);
            // This comes after Apply has handed the new terms to the host, so connected clients
            // are checked against the updated sign-in rules.
            await _host.DisconnectUnauthorizedClientsAsync().ConfigureAwait(false);   // Drop clients that no longer meet the terms
        }, cancellationToken);
    }

    /// <summary>Describes how sign-in changed, for the journal. Empty when nothing changed.</summary>
    private static string DescribeSignInChange(
        StationBroker broker, bool modeChanged, bool usernameChanged, bool passwordChanged)
    {
        var parts = new List<string>();
        if (modeChanged)     parts.Add(broker.AuthMode == StationBrokerAuthMode.Anonymous
                                           ? "sign-in set to Anonymous"
                                           : "sign-in set to Username & password");
        if (usernameChanged) parts.Add(broker.Username == null ? "username cleared" : "username changed");
        if (passwordChanged) parts.Add(broker.Password == null ? "password cleared" : "password changed");
        // Returns an empty string when no flag is set.
        return string.Join(", ", parts);
    }

    // ===== port coexistence

    // Refuse a port that another listener of this station uses or that is not free.
    private StationBrokerRefusal CheckPortClash(int port)
    {
        // The Modbus server is resolved on every call and may be absent. It then takes no part in
        // the clash check.
        var modbusPort = _services.GetService<IModbusServerService>()?.Configuration.Port;
        // Without a port probe, the port counts as free. Only the station's known listeners can
        // then refuse it.
        var clash = StationPortRule.Of(port, _webAccess?.Settings.EffectiveWebPort, _mcpSettings?.Settings.Port, _opcUaServer?.Port, _portProbe?.IsFree(port) ?? true, modbusPort, null);

        switch (clash)
        {
            case StationPortClash.WebServer:  return StationBrokerRefusal.For(StationBrokerRefusalReason.PortIsWebServer, port);
            case StationPortClash.AgentAccess: return StationBrokerRefusal.For(StationBrokerRefusalReason.PortIsAgentAccess, port);
            case StationPortClash.OpcUaServer: return StationBrokerRefusal.For(StationBrokerRefusalReason.PortIsOpcUaServer,port);
            case StationPortClash.ModbusServer:   return StationBrokerRefusal.For(StationBrokerRefusalReason.PortIsModbusServer, port);
            case StationPortClash.InUse:     return StationBrokerRefusal.For(StationBrokerRefusalReason.PortInUse, port);
            default:                      return null;    // free
        }
    }

    // ===== core (the caller holds the gate)

    /// <summary>
    /// Carry the broker configuration over to this station's broker entry in the configuration.
    /// When the entry is missing it is created only if <paramref name="enabled"/> is set.
    /// Failures are journaled, not thrown.
    /// </summary>
    /// <param name="broker"></param>
    /// <param name="enabled"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task ApplyBrokerAsync(StationBroker broker, bool enabled, CancellationToken cancellationToken)
    {
        // Without a provisioning service, the configuration entry is never created or updated.
        if (_provisioning is null) return;

        try
        {
            var entry = await GetMqttBrokerAsync(cancellationToken).ConfigureAwait(false);

            if (entry is null)
            {
                // A missing entry stays missing unless creation is allowed by the caller.
                if (!enabled) return;

                var created = broker.NewThisStationEntry(ThisStationName());
                // The MQTT driver is added to the station before the entry is saved.
                await EnsureDriverAsync(cancellationToken).ConfigureAwait(false);
                await _provisioning.SaveMqttBrokerAsync(created, cancellationToken).ConfigureAwait(false);
                _log.ReportEntryRegistered(created.Name, true, broker.Port);
            }
            else if (broker.ApplyTo(entry))
            {
                await _provisioning.SaveMqttBrokerAsync(entry, cancellationToken).ConfigureAwait(false);
                _log.ReportEntryRegistered(entry.Name, false, broker.Port);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.ReportEntryRegistrationFailure(ex);
        }
    }

    /// <summary>
    /// Update this station's existing broker entry in the configuration, if there is one.
    /// Failures are journaled, not thrown.
    /// </summary>
    /// <param name="broker"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task SyncMqttBrokerAsync(StationBroker broker, CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var repo = scope.ServiceProvider.GetService<IConfigRepository>();
            if (repo is null) return;

            var entry = await repo.GetMqttBrokerAsync(StationBroker.ThisStationEntryId, cancellationToken).ConfigureAwait(false);
            if (entry is null) return;

            if (broker.ApplyTo(entry))
            {
                entry.Devices = new List<Device>();
                await repo.UpdateMqttBrokerAsync(entry, cancellationToken).ConfigureAwait(false);
                _log.ReportEntryRegistered(entry.Name, false, broker.Port);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.ReportEntryRegistrationFailure(ex);
        }
    }

    /// <summary>
    /// This station's broker entry in the configuration, or null when there is none.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<MqttBroker> GetMqttBrokerAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var             repo  = scope.ServiceProvider.GetService<IConfigRepository>();
        return repo is not null
                   ? await repo.GetMqttBrokerAsync(StationBroker.ThisStationEntryId, cancellationToken).ConfigureAwait(false)
                   : null;
    }

    /// <summary>
    /// Make sure the MQTT driver is added to this station.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task EnsureDriverAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var             repo  = scope.ServiceProvider.GetService<IStationDriverRepository>();
        if (repo is null) return;

        var added = await StationDriver.LoadAddedAsync(repo, cancellationToken).ConfigureAwait(false);
        if (!added.Contains(DriverKind.Mqtt))
            await StationDriver.AddAsync(DriverKind.Mqtt, repo, cancellationToken).ConfigureAwait(false);
    }

    private string ThisStationName()
    {
        // Falls back to the fixed name when there is no localizer or the key has no resource.
        var name = _text?["ThisStation_Name"];
        return name is null || name.ResourceNotFound ? "This station" : name.Value;
    }

    // ===== helpers

    /// <summary>
    /// Run a mutation under the gate, through the engineering lock when there is one,
    /// and notify consumers afterwards.
    /// </summary>
    /// <param name="work"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task RunMutationAsync(Func<Task> work, CancellationToken cancellationToken)
    {
        try
        {
            // Without an engineering lock, the mutation runs directly under the gate. Otherwise
            // the lock is taken first and the gate inside it, always in that order.
            if (_engineeringLock is null) await ExecuteMutation().ConfigureAwait(false);
            else                          await _engineeringLock.RunMutationAsync(ExecuteMutation, cancellationToken).ConfigureAwait(false);
        }
        finally { RaiseChanged(); }

        async Task ExecuteMutation()
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await work().ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }
    }

    // The caller holds the gate
    private async Task InitialLoadAsync(CancellationToken cancellationToken)
    {
        var broker = await LoadBrokerAsync(cancellationToken).ConfigureAwait(false);
        Apply(broker);
        _loaded = true;
    }

    // The caller holds the gate
    private void Apply(StationBroker broker)
    {
        // _current holds a copy of the instance passed in, on the declared port when there is one,
        // so a stored row never takes the declared port. Readers get copies through Configuration.
        var current = broker.CreateDetachedCopy();
        current.Port = _declaredPort ?? broker.Port;
        _current = current;
        // The host gets its own copy, so later edits to the passed-in instance do not reach the
        // running broker.
        _host.SignIn = broker.CreateDetachedCopy();     // Hand the sign-in terms to the broker
    }

    private async Task<StationBroker> LoadBrokerAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        // Unlike the configuration and driver repositories, this repository is required. Resolving
        // it throws when it is not registered.
        var             repo  = scope.ServiceProvider.GetRequiredService<IStationBrokerRepository>();
        return await StationBroker.LoadAsync(repo, cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveBrokerAsync(StationBroker broker, CancellationToken cancellationToken)
    {
        await using var scope   = _scopeFactory.CreateAsyncScope();
        var             repo    = scope.ServiceProvider.GetRequiredService<IStationBrokerRepository>();
        await broker.SaveAsync(repo, cancellationToken).ConfigureAwait(false);
    }

    private static StationBrokerRefusalException Refuse(StationBrokerRefusalReason reason, params object[] arguments)
        => new StationBrokerRefusalException(StationBrokerRefusal.For(reason, arguments));

    private void OnHostChanged(object sender, EventArgs e) => RaiseChanged();

    private void RaiseChanged()
    {
        // Handler exceptions are swallowed. Since RaiseChanged runs in finally blocks, a throwing
        // handler would otherwise replace the mutation's own exception or result.
        try { Changed?.Invoke(this, EventArgs.Empty); } catch (Exception) { /* consumers' errors are theirs */ }
    }
}
