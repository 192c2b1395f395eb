/*
 * Runs the device_discover tool, which turns one MCP call into a single scan by a protocol driver.
 * It first checks the driver name, then asks the discovery service whether that driver can
 * discover on this station. BuildOptions then turns the remaining arguments into one options
 * object, or returns a tool error that stops the call. Candidates stream from DiscoverAsync until
 * the limit is reached. Candidate flattens each one into the answer. A failure other than
 * cancellation becomes a tool error, and cancellation itself passes through to the caller.
 */
using System.ComponentModel;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using ModelContextProtocol.Server;
using AppLog = Lab.Desktop.Application.Diagnostics.AppLog;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The operate half of the server toolset: discovery, which goes out to the network, the buses and
/// the configured devices through the protocol drivers the Connector hosts. It changes nothing: the
/// candidates it answers are created with device_upsert and tag_upsert.
/// </summary>
[McpServerToolType]
public sealed class ServerOperateTools
{
    // How many candidates one answer carries at most, and how many of each candidate's points.
    private const int DefaultMaxDevices = 50;
    /// <summary>
    /// Candidate cuts each device's point list to this many, while pointCount still reports the
    /// device's full number of tags.
    /// </summary>
    private const int PointsPerDevice = 200;

    // How long an MQTT discovery listens by default for birth certificates.
    private const int DefaultListenSeconds = 10;

    /// <summary>
    /// Asked first whether a driver can discover, then streamed from for the candidates of one
    /// request.
    /// </summary>
    private readonly IDeviceDiscoveryService discovery;
    /// <summary>
    /// Only its Connector's device list is read here, to resolve the names of configured devices
    /// the arguments refer to.
    /// </summary>
    private readonly ICommunicationService communication;

    /// <summary>
    /// Both services are required, so a missing registration fails at construction rather than on
    /// the first tool call.
    /// </summary>
    public ServerOperateTools(IDeviceDiscoveryService discovery, ICommunicationService communication)
    {
        ArgumentNullException.ThrowIfNull(discovery);
        ArgumentNullException.ThrowIfNull(communication);
        this.discovery = discovery;
        this.communication = communication;
    }

