/*
 * Runs the station's connector runtime for the configured devices and reports on it. Start, stop,
 * apply and server open/close each take the single-slot _lifecycle semaphore, so they never
 * overlap. StartAsync loads the server settings, starts the worker, subscribes to the runtime's
 * poll beats, then applies the configuration. Applying reloads devices from the repository in a
 * fresh scope and imports each enabled device's JSON-LD Thing Description into the worker. After
 * every poll beat the worker's readings are copied onto the tags of Connector.Devices. Tag
 * lookups, writes, commands and health queries are forwarded to the worker by asset name or
 * gateway key, and Connector and Server diagnostic entries are mirrored into a capped in-memory
 * list.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.ThingDescriptions;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Components.Diagnostics.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;

namespace Communication;

/// <summary>
/// The instance side: loads the configured devices from the store, onboards each one into the
/// in-process connector runtime as its Thing Description, mirrors the runtime's readings onto the
/// configured tags, and opens the OPC UA server plane when the server is enabled.
/// </summary>
public sealed partial class CommunicationService
    : ICommunicationService, IRuntimeCommunicationLifecycle, IRuntimeCommunicationWrite, IDeviceHealth, ILinkStateReader, IExpiryLookup, IDisposable
{
    /// <summary>The session log keeps this many records; the oldest are dropped.</summary>
    private const int MaxLogs = 5000;

    private readonly ConnectorWorker _worker;
    private readonly IServiceScopeFactory _scopes;
    private readonly IServerConfiguration _server;
    private readonly DiagnosticLogService? _diagnostics;
    /// <summary>
    /// Single-slot gate that serializes the lifecycle operations. The public methods take it;
    /// StartServerCoreAsync and ApplyCoreAsync expect their caller to already hold it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards _logs, which the diagnostics Changed handler writes and Logs and ClearLogs read.
    /// </summary>
    private readonly object _logGate = new();
    private readonly List<Log> _logs = [];

    // The Thing Description and credentials each onboarded asset was imported with, so an apply
    // re-imports only the devices whose description or credentials changed.
    private readonly Dictionary<string, (string JsonLd, AssetCredentials? Credentials)> _imported = new(StringComparer.Ordinal);
    // When each onboarded asset's current description was imported (guarded by _imported's lock).
    private readonly Dictionary<string, DateTimeOffset> _importedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds, per device id, the last UTC time a poll beat gave at least one good reading. It is
    /// locked on itself.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _lastSeen = [];
    /// <summary>
    /// Keeps the runtime whose AssetPollBeatCompleted event is subscribed, so exactly that instance
    /// is unsubscribed later.
    /// </summary>
    private ConnectorRuntime? _observedRuntime;

    public CommunicationService(
        ConnectorWorker worker,
        IServiceScopeFactory scopes,
        IServerConfiguration server,
        DiagnosticLogService? diagnostics = null)
    {
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _diagnostics = diagnostics;
        // The handler stays subscribed for the service's lifetime, and Dispose removes it.
        if (_diagnostics is not null)
            _diagnostics.Changed += OnDiagnosticLogChanged;
    }

    /// <inheritdoc />
    public Connector Connector { get; } = new();

    /// <inheritdoc />
    public bool IsAvailable => _worker.IsAvailable;

    /// <inheritdoc />
    public bool IsRunning => _worker.IsRunning;

    /// <summary>Whether the OPC UA listener is open.</summary>
    public bool IsServerRunning => _worker.IsServerRunning;

    /// <inheritdoc />
    public Exception? ServerStartFailure { get; private set; }

    /// <inheritdoc />
    public DateTimeOffset? StartedAt { get; private set; }

    /// <inheritdoc />
    public IReadOnlyList<ClientSessionInfo> Sessions => ServerLogs.Sessions();

    /// <inheritdoc />
    public IReadOnlyList<Log> Logs
    {
        get
        {
            // Returns a copy, so callers can enumerate it while new entries keep arriving.
            lock (_logGate) return _logs.ToArray();
        }
    }

    /// <inheritdoc />
    public event EventHandler<Log>? LogRecorded;

    /// <inheritdoc />
    public void ClearLogs()
    {
        lock (_logGate) _logs.Clear();
    }

    // ----- lifecycle ---------------------------------------------------------

    /// <inheritdoc />
    public Task StartRuntimeAsync(CancellationToken cancellationToken = default) => StartAsync(cancellationToken);

    /// <inheritdoc />
    public Task StopRuntimeAsync(CancellationToken cancellationToken = default) => StopAsync(cancellationToken);

    /// <summary>
    /// Starts the device runtime with every configured device, then the OPC UA server when it is
    /// enabled. A server that cannot open its listener is recorded in <see cref="ServerStartFailure"/>
    /// and the devices keep running.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // When the worker already runs, only the server step below runs, so a repeated
            // StartAsync does not re-import devices.
            if (!_worker.IsRunning)
            {
                // Server settings are loaded first because the application and network names are
                // passed to the runtime start.
                await _server.LoadAsync(cancellationToken).ConfigureAwait(false);
                await _worker.StartRuntimeAsync(_server.ApplicationName, _server.NetworkName, cancellationToken).ConfigureAwait(false);
                StartedAt = DateTimeOffset.UtcNow;
                Connector.State = ConnectorState.Running;
                // The subscription is made before the devices are imported, so the first beats of
                // newly imported devices are mirrored.
                ObserveRuntime();
                await ApplyCoreAsync(cancellationToken).ConfigureAwait(false);
            }

            // This is checked on every call, including when the worker was already running.
            if (_server.Enabled)
                await StartServerCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Unsubscribing first means no poll beat mirrors readings while the runtime shuts
            // down.
            StopObservingRuntime();
            // CancellationToken.None is passed: once begun, a stop is not cancelled by the
            // caller's token.
            var stop = _worker.StopAsync(CancellationToken.None);
            // Bounded: a stop that hangs is logged as forced and the call returns anyway.
            if (await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None)).ConfigureAwait(false) != stop)
                AppLog.For(LogSource.Connector).Warning("The connector did not stop within five seconds and was force-stopped.");
            else
                await stop.ConfigureAwait(false);
            // Clearing the import record makes the next start re-import every enabled device.
            lock (_imported) { _imported.Clear(); _importedAt.Clear(); }
            StartedAt = null;
            Connector.State = ConnectorState.Stopped;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <inheritdoc />
    public async Task RestartAsync(CancellationToken cancellationToken = default)
    {
        // Each half takes _lifecycle on its own, so another lifecycle call can slip in between the
        // stop and the start.
        await StopAsync(cancellationToken).ConfigureAwait(false);
        await StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens the OPC UA listener over the running connector, starting the connector first when needed.</summary>
    public async Task StartServerAsync(CancellationToken cancellationToken = default)
    {
        // If the worker is stopped, StartAsync already opens the server when the stored switch is
        // on. Only when the switch is off does execution go on to turn it on and open the
        // listener.
        if (!_worker.IsRunning)
        {
            await StartAsync(cancellationToken).ConfigureAwait(false);
            if (_server.Enabled)
                return;
        }

        // The stored switch follows, so the server stays on across restarts.
        await _server.SetEnabledAsync(true, cancellationToken).ConfigureAwait(false);
        // The switch is saved before the gate is taken, so it persists even if opening the
        // listener fails.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StartServerCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>Closes the OPC UA listener; the devices keep running.</summary>
    public async Task StopServerAsync(CancellationToken cancellationToken = default)
    {
        // The stored switch follows, so the server stays off across restarts.
        await _server.SetEnabledAsync(false, cancellationToken).ConfigureAwait(false);
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _worker.StopServerAsync().ConfigureAwait(false);
            // A closed listener also clears any earlier open failure.
            ServerStartFailure = null;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>Closes the OPC UA listener and opens it again on the saved settings.</summary>
    public async Task RestartServerAsync(CancellationToken cancellationToken = default)
    {
        await StopServerAsync(cancellationToken).ConfigureAwait(false);
        await StartServerAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task StartServerCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The exception filter lets cancellation propagate to the caller; every other failure
            // is only recorded.
            await _worker.StartServerAsync(_server.AuthMode, _server.Username, _server.Password, _server.Port, cancellationToken)
                .ConfigureAwait(false);
            // A successful open clears the failure left by an earlier attempt.
            ServerStartFailure = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Recorded, not thrown: a configured-but-unbound server is a report, not a dead station.
            ServerStartFailure = exception;
            AppLog.For(LogSource.Server).Warning(exception, "The OPC UA server could not open its listener.");
        }
    }

    /// <inheritdoc />
    public async Task ApplyConfigurationAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ApplyCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Reloads the devices from the store and brings the runtime in line: a removed or disabled
    /// device is taken off, a new or changed one is (re)onboarded, the rest keep their sessions.
    /// A device the runtime refuses makes the apply throw after the others are applied.
    /// </summary>
    private async Task ApplyCoreAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<Device> devices;
        IStationBrokerService? stationBroker;
        // The repository and broker service come from a short-lived scope that is disposed as soon
        // as the devices are read. The broker service may be absent.
        using (var scope = _scopes.CreateScope())
        {
            devices = await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
                .GetDevicesAsync(cancellationToken).ConfigureAwait(false);
            stationBroker = scope.ServiceProvider.GetService<IStationBrokerService>();
        }

        foreach (var device in devices)
        {
            // This station's broker entry points at the port its broker uses in this launch, a declared one too.
            if (device.MqttBroker?.Id == StationBroker.ThisStationEntryId && stationBroker is not null)
                device.MqttBroker.Port = stationBroker.Configuration.Port;
            // Each tag gets its back-references set. An existing GatewayKey is kept, and only a
            // missing one is computed.
            foreach (var tag in device.Tags)
            {
                tag.Device = device;
                tag.DeviceId = device.Id;
                tag.GatewayKey ??= TagAddressing.GatewayKey(device, tag);
            }
        }

        // Connector.Devices is replaced even while the worker is stopped. The transition object
        // lives until this method returns.
        using var transition = Connector.BeginTransition();
        Connector.Devices = devices.ToArray();
        if (!_worker.IsRunning)
            return;

        // Wanted devices are keyed by asset name, compared ordinally. If two enabled devices share
        // an asset name, only the last one is kept.
        var wanted = new Dictionary<string, (Device Device, string JsonLd, AssetCredentials? Credentials)>(StringComparer.Ordinal);
        foreach (var device in devices.Where(device => device.IsOperationallyEnabled))
            wanted[device.AssetName] = (device, ToJsonLd(device), BuildCredentials(device));

        List<string> stale;
        // An imported asset is stale when it is no longer wanted or when its JSON-LD or
        // credentials differ. The tuples are compared element by element.
        lock (_imported)
            stale = _imported.Where(pair => !wanted.TryGetValue(pair.Key, out var want) || (want.JsonLd, want.Credentials) != pair.Value)
                .Select(pair => pair.Key).ToList();
        // Stale assets are removed before any import, so a changed device counts as not imported
        // and is imported again by the loop below.
        foreach (var assetName in stale)
        {
            _worker.RemoveThingDescription(assetName);
            lock (_imported) { _imported.Remove(assetName); _importedAt.Remove(assetName); }
        }

        List<Exception> refusals = [];
        foreach (var (assetName, want) in wanted)
        {
            // Assets still recorded as imported are unchanged and keep their sessions.
            lock (_imported)
                if (_imported.ContainsKey(assetName)) continue;
            try
            {
                // The import runs outside the lock. The record is written only after the worker
                // accepts the description, so a refused device is tried again on the next apply.
                await _worker.ImportThingDescriptionAsync(assetName, want.JsonLd, want.Credentials).ConfigureAwait(false);
                lock (_imported) { _imported[assetName] = (want.JsonLd, want.Credentials); _importedAt[assetName] = DateTimeOffset.Now; }
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector).Warning(exception, "The connector did not take device {Device}.", want.Device.Name);
                refusals.Add(exception);
            }
        }

        // A single refusal is rethrown as it is, and several are wrapped in an AggregateException.
        // Either way, this happens only after every wanted device has been tried.
        if (refusals.Count == 1) throw refusals[0];
        if (refusals.Count > 1) throw new AggregateException(refusals);
    }

    /// <inheritdoc />
    public DateTimeOffset? GetExpiry(string assetName)
    {
        // Returns the local time at which the asset's current description was imported, or null
        // when the asset is not imported.
        lock (_imported)
            return _importedAt.TryGetValue(assetName, out var importedAt) ? importedAt : null;
    }

    /// <summary>The device's Thing Description as the runtime imports it (JSON-LD).</summary>
    internal static string ToJsonLd(Device device)
    {
        // The description model is built first, then rendered to JSON by hand.
        var document = ThingDescriptionFactory.Create(device);
        // ToDictionary throws if two tags share a name, which makes the whole apply fail for this
        // device.
        var tags = device.Tags.ToDictionary(tag => tag.Name, StringComparer.Ordinal);
        var properties = new JObject();
        foreach (var property in document.Properties)
        {
            // A property with no tag of the same name leaves tag null, and tag-based fallbacks
            // then yield nothing.
            tags.TryGetValue(property.Name, out var tag);
            // The form type takes the first value that is set: ModbusType, then EipType, then the
            // OPC UA type name for Mitsubishi and BacNet drivers only, then XsdType. For example,
            // a BacNet property with only OpcUaType set gets that type name.
            var form = new JObject
            {
                ["href"] = property.Href,
                ["op"] = new JArray(Ops(property)),
                ["type"] = property.ModbusType ?? property.EipType ?? (device.DriverKind is DriverKind.Mitsubishi or DriverKind.BacNet
                    ? property.OpcUaType?.ToString() : null) ?? property.XsdType,
                ["pollingTime"] = property.PollingTimeMs,
            };
            // The property's own signal kind takes precedence over the tag's.
            var signalKind = property.SignalKind ?? tag?.SignalKind;
            // When nothing is set, simulated devices default to a Sine signal of Float type.
            if (device.DriverKind == DriverKind.Simulated)
            {
                form["signalKind"] = (signalKind ?? SimulatedSignalKind.Sine).ToString();
                form["dataType"] = (property.OpcUaType ?? OpcUaDataType.Float).ToString();
            }
            if (property.ModbusEntity is not null)
            {
                form["modbus:entity"] = property.ModbusEntity;
                // Byte and word order default to most significant first when they are unset.
                form["modbus:mostSignificantByte"] = property.ModbusMostSignificantByte ?? true;
                form["modbus:mostSignificantWord"] = property.ModbusMostSignificantWord ?? true;
            }
            if (property.S7NativeType is not null)
            {
                form["s7:type"] = property.S7NativeType;
                // s7:pos is written only when S7Pos has a value.
                if (property.S7Pos is { } pos) form["s7:pos"] = pos;
            }

            properties[property.Name] = new JObject
            {
                ["type"] = property.Type,
                ["title"] = property.Name,
                ["readOnly"] = property.ReadOnly,
                ["observable"] = property.Observable,
                ["forms"] = new JArray(form),
            };
        }

        var actions = new JObject();
        foreach (var action in document.Actions)
        {
            // Every action input and the output are typed as string. The form href falls back to
            // the action name.
            actions[action.Name] = new JObject
            {
                ["input"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject(action.Inputs.Select(input => new JProperty(input.Name, new JObject { ["type"] = "string" }))),
                },
                ["output"] = new JObject { ["type"] = "string" },
                ["forms"] = new JArray(new JObject { ["href"] = action.Href ?? action.Name, ["op"] = new JArray("invokeaction") }),
            };
        }

        var thing = new JObject
        {
            ["@context"] = new JArray(document.Context),
            ["id"] = document.Id,
            ["securityDefinitions"] = new JObject { ["nosec_sc"] = new JObject { ["scheme"] = document.SecurityScheme } },
            ["security"] = new JArray("nosec_sc"),
            ["@type"] = new JArray("Thing"),
            ["name"] = document.Name,
            ["base"] = document.Base,
            ["title"] = document.Title,
            ["properties"] = properties,
        };
        // The actions key is left out when the device has no actions.
        if (actions.Count > 0)
            thing["actions"] = actions;
        // The output is compact, so the stored string compares equal on the next apply only when
        // both content and key order are unchanged.
        return thing.ToString(Newtonsoft.Json.Formatting.None);
    }

    private static IEnumerable<string> Ops(ThingProperty property)
    {
        // Operations are emitted in the order read, write, observe. For example, a writable
        // property that is not observable gets only writeproperty.
        if (property.Observable) yield return "readproperty";
        if (property.Writable) yield return "writeproperty";
        if (property.Observable) yield return "observeproperty";
    }

    // ----- readings ----------------------------------------------------------

    private void ObserveRuntime()
    {
        // Any earlier subscription is dropped first, so repeated starts never attach a second
        // handler.
        StopObservingRuntime();
        // With no current gateway runtime, no readings are mirrored until a later start finds one.
        if (InProcessGateway.Current is not { } runtime) return;
        _observedRuntime = runtime;
        runtime.AssetPollBeatCompleted += OnPollBeat;
    }

    private void StopObservingRuntime()
    {
        // Interlocked.Exchange clears the field atomically, so only one caller gets the runtime to
        // unsubscribe from.
        if (Interlocked.Exchange(ref _observedRuntime, null) is { } runtime)
            runtime.AssetPollBeatCompleted -= OnPollBeat;
    }

    /// <summary>Mirrors the runtime's readings onto the configured tags after each poll beat.</summary>
    private void OnPollBeat(object? sender, EventArgs e)
    {
        // The device array is read once per beat; an apply that replaces it takes effect on the
        // next beat.
        foreach (var device in Connector.Devices)
        {
            var any = false;
            foreach (var tag in device.Tags)
                any |= ApplyReading(tag);
            // Last-seen moves forward only when at least one of the device's tags read good.
            if (any)
                lock (_lastSeen) _lastSeen[device.Id] = DateTimeOffset.UtcNow;
        }
    }

    private bool ApplyReading(Tag tag)
    {
        // Tags with no gateway key, or with no reading in the worker, are left untouched and count
        // as not good.
        if (string.IsNullOrEmpty(tag.GatewayKey)
            || !_worker.TryReadReading(tag.GatewayKey, out var raw, out var good, out var source, out var server))
            return false;

        // A bad reading is still written onto the tag. Returning false keeps it from counting as
        // seen.
        tag.ApplyReading(raw, good, source, server);
        return good;
    }

    /// <inheritdoc />
    public bool RefreshTag(Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // Returns false without touching the tag while the worker is unavailable, the key is
        // empty, or the worker reports it is awaiting the first delivery.
        if (!IsAvailable || string.IsNullOrEmpty(tag.GatewayKey) || _worker.IsAwaitingFirstDelivery(tag.GatewayKey))
            return false;

        // Unlike ApplyReading, this returns true for any reading found, good or bad.
        return _worker.TryReadReading(tag.GatewayKey, out var raw, out var good, out var source, out var server)
               && Apply(tag, raw, good, source, server);

        static bool Apply(Tag tag, object? raw, bool good, DateTimeOffset? source, DateTimeOffset? server)
        {
            tag.ApplyReading(raw, good, source, server);
            return true;
        }
    }

    /// <inheritdoc />
    public Tag? ResolveTagByAlias(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return null;
        var devices = Connector.Devices;
        // The alias index is tried first, then a case-insensitive scan over every device's tags.
        return TagAddressing.IndexByAlias(devices).GetValueOrDefault(alias)
               ?? devices.SelectMany(device => device.Tags.Select(tag => (Device: device, Tag: tag)))
                   .Where(pair => string.Equals(TagAddressing.Alias(pair.Device, pair.Tag), alias, StringComparison.OrdinalIgnoreCase))
                   .Select(pair => pair.Tag)
                   .FirstOrDefault();
    }

    /// <inheritdoc />
    public Tag? ResolveTagByKey(string tagKey)
    {
        // Returns null while stopped, even for a key that would resolve.
        if (!IsRunning || string.IsNullOrWhiteSpace(tagKey)) return null;
        if (TagAddressing.ResolveByGatewayKey(Connector.Devices, tagKey) is { } tag) return tag;

        // The stable "<deviceId>-<tagId>" form: the tag id is the last 36 characters.
        return tagKey.Length > 36 && Guid.TryParse(tagKey[^36..], out var tagId)
            ? ((ICommunicationService)this).ResolveTagById(tagId)
            : null;
    }

    /// <inheritdoc />
    public bool TryWriteValue(string tagKey, object? value)
    {
        if (!IsRunning || value is null) return false;
        // A key that does not resolve to a tag is passed to the worker unchanged.
        var key = ResolveTagByKey(tagKey)?.GatewayKey ?? tagKey;
        return _worker.TryWriteValue(key, value);
    }

    /// <inheritdoc />
    public bool TryWriteDeviceValue(string tagKey, object? value)
    {
        if (!IsRunning || value is null) return false;
        // The key is resolved the same way as in TryWriteValue; only the worker call differs.
        var key = ResolveTagByKey(tagKey)?.GatewayKey ?? tagKey;
        return _worker.TryWriteDeviceValue(key, value);
    }

    /// <inheritdoc />
    public bool? IsDeviceConnected(Device? device) =>
        device is null || !IsRunning ? null : _worker.AssetConnectionState(device.AssetName);

    /// <inheritdoc />
    public bool IsAwaitingFirstDelivery(Tag? tag) =>
        tag?.GatewayKey is { Length: > 0 } key && _worker.IsAwaitingFirstDelivery(key);

    /// <inheritdoc />
    public Task<DeviceReconnectResult> ReconnectDeviceAsync(Device device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        return _worker.ReconnectAssetAsync(device.AssetName, cancellationToken);
    }

    // ----- writes and commands -----------------------------------------------

    /// <inheritdoc />
    public Task<EquipmentWriteResult> DeliverRuntimeValueAsync(EquipmentWriteRequest request) =>
        _worker.DeliverValueAsync(request);

    /// <inheritdoc />
    public Task<DeviceCommandResult> IssueRuntimeCommandAsync(string deviceName, string commandName, IReadOnlyList<object?> inputs)
    {
        // The display name is mapped to an asset name. An unknown name is passed through as the
        // asset name.
        var device = Connector.Devices.FirstOrDefault(candidate => string.Equals(candidate.Name, deviceName, StringComparison.Ordinal));
        return _worker.IssueAssetCommandAsync(device?.AssetName ?? deviceName, commandName, inputs);
    }

    // ----- health ------------------------------------------------------------

    /// <inheritdoc />
    public bool IsReachable(Device device) => IsDeviceConnected(device) == true;

    /// <inheritdoc />
    public DateTimeOffset? GetLastSeen(Device device)
    {
        // Returns null until a poll beat gives the device a good reading, and again after nothing
        // has been recorded for it.
        lock (_lastSeen) return _lastSeen.TryGetValue(device.Id, out var seen) ? seen : null;
    }

    /// <inheritdoc />
    public bool? GetLinkState(Device device) =>
        !IsRunning ? null : _worker.EquipmentConnectionState(device.AssetName);

    // ----- log ---------------------------------------------------------------

    private void OnDiagnosticLogChanged(object? sender, DiagnosticLogChangedEventArgs e)
    {
        // Only added entries whose origin is Connector or Server are mirrored; everything else is
        // ignored.
        if (e.Kind != DiagnosticLogChangeKind.Add || e.Entry is not { } entry
            || entry.Origin is not (LogSource.Connector or LogSource.Server))
            return;

        lock (_logGate)
        {
            _logs.Add(entry);
            // Trimming from the front keeps the newest MaxLogs entries. For example, the 5001st
            // entry drops the single oldest one.
            if (_logs.Count > MaxLogs)
                _logs.RemoveRange(0, _logs.Count - MaxLogs);
        }

        // The event is raised outside the lock, so a handler can read Logs without holding up
        // other writers.
        LogRecorded?.Invoke(this, entry);
    }

    public void Dispose()
    {
        // Only the subscriptions and the gate are released here; the worker itself is not stopped.
        StopObservingRuntime();
        if (_diagnostics is not null)
            _diagnostics.Changed -= OnDiagnosticLogChanged;
        _lifecycle.Dispose();
    }
}
