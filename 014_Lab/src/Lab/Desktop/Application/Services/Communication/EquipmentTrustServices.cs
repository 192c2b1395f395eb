using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Opc.Ua;
using Reporting;
using TrustState = Lab.Desktop.Application.Services.Communication.CertificateTrustRegister.TrustState;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>Which OPC UA servers (equipment) the station trusts when it connects to them as a client.</summary>
    public interface IOpcUaServerTrustService
    {
        event EventHandler? Changed;

        IReadOnlyList<OpcUaServerCertificateInfo> Servers { get; }

        bool IsPendingReviewFull { get; }

        int PendingCapacityDrops { get; }

        Task InitializeAsync(CancellationToken cancellationToken = default);

        OpcUaServerCertificateInfo? PendingForEndpoint(string? endpointUrl);

        Task<OpcUaServerCertificateInfo> ImportAndTrustAsync(byte[] certificate, string actor, CancellationToken cancellationToken = default);

        Task RevokeAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);

        Task<int> DiscardPendingAsync(string actor, CancellationToken cancellationToken = default);

        /// <summary>Trusts a pending server certificate.</summary>
        Task ApproveAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);

        /// <summary>Refuses a pending server certificate.</summary>
        Task BlockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);

        /// <summary>Returns a blocked server certificate to review.</summary>
        Task UnblockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);
    }

    /// <summary>Which equipment the station's own inbound servers (OCPP, LoRaWAN) accept by client certificate.</summary>
    public interface IInboundEquipmentTrustService
    {
        event EventHandler? Changed;

        IReadOnlyList<InboundEquipmentCertificateInfo> Certificates(InboundEquipmentServer server);

        bool IsPendingReviewFull(InboundEquipmentServer server);

        int PendingCapacityDrops(InboundEquipmentServer server);

        Task InitializeAsync(CancellationToken cancellationToken = default);

        Task<InboundEquipmentCertificateInfo> ImportAndTrustAsync(InboundEquipmentServer server, byte[] certificate, string actor, CancellationToken cancellationToken = default);

        Task RevokeAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default);

        Task<int> DiscardPendingAsync(InboundEquipmentServer server, string actor, CancellationToken cancellationToken = default);

        /// <summary>Trusts a pending client certificate of equipment.</summary>
        Task ApproveAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default);

        /// <summary>Refuses a pending client certificate of equipment.</summary>
        Task BlockAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default);

        /// <summary>Returns a blocked client certificate of equipment to review.</summary>
        Task UnblockAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default);
    }

    /// <summary>Which TLS certificates of equipment the station's drivers accept beyond the system's own trust.</summary>
    public interface ITlsEquipmentTrustService
    {
        event EventHandler? Changed;

        IReadOnlyList<TlsEquipmentCertificateInfo> Certificates(DriverKind driver);

        bool IsPendingReviewFull(DriverKind driver);

        int PendingCapacityDrops(DriverKind driver);

        Task InitializeAsync(CancellationToken cancellationToken = default);

        TlsEquipmentCertificateInfo? PendingForEndpoint(DriverKind driver, string? endpoint);

        Task<TlsEquipmentCertificateInfo> ImportAndTrustAsync(DriverKind driver, byte[] certificate, string actor, CancellationToken cancellationToken = default);

        Task RevokeApprovalAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default);

        Task<int> DiscardPendingAsync(DriverKind driver, string actor, CancellationToken cancellationToken = default);

        /// <summary>Trusts a pending certificate of equipment.</summary>
        Task ApproveAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default);

        /// <summary>Refuses a pending certificate of equipment.</summary>
        Task BlockAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default);

        /// <summary>Returns a blocked certificate of equipment to review.</summary>
        Task UnblockAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default);
    }
}

