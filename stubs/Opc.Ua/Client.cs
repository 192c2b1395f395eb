// Stands in for the OPC UA .NET SDK: the client side. Discovery, endpoint selection and sessions
// reach a stand-in server started in the same process at the endpoint URL (see ServerBase); with no
// server there the calls fail with BadNotConnected. There is no wire protocol.
using System.Security.Cryptography.X509Certificates;
using Opc.Ua.Server;

namespace Opc.Ua
{
    /// <summary>The base of the service clients; its checks compare responses with requests.</summary>
    public class ClientBase : IDisposable
    {
        public virtual Task<StatusCode> CloseAsync(CancellationToken ct = default) => Task.FromResult((StatusCode)StatusCodes.Good);

        /// <summary>Throws when the server did not answer each request element once.</summary>
        public static void ValidateResponse<TRequest, TResponse>(IReadOnlyList<TResponse> response, IReadOnlyList<TRequest> request)
        {
            if (response is null || request is null || response.Count != request.Count)
            {
                throw new ServiceResultException(StatusCodes.BadUnexpectedError,
                    "The server returned a list without the expected number of elements.");
            }
        }

        /// <summary>Throws when diagnostics were returned but not one per request element.</summary>
        public static void ValidateDiagnosticInfos<TRequest>(DiagnosticInfoCollection response, IReadOnlyList<TRequest> request)
        {
            if (response is { Count: > 0 } && (request is null || response.Count != request.Count))
            {
                throw new ServiceResultException(StatusCodes.BadUnexpectedError,
                    "The server forgot to fill in the DiagnosticInfos array correctly.");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>Asks the server at a discovery URL about itself and its endpoints.</summary>
    public class DiscoveryClient : ClientBase
    {
        private readonly Uri _discoveryUrl;

        private DiscoveryClient(Uri discoveryUrl) => _discoveryUrl = discoveryUrl;

        public static Task<DiscoveryClient> CreateAsync(Uri discoveryUrl, ITelemetryContext? telemetry,
            DiagnosticsMasks returnDiagnostics = DiagnosticsMasks.None, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(discoveryUrl);
            return Task.FromResult(new DiscoveryClient(discoveryUrl));
        }

        /// <summary>The server listening at the discovery URL (a null or empty filter, or one holding its URI).</summary>
        public virtual Task<ApplicationDescriptionCollection> FindServersAsync(StringCollection? serverUris, CancellationToken ct = default)
        {
            EndpointHost host = InProcess.HostAt(_discoveryUrl.ToString());
            var result = new ApplicationDescriptionCollection();
            ApplicationDescription description = host.Server.Description;
            if (serverUris is not { Count: > 0 } || serverUris.Contains(description.ApplicationUri, StringComparer.Ordinal))
                result.Add(description);
            return Task.FromResult(result);
        }

        public virtual Task<EndpointDescriptionCollection> GetEndpointsAsync(StringCollection? profileUris, CancellationToken ct = default)
        {
            EndpointHost host = InProcess.HostAt(_discoveryUrl.ToString());
            // profileUris is ignored, so every endpoint of the host is returned; a real server
            // given a non-empty filter returns only the endpoints whose transport profile is in
            // it.
            return Task.FromResult(new EndpointDescriptionCollection(host.Endpoints.Select(e => e.CopyFor(_discoveryUrl.ToString()))));
        }
    }

    internal static class InProcess
    {
        internal static EndpointHost HostAt(string endpointUrl) =>
            ServerBase.Find(endpointUrl) is { Server.IsRunning: true } host
                ? host
                : throw new ServiceResultException(StatusCodes.BadNotConnected, "No OPC UA server is listening at " + endpointUrl + ".");
    }

    /// <summary>The built-in types plus the few standard subtypes a value commonly declares.</summary>
    internal sealed class StandardTypeTable : ITypeTable
    {
        private static readonly Dictionary<NodeId, NodeId> SuperTypes = new()
        {
            [new NodeId(290u)] = new NodeId((uint)BuiltInType.Double),   // Duration
            [new NodeId(294u)] = new NodeId((uint)BuiltInType.DateTime), // UtcTime
            [new NodeId(295u)] = new NodeId((uint)BuiltInType.String),   // LocaleId
            [new NodeId(296u)] = new NodeId((uint)BuiltInType.ExtensionObject), // Argument
        };

        /// <summary>
        /// Only the four subtypes in the table have a supertype; every other type gives null,
        /// built-in types included. The SDK's session type tree, loaded from the server, gives
        /// Number for Double, for example.
        /// </summary>
        public NodeId? FindSuperType(NodeId typeId) => SuperTypes.TryGetValue(typeId, out NodeId? super) ? super : null;
    }
}

namespace Opc.Ua.Client
{
    /// <summary>A session with a server.</summary>
    public interface ISession : IDisposable
    {
        bool Connected { get; }
        string SessionName { get; }
        EndpointDescription Endpoint { get; }
        NamespaceTable NamespaceUris { get; }
        ITypeTable TypeTree { get; }

        Task<BrowseResponse> BrowseAsync(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, CancellationToken ct);

        Task<BrowseNextResponse> BrowseNextAsync(RequestHeader? requestHeader, bool releaseContinuationPoints,
            ByteStringCollection continuationPoints, CancellationToken ct);

        Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, CancellationToken ct);

        Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);

        Task<CallResponse> CallAsync(RequestHeader? requestHeader, CallMethodRequestCollection methodsToCall, CancellationToken ct);

        Task<StatusCode> CloseAsync(int timeout, bool closeChannel, CancellationToken ct = default);

        Task<StatusCode> CloseAsync(CancellationToken ct = default);
    }

