using Lab.Desktop.Application.EdgeRuntime;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.EdgeRuntime.Hosting;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.Workers;

/// <summary>
/// Runs the Connector stack in-process: the device runtime (asset sessions over the protocol drivers), the
/// OPC UA server that serves the model, and the public equipment channel. Every read, write, command and
/// database call goes through the live runtime published by <see cref="InProcessGateway.Current"/>; when no
/// runtime is live the calls answer with a refusal instead of opening another connection to the equipment.
/// </summary>
public sealed class ConnectorWorker(IAppPaths paths, IEnumerable<IProtocolDriver> builtInDrivers, IPublicEquipmentPort publicEquipment) : IAsyncDisposable
{
    private readonly IAppPaths _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    /// <summary>
    /// The drivers are copied to an array once, so later lookups see a fixed set. A null sequence
    /// becomes an empty set.
    /// </summary>
    private readonly IReadOnlyList<IProtocolDriver> _builtInDrivers = builtInDrivers?.ToArray() ?? Array.Empty<IProtocolDriver>();

    /// <summary>
    /// Forwards into <see cref="ConnectorWorker(IAppPaths, IEnumerable{IProtocolDriver}, IPublicEquipmentPort)"/>
    /// with the default port, a <see cref="PublicEquipmentDispatcher"/>.
    /// </summary>
    public ConnectorWorker(IAppPaths paths, IEnumerable<IProtocolDriver> builtInDrivers) : this(paths, builtInDrivers, new PublicEquipmentDispatcher()) { }
    /// <summary>
    /// Field initializers run in declaration order before any constructor body. The chained
    /// constructor's body can therefore rely on _paths, _builtInDrivers, _publicEquipment and _host
    /// already being set.
    /// </summary>
    private readonly IPublicEquipmentPort _publicEquipment = publicEquipment ?? throw new ArgumentNullException(nameof(publicEquipment));
    private readonly ConnectorHost _host = new();
    private OpcUaClientTrustService? _clientTrust;
    private OpcUaServerTrustService? _equipmentTrust;

    private bool _started;

    /// <summary>
    /// This is the only constructor that sets _clientTrust, _equipmentTrust and the host's trust
    /// and served-set members. Through the other two constructors those fields stay null, and the
    /// null-forgiving uses in StartRuntimeAsync and StartServerAsync hand that null on to the host.
    /// </summary>
    public ConnectorWorker(IAppPaths paths, IEnumerable<IProtocolDriver> builtInDrivers, IPublicEquipmentPort publicEquipment, OpcUaClientTrustService clientTrust, OpcUaServerTrustService equipmentTrust, OpcUaServedSetBridge servedSet, InboundEquipmentTrustService inboundEquipmentTrust, TlsEquipmentTrustService tlsEquipmentTrust) : this(paths, builtInDrivers, publicEquipment)
    {
        _host.TlsTrust = tlsEquipmentTrust ?? throw new ArgumentNullException(nameof(tlsEquipmentTrust));
        _clientTrust = clientTrust ?? throw new ArgumentNullException(nameof(clientTrust));
        _equipmentTrust = equipmentTrust ?? throw new ArgumentNullException(nameof(equipmentTrust));
        _host.ServedSet = servedSet ?? throw new ArgumentNullException(nameof(servedSet));
        _host.InboundTrust = inboundEquipmentTrust ?? throw new ArgumentNullException(nameof(inboundEquipmentTrust));
    }

    public bool IsRunning => _started;
    /// <summary>
    /// IsRunning reflects only this worker's flag. IsAvailable also requires a gateway to be
    /// published, so it can be false while IsRunning is true.
    /// </summary>
    public bool IsAvailable => _started && InProcessGateway.Current is not null;

    /// <summary>Whether this process is serving — the runtime is started and the host reports its server running.</summary>
    public bool IsServerRunning => _started && _host.IsServerRunning;

    /// <summary>
    /// All of the server's working files live under DataRoot in the "ua" folder.
    /// </summary>
    public string WorkingDirectory => Path.Combine(_paths.DataRoot, "ua");

    /// <summary>
    /// The parameterless start is anonymous with no app or network name, and port 0 is passed to
    /// the host unchanged.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default) =>
        await StartAsync(ServerAuthMode.Anonymous, null, null, null, 0, null, cancellationToken).ConfigureAwait(false);

