using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     Client access to the persisted OPC UA server configuration, read and written through the connector's control
///     channel rather than the local <c>settings.json</c> — the same typed-proxy bridge <c>Connector.*</c> uses (<c>02 §3</c>).
///     The object is available to every desktop build; the connector hosting and its proxy decide which deployment
///     serves it (<c>02 §2</c>). Persisted, independent of the running server (<c>02 §2</c> Server.Configuration).
///     <para>
///         The connector serves the port from this single persisted row, but the served namespace is the composed
///         `<see cref="IComponent.Id" />:name` form (<c>07</c> §B.1) — the service computes
///         <see cref="ApplicationName" /> from the persisted left/right fragments and serves that composite. <see cref="NetworkName" />
///         is the persisted right fragment (not served on its own). Until a component has been given an identity,
///         <see cref="ApplicationName" /> equals <see cref="NetworkName" /> — the pre-§B behaviour — so upgrading a
///         plant without recreating components does not change the served namespace. All four surfaces derive from
///         this one value: the dialog component label, <see cref="Endpoint" />, the page, and the real server.
///     </para>
/// </summary>
public interface IServerConfiguration
{
    /// <summary>The server's TCP port.</summary>
    int Port { get; }

    /// <summary>
    ///     Whether the OPC UA connector companion should listen at all. A disabled row keeps its port, name, and
    ///     credentials for later, but live apply must leave the connector's OS sockets alone (<c>OQ-16</c>).
    /// </summary>
    bool Enabled => true;

    /// <summary>The served OPC UA application name — the composite <c>{component.DisplayId}:{name}</c> form (<c>07</c> §B.1).</summary>
    string ApplicationName { get; }

    /// <summary>The right configurable fragment of <see cref="ApplicationName" /> (the 1..1024 value the user edits). Empty until the server has loaded.</summary>
    string NetworkName => string.Empty;

    /// <summary>How clients authenticate to the server.</summary>
    ServerAuthMode AuthMode { get; }

    /// <summary>The username clients authenticate with under the username-password modes; empty under anonymous.</summary>
    string Username { get; }

    /// <summary>The password clients authenticate with under the username-password modes; empty under anonymous — secret here (<c>02 §2</c> configuration-secrets decision).</summary>
    string Password { get; }

    /// <summary>
    ///     Whether the client has received the server configuration at least once. A loaded anonymous configuration has
    ///     empty credentials; that is a real configuration, not the absence of one.
    /// </summary>
    bool IsLoaded => true;

    /// <summary>The OPC UA endpoint clients connect to on this machine — the local access URL (<c>opc.tcp://127.0.0.1:&lt;port&gt;</c>), which always serves the instance, even under a wildcard bind.</summary>
    string LocalEndpoint { get; }

    /// <summary>The OPC UA endpoint clients connect to over the network — the machine's DNS host name when it resolves, its network IP otherwise.</summary>
    string NetworkEndpoint { get; }

    /// <summary>The OPC UA endpoint clients connect to — the local endpoint, for existing callers; prefer <see cref="LocalEndpoint" /> / <see cref="NetworkEndpoint" /> where the distinction matters.</summary>
    string Endpoint { get; }

    /// <summary>Raised when the configuration changes, whether locally or pushed by the connector process.</summary>
    event EventHandler? Changed;

    /// <summary>Fetch the current configuration from the connector process.</summary>
    Task LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Persist the configuration and push it to the connector process.</summary>
    Task UpdateAsync(
        int port,
        string applicationName,
        string networkName,
        ServerAuthMode authMode,
        string username,
        string password,
        CancellationToken cancellationToken = default);

    /// <summary>Puts a port declared for this launch in force without storing it.</summary>
    void DeclarePort(int port);

    /// <summary>Persist whether the OPC UA server companion should listen, and push the same value to the connector.</summary>
    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
