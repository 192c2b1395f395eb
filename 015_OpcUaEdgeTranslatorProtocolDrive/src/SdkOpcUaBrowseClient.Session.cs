using Opc.Ua.Client;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed partial class SdkOpcUaBrowseClient
{
    /// <summary>
    /// Opens the browse session on the endpoint <see cref="SelectEndpointAsync"/> chose, as the user the
    /// credentials name or anonymously when they name none. A server that refuses this station — its
    /// certificate or its login — is reported as <see cref="OpcUaStationRefusedException"/> naming the setting.
    /// </summary>
    public async Task OpenSessionAsync(AssetCredentials credentials, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ConfiguredEndpoint endpoint = _configuredEndpoint
            ?? throw new InvalidOperationException("The server's endpoint is selected before a session is opened.");

        bool anonymous = credentials is null || !credentials.HasBasic;
        IUserIdentity identity = anonymous
            ? new UserIdentity()
            : new UserIdentity(credentials!.Username, credentials.Password ?? string.Empty);
        bool secured = endpoint.Description.SecurityMode > MessageSecurityMode.None;

        ISession session;
        try
        {
            session = await Session.CreateAsync(
                Program.SouthboundClientConfiguration,
                endpoint,
                false,
                "Browse",
                60_000,
                identity,
                null,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException
            && OpcUaStationRefusal.SettingOf(failure, anonymous, secured) is { } setting)
        {
            OpcUaStationCertificate? certificate = setting == OpcUaStationRefusal.ClientCertificate
                ? await DescribeStationCertificateAsync().ConfigureAwait(false)
                : null;
            string? user = anonymous ? null : credentials!.Username;
            throw new OpcUaStationRefusedException(
                OpcUaStationRefusedException.StatusOf(failure),
                setting,
                OpcUaStationRefusal.Cause(setting, certificate, user),
                failure)
            {
                Certificate = certificate
            };
        }

        // A session opened again replaces the one before it, which is closed.
        Interlocked.Exchange(ref _session, session)?.Dispose();
    }

    /// <summary>Whether the session is open and its channel up.</summary>
    internal bool IsConnected => Volatile.Read(ref _disposed) == 0 && _session is { Connected: true };

    /// <summary>The open session, for the asset's reads and writes; a missing or dropped one is refused.</summary>
    internal ISession OpenSession => GetSession();
}