namespace Lab.Desktop.Application.Services.Communication
{
    /// <summary>
    /// The OPC UA servers the station trusts as a client: a server certificate the southbound
    /// validator refuses becomes a pending request; a trusted one is accepted by the validator.
    /// </summary>
    public sealed class OpcUaServerTrustService : IOpcUaServerTrustService
    {
        private const string Scope = "opcua-equipment";
        private readonly CertificateTrustRegister _register;
        private readonly Lock _gate = new();
        private CertificateValidator? _validator;

        public OpcUaServerTrustService(IAppPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths);
            _register = new CertificateTrustRegister(Path.Combine(paths.DataRoot, "trust", "opcua-equipment.json"));
            _register.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? Changed;

        public IReadOnlyList<OpcUaServerCertificateInfo> Servers => _register.Entries(Scope).Select(Info).ToArray();

        public bool IsPendingReviewFull => _register.IsPendingFull(Scope);

        public int PendingCapacityDrops => _register.PendingDrops(Scope);

        public Task InitializeAsync(CancellationToken cancellationToken = default) => _register.LoadAsync(cancellationToken);

        public OpcUaServerCertificateInfo? PendingForEndpoint(string? endpointUrl) =>
            _register.PendingForEndpoint(Scope, endpointUrl) is { } entry ? Info(entry) : null;

        public async Task<OpcUaServerCertificateInfo> ImportAndTrustAsync(byte[] certificate, string actor, CancellationToken cancellationToken = default) =>
            Info(await _register.ImportAndTrustAsync(Scope, certificate, actor, cancellationToken).ConfigureAwait(false));

        public Task RevokeAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope, fingerprint, TrustState.Blocked, actor, cancellationToken);

        public Task<int> DiscardPendingAsync(string actor, CancellationToken cancellationToken = default) =>
            _register.DiscardPendingAsync(Scope, cancellationToken);