    public async Task StartAsync(ServerAuthMode authMode, string? username, string? password,
                                 string? appName, int port, string? networkName, CancellationToken cancellationToken = default)
    {
        // The runtime must be up before the server starts, because StartServerAsync throws when
        // _started is false.
        await StartRuntimeAsync(appName, networkName, cancellationToken).ConfigureAwait(false);
        await StartServerAsync(authMode, username, password, port, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the device runtime only — no OPC UA server and no public equipment input. The server plane is
    /// opened afterwards by <see cref="StartServerAsync"/>; <see cref="StartAsync(ServerAuthMode, string?, string?, string?, int, string?, CancellationToken)"/>
    /// runs both in that order.
    /// </summary>
    public async Task StartRuntimeAsync(string? appName, string? networkName, CancellationToken cancellationToken = default)
    {
        // Repeated calls do nothing once started. _started is set only after the host's runtime
        // start completes, so if that start throws the flag stays false and the next call tries
        // again.
        if (_started) return;

        // CreateDirectory does nothing when the folder already exists, and it must run before any
        // file is copied into it.
        Directory.CreateDirectory(WorkingDirectory);
        DeployStaticServerFiles();
        // The whole device runtime comes up in-process through the host.
        await _host.StartRuntimeAsync(_builtInDrivers, WorkingDirectory, appName, networkName, _equipmentTrust!, cancellationToken).ConfigureAwait(false);

        _started = true;
    }

    /// <summary>
    /// Starts the OPC UA server plane over the device runtime a <see cref="StartRuntimeAsync"/> began.
    /// <paramref name="authMode"/>, <paramref name="username"/>, and <paramref name="password"/> apply to the
    /// server; <paramref name="port"/> is handed to the host unchanged. Requires <see cref="StartRuntimeAsync"/>.
    /// </summary>
    public async Task StartServerAsync(ServerAuthMode authMode, string? username, string? password, int port, CancellationToken cancellationToken = default)
    {
        // The server plane sits on the device runtime, so it cannot be opened before
        // StartRuntimeAsync has succeeded.
        if (!_started) throw new InvalidOperationException("The Connector runtime is not running.");

        await _host.StartServerAsync(authMode, username, password, port, _publicEquipment, _clientTrust!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Takes the server plane down.</summary>
    public Task StopServerAsync() => _host.StopServerAsync();

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_started) return;

        // _started is cleared only after the host has stopped. If the host's stop throws, the
        // worker still reports running and a later StopAsync tries again.
        await _host.StopAsync().ConfigureAwait(false);
        _started = false;
    }

    /// <summary>
    /// One tag's reading exactly as the Connector holds it: the raw value, its quality, and the source and
    /// server timestamps. Reads through the Connector's own gateway, never another connection to the equipment.
    /// Returns <c>false</c> when the Connector is not running or the tag cannot be read.
    /// </summary>
    public bool TryReadReading(string tagKey, out object? raw, out bool good, out DateTimeOffset? source, out DateTimeOffset? server)
    {
        // Every out parameter must be assigned before any return, so each early false exit leaves
        // raw null, good false and both stamps null.
        raw = null;
        good = false;
        source = server = null;

        // The gateway is resolved once into runtime, so a shutdown that clears Current after this
        // check cannot affect the call below. An empty key is refused without touching the
        // runtime.
        if (InProcessGateway.Current is not { } runtime || string.IsNullOrEmpty(tagKey)) return false;
        // Only a reading the runtime actually returned is copied out. A failed read leaves the
        // defaults set above.
        if (!runtime.TryReadTagReading(tagKey, out var value, out var isGood, out var sourceUtc, out var serverUtc)) return false;

        raw = value;
        good = isGood;
        source = Stamp(sourceUtc);
        server = Stamp(serverUtc);
        return true;
    }

    /// <summary>
    /// A default DateTime is read as "no timestamp" and becomes null. Otherwise the kind is forced
    /// to Utc so the offset is zero: an Unspecified 12:00 becomes 12:00+00:00 instead of taking the
    /// machine's local offset.
    /// </summary>
    private static DateTimeOffset? Stamp(DateTime utc) =>
        utc == default ? null : new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));

    /// <summary>
    /// The running Connector's connection state for this asset. <c>null</c> when the runtime is not live.
    /// </summary>
    public bool? AssetConnectionState(string assetName)
        => InProcessGateway.Current?.AssetConnectionState(assetName);

