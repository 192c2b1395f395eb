using System.ComponentModel;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Reporting;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Exposes the connector configuration — its devices, tags and endpoints — and reads
/// individual tag values, so an assistant in the chat can inspect the live configuration.
/// </summary>
[McpServerToolType]
public sealed class ConnectorTools
{
    private readonly ICommunicationService _communication;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConnectionHealthService? _health;
    private readonly IDriverAvailabilityService? _driverAvailability;
    private readonly ConnectorWorkspace? _workspace;

    /// <summary>
    /// Health, availability and workspace are optional. Without them, every driver counts as
    /// available, health falls back to Unknown or Disabled from the enabled flag, and no device or
    /// tag error text is reported.
    /// </summary>
    public ConnectorTools(ICommunicationService communication, HostServiceScopes scopes,
        IConnectionHealthService? health = null, IDriverAvailabilityService? driverAvailability = null,
        ConnectorWorkspace? workspace = null)
    {
        _communication = communication;
        // Only the scope factory is kept, so each browse creates and disposes its own repository
        // scope instead of holding one for the tool's lifetime.
        _scopeFactory = scopes.ScopeFactory;
        _health = health;
        _driverAvailability = driverAvailability;
        _workspace = workspace;
    }

    /// <summary>
    /// This tool only reads configuration and health and changes nothing. Two calls in a row differ
    /// only if the configuration or health changed in between.
    /// </summary>
    [McpServerTool(Name = "connector_browse", ReadOnly = true, Idempotent = true, OpenWorld = false), Description(
        "Lists the connector configuration tree as the Connector page draws it: every driver " +
        "added to the station, one with nothing under it included (its serialLines, mqttBrokers " +
        "and devices then empty). A driver holding a device, a serial line or a broker is always " +
        "added. Modbus RTU is represented as driver → serial line → device → tag and MQTT as driver " +
        "→ broker → device → tag, each broker with its session health; every other driver is " +
        "represented as driver → device → tag, with each device's optional folder reported beside " +
        "it. A driver reported with available=false is not included in this package: its persisted " +
        "devices stay listed and offline, and no new device can be created under it. A device " +
        "reported with awaitingAddress=true is enabled but has no host yet (a File device: no " +
        "folder, or no file name of one file or files to read of an inbox yet; a LoRaWAN device: no " +
        "DevEUI of a sensor or Station EUI of a concentrator yet): the station does not connect to " +
        "it until device_upsert gives it one, so its health stays Unknown and its " +
        "tags read nothing rather than failing. A device reported with awaitingCertificate=true " +
        "reads nothing because the certificate its equipment presented (an OPC UA server's, a " +
        "Redfish service's, a PI Web API's or an HTTPS endpoint's, or for an Mqtt device its " +
        "broker's over TLS) is not trusted by Windows and was not approved on this station: it " +
        "waits under Equipment access on that driver's page, where only the operator, on the " +
        "station's own window, approves or blocks it; no tool approves a certificate. A LoRaWAN " +
        "concentrator carries no tags, so its health is its gateway's connection to the station: " +
        "Online while the gateway is connected, Offline while the station waits for it or after it " +
        "dropped. An OCPP charge point's health is its connection to the station's central system: " +
        "Online while it is connected, whatever it has sent so far (Partial when some of the tags " +
        "it sent fail), Offline when it has not connected since the station opened, after it " +
        "dropped or while the central system is not listening. Each device carries error, the one " +
        "sentence its page shows, in the station's language: a sentence that points to its serial " +
        "line or broker when that one holds the error (whose diagnostic says why), else the " +
        "device's own error (it does not connect, the connection is refused, the driver warns), " +
        "else the summary of its tags whose reads are refused (each tag's reason is tag_read's " +
        "readFailure). It is null when the device holds none, and the pointer tag_read's " +
        "readFailure gives for a device that is not connected leads here. A Matter tag has no " +
        "free-text address and reports its point as matterEndpoint, matterCluster and " +
        "matterAttribute. The flat devices list is retained for convenient canonical-asset lookup. " +
        "Call this first to discover the tag aliases (Driver.Folders….Device.Tag; a device at the " +
        "driver's own level reads Driver.Device.Tag) used by tag_read and by " +
        "Logic expressions under the Connector.* root. Aliases are null while the Connector " +
        "runtime is stopped; the embedded OPC UA server (serverRunning) may be stopped while the " +
        "runtime reads.")]
    public async Task<object> ConnectorBrowse(CancellationToken cancellationToken = default)
    {
        // The connector is captured once, so its name and state come from the same instance whose
        // devices are listed below.
        var connector = _communication.Connector;
        // Serial lines, brokers and the drivers added to the station are read in a scope
        // of their own.
        IReadOnlyList<SerialLine> serialLines;
        IReadOnlyList<MqttBroker> mqttBrokers;
        IReadOnlySet<DriverKind> recordedDrivers;
        // The scope and its repository are disposed at the end of this block. Everything read here
        // must therefore be complete results, not lazy queries, before the tree below is built
        // from them.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            serialLines = await repository.GetSerialLinesAsync(cancellationToken).ConfigureAwait(false);
            mqttBrokers = await repository.GetMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
            // RecordedDriversAsync never throws except on cancellation. A failed read leaves an
            // empty set, and only drivers with something configured are listed.
            recordedDrivers = await RecordedDriversAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
        }
        // ToDictionary throws if two serial lines share an Id, so line Ids must be unique. This
        // lookup feeds the flat devices list, which prefers the persisted line over the device's
        // own SerialLine reference.
        var linesById = serialLines.ToDictionary(line => line.Id);
        // The device list is copied once, so every driver, line, broker and the flat list
        // enumerate the same set even if the connector's devices change during the browse.
        var devices = connector.Devices.ToArray();
        // Health reports are grouped by Id before becoming a dictionary, because ToDictionary
        // throws on a duplicate key. When two device reports share an Id, the first one wins and
        // the browse still answers.
        var deviceHealthById = (_health?.Devices ?? Array.Empty<DeviceHealth>())
            .GroupBy(health => health.Id).ToDictionary(group => group.Key, group => group.First());
        // Serial line reports are grouped the same way. Duplicate Ids keep the first report
        // instead of failing the whole browse.
        var lineHealthById = (_health?.SerialLines ?? Array.Empty<SerialLineHealth>())
            .GroupBy(health => health.Id).ToDictionary(group => group.Key, group => group.First());
        // Broker reports are grouped the same way. Duplicate Ids keep the first report, and a
        // missing health service yields an empty dictionary, so every broker falls back to Unknown
        // or Disabled.
        var brokerHealthById = (_health?.MqttBrokers ?? Array.Empty<MqttBrokerHealth>())
            .GroupBy(health => health.Id).ToDictionary(group => group.Key, group => group.First());
        // ConnectorWorkspace resolves each device's error into the one sentence its page
        // shows, in the station's language, so the two surfaces cannot disagree.
        var deviceErrors = _workspace?.DeviceErrorTexts() ?? new Dictionary<Guid, string>();
        // The drivers something is configured for: those of the devices, of the serial
        // lines, and MQTT as soon as a broker exists.
        var configuredDrivers = devices.Select(device => device.DriverKind).Concat(serialLines.Select(line => line.DriverKind))
            .Concat(mqttBrokers.Count > 0 ? [DriverKind.Mqtt] : [])
            .ToHashSet();
        // The answer is an anonymous object serialized as the tool's JSON result. The flat devices
        // list at its end resolves each device's line from the persisted lines by SerialLineId,
        // falling back to device.SerialLine when the Id is missing or unknown.
        return new
        {
            name = connector.Name,
            state = connector.State.ToString(),
            runtimeRunning = _communication.IsRunning,
            serverRunning = _communication.IsServerRunning,
            drivers = Lab.Desktop.Domain.Components.Communication.Entities.Driver.All
                // A driver only added to the station is listed while it is available; without
                // an availability service every driver counts as available.
                .Where(driver => configuredDrivers.Contains(driver.Kind)
                    || (recordedDrivers.Contains(driver.Kind) && (_driverAvailability?.IsAvailable(driver.Kind) ?? true)))
                .Select(driver =>
                {
                    var driverKind = driver.Kind.ToString();
                    var displayName = driver.DisplayName;
                    // This is evaluated for every listed driver, including one kept only because
                    // something is configured for it. Such a driver can therefore appear with
                    // available=false.
                    var available = _driverAvailability?.IsAvailable(driver.Kind) ?? true;
                    // The serial lines of a driver that serves them, each with its devices;
                    // null for any other driver.
                    var serialLinesOfDriver = SerialLine.Serves(driver.Kind)
                        ? serialLines.Where(line => line.DriverKind == driver.Kind).OrderBy(line => line.Name, StringComparer.OrdinalIgnoreCase).Select(line =>
                        {
                            // When no report exists for the line, lineHealth stays null and the
                            // enabled flag decides between Unknown/Idle and Disabled/Off.
                            lineHealthById.TryGetValue(line.Id, out var lineHealth);
                            return new
                            {
                                id = line.Id,
                                name = line.Name,
                                enabled = line.Enabled,
                                // A line without a health report reads Unknown while enabled
                                // and Disabled otherwise.
                                health = lineHealth?.Health.ToString() ?? (line.Enabled
                                    ? ConnectionHealth.Unknown.ToString() : ConnectionHealth.Disabled.ToString()),
                                state = (lineHealth?.State ?? (line.Enabled
                                    ? SerialLineState.Idle : SerialLineState.Off)).ToString(),
                                // The reason the health says degraded or failed; null while the line is healthy.
                                diagnostic = lineHealth?.Diagnostic,
                                serialPort = line.NormalizedSerialPort,
                                baudRate = line.BaudRate,
                                serialFormat = line.SerialFormat.Code,
                                // The Modbus mechanics only: Mode is the framing the
                                // subordinates answer in, ResponseTimeoutMs the wait for one.
                                // A line that is not Modbus has neither, so the fields are null.
                                mode = line.IsModbus ? line.Mode.ToString() : null,
                                responseTimeoutMs = line.IsModbus ? (int?)line.ResponseTimeoutMs : null,
                                devices = devices.Where(device => device.DriverKind == line.DriverKind
                                        && device.UsesSerialLine && device.SerialLineId == line.Id)
                                    .Select(device => DeviceView(device, line, deviceHealthById, deviceErrors)).ToArray()
                            };
                        }).ToArray()
                        : null;
                    // The MQTT driver's brokers, each with its session health and the
                    // devices reached through it; null for any other driver.
                    var brokersOfDriver = driver.Kind == DriverKind.Mqtt
                        ? mqttBrokers.OrderBy(broker => broker.Name, StringComparer.OrdinalIgnoreCase).Select(broker =>
                        {
                            // When no report exists for the broker, brokerHealth stays null and
                            // the enabled flag decides between Unknown/Idle and Disabled/Off.
                            brokerHealthById.TryGetValue(broker.Id, out var brokerHealth);
                            return new
                            {
                                id = broker.Id,
                                name = broker.Name,
                                enabled = broker.Enabled,
                                health = brokerHealth?.Health.ToString() ?? (broker.Enabled
                                    ? ConnectionHealth.Unknown.ToString() : ConnectionHealth.Disabled.ToString()),
                                state = (brokerHealth?.State ?? (broker.Enabled
                                    ? MqttBrokerState.Idle : MqttBrokerState.Off)).ToString(),
                                diagnostic = brokerHealth?.Diagnostic,
                                host = broker.Host,
                                port = broker.Port,
                                useTls = broker.UseTls,
                                devices = devices.Where(device => device.DriverKind == DriverKind.Mqtt
                                    && device.MqttBrokerId == broker.Id)
                                    .Select(device => DeviceView(device, null, deviceHealthById, deviceErrors)).ToArray()
                            };
                        }).ToArray()
                        : null;
                    // ModbusRtu and Mqtt get an empty devices array here, never null. Their
                    // devices appear only nested under serialLines or mqttBrokers, so none is
                    // listed twice within a driver.
                    return new
                    {
                        driver = driverKind,
                        displayName,
                        // False when the package this deployment serves does not include the driver.
                        available,
                        serialLines = serialLinesOfDriver,
                        mqttBrokers = brokersOfDriver,
                        // A Modbus RTU driver's devices sit under its serial lines, an
                        // MQTT driver's under its brokers; every other driver's
                        // devices hang directly under the driver.
                            devices = driver.Kind == DriverKind.ModbusRtu || driver.Kind == DriverKind.Mqtt ? Array.Empty<object>()
                            : devices.Where(device => device.DriverKind == driver.Kind
                                && !device.UsesSerialLine).Select(device => DeviceView(device, null, deviceHealthById, deviceErrors)).ToArray()
                    };
                }).ToArray(),
            // Retained alongside the driver-level tree.
            devices = devices.Select(device => DeviceView(device,
                device.SerialLineId is { } lineId && linesById.TryGetValue(lineId, out var assigned) ? assigned : device.SerialLine,
                deviceHealthById, deviceErrors)).ToArray()
        };
    }

    // The drivers added to the station. A failed read is not fatal here: the browse then
    // falls back to the drivers the devices, brokers and lines imply.
    private static async Task<IReadOnlySet<DriverKind>> RecordedDriversAsync(IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // GetService returns null when the repository is not registered. That case is treated like
        // an empty store rather than an error.
        if (services.GetService(typeof(IStationDriverRepository)) is not IStationDriverRepository repository)
            return new HashSet<DriverKind>();
        try
        {
            // Only the loading of added drivers is guarded. Any exception other than cancellation
            // is logged and replaced by an empty set.
            return await Lab.Desktop.Domain.Features.Settings.StationDriver
                .LoadAddedAsync(repository, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The warning is logged with the exception, so the cause stays on record even though
            // the browse answers normally.
            Diagnostics.AppLog.For(Domain.Components.Communication.Primitives.LogSource.Agent)
                .Warning(ex, "MCP connector_browse: the drivers added to the station could not be read");
            // An empty set means a driver with nothing configured under it is not listed for this
            // call.
            return new HashSet<DriverKind>();
        }
    }

    /// <summary>
    /// The line is used only to build serialLineOfDevice. Passing null, as the broker and
    /// driver-level calls do, reports no line even for a device with UsesSerialLine.
    /// </summary>
    private static object DeviceView(Device device, SerialLine? line, IReadOnlyDictionary<Guid, DeviceHealth> healthById,
        IReadOnlyDictionary<Guid, string> errors)
    {
        // The address reading is taken once, and host, port and resource path are all derived from
        // that same reading.
        var hostReading = McpDeviceAddress.Of(device);
        var deviceName = device.Name;
        var driverKind = device.DriverKind.ToString();
        var asset = device.AssetName;
        // A device on a serial line and an MQTT device report no folder.
        var folder = device.UsesSerialLine || device.DriverKind == DriverKind.Mqtt ? null : device.FolderPath;
        var enabled = device.Enabled;
        // Null when no health report covers the device, so an assistant can tell
        // "unknown" apart from the connected, degraded and failed values.
        string? health = healthById.TryGetValue(device.Id, out var deviceHealth) ? deviceHealth.Health.ToString() : null;
        // The single sentence the device's page shows, in the station's language.
        var diagnosticText = errors.TryGetValue(device.Id, out var diagnosis) ? diagnosis : null;
        // An enabled device that still lacks what it is reached at.
        bool awaitingAddress = device.IsOperationallyEnabled && DeviceAwaitStatus.IsAwaitingConfiguration(device);
        // True while a certificate the device's equipment presented waits under Equipment access.
        bool awaitingCertificate = healthById.TryGetValue(device.Id, out var pendingHealth)
            && pendingHealth.AwaitingCertificateFingerprint is not null;
        // The address the device is reached at, its port and its resource path.
        var deviceHost = McpDeviceAddress.HostOf(hostReading);
        // A reading without a port reports 0 rather than null.
        var devicePort = hostReading.Port ?? 0;
        var devicePath = McpDeviceAddress.ResourcePathOf(device, hostReading);
        var pollingIntervalMs = device.PollingIntervalMs;
        // The floor between the station's requests to a Modbus device; null on
        // any other driver, which has none.
        int? minimumTransactionIntervalMs = device.DriverKind == DriverKind.ModbusTcp ? device.MinimumTransactionIntervalMs : null;
        // How a Modbus device's frames delimit on a byte stream; null on any other driver.
        string? framing = device.DriverKind == DriverKind.ModbusTcp ? device.Framing.ToString() : null;
        // The unit identifier of a driver that uses one, and of an OMRON device on a serial line.
        byte? unitId = device.DriverInfo.UsesUnitId || (device.DriverKind == DriverKind.Omron && device.UsesSerialLine) ? device.UnitId : null;
        // The transport a Generic, SCPI or OMRON FINS device runs over; null on every other driver.
        var genericFraming = device.DriverKind == DriverKind.GenericSerialTcp
            ? device.GenericTransport.ToString() : device.DriverKind == DriverKind.Scpi
            ? device.ScpiTransport.ToString() : device.DriverKind == DriverKind.Omron ? device.FinsTransport.ToString() : null;
        // The serial line the device rides on, null when it uses none.
        var serialLineOfDevice = device.UsesSerialLine && line is not null
            ? new { id = line.Id, name = line.Name, serialPort = line.NormalizedSerialPort } : null;
        // The broker an MQTT device is reached through.
        var broker = device.DriverKind == DriverKind.Mqtt ? device.MqttBroker : null;
        // This is null when the device is not MQTT or when its broker reference is unset.
        var brokerOfDevice = broker is not null ? new { id = broker.Id, name = broker.Name } : null;
        // The device's MQTT mode and its Sparkplug identifiers; null outside MQTT.
        var mqttMode = device.DriverKind == DriverKind.Mqtt ? device.MqttMode.ToString() : null;
        var sparkplugGroupId = device.DriverKind == DriverKind.Mqtt ? device.SparkplugGroupId : null;
        var sparkplugEdgeNodeId = device.DriverKind == DriverKind.Mqtt ? device.SparkplugEdgeNodeId : null;
        var sparkplugDeviceId = device.DriverKind == DriverKind.Mqtt ? device.SparkplugDeviceId : null;
        var omronProtocol = device.DriverKind == DriverKind.Omron ? device.OmronProtocol.ToString() : null;
        // The transport an OMRON FINS device runs at; null otherwise.
        var omronTransport = device.DriverKind == DriverKind.Omron
            && device.OmronProtocol == OmronProtocol.Fins
            ? device.FinsTransport.ToString() : null;
        // The NI-DAQmx device name; null on every other driver.
        var daqmxDeviceName = device.DriverKind == DriverKind.NiDaqmx ? device.DaqmxDeviceName : null;
        var netDaqBaseChannel = device.DriverKind == DriverKind.FlukeNetDaq ? device.NetDaqBaseChannel : null;
        return new
        {
            deviceName = deviceName,
            driver = driverKind,
            asset = asset,
            folder = folder,
            enabled = enabled,
            health = health,
            error = diagnosticText,
            awaitingAddress,
            // True while the device waits under Equipment access for its certificate to be
            // trusted: reads return nothing until an operator, on the station's own
            // window, trusts or blocks it.
            awaitingCertificate,
            host = deviceHost,
            port = devicePort,
            resourcePath = devicePath,
            pollingIntervalMs,
            // A Modbus device's per-device floor between requests; null on other drivers.
            minimumTransactionIntervalMs,
            // A Modbus device's framing; null on other drivers.
            framing,
            unitId,
            // The transport of a Generic, SCPI or OMRON device; null on every other driver.
            genericTransport = genericFraming,
            // The serial line the device rides on; null when it uses none.
            serialLineOfDevice,
            // The broker an MQTT device is reached through; null on other drivers.
            brokerOfDevice,
            // The device's MQTT mode, and its Sparkplug identifiers; null outside MQTT.
            mqttMode,
            sparkplugGroupId,
            sparkplugEdgeNodeId,
            sparkplugDeviceId,
            // The wire protocol an OMRON device is set to; null on any other driver.
            omronProtocol,
            // The transport a FINS device runs at; null for any other protocol or driver.
            omronTransport,
            // The DAQmx device name; null on every other driver.
            daqmxDeviceName = daqmxDeviceName,
            // A NetDAQ device's base channel number; null on every other driver.
            netDaqBaseChannel = netDaqBaseChannel,
            // A NetDAQ device's scan speed; null on every other driver.
            daqScanSpeed = device.DriverKind == DriverKind.FlukeNetDaq ? device.NetDaqScanSpeed.ToString() : null,
            // The folder, file name, mode and format a file device reads; null on every
            // other driver.
            fileFolder = device.DriverKind == DriverKind.File ? device.FileFolder : null,
            fileName = device.DriverKind == DriverKind.File ? device.FileName : null,
            fileDeviceMode = device.DriverKind == DriverKind.File ? device.FileDeviceMode.ToString() : null,
            fileFormat = device.DriverKind == DriverKind.File ? device.FileFormat.ToString() : null,
            // The database kind of a database device; null on every other driver.
            databaseKind = device.DriverKind == DriverKind.Database ? device.DatabaseKind.ToString() : null,
            tags = device.Tags.Select(tag =>
            {
                var tagName = tag.Name;
                var tagAlias = TagAddressing.Alias(device, tag);
                var tagGatewayKey = tag.GatewayKey;
                // The Matter reading point a Matter tag is defined at; null on every
                // other driver's tag.
                var tagMatterEndpoint = device.DriverKind == DriverKind.Matter ? TagSourceAddress.MatterEndpoint(tag.MatterEndpoint) : (int?)null;
                // The cluster is passed through as stored, with no conversion unlike endpoint and
                // attribute.
                var tagMatterCluster = device.DriverKind == DriverKind.Matter ? tag.MatterCluster : null;
                var tagMatterAttribute = device.DriverKind == DriverKind.Matter ? TagSourceAddress.MatterAttribute(tag.MatterAttribute) : (int?)null;
                // The MQTT placement a tag carries, null on every other driver.
                var tagValuePath = device.DriverKind == DriverKind.Mqtt ? tag.MqttValuePath : null;
                // The command topic and payload template are reported only under an MQTT device,
                // so a tag moved from MQTT keeps no stray values here.
                var tagCommandTopic = device.DriverKind == DriverKind.Mqtt ? tag.MqttCommandTopic : null;
                var tagPayloadTemplate = device.DriverKind == DriverKind.Mqtt ? tag.MqttPayloadTemplate : null;
                return new
                {
                    name = tagName,
                    alias = tagAlias,
                    gatewayKey = tagGatewayKey,
                    address = tag.Address,
                    matterEndpoint = tagMatterEndpoint,
                    matterCluster = tagMatterCluster,
                    matterAttribute = tagMatterAttribute,
                    mqttValuePath = tagValuePath,
                    mqttCommandTopic = tagCommandTopic,
                    mqttPayloadTemplate = tagPayloadTemplate,
                    opcUaType = tag.OpcUaType.ToString(),
                    accessType = tag.AccessType.ToString(),
                    engineeringUnit = tag.EngineeringUnit,
                    enabled = tag.Enabled
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// tag_read refreshes the tag before reading, so two calls can return different values and
    /// timestamps.
    /// </summary>
    [McpServerTool(Name = "tag_read", ReadOnly = true, OpenWorld = false), Description(
        "Reads the live value of one configured tag. valueRaw is the device's own value, before any " +
        "stage; value is the engineering value after every stage of the tag's conversion pipeline " +
        "(Scale, Calibration, the invalid-reading action, Limits and Decimals included), so a Double " +
        "the device reports as 2.718281828459 reads valueRaw 2.718281828459 and value 2.72 with " +
        "Decimals at 2. Quality (good) and timestamps come with it. IEEE non-finite numbers use the " +
        "JSON strings NaN, Infinity or -Infinity. substitution says whether value is a " +
        "configured stand-in rather than what the device reported: 'None' (a measurement, or no " +
        "value at all), 'NaNReplaced' (the reading was NaN and the tag's naNReplacement took its " +
        "place), 'LastGoodHeld' (the read failed and the last reading that landed is held; " +
        "valueRaw and both timestamps are that reading's) or 'ReadFailureReplaced' (the read " +
        "failed and the tag's readFailureReplacement is presented). A stand-in counts as a " +
        "value, so good stays true unless limitFault is raised and alarms and expressions go on " +
        "judging the point; it is still not a measurement: the panel marks it and OPC UA publishes it " +
        "as UncertainSubstituteValue. communicating says whether the device is still answering, " +
        "the verdict device health counts: false when the latest read failed (whatever stand-in is " +
        "presented) or nothing has been read yet. A reading that stood past the tag's polling cadence " +
        "(plus a short margin) without a new one counts as a failed read: value, good and substitution " +
        "answer exactly as they do for one (by default no value and good false; 'LastGoodHeld' or " +
        "'ReadFailureReplaced' where the tag's read-failure policy says so), communicating is " +
        "false, sourceTimestamp dates the last reading that landed, the panel shows the tag amber and " +
        "OPC UA keeps the last value under UncertainLastUsableValue when no stand-in is presented. The " +
        "next reading that lands ends it. A value outside the tag's limits is not a connection fault: " +
        "limitFault makes good false while communicating stays true. readFailure says why a " +
        "read did not land, in the one sentence the tag's panel shows, in the station's language: " +
        "the reason the device or the driver gave when the tag's own read was refused (an address " +
        "the device does not accept, say), or a sentence that points to the tag's device when that " +
        "device is not connected (connector_browse reports its health and, in error, the sentence " +
        "its page gives for why). It is null while the tag reads, and for a read that did not land " +
        "with no reason on record yet (nothing has been read since the station started, say). " +
        "opcUaType is the device-level type valueRaw is in; engineeringType is the type value is " +
        "in, the same except that an integer tag whose Scale or Calibration changes the value " +
        "presents Double (an Int16 235 scaled by 0.1 reads 23.5). Use this to verify what a tag is " +
        "actually reading. The address is the Driver.Folders….Device.Tag alias listed by " +
        "connector_browse (a device at the driver's own level reads Driver.Device.Tag); a leading " +
        "'Connector.' prefix is accepted.")]
    public object TagRead([Description("Tag alias as listed by connector_browse, e.g. 'Simulated.Pump.Flow' or 'Simulated.Plant.Pump.Flow' for a device filed under Plant.")] string address)
    {
        // A null address becomes an empty string, which then resolves to no tag and gets the error
        // answer rather than an exception.
        var input = address?.Trim() ?? string.Empty;
        // The prefix is matched case-insensitively and stripped once. For example,
        // "connector.Simulated.Pump.Flow" becomes "Simulated.Pump.Flow", while
        // "Connector.Connector.X" keeps one "Connector." prefix.
        if (input.StartsWith("Connector.", StringComparison.OrdinalIgnoreCase))
            input = input["Connector.".Length..];

        // Aliases resolve only against the runtime's materialized configuration, so a configured
        // tag yields null while the runtime is stopped.
        var tag = _communication.ResolveTagByAlias(input);
        if (tag is null)
        {
            // No match is answered as a normal result, not an exception. The runtime flags let the
            // assistant tell a wrong alias from a stopped runtime.
            return new
            {
                error = $"No tag matches '{input}'.",
                hint = "Call connector_browse to list the configured tag aliases (Driver.Folders….Device.Tag). Aliases only resolve after the Connector runtime materialized the configuration — check runtimeRunning.",
                runtimeRunning = _communication.IsRunning,
                serverRunning = _communication.IsServerRunning
            };
        }

        // The refresh must run before Snapshot, otherwise the snapshot would hold the previous
        // reading.
        _communication.RefreshTag(tag);
        // One snapshot feeds every value field below, so value, good, substitution, communicating
        // and the timestamps all describe the same moment.
        var snapshot = tag.Snapshot();
        return new
        {
            alias = tag.Device is { } owner ? TagAddressing.Alias(owner, tag) : null,
            gatewayKey = tag.GatewayKey,
            tag = tag.Name,
            device = tag.Device?.Name,
            // The device's own asset, else the asset taken from the gateway key.
            asset = tag.Device?.AssetName ?? AssetFromKey(tag.GatewayKey),
            opcUaType = tag.OpcUaType.ToString(),
            engineeringType = tag.EngineeringType.ToString(),
            accessType = tag.AccessType.ToString(),
            unit = tag.EngineeringUnit,
            // The engineering value — every stage of the pipeline applied. valueRaw is
            // the device's own native value before any stage. Non-finite doubles use the
            // station's JSON convention: NaN, Infinity or -Infinity strings.
            value = McpToolSupport.JsonSafeValue(snapshot.Value),
            valueRaw = McpToolSupport.JsonSafeValue(snapshot.ValueRaw),
            // True while the station can vouch for the value.
            good = snapshot.Good,
            // True while good is false only because the value reads outside the tag's
            // limits — a tag judgement, not a connection fault; communicating stays
            // true there.
            limitFault = snapshot.LimitFault,
            // Why the value is a stand-in: 'NaNReplaced', 'LastGoodHeld' or
            // 'ReadFailureReplaced'; 'None' for a measurement (or no value at all).
            substitution = snapshot.Substitution.ToString(),
            // Whether the device is still answering, independent of the value and of
            // whether a stand-in is presented: false when the latest read failed
            // (substitution may still be LastGoodHeld or ReadFailureReplaced) or nothing
            // has been read yet.
            communicating = snapshot.Communicating,
            // Why the read did not land, in the one sentence the tag's panel shows
            // (the station's language): the reason the device or its driver gave when
            // this tag's own read was refused, or a sentence that points to the tag's
            // device when that device is not connected. Null while communicating.
            readFailure = snapshot.Communicating ? null : ReadFailureOf(tag, snapshot),
            // When the device reported the reading, where its driver carries a time.
            sourceTimestamp = snapshot.SourceTimestamp,
            // When the station took the reading.
            applicationTimestamp = snapshot.ApplicationTimestamp
        };
    }

    /// <summary>
    /// readFailure is only asked for when the snapshot is not communicating, so a communicating tag
    /// never carries a failure text.
    /// </summary>
    private string? ReadFailureOf(Tag tag, TagSnapshot reading)
    {
        // Without a workspace there is no text, and readFailure is null.
        var text = _workspace?.TagReadFailureText(tag.GatewayKey, reading);
        // An empty text is reported as null, so the assistant sees a single "no reason on record"
        // value.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    // The asset is everything before the first colon of the key; a key without one
    // is its own answer.
    private static string? AssetFromKey(string? key)
    {
        // A null, empty or blank key has no asset.
        if (string.IsNullOrWhiteSpace(key)) return null;
        // The search is ordinal, so only the plain colon character splits the key.
        var colon = key.IndexOf(':', StringComparison.Ordinal);
        // colon > 0 means a key that starts with a colon is returned whole. For example,
        // "Pump1:Flow" gives "Pump1", ":Flow" gives ":Flow", and "Pump1" gives "Pump1".
        return colon > 0 ? key[..colon] : key;
    }
}