    /// <summary>
    /// OpenWorld marks the tool, in MCP terms, as reaching outside the server: here the network,
    /// the buses and the equipment.
    /// </summary>
    [McpServerTool(Name = "device_discover", OpenWorld = true)]
    [Description(
        "Finds devices through a protocol driver, or lists the points of one configured device, without changing " +
        "the configuration. Pass 'driver' (driver_capabilities lists them and what each discovers). With 'device' " +
        "(a configured device's name) the driver reads that device's points (e.g. a Siemens CPU's variables, a " +
        "paired Matter node's points). Otherwise the driver searches: 'target' is the host or host:port it points at " +
        "where it needs one (Siemens, Snmp, Modbus TCP, OPC UA ...); driver=Mqtt listens on the broker " +
        "'mqttBrokerId' for Sparkplug B births; driver=Database reads the tables of 'databaseDevice' (optional " +
        "'databaseTables' pattern); driver=File reads a 'fileDevice' or a 'fileFolder'+'fileName'; driver=NiDaqmx and " +
        "driver=Scpi list what NI MAX and VISA know. Each candidate comes with its connection and its points; create " +
        "what you keep with device_upsert and tag_upsert.")]
    public async Task<object> DeviceDiscover(
        [Description("Driver kind, e.g. Siemens, Snmp, ModbusTcp, Mqtt, Database, File, Matter, NiDaqmx, Scpi.")]
        string driver,
        [Description("Host or host:port the search points at, for drivers that need one.")]
        string? target = null,
        [Description("A configured device's display name: list its points instead of searching for devices.")]
        string? device = null,
        [Description("Mqtt: id of the broker to listen on (mqtt_broker_list).")]
        string? mqttBrokerId = null,
        [Description("Mqtt: seconds to listen for births, 1 to 300 (default 10).")]
        int? listenSeconds = null,
        [Description("Mqtt: topic filter to listen to; omit for every Sparkplug B group.")]
        string? topicFilter = null,
        [Description("Database: the configured Database device whose sign-in the scan uses.")]
        string? databaseDevice = null,
        [Description("Database: a table name or pattern with * (e.g. Recipe*); omit for every table.")]
        string? databaseTables = null,
        [Description("File: a configured File device to read as it is configured.")]
        string? fileDevice = null,
        [Description("File: the folder to read, when no fileDevice is given.")]
        string? fileFolder = null,
        [Description("File: the file name or pattern in fileFolder.")]
        string? fileName = null,
        [Description("File: how the file is read (as the File driver's modes).")]
        string? fileMode = null,
        [Description("File: the content format (as the File driver's formats).")]
        string? fileFormat = null,
        [Description("At most this many candidates are answered (default 50).")]
        int? maxDevices = null,
        CancellationToken cancellationToken = default)
    {
        // Enum.TryParse also accepts numeric text such as "99", so IsDefined refuses numbers with
        // no named member. A null or blank driver fails TryParse and gets the same error.
        if (!Enum.TryParse<DriverKind>(driver?.Trim(), ignoreCase: true, out var kind) || !Enum.IsDefined(kind))
        {
            return McpToolSupport.Error(
                $"Unknown driver '{driver}'.",
                "Call driver_capabilities for the driver kinds this installation carries.");
        }

        // This is checked before any other argument is read, so an unsupported driver is refused
        // even when its arguments are valid.
        if (discovery.GetDiscoverySupport(kind) == DiscoverySupport.None)
        {
            return McpToolSupport.Error(
                $"The {kind} driver cannot discover on this station.",
                "Create the device by hand with device_upsert.");
        }

        // The device list is copied once, so the name lookups and the Database and File helpers
        // all see the same snapshot.
        var configured = communication.Connector.Devices.ToList();
        // A non-null result is the refusal to return. Options are only used when BuildOptions
        // returns null.
        if (BuildOptions(kind, configured, target, device, mqttBrokerId, listenSeconds, topicFilter,
                databaseDevice, databaseTables, fileDevice, fileFolder, fileName, fileMode, fileFormat,
                out var options) is { } refusal)
        {
            return refusal;
        }

        // With null the limit is 50; 0 becomes 1 and 5000 becomes 1000. Out-of-range values are
        // clamped rather than refused.
        var limit = Math.Clamp(maxDevices ?? DefaultMaxDevices, 1, 1000);
        var candidates = new List<object>();
        var truncated = false;
        try
        {
            await foreach (var found in discovery
                               .DiscoverAsync(new DeviceDiscoveryRequest(kind, options), null, cancellationToken)
                               .ConfigureAwait(false))
            {
                // The check comes before the add, so one candidate past the limit is pulled before
                // stopping. With limit 50, the 51st arrival sets truncated, so truncated is true
                // only when more really answered. Leaving the await foreach disposes the
                // enumerator, which ends the scan.
                if (candidates.Count == limit)
                {
                    truncated = true;
                    break;
                }

                candidates.Add(Candidate(found));
            }
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The OperationCanceledException filter keeps cancellation out of this branch, so a
            // cancelled call throws instead of answering a failure.
            return McpToolSupport.Error(
                $"{kind} discovery failed: {failure.Message}",
                "Check the target and that the equipment answers, then retry.");
        }

        // The count logged is the number of candidates kept, so a truncated scan logs the limit.
        AppLog.For(LogSource.Agent).Information(
            "MCP device_discover: {Driver} discovery found {Count} candidate(s)", kind, candidates.Count);
        // The answer always carries count and truncated. nextStep changes wording when nothing
        // answered.
        return new
        {
            driver = kind.ToString(),
            count = candidates.Count,
            truncated,
            devices = candidates,
            nextStep = candidates.Count == 0
                ? "Nothing answered. Check the target, the network and the equipment, or create the device by hand with device_upsert."
                : "Create the devices you keep with device_upsert, then their points with tag_upsert.",
        };
    }

