/*
 * Exposes Model Context Protocol tools, found through the McpServerToolType and McpServerTool
 * attributes, that describe the Connector's drivers and list its serial lines. driver_capabilities
 * first reads which drivers are added to the station and the state of their prerequisites, then
 * projects every driver available in this installation into one anonymous object per driver.
 * Driver-specific details are filled only for the kinds they belong to and left null for the rest.
 * serial_line_list loads the persisted serial lines and returns their count with one summary per
 * line, ordered by name. Optional services arrive as null when not supplied, and driver
 * availability then falls back to listing every driver.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Tools that configure the Connector: its drivers, serial lines, devices and tags.
/// </summary>
[McpServerToolType]
public sealed partial class ConnectorConfigTools(
    ICommunicationService communication,
    IConnectorProvisioningService provisioning,
    HostServiceScopes scopes,
    ConfigurationMutationGate? configurationMutations = null,
    IDeviceDiscoveryService? discovery = null,
    IConfigurationRenameService? renames = null,
    IDriverAvailabilityService? driverAvailability = null,
    IInstrumentInformationService? instruments = null,
    INiDaqmxInformationService? daqmx = null,
    IFileDeviceInformationService? files = null,
    IDriverPrerequisiteService? prerequisites = null)
{
    /// <summary>
    /// A constant, so it can be used as an attribute argument such as a Description on a fileName
    /// parameter. It spells out the rules for a File device's name inside its folder: a relative
    /// name, date parts in braces, or an inbox pattern with fileMode Inbox.
    /// </summary>
    private const string FileNameParameterDescription =
        "File only: the file's name inside fileFolder (last.csv, results\\last.csv), with date parts in braces on the station's clock (Log_{yyyy-MM-dd}.csv), or with fileMode Inbox a pattern of files directly in the folder (Test_*.csv). Never a full path, never '..'. A device without one is saved and waits for it, not connected; '' clears it. See driver_capabilities file.fileName.";
    /// <summary>
    /// Constructor parameters are copied into readonly fields. Every service after provisioning
    /// defaults to null, so each nullable field below has to be null-checked before use, as
    /// IsDriverAvailable does.
    /// </summary>
    private readonly ICommunicationService _communication = communication;
    private readonly IConnectorProvisioningService _provisioning = provisioning;
    /// <summary>
    /// Null when no discovery service was supplied to the constructor.
    /// </summary>
    private readonly IDeviceDiscoveryService? _discovery = discovery;
    /// <summary>
    /// Consulted only by IsDriverAvailable. When it is null, every driver in Driver.All counts as
    /// available.
    /// </summary>
    private readonly IDriverAvailabilityService? _driverAvailability = driverAvailability;
    /// <summary>
    /// Only the scope factory is taken from HostServiceScopes. The wrapper itself is not stored.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory = scopes.ScopeFactory;
    /// <summary>
    /// Optional gate, stored as given and null by default.
    /// </summary>
    private readonly ConfigurationMutationGate? _configurationMutations = configurationMutations;
    private readonly IConfigurationRenameService? _renames = renames;
    private readonly IInstrumentInformationService? _instruments = instruments;
    private readonly INiDaqmxInformationService? _daqmx = daqmx;
    private readonly IFileDeviceInformationService? _files = files;
    private readonly IDriverPrerequisiteService? _prerequisites = prerequisites;

    /// <summary>
    /// Builds a fresh list on each call, so the result reflects driver availability at the moment
    /// it is called rather than when the tool object was created.
    /// </summary>
    private IReadOnlyList<Driver> AvailableDrivers()
    {
        var result = new List<Driver>();
        // Keeps the order of Driver.All and drops only the kinds that IsDriverAvailable rejects.
        // With no availability service nothing is dropped.
        result.AddRange(Driver.All.Where(driver => IsDriverAvailable(driver.Kind)));
        return result;
    }

    /// <summary>
    /// The null-conditional call yields null when no availability service exists, and ?? turns that
    /// into true. For example, with no service, IsDriverAvailable(DriverKind.Mqtt) is true; with a
    /// service that answers false, the Mqtt driver disappears from AvailableDrivers, ValidKindsHint
    /// and driver_capabilities alike.
    /// </summary>
    private bool IsDriverAvailable(DriverKind kind)
        => _driverAvailability?.IsAvailable(kind) ?? true;

    /// <summary>
    /// Joins the available kinds with ", " in Driver.All order. For example, if only ModbusTcp and
    /// Mqtt are available, the hint reads "ModbusTcp, Mqtt". Because it goes through
    /// AvailableDrivers, a kind this installation lacks is never offered as valid.
    /// </summary>
    private string ValidKindsHint()
        => string.Join(", ", AvailableDrivers().Select(driver => driver.Kind));

    /// <summary>
    /// ReadOnly, Idempotent and OpenWorld=false tell the client that calling this tool changes
    /// nothing and touches nothing outside the station. The long Description is the guidance the
    /// client reads, and it promises fields and null rules the projection below must keep. Examples
    /// are defaultPortByTransport and controllerFamilies being null for drivers other than the ones
    /// named, and prerequisite being null for drivers without one.
    /// </summary>
    [McpServerTool(Name = "driver_capabilities", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lists every protocol driver this installation carries and, per driver, the connection fields a device needs (device_upsert parameters). ModbusRtu also describes its required serialLine parent and the serial_line_* tools that own physical settings. It also lists the tag addressing model (free-text address and/or typed fields — tag_upsert parameters) and the supported OPC UA value types. Call this before device_upsert/tag_upsert to learn how a driver is addressed, e.g. Siemens tags read by address use s7Target/s7DbNumber/s7StartByte and Siemens tags read by name s7Variable, while Modbus tags use modbusEntity/modbusRegister. category is the family of equipment the driver reaches, the group the Connector page lists it under: Plcs, IndustrialProtocols, InstrumentsAndAcquisition, Wireless, WebAndApis or Test. added says whether the driver is added to the station, which is what draws it in the Connector tree under Drivers; a driver holding a device, a serial line or a broker is always added, and creating one of them with device_upsert, serial_line_upsert or mqtt_broker_upsert adds its driver. defaultPort is the port a device talks on when it names none (device_upsert port 0, or a device created without a port), null for a driver with no port. AvevaPi and Http dial the port of the transport the device speaks, so they also list defaultPortByTransport: https (443, the default transport and their defaultPort) and http (80, with usePlainHttp=true); every other driver lists null there. Rockwell also lists controllerFamilies: the device_upsert controllerFamily values, how each family's tags are addressed (controller tag name, PCCC data file address or Micro800 global variable name), whether it has a backplane slot and whether device_discover reads its tag list; every other driver lists null there. ModbusTcp also lists framings: the device_upsert and device_discover framing values (Mbap, the default, or Rtu: the RTU frame with its CRC sent raw over the socket, for a serial-to-Ethernet converter in transparent mode). ModbusRtu also lists transmissionModes: the serial_line_upsert mode values (Rtu, the default, or Ascii) with the serial formats each one accepts (serialFormatsByMode: Rtu takes the 8-bit formats only, Ascii takes the 7-bit ones too) and the automatic inter-frame silence each one keeps. Mqtt describes its required mqttBroker parent and the mqtt_broker_* tools that own the connection (host, port, TLS, sign-in, client id, keep-alive), and lists mqttModes: the device_upsert mqttMode values (Plain, the default: tags name a topic and the path to the value inside a JSON payload; SparkplugB: the device names its Sparkplug B group, edge node and device ids and tags name a metric of its birth certificate) with the device and tag fields each one reads. GenericSerialTcp (equipment with its own text or byte protocol: scales, barcode readers) describes in genericSerialTcp its transports (TcpClient, UdpListen, SerialLine), how a message ends, the checksums, the tag modes (a request it sends, or listening), the message filters, how the value is taken from a message, writes, and two worked examples; its serial devices hang on a serial line created with serial_line_upsert driver=GenericSerialTcp. Omron describes in omron its two protocols (Fins, the default: memory areas of CJ, CS and CP controllers over FINS/UDP, FINS/TCP or FINS over Host Link on a serial line; NjNx: NJ/NX variables by name over EtherNet/IP), the device fields and tag address each one reads, the FINS transports and node fields, the Host Link unit number, writes and discovery; its Host Link devices hang on a serial line created with serial_line_upsert driver=Omron. Siemens describes in siemens its two accesses (ByName, the default for a new device: S7CommPlus on an S7-1500 from firmware V2.9 or an S7-1200 from V4.5, tags named by variable with the type the CPU says, optimized blocks read; ByAddress: S7comm, tags typed by data block and byte), the device fields and tag address of each, how the CPU's types are read, the HMI boxes of TIA Portal, a CPU without the access by name, and discovery. Scpi (bench instruments: multimeters, power supplies, electronic loads, data acquisition units) describes in scpi its transports (Tcp, Visa, SerialLine), whether VISA is installed on this computer, the terminator, the write confirmation, the setup commands, how a tag's query, valueField and writeTemplate read and write, discovery and two worked examples; its serial devices hang on a serial line created with serial_line_upsert driver=Scpi. NiDaqmx (National Instruments cDAQ, USB and PCI Express hardware through the NI-DAQmx installed on this computer) describes in niDaqmx the device name (daqmxDevice), the measurements a tag reads or drives on its physical channel with the daqmx* fields, types, access and unit of each, reads, writes and discovery. Snmp (UPS units, PDUs, switches, technical room sensors) describes in snmp its versions and the credentials each takes, the SNMPv3 security levels and protocols, the timeout and retries, the tag address (an OID in numbers or a built-in name with its instance), the types each object reads as, the built-in names, reads, writes, discovery and two worked examples. File (values another program writes to a file in a local or network folder: CSV, free text, JSON, XML) describes in file the simple path, the folder it never leaves, the file name with its date parts, one file or an inbox, the address of a tag in each format, the sources, the text settings read off the file, the writes and three worked examples. Database (values a factory system keeps in a table of SQL Server, PostgreSQL, MySQL/MariaDB or SQLite, or of any database through ODBC) describes in database each database and its fields, the encryption, the two ways a tag reads (fields or its own query), the two ways it writes (the cell or its own command), the rule that a value only enters as @value or @now, the timeouts, the least-privilege advice, discovery and four worked examples. A driver whose devices need something this product cannot ship (a vendor's runtime its library loads; today FlukeNetDaq, the Visual C++ 2005 runtime; NiDaqmx, NI-DAQmx; Scpi, a 64-bit VISA for its Visa devices; Database, a 64-bit ODBC driver for each Odbc device; OpcDa, the OPC Core Components) describes it in prerequisite: what is missing, installed (true, false, or null while the Connector runtime is stopped, the driver is not added to the station or it has not been able to look yet), the official download page, the file, how to install it, the known stumble and what happens next; every other driver lists null there. When installed is false, give the person all of it, step by step, before anything about that driver's devices. One with perDevice true is checked for each device instead (installed stays null): a device that lacks it says so in its error, with every step. When no driver listed here reaches the equipment the person names, say so plainly and, where report_draft is listed, offer to request the driver from Fentatia with it (kind DriverRequest, with the make, model, protocol and what was tried).")]
    public async Task<object> DriverCapabilities(CancellationToken cancellationToken = default)
    {
        // Read first because it feeds two things: the per-driver added flag and the prerequisite
        // lookup. Both then describe the same snapshot of the station.
        var added = await AddedDriversAsync(cancellationToken).ConfigureAwait(false);

        // Fetched once for all drivers instead of once per driver. For each driver, the result is
        // handed to PrerequisiteCapability together with whether that driver is added. That
        // matters because the Description says installed stays null for a driver that is not
        // added.
        var prerequisites = await PrerequisitesInstalledAsync(added, cancellationToken).ConfigureAwait(false);
        // Each driver's properties are chosen by comparing driver.Kind, and a property that does
        // not apply is null. For discoveryTarget and deviceFields, six kinds (ModbusTcp,
        // ModbusRtu, Mqtt, Snmp, File, Database) get fixed text and matching device_discover
        // parameter names. Any other kind falls back to DiscoveryTargetHint: deviceFields is
        // ["target"] when that hint exists and an empty array when it is null. The pollingInterval
        // range of 0 to 1000 ms, default 0, appears only for ModbusTcp. serialFormats and
        // defaultSerialFormat appear for every kind that SerialLine.Serves accepts.
        var drivers = AvailableDrivers().Select(driver => new
        {
            kind = driver.Kind.ToString(),
            displayName = driver.DisplayName,
            category = driver.Category.ToString(),

            // Whether this driver is added to the station — the fact the Connector tree
            // shows under Drivers.
            added = added.Contains(driver.Kind),

            description = driver.Description,
            defaultPort = DefaultPortOf(driver),
            defaultPortByTransport = DefaultPortByTransportOf(driver),
            supportsDiscovery = driver.SupportsDiscovery,
            discoveryTarget = driver.Kind == DriverKind.ModbusTcp
                ? "IPv4 host or CIDR (/24 to /32); optional port, unitIds, minimumTransactionIntervalMs and framing parameters"
                : driver.Kind == DriverKind.ModbusRtu
                    ? "Stable id from serial_line_list; optional startUnitId/endUnitId range"
                    : driver.Kind == DriverKind.Mqtt
                        ? "Stable id from mqtt_broker_list; optional listenSeconds (3 to 60, default 10) and topicFilter"
                        : driver.Kind == DriverKind.Snmp
                            ? "The agent's host or host:port with snmpVersion (V1 or V2c) and snmpCommunity, or snmpDevice naming a configured Snmp device (the only way to scan SNMPv3); optional snmpSubtrees and snmpSubtree"
                            : driver.Kind == DriverKind.File
                                ? "fileFolder, fileName and fileFormat (optional fileMode) typed for the scan, or fileDevice naming a configured File device"
                                : driver.Kind == DriverKind.Database
                                    ? "databaseDevice naming a configured Database device (the scan signs in as the device does); optional databaseTables, a table name or a pattern with *"
                                    : driver.DiscoveryTargetHint,
            deviceFields = driver.Kind == DriverKind.ModbusTcp
                ? new[] { "target", "port", "unitIds", "minimumTransactionIntervalMs", "framing" }
                : driver.Kind == DriverKind.ModbusRtu
                    ? new[] { "serialLineId", "startUnitId", "endUnitId" }
                : driver.Kind == DriverKind.Mqtt
                    ? new[] { "mqttBrokerId", "listenSeconds", "topicFilter" }
                : driver.Kind == DriverKind.Snmp
                    ? new[] { "target", "port", "snmpVersion", "snmpCommunity", "snmpDevice", "snmpSubtrees", "snmpSubtree" }
                : driver.Kind == DriverKind.File
                    ? new[] { "fileDevice", "fileFolder", "fileName", "fileMode", "fileFormat" }
                : driver.Kind == DriverKind.Database
                    ? new[] { "databaseDevice", "databaseTables" }
                : driver.DiscoveryTargetHint is null ? [] : new[] { "target" },
            pollingInterval = driver.Kind == DriverKind.ModbusTcp
                ? new
                {
                    minimumMs = 0,
                    maximumMs = 1000,
                    defaultMs = 0
                }
                : null,
            supportsPollingInterval = driver.SupportsPollingInterval,
            supportsTagWrites = driver.SupportsTagWrites,
            // The field a device names its parent with, null when the driver has none.
            serialLineField = driver.Kind == DriverKind.ModbusRtu
                ? "serialLine"
                : driver.Kind is DriverKind.GenericSerialTcp or DriverKind.Scpi
                    ? "serialLine when transport is SerialLine"
                    : driver.Kind == DriverKind.Omron
                        ? "serialLine when finsTransport is HostLink"
                : driver.Kind == DriverKind.Mqtt
                    ? "mqttBroker"
                    : null,
            supportedParameters = DeviceFieldNames(driver),

            // The serial line a device of this driver hangs on, null when it has none.
            serialLine = driver.Kind == DriverKind.GenericSerialTcp
                ? GenericSerialLineCapabilities()
                : driver.Kind == DriverKind.Scpi
                    ? ScpiSerialLineCapabilities()
                    : driver.Kind == DriverKind.Omron
                        ? OmronSerialLineCapabilities()
                        : driver.Kind == DriverKind.ModbusRtu
                            ? new
                            {
                                required = true,
                                deviceField = "serialLineId",
                                tools = new[] { "serial_line_list", "serial_line_upsert", "serial_line_delete" },
                                lineFields = new[] { "name", "enabled", "serialPort", "baudRate", "serialFormat", "mode", "responseTimeoutMs", "minimumTransactionIntervalMs" },
                                settingsCarried = new[] { "serialPort", "baudRate", "serialFormat", "mode", "responseTimeoutMs" },
                                automaticTimingReported = true,
                                timing = new
                                {
                                    configuredProperty = "minimumTransactionIntervalMs",
                                    automaticProperty = "automaticInterFrameSilenceMs",
                                    effectiveProperty = "effectiveInterFrameSilenceMs"
                                },
                                minimumTransactionInterval = new
                                {
                                    minimumMs = 0,
                                    maximumMs = 1000,
                                    defaultMs = 0
                                },
                                cascade = "cascadeDevices=true",
                                responseTimeout = new
                                {
                                    minimumMs = 100,
                                    maximumMs = 60000,
                                    defaultMs = 1000
                                }
                            }
                            : null,
            // The serial formats a line of this driver accepts, by their codes, and the
            // one a new line gets; null when the driver has no serial line.
            serialFormats = SerialLine.Serves(driver.Kind)
                ? SerialLineFormat.All.Select(format => format.Code).ToArray()
                : null,
            defaultSerialFormat = SerialLine.Serves(driver.Kind)
                ? SerialLine.DefaultFormatFor(driver.Kind).Code
                : null,
            // Which serial formats each transmission mode accepts, null when the
            // driver has none: Rtu the eight bit formats, Ascii the seven bit ones too.
            serialFormatsByMode = driver.Kind == DriverKind.ModbusRtu
                ? new
                {
                    rtu = SerialLineFormat.For(ModbusSerialMode.Rtu).Select(format => format.Code).ToArray(),
                    ascii = SerialLineFormat.For(ModbusSerialMode.Ascii).Select(format => format.Code).ToArray()
                }
                : null,
            transmissionModes = driver.Kind == DriverKind.ModbusRtu ? TransmissionModeCapabilities() : null,
            mqttBroker = driver.Kind == DriverKind.Mqtt ? MqttBrokerCapabilities() : null,
            mqttModes = driver.Kind == DriverKind.Mqtt ? MqttModeCapabilities() : null,
            framings = driver.Kind == DriverKind.ModbusTcp ? FramingCapabilities() : null,
            genericSerialTcp = driver.Kind == DriverKind.GenericSerialTcp ? GenericSerialTcpCapabilities() : null,
            omron = driver.Kind == DriverKind.Omron ? OmronCapabilities() : null,
            siemens = driver.Kind == DriverKind.Siemens ? SiemensCapabilities() : null,
            scpi = driver.Kind == DriverKind.Scpi ? ScpiCapabilities() : null,
            niDaqmx = driver.Kind == DriverKind.NiDaqmx ? NiDaqmxCapabilities() : null,
            flukeNetDaq = driver.Kind == DriverKind.FlukeNetDaq ? FlukeNetDaqCapabilities() : null,
            // What a driver's devices need that the product cannot ship, null for a
            // driver with no prerequisite.
            prerequisite = PrerequisiteCapability(driver.Kind, added.Contains(driver.Kind), prerequisites),
            snmp = driver.Kind == DriverKind.Snmp ? SnmpCapabilities() : null,
            file = driver.Kind == DriverKind.File ? FileCapabilities() : null,
            database = driver.Kind == DriverKind.Database ? DatabaseCapabilities() : null,
            // The tag addressing models, per driver: a free-text address (the
            // tag_upsert 'address' parameter, with its own label and example hint)
            // and typed fields (the tag_upsert parameters named by typedFields).
            addressing = driver.HasFreeTextAddress
                ? new
                {
                    freeText = true,
                    label = driver.AddressLabel,
                    hint = driver.AddressHint,
                    typedFields = TypedTagFieldNames(driver.Kind)
                }
                : new
                {
                    freeText = false,
                    label = (string?)null,
                    hint = driver.AddressHint,
                    typedFields = TypedTagFieldNames(driver.Kind)
                },
            controllerFamilies = driver.Kind == DriverKind.Rockwell ? RockwellFamilyCapabilities() : null,
            // The OPC UA value types the driver supports, each by its own name.
            supportedValueTypes = driver.SupportedOpcUaTypes
                .OrderBy(type => type).Select(type => type.ToString()).ToArray()
        }).ToArray();
        // Wraps the array in an object with a single drivers property, so the tool's result is a
        // named object rather than a bare array.
        return new { drivers };
    }

    // The serial_line_* tools own a line's name, its serial port and its mode:
    // the settings that belong to the station. device_upsert names the line it
    // uses, so nothing a line carries is set twice.

    [McpServerTool(Name = "serial_line_list", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lists every persisted serial line, of Modbus RTU, of GenericSerialTcp, of Scpi and of Omron, including disabled and empty lines. Each result names its driver; a Modbus RTU line also reports its mode, response timeout, configured interval, automatic protocol silence and effective maximum, which a line of another driver does not have. Use the stable id as serialLineId in device_upsert and device_discover; the friendly name may be changed without breaking those references.")]
    public async Task<object> SerialLineList(CancellationToken cancellationToken = default)
    {
        // Loads all persisted serial lines regardless of driver or enabled state. The Description
        // promises that disabled and empty lines are included.
        var lines = await LoadSerialLinesAsync(cancellationToken).ConfigureAwait(false);

        // The lines property carries the count, not the lines themselves; the summaries are under
        // items. Ordering is ordinal but case-insensitive, so names "b", "A" and "c" come back as
        // A, b, c. Each line is turned into its summary by SerialLineSummary, and only after
        // sorting.
        return new
        {
            lines = lines.Count,
            items = lines.OrderBy(line => line.Name, StringComparer.OrdinalIgnoreCase)
                .Select(SerialLineSummary).ToArray()
        };
    }
}
