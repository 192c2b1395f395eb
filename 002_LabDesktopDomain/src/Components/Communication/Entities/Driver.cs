/*
 * Describes the communication transports the station can use, and builds each device's base
 * address from the device's settings. Driver instances come only from the private constructor,
 * called once per kind in BuildRegistry; For looks one up, falling back to the simulated driver,
 * and All lists them in display order. Each driver carries its scheme, labels, default port, the
 * DriverField flags of the settings it needs, the OPC UA data types its tags may take, and
 * optional discovery texts, while the Kind-based properties answer behaviour questions.
 * BuildBaseUri runs a per-driver function over a Device, and most of these functions share helpers
 * that resolve host and port, fall back to localhost and default ports, and bracket IPv6 hosts.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// Only BuildRegistry creates instances, one per kind, so two lookups of the same kind return the
/// same object.
/// </summary>
public sealed class Driver
{
    public const string DefaultModbusRtuSerialPort = "COM1";
    /// <summary>
    /// The per-driver address builder, set once in the constructor. It is reached only through
    /// BuildBaseUri, which rejects a null device before calling it.
    /// </summary>
    private readonly Func<Device, string> _buildBaseUri;

    /// <summary>
    /// Private so that the registry alone decides which drivers exist. The last three parameters
    /// are optional: only some drivers pass discovery texts, and the simulated driver passes no
    /// type set.
    /// </summary>
    private Driver(DriverKind kind, string scheme, string displayName, DriverCategory category, string description,
        int defaultPort, DriverField fields, string addressHint,
        Func<Device, string> buildBaseUri, IReadOnlySet<OpcUaDataType>? supportedOpcUaTypes = null,
        string? discoveryTargetHint = null, string? discoveryTargetRequirement = null)
    {
        Kind = kind;
        Scheme = scheme;
        DisplayName = displayName;
        Category = category;
        Description = description;
        DefaultPort = defaultPort;
        Fields = fields;
        AddressHint = addressHint;
        _buildBaseUri = buildBaseUri;
        // A driver given no type set offers the full OpcUaDataType enumeration. In this registry
        // that happens only for Simulated, whose tags may take any type. This line reads
        // _allOpcUaTypes, which is initialised earlier in textual order than the registry, so it
        // is already set when BuildRegistry runs.
        SupportedOpcUaTypes = supportedOpcUaTypes ?? _allOpcUaTypes;
        DiscoveryTargetHint = discoveryTargetHint;
        DiscoveryTargetRequirement = discoveryTargetRequirement;
    }

    public DriverKind Kind { get; }
    /// <summary>
    /// The URI scheme of the transport, such as "modbus+tcp" or "opc.tcp". The address builders
    /// write their own prefixes rather than reading this value.
    /// </summary>
    public string Scheme { get; }
    public string DisplayName { get; }
    public DriverCategory Category { get; }
    public string Description { get; }
    /// <summary>
    /// The protocol's fixed port, or zero where the device has no port of its own, as with Modbus
    /// RTU, whose line settings come from the serial line. Callers that must honour the encryption
    /// switch use DefaultPortFor rather than this value.
    /// </summary>
    public int DefaultPort { get; }

    /// <summary>
    /// The port a freshly listed device starts from: the driver's default where it has a port field
    /// whose port does not follow the transport, and zero otherwise.
    /// </summary>
    public int NewDevicePort => Has(DriverField.Port) && !PortFollowsTransport ? DefaultPort : 0;

    /// <summary>
    /// Bit flags naming the device settings this transport uses, for example Host | Port | UnitId
    /// for Modbus TCP. Has tests them.
    /// </summary>
    public DriverField Fields { get; }
    public string AddressHint { get; }
    /// <summary>
    /// The value types a tag of this transport may be given. The sets are shared static instances
    /// and exposed read-only.
    /// </summary>
    public IReadOnlySet<OpcUaDataType> SupportedOpcUaTypes { get; }

    /// <summary>
    /// Only Simulated counts as not real.
    /// </summary>
    public bool IsReal => Kind != DriverKind.Simulated;
    /// <summary>
    /// Both Modbus variants carry a unit id, matching the UnitId flag in their Fields.
    /// </summary>
    public bool UsesUnitId => Kind is DriverKind.ModbusTcp or DriverKind.ModbusRtu;
    /// <summary>
    /// The answer comes from SerialLine.Serves, so the set of kinds that may use serial lines is
    /// kept with the serial-line type.
    /// </summary>
    public bool UsesSerialLines => SerialLine.Serves(Kind);
    /// <summary>
    /// Only Modbus RTU must have one. Its address builder throws InvalidOperationException when the
    /// device has no loaded serial line.
    /// </summary>
    public bool RequiresSerialLine => Kind == DriverKind.ModbusRtu;
    /// <summary>
    /// This list and the discovery texts are kept separately. Some kinds here, such as Simulated
    /// and Modbus TCP, are built without a DiscoveryTargetHint, so callers must allow for a null
    /// hint even when discovery is supported.
    /// </summary>
    public bool SupportsDiscovery => Kind is DriverKind.Simulated or DriverKind.ModbusTcp
        or DriverKind.ModbusRtu or DriverKind.OpcUa or DriverKind.OpcDa or DriverKind.Siemens
        or DriverKind.Rockwell or DriverKind.BacNet or DriverKind.Ocpp or DriverKind.Redfish
        or DriverKind.Matter or DriverKind.AvevaPi or DriverKind.Mqtt or DriverKind.Omron
        or DriverKind.Scpi or DriverKind.NiDaqmx or DriverKind.Snmp or DriverKind.File or DriverKind.Database;

    /// <summary>
    /// True for the web-based transports whose devices accept commands: Redfish, AVEVA PI and HTTP.
    /// </summary>
    public bool SupportsDeviceCommands => Kind is DriverKind.Redfish or DriverKind.AvevaPi or DriverKind.Http;
    /// <summary>
    /// The placeholder for a discovery target field, set only for drivers whose scan needs one: OPC
    /// UA, OPC DA, Siemens, BACnet, Redfish, AVEVA PI, Omron and SCPI. Null otherwise.
    /// </summary>
    public string? DiscoveryTargetHint { get; }
    /// <summary>
    /// The longer explanation of what a scan target must look like, passed alongside the hint. Null
    /// where no hint is given.
    /// </summary>
    public string? DiscoveryTargetRequirement { get; }

    /// <summary>
    /// Whether a tag under this transport has a polling interval of its own. Mitsubishi MC, BACnet,
    /// IEC 61850, OCPP, LoRaWAN and MQTT tags have none.
    /// </summary>
    public bool SupportsPollingInterval =>
        Kind is not (DriverKind.Mitsubishi or DriverKind.BacNet or DriverKind.Iec61850 or DriverKind.Ocpp
            or DriverKind.LoRaWan or DriverKind.Mqtt);

    /// <summary>
    /// True for the protocols whose equipment decides when it talks: the chargers of
    /// <see cref="DriverKind.Ocpp"/> and the devices of <see cref="DriverKind.LoRaWan"/> report at
    /// moments of their own choosing, while every other protocol's equipment answers the station.
    /// </summary>
    public bool EquipmentConnectsInbound => Kind is DriverKind.Ocpp or DriverKind.LoRaWan;

    /// <summary>
    /// The protocols whose "Waiting" reading is not an error: those whose equipment connects inbound,
    /// and generic serial/TCP, SNMP and file devices.
    /// </summary>
    public bool WaitingIsNotSilence =>
        EquipmentConnectsInbound || Kind is DriverKind.GenericSerialTcp or DriverKind.Snmp or DriverKind.File;

    /// <summary>
    /// False for the protocols whose equipment decides on its own what to report, so the station only
    /// listens.
    /// </summary>
    public bool SupportsTagWrites => Kind is not (DriverKind.Ocpp or DriverKind.LoRaWan);

    /// <summary>Whether the address is a free-text path or identifier (protocol-specific format).</summary>
    public bool HasFreeTextAddress => Kind is DriverKind.OpcUa or DriverKind.OpcDa or DriverKind.Rockwell
        or DriverKind.Beckhoff or DriverKind.Mitsubishi or DriverKind.Iec61850 or DriverKind.Redfish
        or DriverKind.AvevaPi or DriverKind.Http or DriverKind.Mqtt or DriverKind.Omron or DriverKind.Scpi
        or DriverKind.NiDaqmx or DriverKind.Snmp;

    /// <summary>
    /// The label shown for a tag's address field. Kinds without an entry, such as Modbus, Siemens
    /// and BACnet, whose addresses are typed fields, fall to the generic "Address".
    /// </summary>
    public string AddressLabel => Kind switch
    {
        DriverKind.OpcUa => "Node id",
        DriverKind.Beckhoff => "Symbol",
        DriverKind.Mitsubishi => "Device address",
        DriverKind.Iec61850 => "MMS path",
        DriverKind.Rockwell => "Controller tag",
        DriverKind.Redfish => "Resource path",
        DriverKind.AvevaPi => "PI path",
        DriverKind.Http => "Path",
        DriverKind.Mqtt => "Topic or metric",
        DriverKind.Omron => "Memory address or variable name",
        DriverKind.Scpi => "Query",
        DriverKind.NiDaqmx => "Physical channel",
        DriverKind.Snmp => "OID",
        DriverKind.OpcDa => "Item id",
        _ => "Address"
    };

    /// <summary>
    /// True only when every bit of the given flag value is set in Fields, so a combined value such
    /// as Host | Port needs both. Example: Modbus TCP has Host | Port | UnitId, so
    /// Has(DriverField.Port) is true; Siemens has Host | RackSlot, so it is false.
    /// </summary>
    public bool Has(DriverField field) => (Fields & field) == field;

    /// <summary>
    /// The default port of this transport: where the port follows the encryption switch, the HTTP or
    /// HTTPS default; otherwise <see cref="DefaultPort"/>.
    /// </summary>
    public int DefaultPortFor(bool usePlainHttp) => PortFollowsTransport
        ? HttpServiceEndpoint.DefaultPort(usePlainHttp)
        : DefaultPort;

    /// <summary>
    /// Whether the default port depends on plain HTTP versus HTTPS: PI Web API and HTTP.
    /// </summary>
    public bool PortFollowsTransport => Kind is DriverKind.AvevaPi or DriverKind.Http;

    /// <summary>
    /// Produces the base address of a device under this driver, using the builder supplied at
    /// registration. Builders may throw, as Modbus RTU does without a serial line.
    /// </summary>
    public string BuildBaseUri(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The builder is not checked against the device's own DriverKind. Calling this on a driver
        // other than For(device.DriverKind) still runs this driver's builder.
        return _buildBaseUri(device);
    }

    /// <summary>
    /// A kind missing from the registry gets the simulated driver instead of an exception. This
    /// means a new kind that is never registered would quietly behave as simulated.
    /// </summary>
    public static Driver For(DriverKind kind) => _byKind.TryGetValue(kind, out var driver)
        ? driver
        : _byKind[DriverKind.Simulated];

    /// <summary>
    /// The full set built from every value of the enumeration. It serves as the default for drivers
    /// registered without a type set.
    /// </summary>
    private static readonly IReadOnlySet<OpcUaDataType> _allOpcUaTypes =
        new HashSet<OpcUaDataType>(Enum.GetValues<OpcUaDataType>());

    // The four every protocol speaks: a switch, a count, a measurement and a message.
    private static readonly IReadOnlySet<OpcUaDataType> _basicFour = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Int32, OpcUaDataType.Float, OpcUaDataType.String
    };

    // Modbus registers: coils and discrete inputs are bits, holding and input registers are words
    // of 16 bits.
    private static readonly IReadOnlySet<OpcUaDataType> _modbusTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Int16, OpcUaDataType.UInt16, OpcUaDataType.Int32,
        OpcUaDataType.Float, OpcUaDataType.String
    };

    // The types the OPC UA client reads and writes.
    private static readonly IReadOnlySet<OpcUaDataType> _opcUaClientTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Byte, OpcUaDataType.Int16, OpcUaDataType.Int32, OpcUaDataType.Int64,
        OpcUaDataType.Float, OpcUaDataType.Double, OpcUaDataType.String
    };

    /// <summary>
    /// The OPC DA item types: signed and unsigned integers of every width, both floating-point
    /// sizes, text and DateTime.
    /// </summary>
    private static readonly IReadOnlySet<OpcUaDataType> _opcDaTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.SByte, OpcUaDataType.Byte, OpcUaDataType.Int16, OpcUaDataType.UInt16,
        OpcUaDataType.Int32, OpcUaDataType.UInt32, OpcUaDataType.Int64, OpcUaDataType.UInt64, OpcUaDataType.Float,
        OpcUaDataType.Double, OpcUaDataType.String, OpcUaDataType.DateTime
    };

    // S7 variables carry their own type, so the tag offers its whole range rather than the basic
    // four: the type changes how many bytes leave the PLC and how they are read.
    private static readonly IReadOnlySet<OpcUaDataType> _s7Types = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.SByte, OpcUaDataType.Byte, OpcUaDataType.Int16, OpcUaDataType.UInt16,
        OpcUaDataType.Int32, OpcUaDataType.UInt32, OpcUaDataType.Int64, OpcUaDataType.UInt64, OpcUaDataType.Float,
        OpcUaDataType.Double, OpcUaDataType.String, OpcUaDataType.DateTime
    };

    // EtherNet/IP (CIP) atomic types; a string is not one of them.
    private static readonly IReadOnlySet<OpcUaDataType> _eipTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.SByte, OpcUaDataType.Byte, OpcUaDataType.Int16, OpcUaDataType.UInt16,
        OpcUaDataType.Int32, OpcUaDataType.UInt32, OpcUaDataType.Int64, OpcUaDataType.UInt64, OpcUaDataType.Float,
        OpcUaDataType.Double
    };

    // Redfish resources and AVEVA PI point attributes are JSON: counters, temperatures, firmware
    // versions and serial numbers, never a byte.
    private static readonly IReadOnlySet<OpcUaDataType> _jsonRestTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Int32, OpcUaDataType.Int64, OpcUaDataType.Float, OpcUaDataType.Double,
        OpcUaDataType.String
    };

    // LoRaWAN devices report one value per uplink.
    private static readonly IReadOnlySet<OpcUaDataType> _loRaTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Byte, OpcUaDataType.Int16, OpcUaDataType.Int32,
        OpcUaDataType.Float, OpcUaDataType.String
    };

    // OCPP charge-point values: numbers and text.
    private static readonly IReadOnlySet<OpcUaDataType> _ocppTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Int32, OpcUaDataType.Float, OpcUaDataType.Double, OpcUaDataType.String
    };

    // Matter attributes are booleans, counters, temperatures and names.
    private static readonly IReadOnlySet<OpcUaDataType> _matterTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Int32, OpcUaDataType.UInt32, OpcUaDataType.Float,
        OpcUaDataType.Double, OpcUaDataType.String
    };

    // IEC 61850 report attributes are whole numbers, real measures or names.
    private static readonly IReadOnlySet<OpcUaDataType> _iecTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Int32, OpcUaDataType.Int64, OpcUaDataType.Float,
        OpcUaDataType.String
    };

    // MQTT publishers (a Sparkplug gateway above all) vary in what they send: a process variable
    // travels sometimes as a floating-point value, sometimes as an integer, and occasionally as text.
    private static readonly IReadOnlySet<OpcUaDataType> _mqttTypes = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean, OpcUaDataType.Int16, OpcUaDataType.Int32, OpcUaDataType.Int64,
        OpcUaDataType.Float, OpcUaDataType.Double, OpcUaDataType.String, OpcUaDataType.DateTime
    };

    // The types of Omron FINS memory areas together with those of NJ/NX variables.
    private static readonly IReadOnlySet<OpcUaDataType> _omronTypes = new HashSet<OpcUaDataType>(
        OmronFinsAddress.AllValueTypes
            .Concat(OmronTagAddress.NjNxValueTypes));

    // The value types of the NI-DAQmx measurements.
    private static readonly IReadOnlySet<OpcUaDataType> _daqmxTypes =
        new HashSet<OpcUaDataType>(DaqmxMeasurements.AllValueTypes);

    // The value types of the Fluke NetDAQ tag addresses.
    private static readonly IReadOnlySet<OpcUaDataType> _netDaqTypes =
        new HashSet<OpcUaDataType>(NetDaqTagAddress.AllValueTypes);

    /// <summary>
    /// Static initialisers run in textual order, so this line must stay below every type set it
    /// reads. If it came first, those sets would still be null when BuildRegistry passes them, and
    /// the constructor would replace the nulls with _allOpcUaTypes, or with null if that too were
    /// not yet set.
    /// </summary>
    private static readonly IReadOnlyDictionary<DriverKind, Driver> _byKind = BuildRegistry();

    /// <summary>
    /// Must come after _byKind, because each entry calls For, which reads the registry. The order
    /// here is the display order. A kind listed here but never registered would appear as a second
    /// simulated driver, because of the fallback in For.
    /// </summary>
    public static IReadOnlyList<Driver> All { get; } =
    [
        For(DriverKind.Simulated),
        For(DriverKind.ModbusTcp),
        For(DriverKind.ModbusRtu),
        For(DriverKind.OpcUa),
        For(DriverKind.OpcDa),
        For(DriverKind.Siemens),
        For(DriverKind.Rockwell),
        For(DriverKind.Beckhoff),
        For(DriverKind.Mitsubishi),
        For(DriverKind.BacNet),
        For(DriverKind.Iec61850),
        For(DriverKind.Ocpp),
        For(DriverKind.Redfish),
        For(DriverKind.Matter),
        For(DriverKind.LoRaWan),
        For(DriverKind.AvevaPi),
        For(DriverKind.Http),
        For(DriverKind.Mqtt),
        For(DriverKind.GenericSerialTcp),
        For(DriverKind.Omron),
        For(DriverKind.Scpi),
        For(DriverKind.NiDaqmx),
        For(DriverKind.FlukeNetDaq),
        For(DriverKind.Snmp),
        For(DriverKind.File),
        For(DriverKind.Database)
    ];

    /// <summary>
    /// Each call resolves afresh from the device's kind, host, port and resource path. Helpers that
    /// need both host and port from one reading call this once and pass the result on.
    /// </summary>
    private static DeviceHostReading Resolved(Device d) =>
        DeviceHostAddress.Resolve(d.DriverKind, d.Host, d.Port, d.ResourcePath);

    /// <summary>
    /// An empty resolved host means the local machine, so addresses read "localhost" rather than
    /// leaving the host empty.
    /// </summary>
    private static string HostOf(DeviceHostReading resolved) =>
        resolved.Host.Length == 0 ? "localhost" : resolved.Host;

    private static string Host(Device d) => HostOf(Resolved(d));

    /// <summary>
    /// An explicit resolved port wins; otherwise the driver default applies. Example: a Mitsubishi
    /// device with no port resolves to null, so DefaultPortOf gives 5007.
    /// </summary>
    private static int Port(Device d) => Resolved(d).Port ?? DefaultPortOf(d);

    /// <summary>
    /// The port <paramref name="d"/> uses if it names none: the driver's default, following the
    /// encryption switch where the transport has a port for each case.
    /// </summary>
    private static int DefaultPortOf(Device d) => For(d.DriverKind).DefaultPortFor(d.UsePlainHttp);

    /// <summary>
    /// The resource path after DeviceHostAddress has resolved it, which may differ from the raw
    /// device field.
    /// </summary>
    private static string ResourcePath(Device d) => Resolved(d).ResourcePath;

    /// <summary>
    /// Builds "host:port" from one resolved reading, falling back to localhost and the default port
    /// as needed.
    /// </summary>
    private static string Authority(Device d)
    {
        var resolved = Resolved(d);
        // The four-line helper builds the string. Example: an empty host and no port under OPC UA
        // give "localhost:4840".
        return Authority(HostOf(resolved), resolved.Port ?? DefaultPortOf(d));
    }

    /// <summary>
    /// The address of a PI device: the host, the port that follows the encryption switch, and the
    /// resource path, combined by <see cref="PiWebApiEndpoint"/>.
    /// </summary>
    private static string PiWebApiAddress(Device d)
    {
        // Resolved once, so the host, port and resource path all come from the same reading.
        var resolved = Resolved(d);
        // For PI the default follows UsePlainHttp through DefaultPortFor, because AvevaPi is one
        // of the kinds whose port follows the transport.
        var port = resolved.Port ?? DefaultPortOf(d);
        // PiWebApiEndpoint combines the authority, the path and the choice between plain HTTP and
        // HTTPS into the final address.
        return PiWebApiEndpoint.Build(
            Authority(HostOf(resolved), port), resolved.ResourcePath, d.UsePlainHttp);
    }

    /// <summary>
    /// Brackets an IPv6 host so the colon before the port and the colons inside it do not read as
    /// one; a host already carrying brackets is left alone. The port is left out when it is not positive.
    /// </summary>
    private static string Authority(string host, int port)
    {
        // Any host holding a colon is treated as an IPv6 literal unless it is already wrapped in
        // brackets at both ends.
        if (host.Contains(':') && !(host.StartsWith('[') && host.EndsWith(']')))
        {
            // Example: "fe80::1" with port 502 becomes "[fe80::1]:502", while "[::1]" is left
            // unchanged.
            host = "[" + host + "]";
        }

        // A port of zero or less is dropped, giving the bare host.
        return port > 0 ? $"{host}:{port}" : host;
    }

    // An HTTP device joins the resource path the operator gave to the service address, so the path
    // a value names belongs to the service it reads.
    private static string HttpServiceAddress(Device d)
    {
        // Resolved through HttpServiceEndpoint rather than DeviceHostAddress, so HTTP devices
        // follow that type's reading of host, port and path.
        var resolved = HttpServiceEndpoint.Resolve(d.Host, d.Port, d.ResourcePath);
        // An empty host falls back to localhost, as HostOf does for the other drivers.
        var host = resolved.Host.Length == 0 ? "localhost" : resolved.Host;
        // The default port follows UsePlainHttp, because Http is one of the kinds whose port
        // follows the transport.
        var port = resolved.Port ?? DefaultPortOf(d);
        // The scheme comes from the same switch as the port, keeping the two consistent. Example:
        // host "sensors.local", port 8080 and resource path "api" give the scheme, "://", and
        // "sensors.local:8080" joined with "api" by CombineHttpPath.
        return HttpServiceEndpoint.Scheme(d.UsePlainHttp) + "://"
            + TagSourceAddress.CombineHttpPath(Authority(host, port), resolved.ResourcePath);
    }

    /// <summary>
    /// The device's DeviceSegment, used wherever a builder needs a name and the device gives no
    /// explicit identity.
    /// </summary>
    private static string SafeName(Device d) => d.DeviceSegment;

    /// <summary>
    /// Registers one driver per DriverKind. The address lambdas are only stored here and run later
    /// through BuildBaseUri. By then _byKind is set, so helpers that call For, such as
    /// DefaultPortOf, can look up the registry. Running one during this method would find the
    /// registry still null.
    /// </summary>
    private static Dictionary<DriverKind, Driver> BuildRegistry()
    {
        // Assigned by indexer, so a kind registered twice keeps only the later entry.
        var drivers = new Dictionary<DriverKind, Driver>();

        drivers[DriverKind.Simulated] = new Driver(DriverKind.Simulated, "simulated", "Simulated",
            DriverCategory.Test, "Synthetic in-app signals for testing without hardware.", 0, DriverField.None,
            "Free-form tag name (e.g. sim/temperature).",
            d => string.IsNullOrWhiteSpace(d.ResourcePath) ? $"simulated://{SafeName(d)}" : $"simulated://{d.ResourcePath.Trim().TrimStart('/')}");

        // The address comes from ModbusTcpEndpoint.Create over the whole device; the default port
        // here is 502.
        drivers[DriverKind.ModbusTcp] = new Driver(DriverKind.ModbusTcp, "modbus+tcp", "Modbus TCP",
            DriverCategory.IndustrialProtocols, "Modbus registers over TCP/IP. Default port 502.", 502,
            DriverField.Host | DriverField.Port | DriverField.UnitId,
            "Register number + quantity (typed fields).",
            d => ModbusTcpEndpoint.Create(d).ToString(), _modbusTypes);

        // No Host or Port flags: the serial line referenced by the device supplies the port, baud
        // rate, format, timeouts and mode, and the device adds only its unit id.
        drivers[DriverKind.ModbusRtu] = new Driver(DriverKind.ModbusRtu, "modbus+rtu", "Modbus RTU",
            DriverCategory.IndustrialProtocols, "Modbus registers over a serial line (RS-485/232).", 0,
            DriverField.UnitId,
            "Register number + quantity (typed fields).",
            d =>
            {
                // The serial line must have been loaded onto the device before the address is
                // built; otherwise this throws.
                var serialLine = d.SerialLine ?? throw new InvalidOperationException(
                    "A Modbus RTU device must reference a loaded serial line.");
                // The argument order must match ModbusRtuEndpoint.Create. The minimum transaction
                // interval and the mode follow the unit id.
                return ModbusRtuEndpoint.Create(serialLine.Id, serialLine.NormalizedSerialPort,
                    serialLine.BaudRate, serialLine.SerialFormat, serialLine.ResponseTimeoutMs, d.UnitId,
                    serialLine.MinimumTransactionIntervalMs, serialLine.Mode).ToString();
            }, _modbusTypes);

        // The node-path part comes from the resolved resource path, and AllowUnsecuredSession is
        // passed into the endpoint. An empty host with no port yields "localhost:4840" as the
        // authority.
        drivers[DriverKind.OpcUa] = new Driver(DriverKind.OpcUa, "opc.tcp", "OPC UA",
            DriverCategory.IndustrialProtocols, "OPC Unified Architecture client over opc.tcp.", 4840,
            DriverField.Host | DriverField.Port | DriverField.ResourcePath | DriverField.Credentials,
            "Node id, e.g. ns=2;s=Temperature.",
            d => OpcUaEndpoint.Build(Authority(d), ResourcePath(d), d.AllowUnsecuredSession), _opcUaClientTypes,
            "OPC UA server address, e.g. opc.tcp://plc-host:4840",
            "An OPC UA scan asks one server for its endpoints, so it needs that server's address: "
            + "opc.tcp://host:4840, or the discovery URL the vendor documents.");

        // Default port zero and no Port flag: the address names a host and a COM server id, not a
        // port.
        drivers[DriverKind.OpcDa] = new Driver(DriverKind.OpcDa, "opc.da", "OPC DA",
            DriverCategory.IndustrialProtocols, "Classic OPC Data Access via COM/DCOM.", 0,
            DriverField.Host | DriverField.ServerId, "Item id, e.g. Random.Real8.",
            d =>
            {
                // A blank server id falls back to the ProgID "OPC.Server.1"; otherwise the id is
                // trimmed.
                var progId = string.IsNullOrWhiteSpace(d.ServerId) ? "OPC.Server.1" : d.ServerId.Trim();
                return $"opc.da://{Host(d)}/{progId}";
            }, _opcDaTypes,
            "Host to enumerate (empty = this machine)",
            "An OPC DA scan takes the name or address of the machine to enumerate, without a scheme "
            + "(for example plc-host or 192.168.0.10). Leave it empty to enumerate this machine.");

        // The resolved host and the whole device go to SiemensEndpoint.Build, which reads the
        // remaining settings such as rack and slot. No port is passed from here.
        drivers[DriverKind.Siemens] = new Driver(DriverKind.Siemens, "s7", "Siemens S7", DriverCategory.Plcs,
            "Siemens S7 PLCs, by address over S7comm, or by variable name on an S7-1200 or S7-1500 with "
            + "recent firmware.", 102, DriverField.Host | DriverField.RackSlot,
            "Area + DB number + byte/bit offset (typed fields).",
            d => SiemensEndpoint.Build(Host(d), d), _s7Types,
            "CPU address read by name, e.g. 192.168.0.1",
            "A Siemens scan lists the variables of one CPU read by name, so it needs that CPU's IP "
            + "address or name, without a port (for example 192.168.0.1). A CPU that a Siemens device of "
            + "this station reads by name is signed in to with that device's password.");

        // The slot and controller family from the device join the host. There is no Port flag, so
        // the port does not come from the device settings.
        drivers[DriverKind.Rockwell] = new Driver(DriverKind.Rockwell, "eip", "Rockwell EtherNet/IP",
            DriverCategory.Plcs, "Allen-Bradley / Rockwell PLCs over EtherNet/IP (CIP).", 44818,
            DriverField.Host | DriverField.RackSlot, "Controller tag name, e.g. Level or Program:Main.Counter",
            d => RockwellEndpoint.Build(Host(d), d.Slot, d.ControllerFamily), _eipTypes);

        // Beckhoff tags offer only the basic four types.
        drivers[DriverKind.Beckhoff] = new Driver(DriverKind.Beckhoff, "ads", "Beckhoff ADS", DriverCategory.Plcs,
            "Beckhoff TwinCAT PLCs over ADS/AMS.", 851, DriverField.Host | DriverField.Port | DriverField.AmsNetId,
            "Symbol path, e.g. MAIN.fValue.", d =>
            {
                // A blank AMS Net Id falls back to the host itself.
                var netId = string.IsNullOrWhiteSpace(d.AmsNetId) ? Host(d) : d.AmsNetId.Trim();
                // The PLC's own Net Id is added as a query only when one is given.
                var target = string.IsNullOrWhiteSpace(d.PlcAmsNetId) ? string.Empty : "?netid=" + d.PlcAmsNetId.Trim();
                return $"ads://{netId}:{Host(d)}:{Port(d)}{target}";
            }, _basicFour);

        drivers[DriverKind.Mitsubishi] = new Driver(DriverKind.Mitsubishi, "mcp", "Mitsubishi MC",
            DriverCategory.Plcs, "Mitsubishi PLCs over the MELSEC MC driver.", 5007,
            DriverField.Host | DriverField.Port, "Device address, e.g. D100 or M50.",
            d => "mcp://" + Authority(d), _basicFour);

        // BacnetRoute combines the authority, the device id and the resource path. The discovery
        // target names an IPv4 network, and a blank target means every network.
        drivers[DriverKind.BacNet] = new Driver(DriverKind.BacNet, "bacnet", "BACnet",
            DriverCategory.IndustrialProtocols, "BACnet/IP building-automation devices.", 47808,
            DriverField.Host | DriverField.Port | DriverField.DeviceId,
            "Object type + instance (typed fields); reads presentValue.",
            d => BacnetRoute.Build(Authority(d), d.DeviceId, d.ResourcePath), _basicFour,
            "Network to scan, e.g. 192.168.1.20 (empty = every network of this computer)",
            "A BACnet scan broadcasts its Who-Is on one network of this computer, named by an IPv4 "
            + "address on it: a device's, or this computer's own address there (for example 192.168.1.20). "
            + "Leave it empty to scan every network of this computer.");

        // Port 102 is shared with Siemens S7, and the address carries only the authority.
        drivers[DriverKind.Iec61850] = new Driver(DriverKind.Iec61850, "iec61850", "IEC 61850",
            DriverCategory.IndustrialProtocols, "IEC 61850 substation IEDs over MMS.", 102,
            DriverField.Host | DriverField.Port,
            "MMS path, e.g. LD0/MMXU1.TotW.mag.f; optional [FC] suffix (default MX).",
            d => "iec61850://" + Authority(d), _iecTypes);

        // Identifier is the only device setting used. The stored port is not used in the address,
        // which names the charge point.
        drivers[DriverKind.Ocpp] = new Driver(DriverKind.Ocpp, "ocpp", "OCPP",
            DriverCategory.IndustrialProtocols, "EV charge points over OCPP (charge points connect to this station).", 19521,
            DriverField.Identifier, "Connector number (typed field); name the tag …Meter, …Status or …Transaction.",
            d =>
            {
                // A blank identifier falls back to DeviceSegment, so a charge point always has a
                // name to match.
                var identity = string.IsNullOrWhiteSpace(d.Identifier) ? SafeName(d) : d.Identifier.Trim();
                return "ocpp://" + identity;
            }, _ocppTypes);

        // The address carries only the authority; the resource path and JSON pointer belong to
        // each tag.
        drivers[DriverKind.Redfish] = new Driver(DriverKind.Redfish, "redfish", "Redfish",
            DriverCategory.WebAndApis, "Redfish REST API for server/datacenter hardware.", 443,
            DriverField.Host | DriverField.Port | DriverField.Credentials,
            "Resource path + JSON pointer, e.g. redfish/v1/Chassis/1/Thermal.",
            d => "redfish://" + Authority(d), _jsonRestTypes,
            "Redfish service address, e.g. https://bmc-host",
            "A Redfish scan reads one service over HTTPS, so it needs that service's address: "
            + "https://bmc-host, or the address the hardware vendor documents.");

        // No device settings are flagged. Identifier, ServerId and ResourcePath are still read
        // below as node, endpoint and cluster.
        drivers[DriverKind.Matter] = new Driver(DriverKind.Matter, "matter", "Matter", DriverCategory.Wireless,
            "Matter smart-home devices (Bluetooth commissioning).", 0,
            DriverField.None,
            "Tags come from the device itself: after pairing, and on discovery of a device already paired, "
            + "pick which of its values to keep. A hand-made tag names the output (endpoint), the cluster "
            + "(its id or catalog name, e.g. On/Off or Level Control) and the attribute.",
            d =>
            {
                // A blank node falls back to DeviceSegment.
                var node = string.IsNullOrWhiteSpace(d.Identifier) ? SafeName(d) : d.Identifier.Trim();
                // A blank endpoint becomes "-", so the address always has three segments.
                var ep = string.IsNullOrWhiteSpace(d.ServerId) ? "-" : d.ServerId.Trim();
                // A blank cluster also becomes "-".
                var cluster = string.IsNullOrWhiteSpace(d.ResourcePath) ? "-" : d.ResourcePath.Trim();
                return $"matter://{node}/{ep}/{cluster}";
            }, _matterTypes);

        // The builder is LoRaWanEndpoint.Build itself, passed as a method group.
        drivers[DriverKind.LoRaWan] = new Driver(DriverKind.LoRaWan, "lorawan", "LoRaWAN",
            DriverCategory.Wireless,
            "LoRaWAN sensors and radio concentrators via the embedded Basics Station network server.",
            0, DriverField.ServerId | DriverField.Identifier,
            "Payload offset or Cayenne LPP channel/type (typed fields).",
            LoRaWanEndpoint.Build, _loRaTypes);

        // DefaultPort reads 443, but PortFollowsTransport is true for this kind, so addresses take
        // their default from DefaultPortFor and NewDevicePort stays zero.
        drivers[DriverKind.AvevaPi] = new Driver(DriverKind.AvevaPi, "piwebapi", "AVEVA PI",
            DriverCategory.WebAndApis, "AVEVA PI System points via PI Web API, over HTTPS by default.", 443,
            DriverField.Host | DriverField.Port | DriverField.ResourcePath | DriverField.Credentials
                | DriverField.BearerToken,
            @"AF path (\\srv\db|el|attr), PI point (\\srv\tag), WebId or streams/… URL.",
            PiWebApiAddress, _jsonRestTypes,
            "PI Web API address and AF root, e.g. https://pi-host/piwebapi#\\\\AF-SRV\\Plant",
            "A PI scan walks one AF element and everything under it, so it needs the service address and "
            + @"that element after a '#': https://pi-host/piwebapi#\\AF-SRV\Plant\Line 3.");

        // As with AVEVA PI, 443 is only the stored value: the effective default follows
        // UsePlainHttp through DefaultPortFor.
        drivers[DriverKind.Http] = new Driver(DriverKind.Http, "http", "HTTP",
            DriverCategory.WebAndApis, "Generic HTTP and HTTPS endpoints polled as tags, with an optional credential.", 443,
            DriverField.Host | DriverField.Port | DriverField.ResourcePath | DriverField.Credentials
                | DriverField.BearerToken,
            "Path relative to the resource path, e.g. sensors/temp.", HttpServiceAddress, _basicFour);

        // MqttEndpoint.For receives the whole device. No device settings are flagged, and the
        // broker details are left to that type.
        drivers[DriverKind.Mqtt] = new Driver(DriverKind.Mqtt, "mqtt", "MQTT",
            DriverCategory.IndustrialProtocols, "Devices that publish through an external MQTT broker, "
            + "in plain MQTT or Sparkplug B.", 0, DriverField.None,
            "Plain MQTT: the topic, with no wildcard; the path to a value inside a JSON payload is a "
            + "field of its own. Sparkplug B: the metric name as the birth certificate declares it.",
            d => MqttEndpoint.For(d).ToString(), _mqttTypes);

        // The address comes from GenericEndpoint, and the value types from GenericValueText, so
        // the parser and its offered types live together.
        drivers[DriverKind.GenericSerialTcp] = new Driver(DriverKind.GenericSerialTcp, "generic", "Generic serial and TCP",
            DriverCategory.IndustrialProtocols,
            "Devices with their own text or byte protocol, such as weighing indicators and barcode "
            + "readers, over a serial line, TCP or UDP.", 0,
            DriverField.Host | DriverField.Port,
            "A request or listening, then a position, a separator or a regular expression (typed fields).",
            d => GenericEndpoint.For(d).ToString(),
            GenericValueText.SupportedTypes);

        // The type set is the union of the FINS and NJ/NX value types, with shared entries counted
        // once.
        drivers[DriverKind.Omron] = new Driver(DriverKind.Omron, "omron", "Omron",
            DriverCategory.Plcs, "Omron PLCs: CJ, CS and CP over FINS (UDP, TCP or Host Link on a serial "
            + "line), and NJ/NX variables by name over EtherNet/IP.", 9600,
            DriverField.Host | DriverField.Port,
            "FINS: memory address, e.g. D100, W0.01, CIO100.05 or E0_100. NJ/NX: variable name, e.g. Level or Motor.Speed",
            d =>
            {
                // Resolved once, so host and port come from the same reading.
                var resolved = Resolved(d);
                var host = HostOf(resolved);
                // The port falls back to 9600 when none is resolved; OmronEndpoint.Build also
                // reads the rest of the device.
                return OmronEndpoint.Build(host, resolved.Port ?? DefaultPortOf(d), d);
            }, _omronTypes,
            "PLC address for a FINS probe, e.g. 192.168.250.1 (empty = NJ/NX by broadcast only)",
            "An Omron scan asks the PLC written here to identify itself over FINS: its IP address or name, "
            + "optionally with its port (for example 192.168.250.1 or 192.168.250.1:9600). Leave it empty "
            + "to look only for NJ/NX controllers by broadcast.");

        // The value types come from ScpiAnswer, which reads the answers. A blank discovery target
        // limits the scan to the instruments VISA lists.
        drivers[DriverKind.Scpi] = new Driver(DriverKind.Scpi, "scpi", "SCPI instruments",
            DriverCategory.InstrumentsAndAcquisition, "Bench instruments that speak SCPI, such as "
            + "multimeters, power supplies and electronic loads, over TCP, a serial line, or USB and GPIB "
            + "through VISA.", 5025, DriverField.Host | DriverField.Port,
            "A query such as MEAS:VOLT:DC? or READ?, and which value of a comma-separated answer (typed fields).",
            d => ScpiEndpoint.For(d).ToString(), ScpiAnswer.SupportedTypes,
            "Instrument address for a TCP probe, e.g. 192.168.0.20 or 192.168.0.20:5025 "
            + "(empty = the instruments VISA lists)",
            "A SCPI scan asks the instrument written here to identify itself over TCP: its IP address or "
            + "name, optionally with its port (for example 192.168.0.20 or 192.168.0.20:5025). Leave it "
            + "empty to ask only the instruments VISA lists.");

        // DaqmxEndpoint.For already returns a string, so no ToString is needed here, unlike the
        // neighbouring builders.
        drivers[DriverKind.NiDaqmx] = new Driver(DriverKind.NiDaqmx, "nidaqmx", "NI-DAQmx",
            DriverCategory.InstrumentsAndAcquisition, "National Instruments data acquisition hardware "
            + "(cDAQ, USB and PCI Express devices) through NI-DAQmx, one sample per poll.", 0,
            DriverField.None,
            "Physical channel as NI MAX names it, e.g. ai0, port0/line3, ao0 or ctr0, and what it measures "
            + "(typed fields).",
            d => DaqmxEndpoint.For(d), _daqmxTypes);

        // The NetDAQ base channel and scan speed join the resolved host; no port is used.
        drivers[DriverKind.FlukeNetDaq] = new Driver(DriverKind.FlukeNetDaq, "netdaq", "Fluke NetDAQ",
            DriverCategory.InstrumentsAndAcquisition,
            "Fluke NetDAQ (2640A, 2645A) and 2680 Series (2680A, 2686A) data acquisition units, configured "
            + "from the tags and read through Fluke's own library.", 0,
            DriverField.Host,
            "An analog channel and what it measures (function, range, thermocouple), a digital line, a "
            + "relay or the totalizer (typed fields).",
            d => NetDaqEndpoint.Build(Host(d), d.NetDaqBaseChannel, d.NetDaqScanSpeed),
            _netDaqTypes);

        // SNMP's default port is 161, and the offered types come from SnmpValueTypes.
        drivers[DriverKind.Snmp] = new Driver(DriverKind.Snmp, "snmp", "SNMP",
            DriverCategory.IndustrialProtocols, "Network equipment that answers SNMP v1, v2c or v3, "
            + "such as UPS units, PDUs, switches and technical room sensors.", 161,
            DriverField.Host | DriverField.Port,
            "An OID in numbers, e.g. 1.3.6.1.2.1.1.3.0, or a standard name with its instance, e.g. sysUpTime.0, ifInOctets.2 or upsBatteryStatus.0",
            d =>
            {
                // Resolved once, so host and port come from the same reading.
                var resolved = Resolved(d);
                var host = HostOf(resolved);
                // SnmpEndpoint.Build receives the device too, for the remaining settings such as
                // version and credentials.
                return SnmpEndpoint.Build(host, resolved.Port ?? DefaultPortOf(d), d);
            }, SnmpValueTypes.Offered);

        // No device settings are flagged; FileEndpoint derives the address from the device, and
        // FileTagAddress defines the offered types.
        drivers[DriverKind.File] = new Driver(DriverKind.File, "file", "File",
            DriverCategory.FilesAndDatabases, "Values read from files another program writes in a local or network folder "
            + "(CSV and column text, free text, JSON, XML), and lines or whole files written for it.", 0,
            DriverField.None,
            "A column and a row (CSV), a line and its characters (free text), a path (JSON, XML), the whole file, "
            + "or a fact of the file such as its size.",
            d => FileEndpoint.For(d).ToString(), FileTagAddress.SupportedTypes);

        // The address and types come from DatabaseEndpoint and DatabaseTagAddress, and no
        // connection fields are flagged here.
        drivers[DriverKind.Database] = new Driver(DriverKind.Database, "database", "Database",
            DriverCategory.FilesAndDatabases, "Values a factory system keeps in a database table (SQL Server, PostgreSQL, MySQL "
            + "and MariaDB, SQLite, or any database through ODBC), read where they lie and written back where a tag is told to.", 0,
            DriverField.None,
            "A table, the column of the value and its row (by a key, or the most recent), or a query of its own.",
            d => DatabaseEndpoint.For(d).ToString(), DatabaseTagAddress.SupportedTypes);

        // The mutable dictionary is stored behind the read-only interface of _byKind.
        return drivers;
    }
}