    /// <summary>
    /// A session opened with <see cref="CreateAsync"/> on the stand-in server started in this process
    /// at the endpoint's URL. The client's application certificate is shown to the server (checked by
    /// the endpoint's validator on a secured endpoint) and the identity is offered to the server's
    /// ImpersonateUser handlers, which may refuse the session.
    /// </summary>
    public sealed class Session : ISession
    {
        private readonly ServerSession _serverSession;

        private Session(ServerSession serverSession, EndpointDescription endpoint, string sessionName)
        {
            _serverSession = serverSession;
            Endpoint = endpoint;
            SessionName = sessionName;
        }

        /// <summary>
        /// sessionTimeout and preferredLocales are ignored here, whereas the SDK sends both to the
        /// server in its CreateSession and ActivateSession requests.
        /// </summary>
        public static async Task<Session> CreateAsync(
            ApplicationConfiguration configuration,
            ConfiguredEndpoint endpoint,
            bool updateBeforeConnect,
            string sessionName,
            uint sessionTimeout,
            IUserIdentity? identity,
            IList<string>? preferredLocales,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            EndpointHost host = InProcess.HostAt(endpoint.Description.EndpointUrl);
            EndpointDescription chosen = endpoint.Description;
            if (updateBeforeConnect)
            {
                chosen = host.Endpoints.FirstOrDefault(e => e.SecurityMode == chosen.SecurityMode && e.SecurityPolicyUri == chosen.SecurityPolicyUri)?
                    .CopyFor(chosen.EndpointUrl) ?? chosen;
            }
            else if (!host.Endpoints.Any(e => e.SecurityMode == chosen.SecurityMode && e.SecurityPolicyUri == chosen.SecurityPolicyUri))
            {
                throw new ServiceResultException(StatusCodes.BadSecurityModeRejected, "The server does not offer this endpoint.");
            }

            X509Certificate2? clientCertificate = null;
            if (configuration is not null && chosen.SecurityMode > MessageSecurityMode.None)
            {
                foreach (CertificateIdentifier identifier in configuration.SecurityConfiguration?.ApplicationCertificates ?? [])
                {
                    clientCertificate = await identifier.FindAsync(false, configuration.ApplicationUri, null, ct).ConfigureAwait(false);
                    if (clientCertificate is not null)
                        break;
                }
                if (clientCertificate is null)
                    throw new ServiceResultException(StatusCodes.BadSecurityChecksFailed, "The client has no application certificate.");
                if (chosen.ServerCertificate is { Length: > 0 } serverCertificate && configuration.CertificateValidator is { } validator)
                {
                    using X509Certificate2 server = X509CertificateLoader.LoadCertificate(serverCertificate);
                    await validator.ValidateAsync(new X509Certificate2Collection(server), endpoint, ct).ConfigureAwait(false);
                }
            }

            ServerSession serverSession = host.Server.OpenSession(host, chosen, sessionName, clientCertificate,
                identity?.GetIdentityToken());
            return new Session(serverSession, chosen, sessionName);
        }