    /// <summary>
    /// The running Connector's connection state for this equipment. <c>null</c> when the runtime is not live.
    /// </summary>
    public bool? EquipmentConnectionState(string assetName)
        => InProcessGateway.Current?.EquipmentConnectionState(assetName);

    /// <summary>
    /// Whether a started gateway has completed its opening poll but not yet committed a
    /// value for this signal. This is not "quiet and stale"; it keeps startup out of the
    /// watchdog's dark/sentinel contract until the first coerceable raw value arrives.
    /// </summary>
    public bool IsAwaitingFirstDelivery(string tagKey)
        => InProcessGateway.Current?.IsAwaitingFirstDelivery(tagKey) ?? false;

    /// <summary>
    /// Reflects the value a Tag presents onto its gateway. A silent, non-substituted Tag publishes its last
    /// usable value; any other non-substituted Tag is withdrawn; a substituted Tag is published together with
    /// its status and, for a public substitution, its source timestamp.
    /// </summary>
    public bool ReflectPresentedValue(Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // A Tag with no gateway key has nothing bound, so there is nothing to reflect.
        if (string.IsNullOrEmpty(tag.GatewayKey)) return false;

        if (InProcessGateway.Current is not { } runtime) return false;

        var presented = tag.Snapshot();
        // Order matters here. A silent Tag republishes its last usable value only when it is not
        // substituted, and that test has to come before the general non-substituted withdrawal
        // below, which would otherwise catch it.
        if (!presented.IsSubstituted && presented.WentSilent)
            return runtime.PublishLastUsableTag(tag.GatewayKey, TagPublishStatus.For(presented));

        // A non-substituted, non-silent presentation is withdrawn rather than reflected.
        if (!presented.IsSubstituted)
        {
            runtime.WithdrawPresentedTag(tag.GatewayKey);
            return false;
        }

        // Only substituted presentations reach this point. The status always accompanies the
        // value, and the source timestamp is passed only for a public substitution.
        return runtime.PublishPresentedTag(tag.GatewayKey, PublicRawOf(tag, presented),
            TagPublishStatus.For(presented), MeasuredAtOf(presented));
    }

    /// <summary>
    /// The source timestamp of a publicly substituted sample; <c>null</c> for any other presentation, so the
    /// backend stamps the delivery itself.
    /// </summary>
    private static DateTimeOffset? MeasuredAtOf(TagSnapshot presented) =>
        presented.Substitution == ValueSubstitution.PublicSubstituted ? presented.SourceTimestamp : null;

    /// <summary>
    /// The raw value to publish: the snapshot's own raw value for a public substitution, otherwise the presented
    /// value converted back to raw and coerced for writing.
    /// </summary>
    private static object? PublicRawOf(Tag tag, TagSnapshot presented)
    {
        // A public substitution already carries a raw value, so it is published as is. Any other
        // substitution holds a converted value that has to be reversed to raw and then coerced.
        if (presented.Substitution == ValueSubstitution.PublicSubstituted)
            return presented.ValueRaw;

        // The gateway surface wants the raw shape; what the form presents is a converted form of it.
        return tag.CoerceForWrite(tag.ReverseToRaw(presented.Value));
    }

    /// <summary>
    /// Writes a value to a tag through the running Connector's gateway. Returns <c>false</c> when the runtime is
    /// not live or the tag key is empty.
    /// </summary>
    public bool TryWriteValue(string tagKey, object value)
    {
        // The live-runtime check comes first, so with no runtime the result is false whatever the
        // key.
        if (InProcessGateway.Current is not { } runtime) return false;
        if (string.IsNullOrEmpty(tagKey)) return false;

        return runtime.WriteTag(tagKey, value);
    }

    /// <summary>
    /// Performs one raw equipment write through the running Connector's gateway. Returns <c>false</c> when the
    /// runtime is not live or the tag key is empty.
    /// </summary>
    public bool TryWriteDeviceValue(string tagKey, object value)
    {
        if (InProcessGateway.Current is not { } runtime) return false;
        if (string.IsNullOrEmpty(tagKey)) return false;

        return runtime.WriteTagToDevice(tagKey, value);
    }

