using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using LogSource = Lab.Desktop.Domain.Components.Communication.Primitives.LogSource;

namespace App.Mqtt;

/// <summary>
/// The Server configuration document, cached after its first read.
/// </summary>
/// <remarks>
/// Populated by <see cref="LoadAsync"/>, called once at start-up
/// before the server can accept its first connection. The defaults
/// below apply only until that read has landed.
/// <para>
/// While that load has not happened <see cref="IsLoaded"/> is false,
/// and both <see cref="SetEnabledAsync"/> and <see cref="UpdateAsync"/>
/// reject the write outright.
/// </para>
/// </remarks>
internal sealed class OpcUaServerConfig : IServerConfiguration
{
    /// <summary>
    /// 4840 is the registered OPC UA TCP port; it is used until the store answers, and again
    /// whenever a stored or supplied port falls outside 1 to 65535.
    /// </summary>
    private const int DefaultPort = 4840;
    private const string DefaultApplicationName = "QuadaTro OPC UA Server";

    private readonly IServiceScopeFactory scopeFactory;
    private readonly ConfigurationMutationGate configurationMutations;
    /// <summary>
    /// One lock guards every cached field, so a reader never sees half of an UpdateAsync, for
    /// example a new port beside the old endpoint name.
    /// </summary>
    private readonly object gate = new();

    private int port = DefaultPort;
    /// <summary>The stored port, and the one declared for this launch (never stored) that stands in for it.</summary>
    private int storedPort = DefaultPort;
    private int? declaredPort;
    private string applicationName = DefaultApplicationName;
    private string networkName = string.Empty;
    private bool enabled;
    private ServerAuthMode authMode = ServerAuthMode.Anonymous;
    private string username = string.Empty;
    private string password = string.Empty;
    /// <summary>
    /// Set only by a successful LoadAsync. Both write paths refuse while it is false, so the
    /// defaults above can never overwrite a stored configuration.
    /// </summary>
    private bool loaded;

    public OpcUaServerConfig(
        IServiceScopeFactory scopeFactory,
        ConfigurationMutationGate configurationMutations)
    {
        this.scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        // Every save runs through this gate, so a start/stop and a settings update never
        // interleave.
        this.configurationMutations = configurationMutations;
    }

    public bool Enabled { get { lock (gate) { return enabled; } } }
    public int Port { get { lock (gate) { return port; } } }
    public string ApplicationName { get { lock (gate) { return applicationName; } } }
    public string NetworkName { get { lock (gate) { return networkName; } } }
    public ServerAuthMode AuthMode { get { lock (gate) { return authMode; } } }
    /// <summary>The OPC UA username, or the empty string for no account.</summary>
    public string Username { get { lock (gate) { return username; } } }
    public string Password { get { lock (gate) { return password; } } }
    /// <summary>False until the store has answered once.</summary>
    public bool IsLoaded { get { lock (gate) { return loaded; } } }

    /// <summary>The address a client on this machine dials.</summary>
    public string LocalEndpoint => ServerEndpoints.Resolve(Port, NetworkName).LocalEndpoint;

    /// <summary>The address a client on another machine of the network dials.</summary>
    public string NetworkEndpoint => ServerEndpoints.Resolve(Port, NetworkName).NetworkEndpoint;

    /// <summary>
    /// Clients are pointed at the network address, not the local one.
    /// </summary>
    public string Endpoint => NetworkEndpoint;

    public event EventHandler? Changed;

    /// <summary>
    /// Read the stored Server configuration. Must be called once
    /// before the server can accept its first connection; until it
    /// returns, a save is refused outright rather than written with
    /// the defaults.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A failed read is logged and swallowed, so start-up goes on with the defaults while
        // loaded stays false and saves remain refused.
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            var configuration = await repository.GetServerConfigurationAsync(cancellationToken);

            lock (gate)
            {
                // A stored 0 or 70000 falls back to 4840 rather than failing the whole load.
                storedPort = configuration.Port is > 0 and <= 65535 ? configuration.Port : DefaultPort;
                port = declaredPort ?? storedPort;
                applicationName = string.IsNullOrWhiteSpace(configuration.ApplicationName)
                    ? DefaultApplicationName : configuration.ApplicationName;
                networkName = configuration.NetworkName?.Trim() ?? string.Empty;
                enabled = configuration.Enabled;
                // An undefined stored value falls back to anonymous access, which needs no
                // credentials.
                authMode = Enum.IsDefined(configuration.AuthMode) ? configuration.AuthMode : ServerAuthMode.Anonymous;
                username = configuration.Username ?? string.Empty;
                password = configuration.Password ?? string.Empty;
                // This is set last inside the lock, so no reader sees loaded as true before the
                // loaded fields.
                loaded = true;
            }

