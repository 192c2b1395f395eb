using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Edge.Translator;
using Opc.Ua.Edge.Translator.Interfaces;
using Serilog;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting;

/// <summary>
/// The OPC UA server kept by the Connector, started once the system goes live.
/// It runs on the edge-runtime classes of this same codebase, in-process, and
/// shows every asset the driver service is using.
/// </summary>
public sealed class ConnectorHost
{
    //The organization stamped into the application certificate's subject.
    private const string CertificateOrganization = "Fentatia";

    private ConnectorRuntime? _runtime;
    private UAServer? _server;
    private bool _serverListening;

    /// <summary>The protocol drivers this host registers and loads.</summary>
    public ProtocolDriverRegistry Drivers { get; } = new();

    /// <summary>The running runtime this host publishes, or <c>null</c> before it starts.</summary>
    public ConnectorRuntime? Runtime => _runtime;

    /// <summary>
    /// True once the OPC UA server is actually accepting connections.
    /// </summary>
    public bool IsServerRunning => _server is not null && _serverListening;

    /// <summary>
    /// The running server's node manager.
    /// </summary>
    internal UANodeManager? NodeManager => _server?.NodeManager;

    /// <summary>
    /// Which selected assets this Connector serves.
    /// Set it before <see cref="StartServerAsync"/>.
    /// </summary>
    public IOpcUaServedSetSource? ServedSet { get; set; }

    /// <summary>Who is permitted to open a coupling to this station. Assign before listening.</summary>
    public InboundEquipmentTrustService? InboundTrust { get; set; }

    /// <summary>How this station presents itself on a secure connection. Assign before starting.</summary>
    public TlsEquipmentTrustService? TlsTrust { get; set; }

    private static ILogger HostLog => AppLog.For(LogSource.Server, "OPC UA host");

    //The destination of everything written while the in-process server is alive.
    private ConsoleTelemetry? _telemetry;
    public ConsoleTelemetry? Telemetry => _telemetry;

    //The network-visible name the host provided, if any.
    private string? _networkName;

    public string OpcUaUsername { get; private set; } = string.Empty;
    public string OpcUaPassword { get; private set; } = string.Empty;
    public ServerAuthMode AuthMode { get; private set; } = ServerAuthMode.Anonymous;

    //How this station decides whether a connecting OPC UA client may connect.
    private OpcUaClientTrustService? _clientTrust;

    /// <summary>How this station decides whether an OPC UA server it connects to is trusted.</summary>
    private OpcUaServerTrustService? _equipmentTrust;

    // The validator instance installed in the application configuration while
    // this host owns the server; shutdown detaches exactly this instance.
    private CertificateValidator? _certificateValidator;
    private CertificateValidator? _southboundValidator;
    private ApplicationConfiguration? _southboundConfiguration;
    private string? _publishedWorkingDirectory;
    private string? _publishedNetworkName;

    //The application instance, also published to Program.App for drivers that read it.
    public ApplicationInstance? App { get; private set; }

