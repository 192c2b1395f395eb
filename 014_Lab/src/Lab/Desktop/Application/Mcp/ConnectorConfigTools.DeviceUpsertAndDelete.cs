/*
 * Serves two MCP tools, device_upsert and device_delete, which change the station's configured
 * devices. Each tool first checks the configuration-mutation service. When a service exists but
 * does not own the current mutation, the tool replays itself inside RunEngineeringMutationAsync,
 * so the real work runs only where no service is set or the current mutation owns it. Upsert
 * parses the driver, looks the device up by name and driver, and then either hands every supplied
 * field to ApplyUpdateAsync or, for a new device, refuses the fields its driver does not take
 * through ModifyingBusAccess before calling that driver's own create method. Delete resolves one
 * device with TryFindDevice, deletes it through the provisioning service and turns any failure
 * into a redacted error result.
 */
using System.ComponentModel;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
	/// <summary>
	/// Returns either an Error result or whatever the update or create helper returns. The steps
	/// run in a fixed order: replay into a mutation, parse the driver, refuse a name shared across
	/// drivers when no driver is given, update a device that matches, and otherwise require a
	/// driver and branch on it. Most create branches start the same way, with a ModifyingBusAccess
	/// call that refuses the fields their driver does not take, followed by one Create*Async call.
	/// On every create path, enabled falls back to true when it is omitted.
	/// </summary>
	[McpServerTool(Name = "device_upsert", Destructive = false, Idempotent = true, OpenWorld = false),
	 Description(
		"Creates or updates a device by driver + name. On create, 'driver' is required (a kind from " +
		"driver_capabilities); on update, only the supplied parameters change and the driver is immutable " +
		"(delete and recreate to change it). The driver may be omitted only when the display name is unique across all drivers. " +
		"A ModbusRtu Device requires serialLineId from serial_line_list and owns only its unitId; " +
		"physical serial settings belong to the line. " +
		"An Mqtt Device requires mqttBrokerId from mqtt_broker_list and owns only its " +
		"mqttMode, in Plain mode its silenceTimeoutSeconds " +
		"and, in SparkplugB mode, its Sparkplug B ids; the connection and the sign-in belong to the broker. " +
		"A GenericSerialTcp Device names its transport (TcpClient with host and port, UdpListen with the " +
		"local port, or SerialLine with serialLineId of a GenericSerialTcp line) and how its messages end " +
		"and are checked; see driver_capabilities genericSerialTcp. An Omron " +
		"Device names its omronProtocol (Fins, the default, with host, port 9600 and the fins* fields, or with " +
		"finsTransport HostLink, serialLineId of an Omron line and unitId, its Host Link unit number 0-31; " +
		"NjNx, read by tag name over EtherNet/IP, with host only); see " +
		"driver_capabilities omron. " +
		"A Siemens Device names its s7Access (ByName, the default on create: host and, where the CPU's " +
		"protection asks for one, password, its tags named by variable; ByAddress: host, rack and slot, its " +
		"tags typed by data block and byte); see driver_capabilities siemens. " +
		"A Scpi Device names its transport (Tcp with host and port 5025, Visa with visaResource, or " +
		"SerialLine with serialLineId of a Scpi line), its terminator, responseTimeoutMs, writeCheck and " +
		"setupCommands; see driver_capabilities scpi. " +
		"A NiDaqmx Device names the device NI MAX " +
		"reads with daqmxDevice (Dev1, cDAQ1Mod1) and nothing else; see driver_capabilities niDaqmx. " +
		"A FlukeNetDaq Device names host (the instrument's IPv4 address), netDaqBaseChannel (the BCN " +
		"on its front panel) and netDaqScanSpeed; see driver_capabilities flukeNetDaq. " +
		"An Snmp Device names host, port (161), snmpVersion (V2c by default) and the " +
		"community (snmpCommunity), or for V3 the user (username), its security (snmpSecurityLevel, " +
		"snmpAuthProtocol, snmpPrivacyProtocol) and passwords (password, snmpPrivacyPassword), plus " +
		"responseTimeoutMs and snmpRetries; see driver_capabilities snmp. " +
		"A File Device names fileFolder, fileName and fileFormat, which is enough to read " +
		"(the encoding and the separators are read off the file); fileWrites turns writing on; " +
		"see driver_capabilities file. " +
		"A Database Device names databaseKind and where the database is: host (a SQL Server " +
		"'server\\INSTANCE' or 'server,port' is read apart), port (0 for the database's own) and " +
		"databaseName for a server, databaseFile for SQLite, databaseOdbc for ODBC; it signs in with " +
		"username and password (never answered back), or with databaseWindowsSignIn on SQL Server; " +
		"see driver_capabilities database. " +
		"Connection parameters apply per driver; see driver_capabilities deviceFields. Matter accepts only matterNodeId from " +
		"device_discover; physical pairing and its transient secrets are UI-only. The change is persisted and " +
		"reconciled into the running server immediately; add tags with tag_upsert afterwards. " +
		"Creating a device adds its driver to the station (driver_capabilities added). " +
		"Equipment no driver reaches is not forced onto another driver: where report_draft is listed, " +
		"offer the person a driver request with it instead.")]
	public async Task<object> DeviceUpsert(
		[Description("Device display name; qualified by driver (case-insensitive).")] string name,
		[Description("Driver kind from driver_capabilities, e.g. 'ModbusTcp'. Required on create and to disambiguate homonyms.")] string? driver = null,
		[Description("Whether the device is served. Default true on create.")] bool? enabled = null,
		[Description("Host name or IP address. A whole address such as " +
			"'opc.tcp://192.168.0.10:4841' or 'http://192.168.0.5:8080/api' is read apart for every driver with " +
			"a host: the driver's own scheme is dropped, the port lands on port, the path on resourcePath and an " +
			"http/https transport (Http, AvevaPi) on usePlainHttp, and the host is stored bare; passing one of " +
			"those fields as well and contradicting the address is refused. Refused too: another protocol's " +
			"scheme, a path on a driver without resourcePath, a port on a driver without a port field (other " +
			"than the one port it always uses), an IPv6 literal after a scheme without brackets, and a host " +
			"that is neither an IP address nor a name (an empty label as in 'plc..local', a label longer than " +
			"63 characters). An IPv6 literal keeps its brackets. A device whose driver dials a host (every driver " +
			"with one except OpcDa) is not connected while it has none: it waits without a connection attempt " +
			"or an error until a host is given, and connector_browse reports it with awaitingAddress=true; " +
			"pass 'localhost' for equipment on this computer.")] string? host = null,
		[Description("TCP port, from 1 through 65535; 0 = the driver's default port (driver_capabilities " +
			"defaultPort; for AvevaPi and Http the port of the transport, 443 over HTTPS and 80 with usePlainHttp). " +
			"Any other number is refused. Omitted on " +
			"create, the device is created on the driver's default port, except AvevaPi and Http, which stay at 0 " +
			"so their port follows usePlainHttp; omitted on update, the port is kept.")] int? port = null,
		[Description("Modbus-style unit/slave id. Modbus RTU accepts 1-247. An Omron device on a serial " +
			"line (finsTransport HostLink): its Host Link unit number, 0-31, unique on its line; omitted on create, the first one free.")] int? unitId = null,
		[Description("Default polling interval in ms for the device's tags.")] int? pollingIntervalMs = null,
		[Description("LoRaWAN sensor only: seconds the sensor may go without an uplink before its stored values stop counting as readings; 0 turns expiry off. Default 3600.")] int? loRaWanSilenceTimeoutSeconds = null,
		[Description("Minimum interval between Modbus TCP transactions for the shared endpoint, from 0 through 1000 ms; default 0. Used only by ModbusTcp.")] int? minimumTransactionIntervalMs = null,
		[Description("ModbusTcp only: the frame the requests travel in, Mbap (Modbus TCP proper, the " +
			"default) or Rtu (the RTU frame with its CRC sent raw over the socket, no MBAP header: a " +
			"serial-to-Ethernet converter in transparent mode, where unitId is the address of the unit on " +
			"its serial bus, 1-247). Host, port, unitId and tags are the same either way. Omitted on " +
			"create, Mbap; omitted on update, the framing is kept. See driver_capabilities framings.")] string? framing = null,
		[Description("Stable serial line id from serial_line_list, of a line of the device's own driver. Required " +
			"for a new ModbusRtu Device, for a GenericSerialTcp or Scpi Device on transport SerialLine and for an Omron " +
			"Device on finsTransport HostLink; omitted on update keeps its current line.")] string? serialLineId = null,
		[Description("Mqtt only: stable broker id from mqtt_broker_list. Required for a new Mqtt Device; omitted on update keeps its current broker.")] string? mqttBrokerId = null,
		[Description("Mqtt only: how the device publishes, Plain (the default: its tags name a topic and " +
			"the path to the value inside a JSON payload) or SparkplugB (its tags name a metric of the birth " +
			"certificate). Omitted on update, the mode is kept. See driver_capabilities mqttModes.")] string? mqttMode = null,
		[Description("Mqtt SparkplugB only: the group id of the edge node. Required in SparkplugB mode. A Sparkplug id is one topic level: no '/', '+' or '#'.")] string? sparkplugGroupId = null,
		[Description("Mqtt SparkplugB only: the edge node id. Required in SparkplugB mode.")] string? sparkplugEdgeNodeId = null,
		[Description("Mqtt SparkplugB only: the device id behind the edge node; omit, or pass '' to clear it, for the edge node's own metrics. One Sparkplug device is configured once per broker.")] string? sparkplugDeviceId = null,
		[Description("Folder under the driver in the Connector tree, at most two levels ('Plant/Meters'); '' files the device back at the driver's own level; omitted leaves it where it is. The folder composes the tag addresses " +
			"(Connector.Driver.Folders.Device.Tag), so filing an existing device is an address change: every " +
			"expression, script, condition and dashboard binding on the old addresses is rewritten. ModbusRtu " +
			"devices are filed by their serial line and take no folder.")] string? folder = null,
		[Description("PLC rack number (Siemens S7 read by address).")] int? rack = null,
		[Description("PLC slot number: the S7 CPU slot (Siemens read by address), or the chassis position of a Rockwell ControlLogix/CompactLogix controller (its CIP route is the backplane plus this slot). Refused for the other Rockwell families, which answer on their own Ethernet port with no backplane route, and for a Siemens device read by name.")] int? slot = null,
		[Description("Siemens only: how the device reaches its CPU, ByName (S7CommPlus over TLS: each tag names " +
			"its variable, e.g. MachineOpt.Real_, and the CPU says its type; an S7-1500 from firmware V2.9 or an " +
			"S7-1200 from V4.5, configured in TIA Portal V17 or later; optimized data blocks are read and PUT/GET is " +
			"not needed; host, and password where the CPU's protection asks for one, no rack or slot) or " +
			"ByAddress (S7comm: tags typed by data block and byte, with rack and slot; PUT/GET permitted and " +
			"optimized block access cleared). Omitted on create, ByName; omitted on update, the access is kept. " +
			"A CPU that does not answer the access by name says so in the device's failure, with the ways out. " +
			"See driver_capabilities siemens.")] string? s7Access = null,
		[Description("Rockwell only: the controller family, one of ControlLogix (ControlLogix and CompactLogix, the default; tags are controller tag names), Plc5, Slc500, MicroLogix (tags are data file addresses such as N7:0, F8:1, B3:0/2 or T4:0.ACC) or Micro800 (tags are global variable names). Omitted on create, ControlLogix; omitted on update, the family is kept. See driver_capabilities controllerFamilies.")] string? controllerFamily = null,
		[Description("Local AMS Net Id / local IP (Beckhoff ADS).")] string? amsNetId = null,
		[Description("Beckhoff ADS only: the PLC's own AMS Net Id (six numbers from 0 to 255 separated by dots, e.g. 5.12.34.56.1.1), as TwinCAT XAE shows it under SYSTEM > Routes, NetId Management. Omit, or pass '' to clear it, for the usual one: the host's IPv4 address followed by .1.1 (a host name is resolved first).")] string? plcAmsNetId = null,
		[Description("Numeric device/object id (BACnet).")] int? deviceId = null,
		[Description("Stable hexadecimal Node ID of an already-commissioned Matter node returned by device_discover. Pairing is UI-only.")] string? matterNodeId = null,
		[Description("Server id / app key. LoRaWAN sensor: the application key. LoRaWAN concentrator: the radio region, one of EU868, US915, AU915, AS923, CN470RP1, CN470RP2.")] string? serverId = null,
		[Description("Resource path segment (HTTP path, PI Web API path). LoRaWAN: which registration this device is, 'device' for a sensor or 'gateway' for a radio concentrator; default 'device'.")] string? resourcePath = null,
		[Description("Reaches the service over plain HTTP instead of HTTPS; default false. True sends every request, " +
			"and the bearer token or password with it, unencrypted, so pass it only for a service with no HTTPS " +
			"endpoint. It also decides the port a device that names none uses: 443 over HTTPS, 80 in the clear. Used " +
			"only by AvevaPi and Http.")] bool? usePlainHttp = null,
		[Description("Opens the OPC UA session even when the server advertises no secure endpoint; default false. True lets values and the sign-in travel in the clear and leaves the equipment unidentified, so pass it only for a server that offers nothing better. Used only by OpcUa.")] bool? allowUnsecuredSession = null,
		[Description("Opaque identifier (OCPP charge-point id, LoRaWAN sensor DevEUI, LoRaWAN concentrator station EUI).")] string? identifier = null,
		[Description("User name for drivers that authenticate (Redfish, AVEVA PI, OPC UA), and the SNMPv3 " +
			"user of an Snmp V3 device (at most 32 characters). Empty string clears it.")] string? username = null,
		[Description("Password paired with username; for an Snmp V3 device, the user's authentication " +
			"password (at least 8 characters). Protected at rest. Empty string clears it. Never echoed back.")] string? password = null,
		[Description("Bearer token (PI Web API); wins over username/password. Empty string clears it. Never echoed back.")] string? bearerToken = null,
		[Description("GenericSerialTcp: TcpClient (the default: the station connects to host and port), UdpListen (the " +
			"station listens on local port 'port' for datagrams; host, when given, is the one sender " +
			"accepted; every tag listens and is read only) or SerialLine (on serialLineId; given at creation, or " +
			"inferred there from serialLineId). TcpClient and UdpListen can be switched. " +
			"Scpi: Tcp (the default: the " +
			"instrument's SCPI socket at host and port, 5025), Visa (visaResource, through the VISA installed " +
			"on this computer) or SerialLine (on serialLineId; given at creation, or inferred there from " +
			"serialLineId). Tcp and Visa can be switched. A device never moves between a serial line and the network.")]
		string? transport = null,
		[Description("GenericSerialTcp only: how the byte fields of the device and its tags are written, " +
			"Text (the default: printable characters, with \\r \\n \\t \\\\ and \\xNN for any other byte) or " +
			"Hex (two hex digits per byte). Changing it rewrites every stored byte field into the new notation.")] string? notation = null,
		[Description("GenericSerialTcp only: how a message ends, Terminator (the default; see terminator), " +
			"FixedLength (see messageLength) or SilenceGap (see silenceGapMs).")] string? messageEnd = null,
		[Description("GenericSerialTcp only: optional bytes every message starts with, e.g. '\\x02' (STX); bytes before it are dropped. '' clears it.")] string? startMarker = null,
		[Description("GenericSerialTcp: the bytes a message ends with when messageEnd is Terminator, e.g. '\\r\\n' (the default) or '\\x03'. Scpi: what ends every message to and from the instrument, Lf (the default), CrLf or Cr.")] string? terminator = null,
		[Description("GenericSerialTcp only: bytes per message when messageEnd is FixedLength, 1-1024, start marker and checksum included.")] int? messageLength = null,
		[Description("GenericSerialTcp only: ms of silence that ends a message when messageEnd is SilenceGap, 5-10000; default 50.")] int? silenceGapMs = null,
		[Description("GenericSerialTcp: ms a request waits for its answer and a write for its writeAcknowledgement, 50-60000; default 1000. Scpi: ms a query waits for its answer and a write for the instrument's error queue, 100-60000; default 2000. Snmp: ms a request waits for the agent's answer before it is sent again, 100-60000; default 2000.")] int? responseTimeoutMs = null,
		[Description("GenericSerialTcp only: the checksum every message carries, None (the default), Sum, " +
			"SumTwosComplement, SumTwosComplement7Bit, Xor, Crc16Modbus or Crc16Ccitt. A message whose " +
			"checksum does not match is dropped.")] string? checksum = null,
		[Description("GenericSerialTcp only: how the checksum is written, HexText (the default: hex digits) or Raw (the byte itself).")] string? checksumFormat = null,
		[Description("GenericSerialTcp only: where the checksum sits, BeforeEnd (the default: just before the terminator, or the last bytes) or AfterEnd (right after the terminator; messageEnd must be Terminator).")] string? checksumPlacement = null,
		[Description("GenericSerialTcp only: bytes at the start of the message the checksum does not cover, 0-255; default 0.")] int? checksumSkipFirst = null,
		[Description("GenericSerialTcp only: bytes just before the checksum it does not cover (and the tags do not read), 0-255; default 0.")] int? checksumSkipLast = null,
		[Description("GenericSerialTcp: seconds without anything arriving from the equipment after which its " +
			"listening tags stop counting as readings. Mqtt in Plain mode: seconds without a message on a tag's topic after which that tag stops counting as a reading " +
			"(a retained message counts from its arrival); refused on a SparkplugB device, whose death certificate already says when it went away. " +
			"Either: 0-86400, 0 (the default) never; a tag past it fails its read and its readFailureAction applies. Set it for equipment that sends continuously, such as a scale or a sensor that publishes every few seconds, not for one that sends only on a change.")] int? silenceTimeoutSeconds = null,
		[Description("Omron only: the protocol the device is read in, Fins (the default: memory areas such as D100 or W0.01 of a CJ, CS or CP controller, or of an NJ/NX in CJ memory mode) or NjNx (variables an NJ, NX or NY controller publishes, by name, over EtherNet/IP; no port and no fins* fields). Omitted on update, the protocol is kept. See driver_capabilities omron.")] string? omronProtocol = null,
		[Description("Omron Fins only: what the requests travel in, Udp (the default) or Tcp, both on port 9600, or HostLink on serialLineId (given at creation, or inferred there from " +
			"serialLineId). Udp and Tcp can be switched; a device never moves between a serial line and the network.")] string? finsTransport = null,
		[Description("Omron Fins only: the PLC's FINS network (DNA), 0-127; 0 (the default) is the network this station is on.")] int? finsNetwork = null,
		[Description("Omron Fins only: the PLC's FINS node (DA1), 0-254; 0 (the default) is automatic: the last number of the PLC's IPv4 address over UDP, the node the PLC announces over TCP.")] int? finsNode = null,
		[Description("Omron Fins only: the unit inside the PLC (DA2), 0-255; 0 (the default) is the CPU unit.")] int? finsUnit = null,
		[Description("Omron Fins over Udp only: this station's FINS node (SA1), 0-254; 0 (the default) is automatic: the last number of this station's IPv4 address on the network it reaches the PLC through. Over Tcp the PLC assigns it.")] int? finsSourceNode = null,
		[Description("Omron Fins only: ms a request waits for its answer, 100-60000; default 2000.")] int? finsResponseTimeoutMs = null,
		[Description("Scpi Visa only: the instrument's VISA resource name as VISA lists it, e.g. " +
			"'USB0::0x0957::0x1A07::MY12345678::INSTR' or 'GPIB0::22::INSTR'; device_discover driver=Scpi lists them.")] string? visaResource = null,
		[Description("Scpi only: the commands sent each time the station connects, in order, one per line (a line break or \\n between them), e.g. '*RST\\nCONF:VOLT:DC 10'; at most 32 of at most 512 printable ASCII characters. '' clears them.")] string? setupCommands = null,
		[Description("Scpi only: how a write is confirmed, ErrorQueue (the default: *CLS, the command, " +
			"SYST:ERR?; a non-zero entry refuses the write with the instrument's words), CompletionAndErrorQueue " +
			"(*OPC? before SYST:ERR?) or None (delivered once sent, for an instrument without an error queue).")] string? writeCheck = null,
		[Description("NiDaqmx only: the device's name as NI MAX gives it, e.g. Dev1 (a USB or PCI Express " +
			"device), cDAQ1Mod1 (a module of a cDAQ chassis) or cDAQ1 (the chassis, which holds its counters); " +
			"no '/', ',' or ':'. A device without one waits for it and is not connected; '' clears it. " +
			"device_discover driver=NiDaqmx lists the devices NI MAX knows.")] string? daqmxDevice = null,
		[Description("Snmp only: the SNMP version the agent is asked in, V1, V2c (the default) or V3. Omitted " +
			"on update, the version is kept. See driver_capabilities snmp.versions.")] string? snmpVersion = null,
		[Description("Snmp V1 and V2c only: the community the agent answers to (most agents ship with " +
			"'public' for reading; a wrong one looks like an agent that does not answer), at most 255 bytes. " +
			"Protected at rest, never echoed back; '' clears it. A device without one is saved and waits for it.")] string? snmpCommunity = null,
		[Description("Snmp V3 only: AuthPriv (the default: signed with password and encrypted with " +
			"snmpPrivacyPassword), AuthNoPriv (signed only) or NoAuthNoPriv (neither).")] string? snmpSecurityLevel = null,
		[Description("Snmp V3 only, when signed: the authentication protocol, Md5, Sha1 (the default), " +
			"Sha256, Sha384 or Sha512, as the agent's user is configured.")] string? snmpAuthProtocol = null,
		[Description("Snmp V3 AuthPriv only: the privacy protocol, Des, Aes128 (the default), Aes192 or " +
			"Aes256, as the agent's user is configured.")] string? snmpPrivacyProtocol = null,
		[Description("Snmp V3 AuthPriv only: the user's privacy password, at least 8 characters. Protected " +
			"at rest, never echoed back; '' clears it.")] string? snmpPrivacyPassword = null,
		[Description("Snmp only: how many times a request nobody answered is sent again before the read " +
			"counts as silence, 0-5; default 1.")] int? snmpRetries = null,
		[Description("File only: the folder the file is in, a drive and a folder (C:\\TestMachine\\Logs) or a " +
			"network share and a folder under it (\\\\lab-pc\\results), reached with the Windows access of the " +
			"account the station runs under. A device without one waits for it and is not connected; '' clears " +
			"it. See driver_capabilities file.folder.")] string? fileFolder = null,
		[Description("File only: the file's name inside fileFolder (last.csv, results\\last.csv), with date " +
			"parts in braces on the station's clock (Log_{yyyy-MM-dd}.csv), or with fileMode Inbox a pattern " +
			"of files directly in the folder (Test_*.csv). Never a full path, never '..'. A device without one " +
			"is saved and waits for it, not connected; '' clears it. See driver_capabilities file.fileName.")] string? fileName = null,
		[Description("File only: SingleFile (the default: one file, read again whenever it changes) or Inbox " +
			"(each new file matching fileName is read once, in arrival order, and moved to the Processed subfolder).")] string? fileMode = null,
		[Description("File only: what the file is read as, Delimited (the default: CSV and text in columns), Text (free text in lines), Json or Xml. " +
			"It decides what a tag's address names; see driver_capabilities file.formats.")] string? fileFormat = null,
		[Description("File only: Automatic (the default: read off the file), Utf8 or Windows1252. A byte " +
			"order mark always wins.")] string? fileEncoding = null,
		[Description("File Delimited only: the column separator, Automatic (the default: read off the file), " +
			"Semicolon, Comma or Tab.")] string? fileSeparator = null,
		[Description("File only: the decimal separator of the file's numbers, read and written, Automatic " +
			"(the default: read off the file), Point or Comma.")] string? fileDecimal = null,
		[Description("File Delimited only: the line holding the column names, 1 (the default) to 1000, or 0 " +
			"for none (columns are then given by number).")] int? fileHeaderRow = null,
		[Description("File single file only: whether the device's tags may write to its file (append a line, " +
			"replace the file, name another file); default false, and every tag is created read only. Turning " +
			"it off is refused while a tag still writes.")] bool? fileWrites = null,
		[Description("File with fileWrites only: the line a write puts first in a file it creates, e.g. " +
			"'Time;Pressure'; '' clears it.")] string? fileHeaderText = null,
		[Description("File with fileWrites only: the line end a write uses, Automatic (the default: the " +
			"file's own, CR LF in a new file), CrLf or Lf.")] string? fileLineEnd = null,
		[Description("Database only: which database, SqlServer (the default), " +
			"PostgreSql, MySql (MySQL and MariaDB), Sqlite or Odbc (any other database, through its ODBC " +
			"driver). See driver_capabilities database.databases.")] string? databaseKind = null,
		[Description("Database SqlServer, PostgreSql, MySql only: the database the tables are in, e.g. MES; " +
			"'' clears it. A device without it waits and is not connected.")] string? databaseName = null,
		[Description("Database SqlServer only: the named instance, e.g. SQLEXPRESS; '' for the default " +
			"instance. 'server\\INSTANCE' in host is read apart into it.")] string? databaseInstance = null,
		[Description("Database SqlServer only: true to sign in with the Windows account the station runs " +
			"under instead of username and password; default false.")] bool? databaseWindowsSignIn = null,
		[Description("Database SqlServer only: Verified (the default: encrypted, the certificate checked), " +
			"TrustServerCertificate (encrypted, any certificate accepted, as a factory server's self-signed " +
			"one needs) or Off (not encrypted).")] string? databaseEncryption = null,
		[Description("Database Sqlite only: the full path of the SQLite file, e.g. C:\\Data\\recipes.db; " +
			"opened read only unless a tag writes, never created.")] string? databaseFile = null,
		[Description("Database Odbc only: the name of a data source of Windows' ODBC Data Sources (64-bit), " +
			"e.g. Production, or a connection text of key=value pairs, e.g. Driver={Microsoft Access Driver " +
			"(*.mdb, *.accdb)};Dbq=C:\\Data\\plant.accdb. A text holding PWD= or Password= is refused: pass " +
			"the password as password.")] string? databaseOdbc = null,
		[Description("FlukeNetDaq only: the base channel number (BCN) set on the instrument's front panel, " +
			"1-99, which is how Fluke's library names the instrument; the instrument is at host (an IPv4 " +
			"address or a name), always on TCP port 4369. A device without it waits and is not connected; 0 clears it.")] int? netDaqBaseChannel = null,
		[Description("FlukeNetDaq only: the instrument's scan speed, Slow (the default and most precise), " +
			"Medium or Fast. The instrument scans at the shortest poll interval of the device's tags.")] string? netDaqScanSpeed = null,
		CancellationToken cancellationToken = default)
	{
		// The field is read once into a local, so the null test and the ownership test that follow
		// work on the same instance even if the field is reassigned between them.
		var configurationMutations = _configurationMutations;
		// When a mutation service exists and this call is not already inside a mutation it owns,
		// the whole call is replayed through RunEngineeringMutationAsync with every argument
		// forwarded. The body below runs only on a pass where this test is false. A parameter
		// added to the signature must also be added to this forwarded call; otherwise the replayed
		// call quietly receives that parameter's default.
		if (configurationMutations is not null && !configurationMutations.IsOwnedByCurrentMutation)
			return await RunEngineeringMutationAsync(
				() => DeviceUpsert(
					name, driver, enabled, host, port, unitId, pollingIntervalMs, loRaWanSilenceTimeoutSeconds,
					minimumTransactionIntervalMs, framing, serialLineId, mqttBrokerId, mqttMode,
					sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId, folder, rack, slot, s7Access, controllerFamily, amsNetId,
					plcAmsNetId, deviceId, matterNodeId, serverId, resourcePath, usePlainHttp, allowUnsecuredSession, identifier,
					username, password, bearerToken, transport, notation, messageEnd, startMarker,
					terminator, messageLength, silenceGapMs, responseTimeoutMs, checksum,
					checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
					silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode,
					finsUnit, finsSourceNode, finsResponseTimeoutMs, visaResource, setupCommands,
					writeCheck, daqmxDevice,
					snmpVersion, snmpCommunity, snmpSecurityLevel, snmpAuthProtocol,
					snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
					fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
					fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
					databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
					databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
					cancellationToken),
				cancellationToken).ConfigureAwait(false);

		// Only an explicit false result stops here, and bad then holds the ready-made error
		// object. When kind comes back null, the rest of the method treats the driver as not given
		// and matches devices on the name alone.
		var drivers = TryParseDriver(driver, out var kind, out var bad);
		// The parse error is returned unchanged. No device lookup or mutation has happened yet at
		// this point.
		if (drivers == false)
			return bad!;

		// A null name becomes an empty string and surrounding blanks are dropped, so ' Pump 1 '
		// finds a device named 'Pump 1'. The trimmed value is also the display name a new device
		// is created with.
		var displayName = name?.Trim() ?? string.Empty;
		// Without a driver, a name is usable only when it is unique across all drivers. This guard
		// runs before the lookup so that an ambiguous name never updates whichever device happens
		// to come first in the list.
		if (kind is null)
		{
			// Collects every device whose name equals the trimmed name, ignoring case, across all
			// drivers. For example, 'Pump' on ModbusTcp and 'PUMP' on OpcUa give two matches.
			var driverMatches = ((IReadOnlyList<Device>)_communication.Connector.Devices)
				.Where(d => string.Equals(d.Name, displayName, StringComparison.OrdinalIgnoreCase))
				.ToList();
			// Two or more matches are refused. Zero matches fall through to creation, where the
			// missing driver is then refused. One match falls through to the update lookup that
			// follows.
			if (driverMatches.Count > 1)
				return Error(
					$"A device named '{displayName}' exists for more than one driver.",
					"Pass 'driver' to select which one to update.");
		}

		// Takes the first device whose name matches ignoring case and, when a driver was given,
		// whose DriverKind equals it. With a driver, a same-named device of another driver is
		// passed over, so 'Pump' with driver=OpcUa finds only the OpcUa one.
		var existing = ((IReadOnlyList<Device>)_communication.Connector.Devices)
			.FirstOrDefault(d => string.Equals(d.Name, displayName, StringComparison.OrdinalIgnoreCase)
				&& (kind == null || d.DriverKind == kind));
		// A match means update. The driver argument serves only to find the device and is not
		// forwarded, so this path never changes an existing device's driver. Every field the
		// caller left out reaches ApplyUpdateAsync as null.
		if (existing != null)
		{
			// The arguments are positional and do not follow the signature's order: folder is
			// passed after databaseOdbc, just before netDaqBaseChannel. Any change here must
			// follow ApplyUpdateAsync's own parameter list, or values land in the wrong
			// parameters.
			return await ApplyUpdateAsync(existing, enabled, host, port, unitId, pollingIntervalMs,
				loRaWanSilenceTimeoutSeconds, minimumTransactionIntervalMs,
				framing, serialLineId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId, serverId, resourcePath,
				usePlainHttp, allowUnsecuredSession, identifier, username, password, bearerToken,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs,
				responseTimeoutMs, checksum, checksumFormat, checksumPlacement,
				checksumSkipFirst, checksumSkipLast, silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode,
			finsUnit, finsSourceNode, finsResponseTimeoutMs, visaResource, setupCommands, writeCheck, daqmxDevice,
			snmpVersion, snmpCommunity, snmpSecurityLevel, snmpAuthProtocol,
			snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
			fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
			fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
			databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
			databaseEncryption, databaseFile, databaseOdbc, folder, netDaqBaseChannel, netDaqScanSpeed, cancellationToken);
		}

		// Reached only when no device matched. A new device cannot be created without knowing its
		// driver, so name='Oven' with no driver and no existing 'Oven' stops here.
		if (kind is null)
			return Error("'driver' is required when creating a new device.", "Pass a driver kind from driver_capabilities.");

		// Serial Modbus: the create call takes only the name, the enabled flag, the unit id, the
		// polling interval, the framing and the serial line. The physical serial settings are not
		// set on the device here.
		if (kind == DriverKind.ModbusRtu)
		{
			// ModifyingBusAccess returns true, with busAccessError set, when a field in its list
			// was supplied. Each branch lists the fields its driver does not take, so a field that
			// a branch uses must stay off its list or be passed to it as null.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId,
				deviceId, matterNodeId, identifier, username, password, bearerToken, transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs,
				responseTimeoutMs, checksum, checksumFormat, checksumPlacement, checksumSkipFirst,
				checksumSkipLast, silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// unitId, pollingIntervalMs, framing and serialLineId may still be null here. They go
			// through as given, and this branch fills in no default for them.
			return await CreateSerialModbusDeviceAsync(displayName, enabled ?? true, unitId, pollingIntervalMs, framing, serialLineId, cancellationToken).ConfigureAwait(false);
		}

		// Generic serial or TCP equipment: the transport, the message-end and byte-notation
		// fields, the checksum settings, the timeouts and the serial line all go to
		// CreateGenericSerialDeviceAsync.
		if (kind == DriverKind.GenericSerialTcp)
		{
			// serialLineId is passed as null so that a line given for transport SerialLine is not
			// refused. framing and unitId are passed as null as well, which keeps them out of the
			// refusal.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// Every framing and checksum field the check above accepts reaches the create call.
			return await CreateGenericSerialDeviceAsync(displayName, enabled ?? true, host, port, transport, notation,
				messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs, checksum,
				checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast, silenceTimeoutSeconds,
				serialLineId, cancellationToken).ConfigureAwait(false);
		}

		// SCPI instruments: the transport, terminator, response timeout, setup commands, write
		// check, VISA resource and serial line are all forwarded to CreateScpiDeviceAsync.
		if (kind == DriverKind.Scpi)
		{
			// As in the generic serial branch, serialLineId is passed as null here, because an
			// Scpi device on transport SerialLine names its line.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// host and port serve transport Tcp, visaResource serves Visa and serialLineId serves
			// SerialLine. This branch does not choose among them; it forwards all three as given,
			// nulls included.
			return await CreateScpiDeviceAsync(displayName, enabled ?? true, host, port, transport, terminator,
				responseTimeoutMs, setupCommands, writeCheck, visaResource, serialLineId, cancellationToken).ConfigureAwait(false);
		}

		// NI-DAQmx: besides the name and the enabled flag, the create call receives only
		// daqmxDevice.
		if (kind == DriverKind.NiDaqmx)
		{
			// daqmxDevice is left off this list because the create call uses it. The fields that
			// other drivers use, Scpi's and the serial framing fields among them, are on the list.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, visaResource, setupCommands, writeCheck,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// daqmxDevice may be null here, because this branch does not require it.
			return await CreateNiDaqmxDeviceAsync(displayName, enabled ?? true, daqmxDevice, cancellationToken).ConfigureAwait(false);
		}

		// SNMP agents: host, port, the sign-in, the version, the community, the V3 security
		// settings, the response timeout and the retry count are handed to CreateSnmpDeviceAsync.
		if (kind == DriverKind.Snmp)
		{
			// username and password are left out of the check: they are the V3 user and its
			// authentication password, passed to the create call below.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, null, null, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, visaResource, setupCommands, writeCheck, daqmxDevice,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// Here username and password carry the V3 user and its authentication password. The
			// privacy password travels separately as snmpPrivacyPassword, and the community as
			// snmpCommunity.
			return await CreateSnmpDeviceAsync(displayName, enabled ?? true, host, port, username, password,
				snmpVersion, snmpCommunity, snmpSecurityLevel, snmpAuthProtocol,
				snmpPrivacyProtocol, snmpPrivacyPassword, responseTimeoutMs, snmpRetries,
				cancellationToken).ConfigureAwait(false);
		}

		// File devices take the file* fields. This branch requires none of them, so a device can
		// be created before its folder or file name is known.
		if (kind == DriverKind.File)
		{
			// The file* group is absent from this list, unlike the lists of the other branches
			// that call ModifyingBusAccess, so File is the branch these fields pass here.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// Every file setting is forwarded as given, nulls included. This branch fills in no
			// default, not even for fileWrites.
			return await CreateFileDeviceAsync(displayName, enabled ?? true,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				cancellationToken).ConfigureAwait(false);
		}

		// Databases take a kind, a location (host and port, database name and instance, a file, or
		// an ODBC text) and a sign-in, and all of them are forwarded to CreateDatabaseDeviceAsync.
		if (kind == DriverKind.Database)
		{
			// The database* group is left off this list because the create call uses it.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// host is passed unparsed. Nothing in this branch splits a host value or chooses
			// between the server, file and ODBC forms.
			return await CreateDatabaseDeviceAsync(displayName, enabled ?? true,
				databaseKind, host, port, databaseName, databaseInstance, username, password,
				databaseWindowsSignIn, databaseEncryption, databaseFile, databaseOdbc,
				cancellationToken).ConfigureAwait(false);
		}

		// Fluke NetDAQ instruments are addressed by host and port, and the create call also takes
		// the base channel and the scan speed.
		if (kind == DriverKind.FlukeNetDaq)
		{
			// host and port are passed as null so that they are not refused for this driver. The
			// two netDaq* fields are left off the list.
			if (ModifyingBusAccess(null, null, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing: null, serialLineId: null, unitId: null,
				mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// netDaqBaseChannel and netDaqScanSpeed may be null, because this branch requires
			// neither of them.
			return await CreateFlukeNetDaqDeviceAsync(displayName, enabled ?? true, host, port,
				netDaqBaseChannel, netDaqScanSpeed, cancellationToken).ConfigureAwait(false);
		}

		// Omron is the one branch that creates three kinds of device: NjNx read by tag name, Fins
		// over a serial line (HostLink), and Fins over UDP or TCP. Which kind is created depends
		// on omronProtocol and then on finsTransport.
		if (kind == DriverKind.Omron)
		{
			// port is passed as null because whether a port is allowed depends on the protocol
			// chosen next. NjNx refuses it, HostLink refuses it, and network Fins forwards it to
			// the create call.
			if (ModifyingBusAccess(host, null, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId, identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// omronProtocol is optional here: an Omron device is created on Fins, its default.
			if (!TryParseOmronProtocol(omronProtocol, out var creatingOmronProtocol, out var badCreatingOmronProtocol))
				return badCreatingOmronProtocol!;
			// NjNx refuses every Fins-only field before its create call, so a device created here
			// carries no transport, serial line, unit or Fins address.
			if (creatingOmronProtocol == OmronProtocol.NjNx)
			{
				// The tuple pattern is true when any one of the three values is non-null. For
				// example, omronProtocol=NjNx with unitId=3 is refused here.
				if ((finsTransport, serialLineId, unitId) is (not null, _, _) or (_, not null, _) or (_, _, not null))
					return Error("An Omron NjNx device is read by tag name over EtherNet/IP; it takes no transport, unit or serial line.", "Omit finsTransport, serialLineId and unitId for NjNx.");
				// A supplied port, a Fins response timeout or any of the four Fins address fields
				// is refused. The four address fields are tested together through Any.
				if (port is not null || finsResponseTimeoutMs is not null || Any(finsNetwork, finsNode, finsUnit, finsSourceNode))
					return Error("An Omron NjNx device is read at port 44818 as a device of its own, with no Fins fields.", "Omit port and the fins* fields for NjNx; an NJ/NX without that library is reached with omronProtocol=Fins.");
				// Only the host goes to the NjNx create call. The protocol is implied by the
				// method that is called.
				return await CreateOmronNjNxDeviceAsync(displayName, enabled ?? true, host, cancellationToken).ConfigureAwait(false);
			}
			// TryParseFinsTransport reports only an unparseable value as false. An omitted
			// transport continues, as HostLink when a serial line is given and otherwise with
			// whatever default the parser produces.
			if (TryParseFinsTransport(finsTransport, out var creatingFinsTransport, out var badCreatingFinsTransport) == false)
				return badCreatingFinsTransport!;
			// A serial line given without an explicit transport makes the device HostLink.
			// serialLineId='L1' alone gives HostLink, while serialLineId='L1' with
			// finsTransport=Udp keeps Udp and is refused a few steps later.
			if (finsTransport is null && serialLineId is not null)
				creatingFinsTransport = FinsTransport.HostLink;
			// HostLink addresses the PLC by serial line and unit number only, so every network
			// setting is refused in this block.
			if (creatingFinsTransport == FinsTransport.HostLink)
			{
				// host, port, the Fins network, node, unit and source node, and the Fins response
				// timeout are each tested against null. Any one of them being set refuses the
				// device.
				if (host is not null || port is not null || finsNetwork is not null || finsNode is not null
					|| finsUnit is not null || finsSourceNode is not null || finsResponseTimeoutMs is not null)
					return Error("An Omron Fins device on a serial line takes no host, port or Fins network, node or unit.", "Pass serialLineId and unitId only; the line names the equipment and its unit number addresses it within.");
				// unitId may be null here and is forwarded unchanged along with the serial line.
				return await CreateOmronSerialDeviceAsync(displayName, enabled ?? true, unitId, serialLineId, cancellationToken).ConfigureAwait(false);
			}
			// Reached only for a Udp or Tcp transport. A serial line given with one of those is
			// refused rather than ignored.
			if (serialLineId is not null)
				return Error("An Omron Fins UDP or TCP device takes no serial line.", "Pass serialLineId only for finsTransport HostLink, on a serial line as an Omron line.");
			// creatingFinsTransport carries the parsed value, or the parser's output when no
			// transport was given. The network, node, unit, source node and timeout pass through
			// as given, nulls included.
			return await CreateOmronDeviceAsync(displayName, enabled ?? true, host, port, creatingFinsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs, cancellationToken).ConfigureAwait(false);
		}

		// Siemens leaves rack, slot, s7Access and password out of the check: the create call
		// refuses rack and slot for a device read by name.
		if (kind == DriverKind.Siemens)
		{
			// s7Access is optional here: a Siemens device is created on ByName, the default.
			if (ModifyingBusAccess(host, port, null, null, null, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId, identifier, username, null, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// rack, slot, s7Access and password, which were kept out of the check, arrive here
			// together with host and username.
			return await CreateSiemensDeviceAsync(displayName, enabled ?? true, host, port, rack, slot, s7Access, username,
				password, cancellationToken).ConfigureAwait(false);
		}

		// Modbus TCP: the create call takes host, port, unit id, polling interval, the minimum
		// transaction interval and framing.
		if (kind == DriverKind.ModbusTcp)
		{
			// port and unitId are passed as null so that they are not refused for this driver.
			// framing and the serial line stay on the list.
			if (ModifyingBusAccess(host, null, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId, identifier, username, password, bearerToken, framing,
				serialLineId, null, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// Each optional value, framing included, goes through as given. This branch fills in
			// no default.
			return await CreateModbusTcpDeviceAsync(displayName, enabled ?? true, host, port, unitId, pollingIntervalMs, minimumTransactionIntervalMs,
				framing, cancellationToken).ConfigureAwait(false);
		}

		// Rockwell controllers: host, port, unit id, slot, controller family and polling interval
		// go to CreateRockwellDeviceAsync.
		if (kind == DriverKind.Rockwell)
		{
			// controllerFamily defaults to ControlLogix.
			if (ModifyingBusAccess(host, port, rack, null, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId, identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// slot, which was kept out of the check, reaches the create call here. Whether the
			// controller family accepts a slot is not tested in this branch.
			return await CreateRockwellDeviceAsync(displayName, enabled ?? true, host, port, unitId, slot, controllerFamily,
				pollingIntervalMs, cancellationToken).ConfigureAwait(false);
		}

		// Beckhoff ADS devices take host, port, the local AMS Net Id and the PLC's own AMS Net Id.
		if (kind == DriverKind.Beckhoff)
		{
			// plcAmsNetId is passed as null so that the PLC's own AMS Net Id is not refused.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, null, deviceId, matterNodeId, identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// Both AMS Net Ids are forwarded as given, so an empty plcAmsNetId reaches the create
			// call as an empty string, not as null.
			return await CreateAdsDeviceAsync(displayName, enabled ?? true, host, port, amsNetId, plcAmsNetId, cancellationToken).ConfigureAwait(false);
		}

		// Matter nodes are identified by matterNodeId alone. This branch pairs nothing; it only
		// names a node that already exists.
		if (kind == DriverKind.Matter)
		{
			// matterNodeId is passed as null here because the create call needs it. It is the one
			// field this branch then requires.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, null, identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// Null, empty and whitespace-only ids are all refused before anything is created, and
			// the error names device_discover as the source of a valid id.
			if (string.IsNullOrWhiteSpace(matterNodeId))
				return Error("matterNodeId from device_discover is required to create a Matter device.", "Call device_discover with driver=Matter, review the returned node, then pass its matterNodeId.");
			// matterNodeId is forwarded exactly as passed; it is not trimmed.
			return await CreateMatterDeviceAsync(displayName, enabled ?? true, matterNodeId, cancellationToken).ConfigureAwait(false);
		}

		// BACnet: the create call takes host, port and the numeric device id.
		if (kind == DriverKind.BacNet)
		{
			// No field is replaced by null in this list, so every field on it is refused when
			// supplied.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
			silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
			visaResource, setupCommands, writeCheck, daqmxDevice,
			snmpVersion, snmpCommunity, snmpSecurityLevel,
			snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
			fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
			fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
			databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
			databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
			minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// deviceId may be null here, and this branch chooses no default for it.
			return await CreateBacNetDeviceAsync(displayName, enabled ?? true, host, port, deviceId, cancellationToken).ConfigureAwait(false);
		}

		// HTTP devices take host, port, a resource path, the plain-HTTP switch and three sign-in
		// fields: username, password and bearer token.
		if (kind == DriverKind.Http)
		{
			// As for BACnet, this list replaces no field with null.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn, databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// usePlainHttp becomes false when it is omitted. The argument order here is
			// resourcePath and then usePlainHttp, the reverse of the PI call that follows.
			return await CreateHttpDeviceAsync(displayName, enabled ?? true, host, port, resourcePath,
				usePlainHttp ?? false, username, password, bearerToken, cancellationToken).ConfigureAwait(false);
		}

		// AVEVA PI devices take the same fields as Http, with resourcePath as the PI Web API path.
		if (kind == DriverKind.AvevaPi)
		{
			// This list matches the Http branch's list field for field.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// usePlainHttp is again false when omitted, and here it precedes resourcePath. The
			// sign-in fields follow in the same order as for Http.
			return await CreatePiDeviceAsync(displayName, enabled ?? true, host, port, usePlainHttp ?? false,
				resourcePath, username, password, bearerToken, cancellationToken).ConfigureAwait(false);
		}

		// OCPP charge points take host, port, the charge-point identifier and a username and
		// password.
		if (kind == DriverKind.Ocpp)
		{
			// This list, too, replaces no field with null.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// identifier carries the charge-point id. It may be null here, and this branch does
			// not require it.
			return await CreateOcppDeviceAsync(displayName, enabled ?? true, host, port, identifier, username, password, cancellationToken).ConfigureAwait(false);
		}

		// OPC UA servers take host, port, a resource path, a username and password, and the
		// unsecured-session switch.
		if (kind == DriverKind.OpcUa)
		{
			// resourcePath and allowUnsecuredSession are not on this list, and both reach the
			// create call.
			if (ModifyingBusAccess(host, port, rack, slot, s7Access, controllerFamily, amsNetId, plcAmsNetId, deviceId, matterNodeId,
				identifier, username, password, bearerToken, framing,
				serialLineId, unitId, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				transport, notation, messageEnd, startMarker, terminator, messageLength, silenceGapMs, responseTimeoutMs,
				checksum, checksumFormat, checksumPlacement, checksumSkipFirst, checksumSkipLast,
				silenceTimeoutSeconds, omronProtocol, finsTransport, finsNetwork, finsNode, finsUnit, finsSourceNode, finsResponseTimeoutMs,
				visaResource, setupCommands, writeCheck, daqmxDevice,
				snmpVersion, snmpCommunity, snmpSecurityLevel,
				snmpAuthProtocol, snmpPrivacyProtocol, snmpPrivacyPassword, snmpRetries,
				fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator, fileDecimal,
				fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd,
				databaseKind, databaseName, databaseInstance, databaseWindowsSignIn,
				databaseEncryption, databaseFile, databaseOdbc, netDaqBaseChannel, netDaqScanSpeed,
				minimumTransactionIntervalMs, out var busAccessError))
				return busAccessError!;
			// allowUnsecuredSession defaults to false. A port and resource path given here, or in the
			// address pasted in host, are the server's; the driver's default port otherwise.
			return await CreateOpcUaDeviceAsync(displayName, enabled ?? true, host, port, resourcePath, username, password,
				allowUnsecuredSession ?? false, cancellationToken).ConfigureAwait(false);
		}

		// An Mqtt device is reached through its broker: it takes the broker and its own fields, no host.
		if (kind == DriverKind.Mqtt)
		{
			// MqttDeviceFieldRefusal returns an error object when a field that the Mqtt driver
			// does not take is set. The property pattern binds that object only when it is not
			// null, so a null result lets creation go on.
			if (MqttDeviceFieldRefusal(DriverKind.Mqtt, mqttBrokerId, mqttMode, sparkplugGroupId, sparkplugEdgeNodeId, sparkplugDeviceId,
				host, port, unitId, serialLineId, rack, slot, amsNetId, deviceId, matterNodeId, serverId, resourcePath,
				identifier, username, password, bearerToken) is { } mqttRefusal)
				return mqttRefusal;
			// The device is built in memory first. Nothing is saved until its broker and mode
			// fields have been applied without a refusal.
			var mqttDevice = NewDevice(displayName, enabled ?? true, DriverKind.Mqtt);
			// ApplyMqttDeviceFieldsAsync sets the broker, the mode, the Sparkplug ids and the
			// silence timeout on the new device, and returns a refusal object when one of them is
			// not accepted. On a refusal the device built above is dropped unsaved.
			if (await ApplyMqttDeviceFieldsAsync(mqttDevice, displayName, mqttBrokerId, mqttMode, sparkplugGroupId,
				sparkplugEdgeNodeId, sparkplugDeviceId, silenceTimeoutSeconds, cancellationToken).ConfigureAwait(false) is { } mqttFieldRefusal)
				return mqttFieldRefusal;
			// created: true tells SaveUpsertedDeviceAsync that this device is new rather than an
			// update.
			return await SaveUpsertedDeviceAsync(mqttDevice, created: true, cancellationToken).ConfigureAwait(false);
		}

		// Every driver that reaches this point is created through CreateTcpDeviceAsync, which this
		// method never calls without a host. For example, a new OpcUa-style device with no host is
		// refused here. The Mqtt branch has already returned, so an Mqtt device never hits this
		// test.
		if (host is null)
			return Error("'host' is required when creating a new device.", "Pass the device host or IP address.");

		// kind is not null here, because the null case returned earlier. A driver with no branch
		// of its own is created generically, with host, port, unit id, polling interval and
		// minimum transaction interval. No field refusal runs on this path.
		return await CreateTcpDeviceAsync(displayName, enabled ?? true, kind!.Value, host, port, unitId, pollingIntervalMs, minimumTransactionIntervalMs, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Removes a device through the provisioning service after finding it by asset or display name.
	/// Any failure comes back as an error object; on success the tool logs the deletion and returns
	/// the device's name and asset.
	/// </summary>
	[McpServerTool(Name = "device_delete", Destructive = true, Idempotent = true, OpenWorld = false),
	 Description("Deletes a device and all its tags by canonical asset or driver + display name. The removal is " +
		"reconciled into the running server immediately.")]
	public async Task<object> DeviceDelete(
		[Description("Canonical technical asset or Device display name, as listed by connector_browse.")] string name,
		[Description("Driver kind; required when the display name is ambiguous across drivers.")] string? driver = null,
		CancellationToken cancellationToken = default)
	{
		// The field is read once so that both tests see the same instance, as in DeviceUpsert.
		var configurationMutations = _configurationMutations;
		// Outside a mutation it owns, the call replays itself inside RunEngineeringMutationAsync
		// with the same name, driver and token.
		if (configurationMutations is not null && !configurationMutations.IsOwnedByCurrentMutation)
			return await RunEngineeringMutationAsync(() => DeviceDelete(name, driver, cancellationToken), cancellationToken).ConfigureAwait(false);

		// A driver that fails to parse stops here. When kind is null, TryFindDevice is given no
		// driver to filter on.
		var drivers = TryParseDriver(driver, out var kind, out var bad);
		if (drivers == false)
			return bad!;

		// A false result carries a ready-made error in devices. A true result with a null match
		// means that nothing matched.
		if (!TryFindDevice(name?.Trim() ?? string.Empty, kind, out var match, out var devices))
			return devices!;
		// The message echoes the name exactly as the caller passed it, before trimming.
		if (match == null)
			return Error($"No device matches '{name}'.", "Call connector_browse to list the configured devices.");

		// Only the provisioning call is guarded, because the lookup problems have already been
		// returned as results.
		try
		{
			// Deletion is keyed on the device Id found by the lookup, not on the name the caller
			// passed.
			await _provisioning.DeleteDeviceAsync(match.Id, cancellationToken).ConfigureAwait(false);
		}
		catch (PortInUseException conflict)
		{
			// A serial port conflict gets its own hint. This catch must stay before the general
			// one, because C# rejects a catch clause placed after one that already catches a base
			// type. The message passes through Redact with the device's credentials before it is
			// returned.
			return Error($"Deleting device '{match.Name}' failed: {Credentials(match).Redact(conflict.Message)}",
				SerialPortConflictHint(conflict));
		}
		catch (Exception failure)
		{
			// Every other failure, including an OperationCanceledException raised by the token,
			// becomes an error result instead of propagating. The message is redacted the same
			// way.
			return Error($"Deleting device '{match.Name}' failed: {Credentials(match).Redact(failure.Message)}",
				"Retry, or check the Events page for details.");
		}

		// Logged only after a successful delete, under the asset name.
		AppLog.For(LogSource.Agent).Information("MCP device_delete: device {Asset} deleted", match.AssetName);
		// match was read before the deletion, so its name and asset are still available for the
		// answer.
		return new
		{
			deleted = true,
			device = match.Name,
			asset = match.AssetName,
		};
	}
}