            // This check runs outside the lock because it takes the lock itself.
            WarnIfPasswordLost();
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Connector).Error(exception,
                "Could not read the stored OPC UA server configuration; the server is using defaults and saving is blocked until it loads.");
        }
    }

    public void DeclarePort(int port)
    {
        lock (gate)
        {
            declaredPort = port;
            this.port = port;
        }
    }

    /// <summary>
    /// Warns when username and password authentication is on but no password
    /// could be read, since every client sign-in is then refused.
    /// </summary>
    private void WarnIfPasswordLost()
    {
        var lost = false;
        // An empty password under username and password mode is the only case warned about.
        // Anonymous mode ignores the password.
        lock (gate) lost = authMode == ServerAuthMode.UsernamePassword && password.Length == 0;
        if (!lost) return;

        AppLog.For(LogSource.Connector).Warning(
            "Username and password authentication is on, but no OPC UA server password can be read on this Windows account, so every client sign-in is refused. The password is protected for the machine and account that entered it: a configuration or backup opened elsewhere arrives without it. Enter it again on the OPC UA server's Configuration in the Connector.");
    }

    /// <summary>
    /// Enables or disables the OPC UA server while changing nothing else, so
    /// the Server screen's "start / stop" control cannot wipe the stored port,
    /// application name or endpoint name. Announces the change.
    /// </summary>
    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        configurationMutations.RunOptimisticAsync(() => SetEnabledCoreAsync(enabled, cancellationToken), cancellationToken);

    private async Task SetEnabledCoreAsync(bool enabled, CancellationToken cancellationToken)
    {
        // This is checked again inside the mutation gate, because a caller may have been queued
        // before the load finished.
        if (!IsLoaded)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.ServerNotLoaded));
        }

        // Skip the write and the announcement when nothing would change.
        lock (gate)
        {
            // The check and the write below are not one locked step. The gate keeps two saves
            // apart.
            if (this.enabled == enabled)
            {
                return;
            }
        }

        await using var scope = scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        // The store is written before the cache. If the write throws, the cached value and the
        // event stay unchanged.
        await repository.SetServerEnabledAsync(enabled, cancellationToken);

        lock (gate)
        {
            this.enabled = enabled;
        }

        // Raised outside the lock, so a handler that reads these properties cannot deadlock.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates the OPC UA server's tunable settings, replacing all six fields together, and
    /// announces the change. The endpoint name is normalised for storage.
    /// </summary>
    public Task UpdateAsync(
        int port,
        string applicationName,
        string networkName,
        ServerAuthMode authMode,
        string username,
        string password,
        CancellationToken cancellationToken = default) =>
        configurationMutations.RunOptimisticAsync(() => UpdateCoreAsync(
            port,
            applicationName,
            networkName,
            authMode,
            username,
            password,
            cancellationToken), cancellationToken);

    private async Task UpdateCoreAsync(
        int port,
        string applicationName,
        string networkName,
        ServerAuthMode authMode,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // Nothing is saved before the stored configuration has been read.
        if (!IsLoaded)
        {
            throw new ConnectorRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.ServerNotLoaded));
        }

        // The same rules as LoadAsync apply, so a save and a later load agree. Port 0 is stored as
        // 4840.
        int configuredPort = port is > 0 and <= 65535 ? port : DefaultPort;
        string configuredApplicationName = string.IsNullOrWhiteSpace(applicationName)
            ? DefaultApplicationName : applicationName.Trim();
        string configuredNetworkName = networkName?.Trim() ?? string.Empty;
        string configuredUsername = username?.Trim() ?? string.Empty;
        // Unlike the username, the password is not trimmed, so leading and trailing spaces stay
        // part of it.
        string configuredPassword = password ?? string.Empty;

        // The port declared for this launch is passed back by the page unchanged: the stored one stays.
        int portToStore;
        lock (gate) portToStore = configuredPort == declaredPort ? storedPort : configuredPort;

        await using var scope = scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        await repository.UpdateServerConfigurationAsync(
            portToStore,
            configuredApplicationName,
            configuredNetworkName,
            authMode,
            configuredUsername,
            configuredPassword,
            cancellationToken);

        // All six fields are swapped in one lock, only after the store has accepted them.
        lock (gate)
        {
            this.port = configuredPort;
            this.storedPort = portToStore;
            // A port the operator chose outright replaces the declared one for the rest of the launch.
            if (configuredPort != declaredPort) this.declaredPort = null;
            this.applicationName = configuredApplicationName;
            this.networkName = configuredNetworkName;
            this.authMode = authMode;
            this.username = configuredUsername;
            this.password = configuredPassword;
        }

        // Announced even when the new values equal the old ones. Unlike SetEnabledAsync, there is
        // no unchanged check.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