    /// <summary>The discovery options for the arguments given, or the refusal that stops the scan.</summary>
    private static object? BuildOptions(
        DriverKind kind,
        IReadOnlyList<Device> configured,
        string? target,
        string? device,
        string? mqttBrokerId,
        int? listenSeconds,
        string? topicFilter,
        string? databaseDevice,
        string? databaseTables,
        string? fileDevice,
        string? fileFolder,
        string? fileName,
        string? fileMode,
        string? fileFormat,
        out DeviceDiscoveryOptions? options)
    {
        // Options start out null, so every refusal path below leaves them null.
        options = null;

        // A named device: read its points.
        if (!string.IsNullOrWhiteSpace(device))
        {
            // Only devices of the requested driver kind are matched, by trimmed name ignoring
            // case. A device of another driver with the same name is neither a match nor a
            // duplicate.
            var matches = configured
                .Where(candidate => candidate.DriverKind == kind
                    && string.Equals(candidate.Name, device.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0)
            {
                return McpToolSupport.Error(
                    $"No {kind} device is named '{device}'.",
                    "Call connector_browse to list the configured devices.");
            }

            // Names that differ only in case count as duplicates here, and the call is refused
            // rather than picking one.
            if (matches.Count > 1)
            {
                return McpToolSupport.Error(
                    $"More than one {kind} device is named '{device}'.",
                    "Rename one of them, then retry.");
            }

            // For Siemens, a target given with a device yields options that carry both the host
            // and the device id. Every other driver, and Siemens without a target, gets a tag scan
            // of the device id alone, and any target is ignored.
            options = kind == DriverKind.Siemens && !string.IsNullOrWhiteSpace(target)
                ? new SiemensDiscoveryOptions(target.Trim(), matches[0].Id)
                : new DeviceTagScanOptions(matches[0].Id);
            return null;
        }

        switch (kind)
        {
            case DriverKind.Mqtt:
            {
                // Guid.Empty is refused along with unparsable text, so an all-zero id never
                // reaches the broker lookup.
                if (!Guid.TryParse(mqttBrokerId?.Trim(), out var brokerId) || brokerId == Guid.Empty)
                {
                    return McpToolSupport.Error(
                        "An Mqtt discovery listens on one broker: mqttBrokerId is required.",
                        "Call mqtt_broker_list and pass one of its ids.");
                }

                var seconds = listenSeconds ?? DefaultListenSeconds;
                // The range is checked after the default is applied, and unlike maxDevices a value
                // outside it is refused, not clamped: 0 and 301 both fail.
                if (seconds is < 1 or > 300)
                {
                    return McpToolSupport.Error(
                        "listenSeconds must be between 1 and 300.",
                        "Choose a listening time in the supported range and retry.");
                }

                options = new MqttDiscoveryOptions(
                    brokerId, seconds, string.IsNullOrWhiteSpace(topicFilter) ? null : topicFilter.Trim());
                return null;
            }

            case DriverKind.Database:
            {
                // Database and File validation live in their helpers, which hand back the refusal
                // and the options together. Both are passed on unchanged.
                var refusal = DatabaseDiscoveryArguments.TryBuild(databaseDevice, databaseTables, configured, out var database);
                options = database;
                return refusal;
            }

            case DriverKind.File:
            {
                var refusal = FileDiscoveryArguments.TryBuild(
                    fileDevice, fileFolder, fileName, fileMode, fileFormat, configured, out var file);
                options = file;
                return refusal;
            }

            case DriverKind.Siemens:
                // A Siemens search with no device has nothing else to point at, so a blank target
                // is refused here.
                if (string.IsNullOrWhiteSpace(target))
                {
                    return McpToolSupport.Error(
                        "A Siemens discovery reads one CPU: target is required.",
                        "Pass target = the CPU's host.");
                }

                options = new SiemensDiscoveryOptions(target.Trim());
                return null;

            case DriverKind.ModbusTcp:
                if (string.IsNullOrWhiteSpace(target))
                {
                    return McpToolSupport.Error(
                        "A Modbus TCP discovery probes unit 1 of a host or of every address of a block: target is required.",
                        "Pass target = the host, host:port or an IPv4 block such as 192.168.0.0/24.");
                }

                // Port 0 leaves the port to the one target names, else the standard one.
                var modbusTcp = new ModbusTcpDiscoveryOptions(target.Trim(), 0, [1]);
                // The plan is built only for its ArgumentException; the plan object itself is
                // dropped, and the options are what the request carries.
                try
                {
                    // Checked as the page checks its scope, so a block or host the plan refuses is not scanned as nothing.
                    ModbusTcpDiscoveryPlan.Create(modbusTcp);
                }
                catch (ArgumentException refusal)
                {
                    // The plan's own exception message becomes the tool error's text.
                    return McpToolSupport.Error(refusal.Message,
                        "Pass target = the host, host:port or an IPv4 block from /24 to /32.");
                }

                options = modbusTcp;
                return null;

            case DriverKind.ModbusRtu:
                // Here target carries a serial line id rather than a host; text that is not a Guid
                // is refused.
                if (!Guid.TryParse(target?.Trim(), out var lineId))
                {
                    return McpToolSupport.Error(
                        "A Modbus RTU discovery sweeps the units of one serial line: target is the line's id.",
                        "Call serial_line_list and pass one of its ids as target.");
                }

                options = new ModbusRtuDiscoveryOptions(lineId);
                return null;
        }

        // Every other driver takes an optional target; without one it searches where it can.
        if (!string.IsNullOrWhiteSpace(target))
        {
            // With no target, options stay null and the request goes out without options, leaving
            // the driver to search where it can.
            options = new TargetDiscoveryOptions(target.Trim());
        }

        return null;
    }

    /// <summary>One candidate as the answer shows it: what it is, where it answers, and its points.</summary>
    private static object Candidate(Device device) => new
    {
        name = device.Name,
        driver = device.DriverKind.ToString(),
        host = device.Host,
        port = device.Port == 0 ? (int?)null : device.Port,
        serverId = device.ServerId,
        resourcePath = device.ResourcePath,
        pointCount = device.Tags.Count,
        points = device.Tags
            .Take(PointsPerDevice)
            .Select(tag => new
            {
                name = tag.Name,
                address = tag.Address,
                opcUaType = tag.OpcUaType.ToString(),
                accessType = tag.AccessType.ToString(),
                engineeringUnit = tag.EngineeringUnit,
            })
            .ToArray(),
    };
}