    /// <summary>
    /// Delivers one equipment write request through the running Connector and returns its outcome. When the
    /// Connector is not live, the result says so and nothing is sent.
    /// </summary>
    public Task<EquipmentWriteResult> DeliverValueAsync(EquipmentWriteRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Resolve the live gateway once, so a concurrent shutdown cannot change it between check and call.
        if (InProcessGateway.Current is { } runtime)
            return runtime.DeliverTagWriteAsync(request);

        return Task.FromResult(new EquipmentWriteResult(EquipmentWriteStatus.HostUnavailable,
            "The Connector runtime is not live, so nothing was sent to the equipment."));
    }

    // ----- runtime services -------------------------------------------------

    /// <summary>
    /// The protocol driver bound to <paramref name="scheme"/>, resolved first from the running host's driver set
    /// and then from the built-in drivers, together with which of the two resolved it. <c>null</c> when neither has one.
    /// </summary>
    public (IProtocolDriver Driver, DriverOrigin Origin)? FindProtocolDriver(string scheme)
    {
        // The running host's driver set wins over the built-ins, and its origin comes from the
        // host. The built-in fallback matches the scheme ignoring case and is reported as BuiltIn.
        if (_host.Drivers.TryGetByScheme(scheme, out var driver, out var origin))
            return (driver, origin);

        var builtIn = _builtInDrivers.FirstOrDefault(d => string.Equals(d.Scheme, scheme, StringComparison.OrdinalIgnoreCase));
        return builtIn is not null ? (builtIn, DriverOrigin.BuiltIn) : null;
    }

    /// <summary>
    /// This is false when no driver serves the scheme, when the driver does not implement the
    /// interval updater, or when the updater refuses the change.
    /// </summary>
    public bool TryUpdateSharedTransportMinimumTransactionInterval(string scheme,
        Guid sharedTransportId, int minimumTransactionIntervalMs)
        => FindProtocolDriver(scheme) is { Driver: ISharedTransportTransactionIntervalUpdater updater }
            && updater.TryUpdateMinimumTransactionInterval(sharedTransportId, minimumTransactionIntervalMs);

    /// <summary>
    /// Adopts a W3C WoT Thing Description into the live engine through the engine's own import
    /// (<see cref="ConnectorRuntime.ImportThingDescriptionAsync"/>). Throws when the runtime is not live.
    /// </summary>
    public async Task ImportThingDescriptionAsync(string assetName, string jsonLd, AssetCredentials? credentials = null)
    {
        // Unlike the other runtime calls, import and lease acquisition throw when nothing is live
        // rather than returning a refusal.
        var runtime = InProcessGateway.Current
            ?? throw new InvalidOperationException("The Connector runtime is not live yet.");
        await runtime.ImportThingDescriptionAsync(assetName, jsonLd, credentials).ConfigureAwait(false);
    }

    /// <summary>
    /// Acquires an asset configuration lease on the live engine for the given Thing Description; disposing the
    /// returned object releases it. Throws when the runtime is not live.
    /// </summary>
    public IDisposable AcquireAssetConfigurationLease(string jsonLd)
    {
        var runtime = InProcessGateway.Current
            ?? throw new InvalidOperationException("The Connector runtime is not live yet.");
        return runtime.AcquireAssetConfigurationLease(jsonLd);
    }

    /// <summary>Re-attempts one device's own session on demand, without stopping the engine.</summary>
    public Task<DeviceReconnectResult> ReconnectAssetAsync(string assetName, CancellationToken cancellationToken = default)
    {
        // Resolve the live engine ONCE so a concurrent shutdown cannot turn the
        // guard into a null-reference between it and the call.
        if (InProcessGateway.Current is { } runtime)
            return runtime.ReconnectAssetAsync(assetName, cancellationToken);
        return Task.FromResult(DeviceReconnectResult.Failed("The Connector runtime is not live, so there is no session to reopen."));
    }

    /// <summary>Invokes one declared device command through the device session, synchronously.</summary>
    public DeviceCommandResult InvokeAssetCommand(string assetName, string commandName, IReadOnlyList<object?>? inputs)
    {
        // Resolve the live engine ONCE.
        if (InProcessGateway.Current is not { } runtime)
            return DeviceCommandResult.Failed("The Connector runtime is not live, so nothing can be issued to the equipment.");
        // The out values are consumed only through TryInvokeCommand, which uses outputs on success
        // and refusal on failure.
        return TryInvokeCommand(runtime.TryInvokeAssetCommand(assetName, commandName, inputs, out var outputs, out var refusal), outputs, refusal);
    }