    /// <summary>
    /// Starts the runtime and the OPC UA server together.
    /// </summary>
    public async Task StartAsync(
        IEnumerable<IProtocolDriver> builtInDrivers,
        string workingDirectory,
        ServerAuthMode authMode = ServerAuthMode.Anonymous,
        string? username = null,
        string? password = null,
        string? appName = null,
        int port = 0,
        string? networkName = null,
        IPublicEquipmentPort? publicEquipment = null,
        OpcUaClientTrustService? clientTrust = null,
        OpcUaServerTrustService? equipmentTrust = null,
        CancellationToken cancellationToken = default)
    {
        // The runtime starts first because the server publishes it; if the runtime fails,
        // StartRuntimeAsync has already cleaned up and no server is attempted.
        await StartRuntimeAsync(
            builtInDrivers,
            workingDirectory,
            appName,
            networkName,
            equipmentTrust,
            cancellationToken).ConfigureAwait(false);
        try
        {
            await StartServerAsync(authMode, username, password, port, publicEquipment, clientTrust, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A server failure here tears down the runtime as well, so a failed StartAsync never
            // leaves a runtime running without its server.
            await CleanUpFailedStartAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Starts the device-side runtime only; see <see cref="StopAsync"/>.</summary>
    public async Task StartRuntimeAsync(
        IEnumerable<IProtocolDriver> builtInDrivers,
        string workingDirectory,
        string? appName = null,
        string? networkName = null,
        OpcUaServerTrustService? equipmentTrust = null,
        CancellationToken cancellationToken = default)
    {
        // Created before anything else so every later step, and the cleanup path, has a telemetry
        // sink; cleanup disposes it.
        _telemetry = new ConsoleTelemetry(null);
        try
        {
            await StartRuntimeCoreAsync(
                builtInDrivers,
                workingDirectory,
                appName,
                networkName,
                equipmentTrust,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await CleanUpFailedStartAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs StopAsync, which tolerates a half-started host because every step checks for null
    /// before acting.
    /// </summary>
    private async Task CleanUpFailedStartAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupException)
        {
            //The original start fault remains the actionable one.
            HostLog.Warning(cleanupException, "OPC UA host cleanup after a failed start did not complete.");
        }
        finally
        {
            // Disposed even when StopAsync throws early, before it reaches its own dispose.
            _telemetry?.Dispose();
        }
    }

    private async Task StartRuntimeCoreAsync(
        IEnumerable<IProtocolDriver> builtInDrivers,
        string workingDirectory,
        string? appName,
        string? networkName,
        OpcUaServerTrustService? equipmentTrust,
        CancellationToken cancellationToken)
    {
        LogStartupVersion();

        Directory.CreateDirectory(workingDirectory);
        //Relative paths in settings resolve against the working directory.
        Directory.SetCurrentDirectory(workingDirectory);

        // Set statically before the instance is created so configuration loading can prompt
        // through it.
        ApplicationInstance.MessageDlg = new ApplicationMessageDlg();

        App = new ApplicationInstance(_telemetry)
        {
            ApplicationType = ApplicationType.ClientAndServer,
            ConfigSectionName = "Ua.Edge.Translator",
        };
        // Everything below reads this configuration, so it must load before the name, URI,
        // endpoints or certificate are touched.
        await App.LoadApplicationConfigurationAsync(silent: false).ConfigureAwait(false);
        //Published for drivers that read the application state statically.
        Program.App = App;
        Program.Telemetry = _telemetry;
        Program.WorkingDirectory = workingDirectory;
        _publishedWorkingDirectory = workingDirectory;

        if (string.IsNullOrWhiteSpace(appName))
        {
            // An empty or whitespace name falls back to this default, because
            // CertificateSubjectFor rejects blank names.
            appName = "FentatiaLab OPC UA Server";
        }

        App.ApplicationConfiguration.ApplicationName = appName;

        //ApplicationUri is set separately from ApplicationName, before the
        //certificate is (re)issued, so the certificate matches it.
        App.ApplicationConfiguration.ApplicationUri = new Uri(
            Lab.Desktop.Domain.Components.Communication.Entities.ServerConfiguration.ToApplicationUri(appName)).AbsoluteUri;

        _networkName = networkName;
        InboundEquipmentIdentity.NetworkName = networkName;
        _publishedNetworkName = networkName;
        // Only the configured port is used here; StartServerAsync may later resolve a different
        // one, but the certificate names depend on the host name alone.
        var endpoints =
            ServerEndpoints.Resolve(new Uri(App.ApplicationConfiguration.ServerConfiguration.BaseAddresses.First()).Port, networkName);

        var certificateSubject = CertificateSubjectFor(appName);

        // The host name and "localhost" go on the certificate once each, compared
        // case-insensitively, so a host already named "localhost" yields a single entry.
        string[] certificateNames = new[] { endpoints.HostName, "localhost" }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        await OpcUaApplicationCertificateLifecycle.EnsureAsync(
            App,
            _telemetry,
            certificateSubject,
            certificateNames,
            cancellationToken).ConfigureAwait(false);

        _equipmentTrust = equipmentTrust;

        //The client configuration used toward devices.
        var equipmentConfiguration = await OpcUaSouthboundClientConfiguration.CreateAsync(
            App.ApplicationConfiguration,
            workingDirectory,
            _telemetry,
            equipmentTrust is null ? null : new Action<X509Certificate2, string>(equipmentTrust.RecordRefusedX509Certificate),
            cancellationToken).ConfigureAwait(false);

        // Published statically for drivers, and kept here so shutdown clears it only if it is
        // still this instance.
        Program.SouthboundClientConfiguration = equipmentConfiguration;
        _southboundConfiguration = equipmentConfiguration;
        _southboundValidator = equipmentConfiguration.CertificateValidator;
        if (equipmentTrust is not null && _southboundValidator is not null)
        {
            // Attached only when both exist; DetachEquipmentTrustRuntime later hands back this
            // same validator.
            equipmentTrust.AttachRuntime(equipmentConfiguration, _southboundValidator);
        }

        OutboundOpcUaTrust.Service = equipmentTrust;
        if (InboundTrust is not null)
        {
            // Left untouched when unset, so a value published by another host stays in place.
            InboundEquipmentTrust.Current = InboundTrust;
        }
        if (TlsTrust is not null)
        {
            OutboundTlsTrust.Current = TlsTrust;
        }
        //Registered after the configuration load.
        foreach (var driver in builtInDrivers ?? Array.Empty<IProtocolDriver>())
        {
            Drivers.Register(driver, DriverOrigin.BuiltIn);
            HostLog.Information(
                "Registered built-in protocol driver: {DriverScheme} ({DriverType})",
                driver.Scheme,
                driver.GetType().FullName);
        }

        string driverDirectory = Path.Combine(AppContext.BaseDirectory, "drivers");
        // Built-in drivers are registered first, then drivers from the "drivers" folder beside the
        // executable are loaded into the same registry.
        DriverLoadContext.LoadProtocolDrivers(Drivers, driverDirectory);
        HostLog.Information("Loaded {DriversCount} protocol driver(s).", Drivers.AllDrivers.Count());

        _runtime = new ConnectorRuntime(Drivers, _telemetry);
        // Published last, so the gateway sees the runtime only after the drivers are loaded.
        InProcessGateway.Publish(_runtime);
    }

    /// <summary>
    /// Brings the OPC UA server up on a runtime that is already running. Safe to
    /// call more than once: a server that is already running is left alone.
    /// </summary>
    /// <param name="port">
    /// The port to listen on. <c>0</c> keeps the application configuration's port;
    /// see <see cref="ServerEndpoints.Resolve"/>.
    /// </param>
    public async Task StartServerAsync(
        ServerAuthMode authMode = ServerAuthMode.Anonymous,
        string? username = null,
        string? password = null,
        int port = 0,
        IPublicEquipmentPort? publicEquipment = null,
        OpcUaClientTrustService? clientTrust = null,
        CancellationToken cancellationToken = default)
    {
        // The server is a view onto the runtime, so StartRuntimeAsync must have run first.
        if (_runtime is null)
        {
            throw new InvalidOperationException(
                "The Connector runtime is not running, so there is nothing for the OPC UA server to publish.");
        }

        // A second call leaves the running server and its settings untouched, including a
        // different port or auth mode.
        if (_server is not null)
        {
            return;
        }

        try
        {
            await StartServerCoreAsync(
                _runtime,
                authMode,
                username,
                password,
                port,
                publicEquipment,
                clientTrust,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // Only the server side is rolled back; the runtime keeps running so the server can
                // be started again.
                await StopServerCoreAsync().ConfigureAwait(false);
            }
            catch (Exception cleanupException)
            {
                HostLog.Warning(
                    cleanupException,
                    "OPC UA server cleanup after a failed start did not complete.");
            }
            throw;
        }
    }

    private async Task StartServerCoreAsync(
        ConnectorRuntime runtime,
        ServerAuthMode authMode,
        string? username,
        string? password,
        int port,
        IPublicEquipmentPort? publicEquipment,
        OpcUaClientTrustService? clientTrust,
        CancellationToken cancellationToken)
    {
        AuthMode = authMode;
        OpcUaUsername = username ?? string.Empty;
        OpcUaPassword = password ?? string.Empty;

        //Both the base address and the alternate are rewritten for the resolved endpoints.
        ServerEndpoints connectorEndpoints;
        try
        {
            var serverConfiguration = App!.ApplicationConfiguration.ServerConfiguration;
            // A positive port overrides the configured one; 0 or a negative value keeps the port
            // of the first configured base address.
            connectorEndpoints = ServerEndpoints.Resolve(
                port > 0 ? port : new Uri(serverConfiguration.BaseAddresses.First()).Port,
                _networkName);

            serverConfiguration.BaseAddresses.Clear();
            serverConfiguration.BaseAddresses.Add(connectorEndpoints.PrimaryBaseAddress);

            serverConfiguration.AlternateBaseAddresses.Clear();
            // The alternate is added only when it differs from the primary, so the server never
            // binds one address twice.
            if (!string.Equals(
                    connectorEndpoints.AlternateBaseAddress,
                    connectorEndpoints.PrimaryBaseAddress,
                    StringComparison.Ordinal))
            {
                serverConfiguration.AlternateBaseAddresses.Add(connectorEndpoints.AlternateBaseAddress);
            }
        }
        catch (Exception ex)
        {
            HostLog.Error(ex, "Failed to configure the OPC UA local/network endpoints.");
            throw;
        }

        if (connectorEndpoints.UnusableHostName is not null)
        {
            HostLog.Warning(
                "The OPC UA server cannot announce the name {HostName}, which a client cannot resolve, " +
                "so it answers on {Endpoint} and only clients on this computer reach it. Write a network " +
                "name of letters, digits and hyphens on the OPC UA server's Configuration in the Connector, " +
                "or rename the computer, to put it back on the network.",
                connectorEndpoints.UnusableHostName,
                connectorEndpoints.NetworkEndpoint);
        }

        //One validator for the server's whole life, installed in the application configuration.
        var validator = new CertificateValidator(_telemetry);
        // Installed before UpdateAsync so the validator loads its trust lists from this
        // configuration.
        App.ApplicationConfiguration.CertificateValidator = validator;
        validator.CertificateValidation += OPCUAClientCertificateValidationCallback;
        _certificateValidator = validator;
        // A null clientTrust keeps any earlier service; it is cleared on detach.
        if (clientTrust is not null)
        {
            _clientTrust = clientTrust;
        }
        await validator.UpdateAsync(App.ApplicationConfiguration).ConfigureAwait(false);

        clientTrust?.ConfigureValidation(App.ApplicationConfiguration, validator);

        //The inbound wrapper records refused client certificates around this validator.
        InboundOpcUaClientCertificateValidator? inboundValidator = null;
        // Without clientTrust, refused certificates are only logged by the callback, not recorded.
        if (clientTrust is not null)
        {
            inboundValidator = new InboundOpcUaClientCertificateValidator(
                validator,
                clientTrust.RecordRejectedCertificate,
                _telemetry);
            await inboundValidator.UpdateAsync(App.ApplicationConfiguration, cancellationToken)
                .ConfigureAwait(false);
        }

        _server = new UAServer(
            runtime,
            _telemetry!,
            AuthMode,
            OpcUaUsername,
            OpcUaPassword,
            publicEquipment ?? new PublicEquipmentDispatcher(),
            clientTrust,
            inboundValidator,
            ServedSet);

        await App.StartAsync(_server).ConfigureAwait(false);
        // Set only after StartAsync returns, so IsServerRunning stays false if listening fails.
        _serverListening = true;
    }

    /// <summary>Stops the OPC UA server while leaving the runtime running.</summary>
    public Task StopServerAsync() => StopServerCoreAsync();

    private async Task StopServerCoreAsync()
    {
        var server = _server;
        try
        {
            // The node manager stops publishing before the application stops, so no updates reach
            // a server that is shutting down.
            server?.NodeManager?.BeginShutdown();
            // The application is stopped only if it still hosts this server instance.
            if (server is not null && App?.Server == server)
            {
                await App.StopAsync().ConfigureAwait(false);
            }

            // Detach the node manager from the runtime once the application has stopped.
            if (server?.NodeManager is { } nodeManager)
            {
                _runtime?.DetachPublisher(nodeManager);
            }
        }
        finally
        {
            // Reset in finally so a failed stop still allows a fresh StartServerAsync.
            _server = null;
            _serverListening = false;
            ServerLogs.Clear();
            DetachClientTrustRuntime();
        }
    }

    public async Task StopAsync()
    {
        // Kept locally because _runtime is cleared only at the end, after disposal.
        var oldRuntime = _runtime;
        // Withdrawn first so nothing new reaches the runtime while it shuts down.
        InProcessGateway.Clear();
        _server?.NodeManager?.BeginShutdown();

        //Sever every device link before the application stops and before the drivers are disposed.
        try
        {
            oldRuntime?.Shutdown();
        }
        catch (Exception cleanupException)
        {
            AppLog.For(LogSource.Server).Error(
                cleanupException,
                "Error while disconnecting assets before OPC UA shutdown.");
            throw;
        }

        try
        {
            // Drivers are disposed only after the runtime has dropped its device links, so no open
            // link is left holding a disposed driver.
            await Drivers.DisposeDriversAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupException)
        {
            AppLog.For(LogSource.Server).Error(
                cleanupException,
                "Error while stopping protocol drivers.");
            throw;
        }
        try
        {
            await StopServerCoreAsync().ConfigureAwait(false);
            DetachEquipmentTrustRuntime();
            // Cleared after the server stops, since the server may still read these statics while
            // it is stopping.
            ClearDriverCompatibilitySurface();
        }
        catch (Exception cleanupException)
        {
            AppLog.For(LogSource.Server).Error(
                cleanupException,
                "Error while stopping the OPC UA application.");
            throw;
        }
        finally
        {
            _telemetry?.Dispose();
        }
        // Reached only when every step succeeded; a failure above rethrows and leaves _runtime
        // set.
        oldRuntime?.Dispose();
        _runtime = null;
        _networkName = null;
    }

    private void ClearDriverCompatibilitySurface()
    {
        //Only while these instances are still the ones published here.
        if (ReferenceEquals(Program.App, App))
        {
            Program.App = null;
        }
        if (ReferenceEquals(Program.Telemetry, _telemetry))
        {
            Program.Telemetry = null;
        }
        if (_southboundConfiguration is not null &&
            ReferenceEquals(Program.SouthboundClientConfiguration, _southboundConfiguration))
        {
            Program.SouthboundClientConfiguration = null;
        }

        if (_publishedWorkingDirectory is not null &&
            string.Equals(Program.WorkingDirectory, _publishedWorkingDirectory, StringComparison.Ordinal))
        {
            Program.WorkingDirectory = string.Empty;
        }

        if (_publishedNetworkName is not null &&
            string.Equals(InboundEquipmentIdentity.NetworkName, _publishedNetworkName, StringComparison.Ordinal))
        {
            InboundEquipmentIdentity.NetworkName = null;
        }

        _southboundConfiguration = null;
        _publishedWorkingDirectory = null;
        _publishedNetworkName = null;
    }

    private void DetachClientTrustRuntime()
    {
        var validator = _certificateValidator;
        if (validator is null)
        {
            return;
        }

        // Unsubscribes from the validator it was subscribed to, even if the configuration now
        // holds another.
        validator.CertificateValidation -= OPCUAClientCertificateValidationCallback;
        _clientTrust?.ClearValidation(validator);
        _certificateValidator = null;
        _clientTrust = null;
    }

    private void DetachEquipmentTrustRuntime()
    {
        OutboundOpcUaTrust.Service = null;
        OutboundOpcUaTrust.Clear();
        if (InboundTrust is not null && ReferenceEquals(InboundEquipmentTrust.Current, InboundTrust))
        {
            InboundEquipmentTrust.Current = null;
        }
        if (TlsTrust is not null && ReferenceEquals(OutboundTlsTrust.Current, TlsTrust))
        {
            OutboundTlsTrust.Current = null;
        }
        // Passes the same validator given to AttachRuntime at start.
        _equipmentTrust?.DetachRuntime(_southboundValidator);
        _southboundValidator = null;
        _equipmentTrust = null;
    }

    /// <summary>
    /// The software application-instance certificate Subject DN: the
    /// application name as common name plus the fixed organization.
    /// </summary>
    internal static string CertificateSubjectFor(string applicationName)
    {
        // Leading and trailing spaces are trimmed from the common name, so " Lab " and "Lab" give
        // the same subject.
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);
        //X500DistinguishedNameBuilder escapes names holding commas or quotes.
        var builder = new X500DistinguishedNameBuilder();
        builder.AddCommonName(applicationName.Trim());
        builder.AddOrganizationName(CertificateOrganization);
        return builder.Build().Name;
    }

    private static void LogStartupVersion()
    {
        var asm = typeof(ConnectorHost).Assembly;
        var infoVer = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = infoVer ?? asm.GetName().Version?.ToString() ?? "unknown";
        HostLog.Information(
            "UA Edge Translator starting. Version={Version}, Runtime={Runtime}, OS={OS}, Architecture={Arch}",
            version,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture);
    }

    internal static void OPCUAClientCertificateValidationCallback(CertificateValidator sender, CertificateValidationEventArgs e)
    {
        // Only untrusted certificates reach here; other errors keep the validator's own outcome.
        if (e.Error.StatusCode != StatusCodes.BadCertificateUntrusted)
        {
            return;
        }

        // Untrusted clients are always refused until an operator trusts them.
        e.Accept = false;
        HostLog.Warning(
            "Rejected untrusted OPC UA client certificate [{Subject}] (Issuer: [{Issuer}]); operator approval is required.",
            e.Certificate?.Subject,
            e.Certificate?.Issuer);
    }
}