        public Task ApproveAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope, fingerprint, TrustState.Trusted, actor, cancellationToken);

        public Task BlockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope, fingerprint, TrustState.Blocked, actor, cancellationToken);

        public Task UnblockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope, fingerprint, TrustState.Pending, actor, cancellationToken);

        /// <summary>The operator's decision on a server certificate; pending when none was taken.</summary>
        public OpcUaServerTrustState StateOf(X509Certificate2 certificate) =>
            _register.StateOf(Scope, CertificateTrustRegister.Fingerprint(certificate)) switch
            {
                TrustState.Trusted => OpcUaServerTrustState.Trusted,
                TrustState.Blocked => OpcUaServerTrustState.Blocked,
                _ => OpcUaServerTrustState.Pending,
            };

        /// <summary>Records a server certificate the southbound validator refused, for the operator to decide on.</summary>
        public void RecordRefusedX509Certificate(X509Certificate2 certificate, string endpointUrl)
        {
            if (certificate is null)
                return;
            _register.Observe(Scope, certificate, endpointUrl);
        }

        /// <summary>Lets the running southbound validator accept the servers the operator trusts.</summary>
        public void AttachRuntime(ApplicationConfiguration configuration, CertificateValidator validator)
        {
            ArgumentNullException.ThrowIfNull(validator);
            lock (_gate)
            {
                if (_validator is not null)
                    _validator.CertificateValidation -= OnValidation;
                _validator = validator;
                validator.CertificateValidation += OnValidation;
            }
        }

        /// <summary>Stops judging for the validator handed over at <see cref="AttachRuntime"/>.</summary>
        public void DetachRuntime(CertificateValidator? validator)
        {
            lock (_gate)
            {
                if (validator is null || !ReferenceEquals(validator, _validator))
                    return;
                validator.CertificateValidation -= OnValidation;
                _validator = null;
            }
        }

        private void OnValidation(CertificateValidator sender, CertificateValidationEventArgs args)
        {
            if (args.Certificate is null)
                return;
            var state = _register.StateOf(Scope, CertificateTrustRegister.Fingerprint(args.Certificate));
            // Only the operator's approval accepts; a blocked or unknown certificate stays refused.
            if (state == TrustState.Trusted)
                args.Accept = true;
        }

        private static OpcUaServerCertificateInfo Info(CertificateTrustRegister.Entry entry) => new(
            entry.Fingerprint, entry.DisplayName, entry.Subject, entry.Issuer, entry.ApplicationUri, entry.DomainNames,
            entry.Endpoint, entry.NotBeforeUtc, entry.NotAfterUtc, entry.FirstSeenUtc, entry.LastSeenUtc, entry.AttemptCount,
            entry.State switch { TrustState.Trusted => OpcUaServerTrustState.Trusted, TrustState.Blocked => OpcUaServerTrustState.Blocked, _ => OpcUaServerTrustState.Pending },
            entry.DecisionUtc, entry.DecisionBy ?? string.Empty);
    }

    /// <summary>The client certificates of equipment the station's inbound servers accept.</summary>
    public sealed class InboundEquipmentTrustService : IInboundEquipmentTrustService
    {
        private readonly CertificateTrustRegister _register;

        public InboundEquipmentTrustService(IAppPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths);
            _register = new CertificateTrustRegister(Path.Combine(paths.DataRoot, "trust", "inbound-equipment.json"));
            _register.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? Changed;

        public IReadOnlyList<InboundEquipmentCertificateInfo> Certificates(InboundEquipmentServer server) =>
            _register.Entries(Scope(server)).Select(entry => Info(server, entry)).ToArray();

        public bool IsPendingReviewFull(InboundEquipmentServer server) => _register.IsPendingFull(Scope(server));

        public int PendingCapacityDrops(InboundEquipmentServer server) => _register.PendingDrops(Scope(server));

        public Task InitializeAsync(CancellationToken cancellationToken = default) => _register.LoadAsync(cancellationToken);

        public async Task<InboundEquipmentCertificateInfo> ImportAndTrustAsync(InboundEquipmentServer server, byte[] certificate, string actor, CancellationToken cancellationToken = default) =>
            Info(server, await _register.ImportAndTrustAsync(Scope(server), certificate, actor, cancellationToken).ConfigureAwait(false));

        public Task RevokeAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(server), fingerprint, TrustState.Blocked, actor, cancellationToken);

        public Task<int> DiscardPendingAsync(InboundEquipmentServer server, string actor, CancellationToken cancellationToken = default) =>
            _register.DiscardPendingAsync(Scope(server), cancellationToken);

        public Task ApproveAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(server), fingerprint, TrustState.Trusted, actor, cancellationToken);

        public Task BlockAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(server), fingerprint, TrustState.Blocked, actor, cancellationToken);

        public Task UnblockAsync(InboundEquipmentServer server, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(server), fingerprint, TrustState.Pending, actor, cancellationToken);

        /// <summary>
        /// Whether the inbound server accepts the client certificate a piece of equipment presented:
        /// only a trusted one is accepted; an unknown one waits as a pending request.
        /// </summary>
        public bool Admit(InboundEquipmentServer server, X509Certificate2? certificate, string? remote)
        {
            if (certificate is null)
                return false;
            return _register.Observe(Scope(server), certificate, remote) == TrustState.Trusted;
        }

        private static string Scope(InboundEquipmentServer server) => "inbound-" + server;

        private static InboundEquipmentCertificateInfo Info(InboundEquipmentServer server, CertificateTrustRegister.Entry entry) => new(
            server, entry.Fingerprint, entry.DisplayName, entry.Subject, entry.Issuer, entry.DomainNames,
            entry.NotBeforeUtc, entry.NotAfterUtc, entry.FirstSeenUtc, entry.LastSeenUtc, entry.AttemptCount,
            entry.State switch { TrustState.Trusted => InboundEquipmentTrustState.Trusted, TrustState.Blocked => InboundEquipmentTrustState.Blocked, _ => InboundEquipmentTrustState.Pending },
            entry.DecisionUtc, entry.DecisionBy);
    }

    /// <summary>How the TLS trust judged a certificate equipment presented.</summary>
    public enum TlsCertificateVerdict
    {
        AcceptedByWindowsTrust,
        AcceptedByApproval,
        AwaitingApproval,
        Blocked,
        Refused
    }

    /// <summary>
    /// The TLS certificates of equipment the drivers accept beyond the system's trust: a certificate
    /// the system refuses waits for the operator's approval; connections made on an approval are
    /// closed when the approval is withdrawn.
    /// </summary>
    public sealed class TlsEquipmentTrustService : ITlsEquipmentTrustService
    {
        private readonly CertificateTrustRegister _register;
        private readonly Lock _gate = new();
        private readonly List<(DriverKind Driver, string Fingerprint, Action Close)> _pins = [];

        public TlsEquipmentTrustService(IAppPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths);
            _register = new CertificateTrustRegister(Path.Combine(paths.DataRoot, "trust", "tls-equipment.json"));
            _register.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? Changed;

        public IReadOnlyList<TlsEquipmentCertificateInfo> Certificates(DriverKind driver) =>
            _register.Entries(Scope(driver)).Select(entry => Info(driver, entry)).ToArray();

        public bool IsPendingReviewFull(DriverKind driver) => _register.IsPendingFull(Scope(driver));

        public int PendingCapacityDrops(DriverKind driver) => _register.PendingDrops(Scope(driver));

        public Task InitializeAsync(CancellationToken cancellationToken = default) => _register.LoadAsync(cancellationToken);

        public TlsEquipmentCertificateInfo? PendingForEndpoint(DriverKind driver, string? endpoint) =>
            _register.PendingForEndpoint(Scope(driver), endpoint) is { } entry ? Info(driver, entry) : null;

        public async Task<TlsEquipmentCertificateInfo> ImportAndTrustAsync(DriverKind driver, byte[] certificate, string actor, CancellationToken cancellationToken = default) =>
            Info(driver, await _register.ImportAndTrustAsync(Scope(driver), certificate, actor, cancellationToken).ConfigureAwait(false));

        public async Task RevokeApprovalAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default)
        {
            await _register.DecideAsync(Scope(driver), fingerprint, TrustState.Blocked, actor, cancellationToken).ConfigureAwait(false);

            // Connections made on the withdrawn approval are closed.
            Action[] closing;
            lock (_gate)
            {
                closing = _pins.Where(pin => pin.Driver == driver && string.Equals(pin.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
                    .Select(pin => pin.Close).ToArray();
            }

            foreach (var close in closing)
            {
                try
                {
                    close();
                }
                catch (Exception exception)
                {
                    AppLog.For(LogSource.Connector, "TLS equipment trust").Warning(exception, "A connection whose approval was withdrawn could not be closed.");
                }
            }
        }

        public Task<int> DiscardPendingAsync(DriverKind driver, string actor, CancellationToken cancellationToken = default) =>
            _register.DiscardPendingAsync(Scope(driver), cancellationToken);

        public Task ApproveAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(driver), fingerprint, TrustState.Trusted, actor, cancellationToken);

        public Task BlockAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(driver), fingerprint, TrustState.Blocked, actor, cancellationToken);

        public Task UnblockAsync(DriverKind driver, string fingerprint, string actor, CancellationToken cancellationToken = default) =>
            _register.DecideAsync(Scope(driver), fingerprint, TrustState.Pending, actor, cancellationToken);

        /// <summary>Judges a certificate a driver's TLS handshake met.</summary>
        public TlsCertificateVerdict Admit(DriverKind driver, string? endpoint, X509Certificate2 certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            var state = _register.StateOf(Scope(driver), CertificateTrustRegister.Fingerprint(certificate));
            if (state == TrustState.Blocked)
                return TlsCertificateVerdict.Blocked;
            if (CertificateChecks.IsChainValid(chain, errors))
                return TlsCertificateVerdict.AcceptedByWindowsTrust;
            // Only a certificate that fails nothing but the chain's trust can be approved; a wrong
            // name, a missing certificate or a hard chain fault (expired, revoked) stays refused,
            // approved or not.
            if (!CertificateChecks.IsChainAcceptable(chain, errors))
                return TlsCertificateVerdict.Refused;
            if (state == TrustState.Trusted)
                return TlsCertificateVerdict.AcceptedByApproval;
            return _register.Observe(Scope(driver), certificate, endpoint) is null
                ? TlsCertificateVerdict.Refused
                : TlsCertificateVerdict.AwaitingApproval;
        }

        /// <summary>Pins a connection made on an approval, so withdrawing the approval closes it; dispose when the connection ends.</summary>
        public IDisposable TrackConnection(DriverKind driver, string fingerprint, Action close)
        {
            ArgumentNullException.ThrowIfNull(close);
            var pin = (driver, fingerprint, close);
            lock (_gate)
                _pins.Add(pin);
            return new Pin(this, pin);
        }

        private static string Scope(DriverKind driver) => "tls-" + driver;

        private static TlsEquipmentCertificateInfo Info(DriverKind driver, CertificateTrustRegister.Entry entry) => new(
            driver, entry.Fingerprint, entry.DisplayName, entry.Subject, entry.Issuer, entry.DomainNames, entry.Endpoint,
            entry.NotBeforeUtc, entry.NotAfterUtc, entry.FirstSeenUtc, entry.LastSeenUtc, entry.AttemptCount,
            entry.State switch { TrustState.Trusted => TlsEquipmentTrustState.Trusted, TrustState.Blocked => TlsEquipmentTrustState.Blocked, _ => TlsEquipmentTrustState.Pending },
            entry.DecisionUtc, entry.DecisionBy);

        private sealed class Pin(TlsEquipmentTrustService owner, (DriverKind, string, Action) pin) : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;
                lock (owner._gate)
                    owner._pins.Remove(pin);
            }
        }
    }

    /// <summary>The TLS trust the drivers' handshakes consult; set while the connector runs.</summary>
    public static class OutboundTlsTrust
    {
        public static TlsEquipmentTrustService? Current { get; internal set; }
    }
}