    /// <summary>
    /// Issues one device command asynchronously on the live engine. When the engine is not live, the task
    /// completes with a failed result.
    /// </summary>
    public Task<DeviceCommandResult> IssueAssetCommandAsync(string assetName, string commandName, IReadOnlyList<object?>? inputs)
    {
        if (InProcessGateway.Current is not { } runtime)
            return Task.FromResult(DeviceCommandResult.Failed("The Connector runtime is not live, so nothing can be issued to the equipment."));
        return runtime.IssueAssetCommandAsync(assetName, commandName, inputs);
    }

    /// <summary>
    /// A failed command with no refusal text still gets a message, so a Failed result always
    /// carries one.
    /// </summary>
    private static DeviceCommandResult TryInvokeCommand(bool carried, string? outputs, string? refusal)
    {
        if (carried) return DeviceCommandResult.Answered(outputs);

        return DeviceCommandResult.Failed(refusal ?? "The equipment did not carry the command out.");
    }

    /// <summary>
    /// Lists the tables of a database asset through the running Connector's own session. Refused when the
    /// engine is not live.
    /// </summary>
    public Task<DatabaseTableList> ListAssetTablesAsync(string assetName, CancellationToken cancellationToken = default)
    {
        // Resolve the live engine ONCE.
        if (InProcessGateway.Current is { } runtime)
            return runtime.ListAssetTablesAsync(assetName, cancellationToken);
        return Task.FromResult(DatabaseTableList.Refused(NotLiveTablesMessage));
    }

    /// <summary>Describes one table of a database asset through the same seam as <see cref="ListAssetTablesAsync"/>.</summary>
    public Task<DatabaseTableDescription> DescribeAssetTableAsync(string assetName, string table, CancellationToken cancellationToken = default)
    {
        // Resolve the live engine ONCE.
        if (InProcessGateway.Current is { } runtime)
            return runtime.DescribeAssetTableAsync(assetName, table, cancellationToken);
        return Task.FromResult(DatabaseTableDescription.Refused(NotLiveTablesMessage));
    }

    /// <summary>Inserts one row into a database asset's table through the running Connector's own session;
    /// refused when the engine is not live.</summary>
    public Task<DatabaseRowAnswer> InsertAssetRowAsync(string assetName, string table, IReadOnlyList<DatabaseRowValue> values)
    {
        // Resolve the live engine ONCE.
        if (InProcessGateway.Current is { } runtime)
            return runtime.InsertAssetRowAsync(assetName, table, values);
        return Task.FromResult(DatabaseRowAnswer.Refused(NotLiveTablesMessage));
    }

    /// <summary>The refusal the database calls answer with while the Connector is not running.</summary>
    private const string NotLiveTablesMessage = "The Connector runtime is not live, so the database cannot be reached.";

    /// <summary>
    /// Removes one adopted asset from the live engine. <c>false</c> when the engine is not live or the asset was not removed.
    /// </summary>
    public bool RemoveThingDescription(string assetName)
    {
        // Resolve the live engine ONCE so a concurrent shutdown cannot turn the guard into a null-reference.
        if (InProcessGateway.Current is not { } runtime)
            return false;
        return runtime.RemoveAsset(assetName);
    }

    /// <summary>
    /// Copies the shipped server documents from the application directory into the working directory.
    /// </summary>
    private void DeployStaticServerFiles()
    {
        // Both documents are overwritten on every start, so edits made to the copies in the
        // working directory do not survive a restart.
        CopyToWorkingDir("Opc.Ua.WotCon.NodeSet2.xml", overwrite: true);
        CopyToWorkingDir("Ua.Edge.Translator.Config.xml", overwrite: true);
    }

    private void CopyToWorkingDir(string fileName, bool overwrite)
    {
        var source = Path.Combine(AppContext.BaseDirectory, fileName);
        // A document missing from the application directory is skipped without error.
        if (!File.Exists(source)) return; // optional document
        var destination = Path.Combine(WorkingDirectory, fileName);
        // With overwrite false, an existing destination is kept. The copy below passes true only
        // because that case has already returned.
        if (!overwrite && File.Exists(destination)) return;
        File.Copy(source, destination, overwrite: true);
    }

    /// <summary>
    /// Disposing only stops the worker. On a worker that never started, this returns without
    /// calling the host.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