        public bool Connected => !_serverSession.Closed;
        public string SessionName { get; }
        public EndpointDescription Endpoint { get; }

        /// <summary>A copy of the server's namespace table as it is now.</summary>
        public NamespaceTable NamespaceUris => new(_serverSession.NamespaceUris.ToArray());

        public ITypeTable TypeTree { get; } = new StandardTypeTable();

        public Task<BrowseResponse> BrowseAsync(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode,
            BrowseDescriptionCollection nodesToBrowse, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new BrowseResponse { Results = _serverSession.Browse(requestedMaxReferencesPerNode, nodesToBrowse) });
        }

        public Task<BrowseNextResponse> BrowseNextAsync(RequestHeader? requestHeader, bool releaseContinuationPoints,
            ByteStringCollection continuationPoints, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new BrowseNextResponse { Results = _serverSession.BrowseNext(releaseContinuationPoints, continuationPoints) });
        }

        public Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead, CancellationToken ct)
        {
            // maxAge and the request header are ignored, so values come straight from the server
            // session's Read; the SDK sends maxAge to the server in the Read request.
            ct.ThrowIfCancellationRequested();
            DataValueCollection results = _serverSession.Read(nodesToRead);
            foreach (DataValue value in results)
            {
                if (timestampsToReturn is TimestampsToReturn.Neither or TimestampsToReturn.Server)
                    value.SourceTimestamp = default;
                if (timestampsToReturn is TimestampsToReturn.Neither or TimestampsToReturn.Source)
                    value.ServerTimestamp = default;
            }
            return Task.FromResult(new ReadResponse { Results = results });
        }

        public Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new WriteResponse { Results = _serverSession.Write(nodesToWrite) });
        }

        public Task<CallResponse> CallAsync(RequestHeader? requestHeader, CallMethodRequestCollection methodsToCall, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new CallResponse { Results = _serverSession.Call(methodsToCall) });
        }

        /// <summary>
        /// timeout and closeChannel are ignored, and both overloads only dispose the server session
        /// and report Good; in the SDK the timeout bounds the CloseSession request and closeChannel
        /// decides whether the secure channel is closed too.
        /// </summary>
        public Task<StatusCode> CloseAsync(int timeout, bool closeChannel, CancellationToken ct = default) => CloseAsync(ct);

        public Task<StatusCode> CloseAsync(CancellationToken ct = default)
        {
            _serverSession.Dispose();
            return Task.FromResult((StatusCode)StatusCodes.Good);
        }

        public void Dispose() => _serverSession.Dispose();
    }

    public static class CoreClientUtils
    {
        /// <summary>
        /// The endpoint of the server at <paramref name="discoveryUrl"/>: with <paramref name="useSecurity"/>
        /// the most secure one it offers, else one without security when offered.
        /// </summary>
        public static async ValueTask<EndpointDescription?> SelectEndpointAsync(
            ApplicationConfiguration? application,
            string discoveryUrl,
            bool useSecurity,
            ITelemetryContext? telemetry,
            CancellationToken ct = default)
        {
            using DiscoveryClient client = await DiscoveryClient.CreateAsync(new Uri(discoveryUrl), telemetry, DiagnosticsMasks.None, ct)
                .ConfigureAwait(false);
            EndpointDescriptionCollection endpoints = await client.GetEndpointsAsync(null, ct).ConfigureAwait(false);
            IEnumerable<EndpointDescription> ordered = useSecurity
                ? endpoints.OrderByDescending(e => e.SecurityLevel)
                : endpoints.OrderBy(e => e.SecurityMode == MessageSecurityMode.None ? 0 : 1).ThenBy(e => e.SecurityLevel);
            return ordered.FirstOrDefault();
        }
    }
}