namespace Lab.Desktop.Application.EdgeRuntime.Hosting
{
    using Lab.Desktop.Application.Services.Communication;

    /// <summary>The OPC UA equipment trust the southbound connections consult; set while the connector runs.</summary>
    public static class OutboundOpcUaTrust
    {
        public static OpcUaServerTrustService? Service { get; internal set; }

        /// <summary>
        /// Refuses a southbound connection to a server whose certificate the operator has not trusted:
        /// the certificate is recorded as a pending request and a BadCertificateUntrusted fault is thrown.
        /// A server without a certificate offers no secured channel, which is refused when a login would be sent.
        /// While no connector runs there is no trust to consult and nothing is refused.
        /// </summary>
        public static void EnsureApproved(string endpointUrl, byte[]? serverCertificate, bool accountRequired)
        {
            var service = Service;
            if (service is null)
                return;
            if (serverCertificate is not { Length: > 0 })
            {
                if (accountRequired)
                    throw new ServiceResultException(StatusCodes.BadSecurityChecksFailed,
                        "The OPC UA server offers no certificate, so no login is sent to it.");
                return;
            }

            using var certificate = X509CertificateLoader.LoadCertificate(serverCertificate);
            if (service.StateOf(certificate) == OpcUaServerTrustState.Trusted)
                return;
            service.RecordRefusedX509Certificate(certificate, endpointUrl);
            throw new ServiceResultException(StatusCodes.BadCertificateUntrusted,
                "The OPC UA server's certificate is not trusted; approve it under the Connector's equipment access.");
        }

        /// <summary>Withdraws the trust when the connector stops, so no connection is judged by a stopped runtime's service.</summary>
        public static void Clear() => Service = null;
    }
}
