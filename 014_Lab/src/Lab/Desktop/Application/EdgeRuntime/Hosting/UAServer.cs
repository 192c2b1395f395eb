using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Edge.Translator;
using Opc.Ua.Server;
using Serilog;
using Serilog.Context;
using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting
{
    public class UAServer : ReverseConnectServer
    {
        private readonly ConnectorRuntime _runtime;
        private readonly ConsoleTelemetry _telemetry;
        private readonly IPublicEquipmentPort _publicEquipment;
        private readonly ServerAuthMode _authMode;
        private readonly string _opcUaUsername;
        private readonly string _opcUaPassword;
        private readonly OpcUaClientTrustService? _clientTrust;
        private readonly CertificateValidator? _inboundCertificateValidator;
        private readonly Serving.IOpcUaServedSetSource? _served;
        /// <summary>
        /// A logger is fetched on each access rather than cached, and it picks up whatever
        /// LogContext properties are active at emit time.
        /// </summary>
        private static ILogger ServerLog => AppLog.For(LogSource.Server, "OPC UA server");

        public UAServer(ConnectorRuntime runtime,
            ConsoleTelemetry telemetry,
            ServerAuthMode authMode,
            string username,
            string password,
            IPublicEquipmentPort publicEquipment,
            OpcUaClientTrustService? clientTrust = null,
            CertificateValidator? inboundCertificateValidator = null,
            Serving.IOpcUaServedSetSource? served = null)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _telemetry = telemetry;
            _publicEquipment = publicEquipment ?? throw new ArgumentNullException(nameof(publicEquipment));
            _authMode = authMode;
            // A null username or password becomes empty. Because VerifyPassword rejects empty
            // input, this shuts out username logins rather than matching an empty login.
            _opcUaUsername = username ?? string.Empty;
            _opcUaPassword = password ?? string.Empty;
            _clientTrust = clientTrust;
            _inboundCertificateValidator = inboundCertificateValidator;
            _served = served;
        }

        internal UANodeManager? NodeManager { get; private set; }

        public override void CreateServiceHostEndpoint(
            Uri url,
            EndpointDescriptionCollection endpoints,
            EndpointConfiguration endpointConfiguration,
            ITransportListener listener,
            ICertificateValidator certificateValidator)
        {
            // When client-certificate trust is enforced, accept any inbound client
            // certificate at the endpoint level (so self-signed clients still connect)
            // but validate/reject it per session with the client-trust validator.
            var inboundValidator = (_clientTrust != null && _inboundCertificateValidator != null)
                ? _inboundCertificateValidator
                : certificateValidator;
            // The SDK's validator is kept unless both the trust service and an inbound validator
            // were supplied. Supplying only one of them leaves endpoint validation unchanged.
            base.CreateServiceHostEndpoint(url, endpoints, endpointConfiguration, listener, inboundValidator);
        }

        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            // Create the UANodeManager
            UANodeManager uaNodeManager = new UANodeManager(
                server,
                configuration,
                _runtime,
                _telemetry,
                _publicEquipment,
                _served);
            // This stays null until the server calls CreateMasterNodeManager during startup.
            NodeManager = uaNodeManager;

            // Create the list of node managers
            List<INodeManager> nodeManagers = new List<INodeManager>
            {
                uaNodeManager,
            };

            // Create the master node manager.
            return new MasterNodeManager(server, configuration, null, [.. nodeManagers]);
        }

        protected override ServerProperties LoadServerProperties()
        {
            ServerProperties properties = new ServerProperties
            {
                ManufacturerName = "Fentatia",
                ProductName = "FentatiaLab OPC UA Server",
                ProductUri = "https://ganterlab.example/opcua",
                SoftwareVersion = Utils.GetAssemblySoftwareVersion(),
                BuildNumber = Utils.GetAssemblyBuildNumber(),
                BuildDate = Utils.GetAssemblyTimestamp()
            };

            return properties;
        }

        /// <summary>
        /// Called after the server has started.
        /// </summary>
        /// <param name="server">Allows access to the server context.</param>
        protected override void OnServerStarted(IServerInternal server)
        {
            base.OnServerStarted(server);

            // register for session events.
            server.SessionManager.ImpersonateUser += new ImpersonateEventHandler(SessionManager_ImpersonateUser);

            // publish the server's log stream to OPC UA subscribers (public/config-independent).
            ServerLogs.Publish(server);
        }

        // Allow anonymous or username/password based authentication for OPC UA clients.
        internal void SessionManager_ImpersonateUser(ISession session, ImpersonateEventArgs args)
        {
            var client = DescribeClient(session);
            var sessionId = DescribeSession(session);

            // Operation and values are pushed as the log context's own properties (not via a
            // message template) because they can contain '{' or '}' - a certificate
            // subject DN does - which would otherwise be misread as placeholders when logged.
            using var opCtx = LogContext.PushProperty("Operation", "Authenticate client");
            // Push client/session handles so an explicit ServerLog.<level>(...) inside
            // this call carries the right per-session context at emit time.
            using var clientCtx = client == null ? null : LogContext.PushProperty("Client", client);
            // A using declaration accepts null, so absent values push nothing. The pushed
            // properties are popped at method exit, including when one of the checks below throws.
            using var sessionCtx = sessionId == null ? null : LogContext.PushProperty("Session", sessionId);

            // Enforce the application certificate on the OPC UA client when configured.
            ValidateClientApplicationCertificate(session?.ClientCertificate);

            // Username tokens are handled first. A null or anonymous token is handled next, and
            // any other token type falls through to the rejection at the end.
            var userNameToken = args.NewIdentity as UserNameIdentityToken;
            if (userNameToken != null)
            {
                if (_authMode != ServerAuthMode.UsernamePassword)
                {
                    ServerLog.Warning("OPC UA client session rejected: username/password is disabled (anonymous-only mode).");
                    throw ServiceResultException.Create(StatusCodes.BadUserAccessDenied,
                        "Username/password authentication is disabled on this server.");
                }

                args.Identity = VerifyPassword(userNameToken);
                ServerLog.Information("OPC UA username token accepted.");
                return;
            }

            // A missing token counts as anonymous, so it is only accepted in Anonymous mode.
            if (args.NewIdentity == null || args.NewIdentity is AnonymousIdentityToken)
            {
                if (_authMode != ServerAuthMode.Anonymous)
                {
                    ServerLog.Warning("OPC UA client session rejected: anonymous access is disabled; username/password required.");
                    throw ServiceResultException.Create(StatusCodes.BadUserAccessDenied,
                        "Anonymous access is disabled: username/password authentication is required.");
                }

                args.Identity = new UserIdentity();
                return;
            }

            ServerLog.Warning("OPC UA client session rejected: unsupported user token type.");
            // The rejected token object is formatted into the status message, not logged.
            throw ServiceResultException.Create(StatusCodes.BadIdentityTokenInvalid,
                "Unsupported user token type: {0}.", args.NewIdentity);
        }

        internal void ValidateClientApplicationCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2? certificate)
        {
            // With no trust service, every certificate passes this step, including a null one.
            if (_clientTrust == null)
            {
                return; // enforcement disabled
            }

            // A null certificate, for example from a null session, is handed to the trust service
            // as is.
            if (!_clientTrust.IsTrustedCertificate(certificate))
            {
                // Offered for approval on the client access card.
                _clientTrust.RecordRejectedCertificate(certificate!);
                ServerLog.Warning("OPC UA client session rejected: the application certificate is not currently trusted.");
                throw ServiceResultException.Create(StatusCodes.BadCertificateUntrusted,
                    "The OPC UA client application certificate is not trusted.");
            }
        }

        /// <summary>Human-readable client identifier for log context (never a sensors value).</summary>
        private static string? DescribeClient(ISession? session)
        {
            // Failure to read the session name must not abort authentication. Any exception yields
            // null, and the Client property is then left out.
            try
            {
                var name = session?.SessionDiagnostics?.SessionName;
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch
            {
                return null;
            }
        }

        private static string? DescribeSession(ISession? session)
        {
            // This is guarded like DescribeClient: if the id cannot be read, only the Session
            // property is left out.
            try
            {
                return session?.Id?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private IUserIdentity VerifyPassword(UserNameIdentityToken userNameToken)
        {
            var userName = userNameToken.UserName;
            // A missing decrypted password becomes empty, which the check below then rejects.
            var password = userNameToken.DecryptedPassword != null
                ? Encoding.UTF8.GetString(userNameToken.DecryptedPassword)
                : string.Empty;

            // An empty username or password is refused before any comparison. A credential
            // configured as null or empty therefore can never be matched, and username sessions
            // cannot succeed until both values are set.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                ServerLog.Warning("OPC UA client session rejected: a username and password are required.");
                throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "Username and password are required.");
            }

            // Both the username and the password must match the configured values. Each comparison
            // works on 32-byte SHA-256 digests, so how long the configured strings are does not
            // change the compare itself.
            if (FixedTimeEqualsHashed(userName, _opcUaUsername) && FixedTimeEqualsHashed(password, _opcUaPassword))
            {
                return new UserIdentity(userNameToken);
            }

            // Never log the attempted username or password - log only that validation failed.
            ServerLog.Warning("OPC UA client session rejected: invalid username or password.");
            throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "Username or password is invalid.");
        }

        private bool FixedTimeEqualsHashed(string left, string right)
        {
            // Hash both values to a common fixed length BEFORE the constant-time
            // compare: CryptographicOperations.FixedTimeEquals returns false
            // immediately when the two spans differ in length, so comparing the raw
            // strings would leak the expected credential's length as a timing
            // oracle. After hashing, both spans are always 32 bytes - a complete
            // constant-time compare regardless of input lengths (required for a
            // credential check).
            var leftHash = SHA256.HashData(Encoding.UTF8.GetBytes(left ?? string.Empty));
            var rightHash = SHA256.HashData(Encoding.UTF8.GetBytes(right ?? string.Empty));
            return CryptographicOperations.FixedTimeEquals(leftHash, rightHash);
        }
    }
}
