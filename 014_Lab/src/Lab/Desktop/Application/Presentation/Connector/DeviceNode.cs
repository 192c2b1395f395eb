using System.Globalization;
using App.Mqtt;
using Lab.Desktop.Application.EdgeRuntime;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using DatabaseEncryption = Lab.Desktop.Domain.Components.Communication.Primitives.DatabaseEncryption;
using DatabaseKind = Lab.Desktop.Domain.Components.Communication.Primitives.DatabaseKind;
using Microsoft.Extensions.Localization;
using OmronDeviceFault = Lab.Desktop.Domain.Components.Communication.Primitives.OmronDeviceFault;
using Reporting;
using S7Access = Lab.Desktop.Domain.Components.Communication.Primitives.S7Access;
using SnmpAuthProtocol = Lab.Desktop.Domain.Components.Communication.Primitives.SnmpAuthProtocol;
using SnmpCredentialGap = Lab.Desktop.Domain.Components.Communication.Primitives.SnmpCredentialGap;
using SnmpDeviceFault = Lab.Desktop.Domain.Components.Communication.Primitives.SnmpDeviceFault;
using SnmpPrivacyProtocol = Lab.Desktop.Domain.Components.Communication.Primitives.SnmpPrivacyProtocol;
using SnmpSecurityLevel = Lab.Desktop.Domain.Components.Communication.Primitives.SnmpSecurityLevel;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One device's editable working copy, as the connector panel shows and edits it.
/// </summary>
public sealed class DeviceNode
{
    /// <summary>Backs <see cref="SerialLineName"/>, <see cref="SerialLineTuple"/> and <see cref="IsOperationallyEnabled"/> when no panel context is bound.</summary>
    private SerialLine? _loadedSerialLine;

    /// <summary>The panel's view of the Serial Lines. Null when nothing is bound.</summary>
    private Func<SerialLine?>? _serialLineContext;

    /// <summary>Backs <see cref="MqttBrokerName"/>, <see cref="MqttBrokerAddress"/> and <see cref="IsOperationallyEnabled"/> when no panel context is bound.</summary>
    private MqttBroker? _loadedBroker;

    /// <summary>The panel's view of the MQTT Brokers. Null when nothing is bound.</summary>
    private Func<MqttBroker?>? _brokerContext;

    /// <summary>The network address, private so it can only be set through a setter that reads the owned form.</summary>
    private string? _host;

    /// <summary>What was typed into <see cref="Host"/> when it was refused; see <see cref="HostRefusalNote"/>.</summary>
    private string _refusedHost = string.Empty;

    /// <summary>The port a refused host carried; see <see cref="HostRefusalNote"/>.</summary>
    private int? _refusedPort;

    public IReadOnlyList<TagAccessType> AccessTypes { get; } = Enum.GetValues<TagAccessType>();

    public IReadOnlyList<LoRaWanRole> LoRaRoles { get; } = [LoRaWanRole.Sensor, LoRaWanRole.Concentrator];

    /// <summary>The lowest port a socket can use.</summary>
    public const int MinPort = 1;

    /// <summary>The highest decimal whole number a socket port can be.</summary>
    public const int MaxPort = 65_535;

    public int PollingIntervalMs { get; set; } = 1000;

    public int LoRaWanSilenceTimeoutSeconds { get; set; } = 3600;

    public byte UnitId { get; set; } = 1;

    /// <summary>Backs <see cref="ServerId"/>, which carries the LoRaWAN application key; held so a reveal or a copy can be refused.</summary>
    private readonly UnreadableSecretMemory _serverIdMemory = new();

    private string? _serverId;

    /// <summary>Backs <see cref="Password"/>, held so a reveal or a copy can be refused.</summary>
    private readonly UnreadableSecretMemory _passwordMemory = new();

    private string? _password;

    /// <summary>Backs <see cref="BearerToken"/>, held so a reveal or a copy can be refused.</summary>
    private readonly UnreadableSecretMemory _bearerTokenMemory = new();

    private string? _bearerToken;

    /// <summary>The serial line node this device is placed under.</summary>
    private SerialLineNode? _lineNode;

    /// <summary>The MQTT broker node this device is placed under.</summary>
    private MqttBrokerNode? _brokerNode;

    public IReadOnlyList<ChannelNode> Channels { get; private set; } = [];

    public IReadOnlyList<DeviceCommand> Commands { get; private set; } = [];

    public string AwaitingCertificateFingerprint { get; set; } = string.Empty;

    public bool IsDriverAvailable { get; set; } = true;

    private string _lastError = string.Empty;

    /// <summary>The keyword behind <see cref="_lastError"/>; see <see cref="LastErrorCause"/>.</summary>
    private string _lastErrorCause = string.Empty;

    /// <summary>Which row the header names are written on, when the file has both.</summary>
    public int FileHeaderRow { get; set; } = 1;

    /// <summary>The message terminator, bound directly to the editor's text box.</summary>
    public string GenericTerminator { get; set; } = "\\r\\n";

    /// <summary>The silence gap between messages.</summary>
    public int GenericSilenceGapMs { get; set; } = 50;

    public int GenericResponseTimeoutMs { get; set; } = 1000;

    public int FinsResponseTimeoutMs { get; set; } = 2000;

    public int ScpiTimeoutMs { get; set; } = 2000;

    public S7Access S7Access { get; set; } = S7Access.ByName;

    /// <summary>Backs <see cref="SnmpCommunity"/>, the v1 and v2c community string; held so a reveal or a copy can be refused.</summary>
    private readonly UnreadableSecretMemory _snmpCommunityMemory = new();

    private string? _snmpCommunity;

    /// <summary>Backs <see cref="SnmpPrivacyPassword"/>, the v3 privacy password, held for the same reason.</summary>
    private readonly UnreadableSecretMemory _snmpPrivacyPasswordMemory = new();

    private string? _snmpPrivacyPassword;

    public int SnmpTimeoutMs { get; set; } = 2000;

    public int SnmpRetries { get; set; } = 1;

    public DeviceNode(Device device)
    {
        Id = device.Id;
        Driver = device.DriverInfo;
        Kind = device.DriverKind;
        // Kept in the enum's own order, filtered to what the driver supports.
        OpcUaTypes = Enum.GetValues<OpcUaDataType>().Where(Driver.SupportedOpcUaTypes.Contains).ToList();
        Name = device.Name;
        FolderPath = device.FolderPath;
        AssetName = device.AssetName;
        Enabled = device.Enabled;
        PollingIntervalMs = device.PollingIntervalMs;
        LoRaWanSilenceTimeoutSeconds = device.LoRaWanSilenceTimeoutSeconds;
        UsePlainHttp = device.UsePlainHttp;
        Port = device.Port;
        UnitId = device.UnitId;
        MinimumTransactionIntervalMs = device.MinimumTransactionIntervalMs;
        Framing = device.Framing;
        SerialLineId = device.SerialLineId;
        _loadedSerialLine = device.SerialLine;
        MqttBrokerId = device.MqttBrokerId;
        _loadedBroker = device.MqttBroker;
        MqttMode = device.MqttMode;
        MqttSilenceTimeoutSeconds = device.MqttSilenceTimeoutSeconds;
        SparkplugGroupId = device.SparkplugGroupId;
        SparkplugEdgeNodeId = device.SparkplugEdgeNodeId;
        SparkplugDeviceId = device.SparkplugDeviceId;
        // The driver sections load before the host, since ShowHost reads their transports.
        LoadGeneric(device);
        LoadOmron(device);
        LoadScpi(device);
        LoadNiDaqmx(device);
        LoadNetDaq(device);
        LoadSnmp(device);
        LoadFile(device);
        LoadDatabase(device);
        LoadSiemens(device);
        Rack = device.Rack;
        Slot = device.Slot;
        ControllerFamily = device.ControllerFamily;
        AmsNetId = device.AmsNetId;
        PlcAmsNetId = device.PlcAmsNetId;
        DeviceId = device.DeviceId;
        ServerId = device.ServerId;
        ResourcePath = device.ResourcePath;
        // Comes after Port and ResourcePath are loaded, because reading the stored host may
        // rewrite both, and after LoadGeneric, LoadScpi and LoadOmron, because ShowHost reads the
        // transports those set.
        LoadHost(device.Host);
        Identifier = device.Identifier;
        MatterNetworkName = device.MatterNetworkName;
        AllowUnsecuredSession = device.AllowUnsecuredSession;
        Username = device.Username;
        Password = device.Password;
        BearerToken = device.BearerToken;
        // Runs after Password, BearerToken, ServerId and the SNMP secrets have been assigned,
        // because each assignment marks the value as typed; marking them loaded afterwards is what
        // keeps a freshly opened device from reading as holding unsaved secrets.
        LoadSecretMemory(device);
        // Channels are built after every setting they read through the device's contexts has been
        // loaded.
        Channels = BuildChannels(device);
        Commands = BuildCommands(device);
        // Health is drawn last, once every setting it reads is loaded; with nothing reported yet
        // it starts from the reported health's default.
        RecalculateHealth();
    }

    /// <summary>Marks each secret as the saved value, after the loaded values have been assigned.</summary>
    private void LoadSecretMemory(Device device)
    {
        _serverIdMemory.Loaded(device.ServerId);
        _passwordMemory.Loaded(device.Password);
        _bearerTokenMemory.Loaded(device.BearerToken);
        _snmpCommunityMemory.Loaded(device.SnmpCommunity);
        _snmpPrivacyPasswordMemory.Loaded(device.SnmpPrivacyPassword);
    }

    /// <summary>The saved commands, copied, so the panel edits its own rows until the section is committed.</summary>
    private static List<DeviceCommand> BuildCommands(Device device) =>
        device.Commands.Select(command => command.CopyTo(device.Id)).ToList();

    /// <summary>The saved channels as working copies, in the order to show for the open device.</summary>
    private List<ChannelNode> BuildChannels(Device device)
    {
        var channels = new List<ChannelNode>();
        foreach (var tag in device.Tags)
            channels.Add(WireChannel(new ChannelNode(device, tag)));
        // Channels open in name order, as the tree shows them, not in stored order.
        return InNameOrder(channels);
    }

    /// <summary>Puts the working copies in order of their name, the order the tree keeps to.</summary>
    public void SortChannels() => Channels = InNameOrder(Channels);

    /// <summary>
    /// The order follows the current UI culture and ignores case, so it matches what the user
    /// reads; the sort is stable, so equal names keep their relative order.
    /// </summary>
    private static List<ChannelNode> InNameOrder(IEnumerable<ChannelNode> channels) =>
        [.. channels.OrderBy(channel => channel.Name, StringComparer.Create(CultureInfo.CurrentUICulture, ignoreCase: true))];

    /// <summary>
    /// Binds a channel to this device, so it reads the device's current settings
    /// whenever it needs them.
    /// </summary>
    private ChannelNode WireChannel(ChannelNode channel)
    {
        // The channel reads through these delegates each time, so it always sees the device as
        // edited now rather than as it was when the channel was made.
        channel.DeviceContext = () => BuildDevice(includeTags: false);
        channel.ControllerFamilyContext = () => ControllerFamily;
        channel.MqttModeContext = () => MqttMode;
        // Built freshly on every read from the current generic settings.
        channel.GenericContext = () => GenericTagContext;
        channel.OmronProtocolContext = () => OmronProtocol;
        channel.FinsTransportContext = () => FinsTransport;
        channel.S7AccessContext = () => S7Access;
        // Built freshly on every read, so the file checks follow the form.
        channel.FileContext = () => FileTagContext;
        return channel;
    }

    /// <summary>The graph marker.</summary>
    public string Glyph => NodeGlyphs.Device;

    public Guid Id { get; }

    /// <summary>The catalog's entry for this device's driver.</summary>
    public Driver Driver { get; }

    public DriverKind Kind { get; }

    public bool IsSimulated => Kind == DriverKind.Simulated;

    public bool IsMatter => Kind == DriverKind.Matter;

    /// <summary>The OPC UA types this device's driver can serve a value as.</summary>
    public IReadOnlyList<OpcUaDataType> OpcUaTypes { get; }

    /// <summary>Whether the connector addresses channels with free text at all.</summary>
    public bool ShowAddress => Driver.HasFreeTextAddress || IsS7ByName;

    /// <summary>What to write in the controller's address field.</summary>
    /// <remarks>MQTT's depends on the mode, Omron's on the protocol, Siemens by name has its own; every other driver takes one from the catalog.</remarks>
    public string AddressHint(IStringLocalizer text) => ShowMqttBroker
        ? ConnectorDriverText.MqttAddressHint(MqttMode, text)
        : IsOmron
            ? (string)text[$"OmronAddressHint_{OmronProtocol}"]
            : IsS7ByName
                ? (string)text["SiemensAddressHint_ByName"]
                : ConnectorDriverText.AddressHint(Driver.Kind, ControllerFamily, text);

    public bool ShowPollingInterval => Driver.SupportsPollingInterval;

    /// <summary>
    /// A generic serial device, a SCPI device on any transport but TCP, and Omron Host Link have no
    /// host field, whatever the driver's catalog says.
    /// </summary>
    public bool ShowHost => Driver.Has(DriverField.Host) && !IsGenericSerial && !ScpiDialsNoHost && !IsOmronHostLink;

    /// <summary>
    /// An Omron NJ/NX device also hides the port, though it shows the host.
    /// </summary>
    public bool ShowPort => Driver.Has(DriverField.Port) && !IsGenericSerial && !IsOmronNjNx && !ScpiDialsNoHost && !IsOmronHostLink;

    /// <summary>
    /// Omron Host Link asks for a unit even when the catalog does not.
    /// </summary>
    public bool ShowUnitId => Driver.Has(DriverField.UnitId) || IsOmronHostLink;

    /// <summary>Driver-specific: only Modbus TCP asks for a gap between transactions.</summary>
    public bool ShowMinimumTransactionInterval => Kind == DriverKind.ModbusTcp;

    /// <summary>Driver-specific: only Modbus TCP offers a choice of framing.</summary>
    public bool ShowFraming => Kind == DriverKind.ModbusTcp;

    /// <summary>The shared offer every device's choice draws from.</summary>
    public static IReadOnlyList<ModbusTcpFraming> Framings { get; } = Enum.GetValues<ModbusTcpFraming>();

    /// <summary>What one framing reads as.</summary>
    public static string FramingName(ModbusTcpFraming framing, IStringLocalizer text) => ConnectorOptionNames.For(framing, text);

    /// <summary>What one framing says of itself, beside the choice.</summary>
    public static string FramingHint(ModbusTcpFraming framing, IStringLocalizer text) => ConnectorOptionNames.Describe(framing, text);

    /// <summary>Which fields the editor shows for this device's kind.</summary>
    public bool ShowSerialLine => Kind == DriverKind.ModbusRtu || IsGenericSerial || IsScpiSerial || IsOmronHostLink;

    public bool ShowMqttBroker => Kind == DriverKind.Mqtt;

    /// <summary>Whether the device speaks Sparkplug B.</summary>
    public bool IsSparkplug => ShowMqttBroker && MqttMode == MqttDeviceMode.SparkplugB;

    public bool ShowMqttSilenceTimeout => ShowMqttBroker && !IsSparkplug;

    /// <summary>
    /// Why the silence timeout reads as refused, or <see langword="null"/> when the connector
    /// does not show it or accepts what it holds.
    /// </summary>
    private ConnectorRefusal? MqttSilenceTimeoutRefusal => ShowMqttSilenceTimeout
        ? MqttEndpoint.CheckSilenceTimeout(MqttSilenceTimeoutSeconds)
        : null;

    /// <summary>The MQTT modes offered.</summary>
    public static IReadOnlyList<MqttDeviceMode> MqttModes { get; } = Enum.GetValues<MqttDeviceMode>();

    /// <summary>One MQTT mode's name in the current culture.</summary>
    public static string MqttModeName(MqttDeviceMode mode, IStringLocalizer text) => ConnectorOptionNames.For(mode, text);

    /// <summary>A line the MQTT section shows for the mode about to be committed.</summary>
    public string MqttModeNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[IsSparkplug ? "Device_SparkplugModeNote" : "Device_MqttPlainModeNote"];
    }

    /// <summary>
    /// Redraws every channel's address placeholder, which reads the mode.
    /// </summary>
    public void OnMqttModeChanged()
    {
        foreach (var channel in Channels)
            channel.OnAddressChanged();
    }

    /// <summary>Whether the connector takes the controller's rack and slot.</summary>
    public bool ShowRackSlot => Driver.Has(DriverField.RackSlot) && (Kind != DriverKind.Rockwell || RockwellControllerFamilies.RoutesThroughBackplane(ControllerFamily)) && !IsS7ByName;

    /// <summary>Whether the rack is drawn at all, as against the slot alone.</summary>
    public bool ShowRack => ShowRackSlot && Kind != DriverKind.Rockwell;

    /// <summary>What the backplane fields are titled, which depends on whether one of them is the rack.</summary>
    public string RackSlotLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return ShowRack ? text["Device_RackSlotLabel"] : text["Device_SlotLabel"];
    }

    public bool ShowAmsNetId => Driver.Has(DriverField.AmsNetId);

    public bool ShowDeviceId => Driver.Has(DriverField.DeviceId);

    /// <summary>
    /// A concentrator's ServerId holds a region token, which the region choice edits instead.
    /// </summary>
    public bool ShowServerId => Driver.Has(DriverField.ServerId) && !IsLoRaConcentrator;

    public bool ShowResourcePath => Driver.Has(DriverField.ResourcePath);

    public bool ShowIdentifier => Driver.Has(DriverField.Identifier);

    /// <summary>
    /// Siemens by name asks for credentials even when the catalog does not.
    /// </summary>
    public bool ShowCredentials => Driver.Has(DriverField.Credentials) || IsS7ByName;

    public bool ShowBearerToken => Driver.Has(DriverField.BearerToken);

    public bool ShowTransport => Kind is DriverKind.AvevaPi or DriverKind.Http;

    /// <summary>The controller generations the connector can read.</summary>
    public IReadOnlyList<RockwellControllerFamily> ControllerFamilies => RockwellControllerFamilies.All;

    public bool ShowControllerFamily => Kind == DriverKind.Rockwell;

    /// <summary>Whether the open device is the generic HTTP driver, whose transport copy differs from the other's.</summary>
    private bool IsGenericWebDriver => Kind == DriverKind.Http;

    /// <summary>One controller generation's name in the current culture.</summary>
    public static string ControllerFamilyName(RockwellControllerFamily family, IStringLocalizer text) =>
        ConnectorOptionNames.For(family, text);

    /// <summary>
    /// Redraws every channel's address placeholder, which reads the family (see <see cref="OnMqttModeChanged"/>).
    /// </summary>
    public void OnControllerFamilyChanged()
    {
        foreach (var channel in Channels)
            channel.OnAddressChanged();
    }

    /// <summary>Whether the editor asks what to do about a session that cannot be encrypted.</summary>
    public bool ShowSessionSecurity => Kind == DriverKind.OpcUa;

    /// <summary>Whether the open device is a LoRaWAN device.</summary>
    public bool ShowLoRaRole => Kind == DriverKind.LoRaWan;

    /// <summary>Whether a LoRaWAN device concentrates its sensors' traffic rather than being one of them.</summary>
    public bool IsLoRaConcentrator => ShowLoRaRole && LoRaRole == LoRaWanRole.Concentrator;

    /// <summary>The regions a LoRaWAN device's network may be allocated in.</summary>
    public IReadOnlyList<LoRaWanRegion> LoRaRegions => LoRaWanEndpoint.Regions;

    /// <summary>
    /// Whether this device is one endpoint of a LoRaWAN network or its concentrator, read from
    /// the resource path.
    /// </summary>
    public LoRaWanRole LoRaRole
    {
        get => LoRaWanEndpoint.ParseRole(ResourcePath);
        set
        {
            // Choosing the role already held changes nothing, so the region held in ServerId
            // survives a repeated choice.
            if (value == LoRaRole) return;
            // The role lives in ResourcePath and is read back from there, so it is written to the
            // path rather than stored apart.
            ResourcePath = LoRaWanEndpoint.ResourcePath(value);
            // Switching roles rewrites ServerId: a concentrator gets the default region's token
            // and a sensor has it cleared, so a concentrator's region token is never kept as a
            // sensor's application key.
            ServerId = value == LoRaWanRole.Concentrator ? LoRaWanEndpoint.Token(LoRaWanRegion.Eu868) : null;
        }
    }

    /// <summary>
    /// The device's regional parameters plan, read from <see cref="ServerId"/>.
    /// </summary>
    public LoRaWanRegion LoRaRegion
    {
        // The region is read from the same ServerId that a sensor uses for its application key;
        // which one it means depends on the role.
        get => LoRaWanEndpoint.ParseRegion(ServerId);
        // Setting the region overwrites ServerId through its setter, so it is also marked as
        // typed.
        set => ServerId = LoRaWanEndpoint.Token(value);
    }

    /// <summary>
    /// What the device's identifier is called, which for LoRaWAN depends on whether the device
    /// is a concentrator or a sensor.
    /// </summary>
    public string IdentifierLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every driver but LoRaWAN uses the generic label.
        return Kind != DriverKind.LoRaWan
            ? text["Device_IdentifierGeneric"]
            : IsLoRaConcentrator
                ? (LocalizedString)text["Device_IdentifierStationEui"]
                : text["Device_IdentifierDevEui"];
    }

    /// <summary>Which secret the device's server identifier is.</summary>
    public string ServerIdLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[Kind == DriverKind.LoRaWan ? "Device_ApplicationKeyLabel" : "Device_ServerKeyLabel"];
    }

    /// <summary>Whether the server identifier is the key a LoRaWAN device joins a network with.</summary>
    public bool ServerIdIsSecret => Kind == DriverKind.LoRaWan;

    /// <summary>Whether the server identifier was typed since its value was last saved, which the editor shows a save note beside.</summary>
    public bool ServerIdStayedBehind => ServerIdIsSecret && _serverIdMemory.StayedBehind(ServerId);

    /// <summary>What one LoRaWAN device's role is called.</summary>
    public static string LoRaRoleName(LoRaWanRole role, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[role == LoRaWanRole.Concentrator ? "Device_LoRaConcentrator" : "Device_LoRaSensor"];
    }

    /// <summary>What one regional parameters plan is called.</summary>
    public static string LoRaRegionName(LoRaWanRegion region, IStringLocalizer text) =>
        ConnectorOptionNames.For(region, text);

    /// <summary>Whether the connector reports a LoRaWAN sensor silent after too long a spell.</summary>
    /// <remarks>A concentrator has no silence timeout of its own.</remarks>
    public bool ShowLoRaSilenceTimeout => ShowLoRaRole && !IsLoRaConcentrator;

    /// <summary>What the editor says of the silence timeout, depending on whether it is set.</summary>
    public string LoRaSilenceTimeoutNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A timeout of 0 or less reads as never expiring.
        return text[LoRaWanSilenceTimeoutSeconds > 0 ? "Device_LoRaSilenceNote" : "Device_LoRaNeverExpiresNote"];
    }

    /// <summary>
    /// Why a device may not be given tags, or <see langword="null"/> when it may. A LoRaWAN
    /// concentrator has none of its own.
    /// </summary>
    public string? AddTagRefusal(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only a LoRaWAN concentrator refuses tags; every other device returns null.
        return IsLoRaConcentrator ? text["Device_LoRaConcentratorAddTagRefusal"] : null;
    }

    /// <summary>What the editor says of the role the device is given, in the current culture.</summary>
    public string LoRaRoleNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[IsLoRaConcentrator ? "Device_LoRaConcentratorNote" : "Device_LoRaSensorNote"];
    }

    /// <summary>Whether the connection card has anything to show at all.</summary>
    public bool HasConnectionFields =>
        ShowHost || ShowPort || ShowUnitId || ShowMinimumTransactionInterval || ShowFraming || ShowSerialLine || ShowGenericTransport || ShowScpiTransport || ShowMqttBroker
        || ShowOmronProtocol || ShowS7Access || ShowRackSlot || ShowControllerFamily || ShowAmsNetId || ShowDeviceId || ShowServerId || ShowResourcePath || ShowIdentifier || ShowCredentials || ShowBearerToken || ShowTransport || ShowSessionSecurity || ShowLoRaRole;

    /// <summary>What the connection card says under the transport choice, which depends on the driver and on whether plain HTTP is chosen.</summary>
    public string TransportNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return IsGenericWebDriver
            ? text[UsePlainHttp ? "Device_HttpTransportPlainNote" : "Device_HttpTransportSecureNote"]
            : text[UsePlainHttp ? "Device_TransportPlainNote" : "Device_TransportSecureNote"];
    }

    /// <summary>The tooltip of the transport switch.</summary>
    public string TransportTooltip(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[IsGenericWebDriver ? "DevicePanel_HttpTransportTooltip" : "DevicePanel_PlainHttpTooltip"];
    }

    /// <summary>What the session security note says, depending on whether unsecured sessions are allowed.</summary>
    public string SessionSecurityNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[AllowUnsecuredSession ? "Device_SessionUnsecuredNote" : "Device_SessionSecuredNote"];
    }

    /// <summary>Whether the password was typed since its value was last saved.</summary>
    public bool PasswordStayedBehind => _passwordMemory.StayedBehind(Password);

    /// <summary>Whether the bearer token was typed since its value was last saved.</summary>
    public bool BearerTokenStayedBehind => _bearerTokenMemory.StayedBehind(BearerToken);

    /// <summary>What a save note reads when a secret was typed this session.</summary>
    public static string SecretStayedBehindNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Device_SecretStayedBehind"];
    }

    /// <summary>
    /// The device's Matter node identifier in sixteen hexadecimal digits, read from its
    /// commissioned configuration, or a note asking for re-pairing when it cannot be read.
    /// </summary>
    public string MatterNodeId(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The node identifier shows as sixteen uppercase hexadecimal digits, padded with leading
        // zeros.
        return MatterCommissionedEndpoint.TryParseConfiguration(ServerId, ResourcePath, out var nodeId)
            ? nodeId.ToString("X16", CultureInfo.InvariantCulture)
            : text["Device_NeedsRepairing"];
    }

    public string? AssetName { get; set; }

    /// <summary>
    /// The path of the folder the device sits in, or <see langword="null"/> while it lies
    /// in the root.
    /// </summary>
    public string? FolderPath { get; private set; }

    /// <summary>
    /// Moves the device to the folder whose path is <paramref name="path"/>, or out of every
    /// folder for <see langword="null"/>.
    /// </summary>
    internal void FileUnder(string? path) => FolderPath = path;

    /// <summary>What appears in the device list.</summary>
    public string Name { get; set; }

    public bool Enabled { get; set; }

    /// <summary>The network address, refused rather than kept when it cannot be read for this driver; see <see cref="HostRefusalNote"/>.</summary>
    public string? Host
    {
        get => _host;
        set
        {
            // A hidden host is stored as given, unread, so a driver that never shows the field
            // cannot have a value refused that the user has no way to see or correct.
            if (!ShowHost)
            {
                _host = value;
                return;
            }

            // Only a shown host is read, so a refusal can only come from an address the user could
            // see and type.
            var reading = DeviceHostAddress.Read(Kind, value);
            // A refused address leaves the last accepted host, port and path untouched; only the
            // typed text and its port are kept, for the note to quote back.
            if (reading.IsRefused)
            {
                HostRefusal = reading.Refusal;
                _refusedHost = value?.Trim() ?? string.Empty;
                _refusedPort = reading.Port;
                return;
            }

            // The refusal is cleared before the new parts are written, so a stale note never sits
            // beside an accepted address.
            ClearHostRefusal();
            // An address that reads to nothing is stored as null, not as an empty string, matching
            // what BuildDevice writes.
            _host = reading.Host.Length == 0 ? null : reading.Host;
            // Each part the address carried overrides its own field only when present; for
            // example, an address with a port in it sets Port, while a bare name leaves the
            // current Port as it was.
            if (reading.UsePlainHttp is { } plain) UsePlainHttp = plain;
            if (reading.Port is { } embedded) Port = embedded;
            if (reading.ResourcePath is { } path) ResourcePath = path;
        }
    }

    /// <summary>Why the typed address was refused, or <see cref="DeviceHostRefusal.None"/> while it stands; see <see cref="HostRefusalNote"/>.</summary>
    public DeviceHostRefusal HostRefusal { get; private set; }

    /// <summary>Why the typed address was refused, or <see langword="null"/> while the address stands as typed.</summary>
    public string? HostRefusalNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return HostRefusal switch
        {
            DeviceHostRefusal.ForeignScheme => text["Device_HostOtherProtocol", _refusedHost, Driver.DisplayName, DeviceHostAddress.PreferredScheme(Kind)],
            DeviceHostRefusal.PathNotKept => text["Device_HostPathNotKept", _refusedHost, Driver.DisplayName],
            DeviceHostRefusal.PortNotKept => text["Device_HostPortNotKept", _refusedHost, Driver.DisplayName, _refusedPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty],
            DeviceHostRefusal.UnbracketedIpv6 => text["Device_HostIpv6Brackets", _refusedHost],
            DeviceHostRefusal.NotAName => text["Device_HostNotAName", _refusedHost],
            _ => null
        };
    }

    /// <summary>Drops any refusal the address carried, ready for the next one to be told apart.</summary>
    private void ClearHostRefusal()
    {
        HostRefusal = DeviceHostRefusal.None;
        _refusedHost = string.Empty;
        _refusedPort = null;
    }

    private void LoadHost(string? host)
    {
        // A hidden host is kept exactly as stored; nothing is split out of it.
        if (!ShowHost)
        {
            _host = host;
            return;
        }

        // A generic HTTP device reads its stored host as a service address.
        if (Kind == DriverKind.Http)
        {
            var service = HttpServiceEndpoint.Resolve(host, Port, ResourcePath);
            _host = service.Host.Length == 0 ? null : service.Host;
            Port = service.Port ?? 0;
            ResourcePath = service.ResourcePath;
            return;
        }

        var reading = DeviceHostAddress.Resolve(Kind, host, Port, ResourcePath);
        if (reading.IsRefused)
        {
            // A stored address that cannot be read is kept as it was stored.
            _host = host;
            return;
        }

        _host = reading.Host.Length == 0 ? null : reading.Host;
        // A missing port is stored as 0, the value PortEntry reads back as empty.
        Port = reading.Port ?? 0;
        ResourcePath = reading.ResourcePath;
    }

    /// <summary>The port, zero while none is set.</summary>
    public int Port { get; set; }

    /// <summary>
    /// Read from the port box. Empty while no port is set, so an unset port reads as empty
    /// rather than as 0.
    /// </summary>
    public int? PortEntry
    {
        // Zero and any negative port both show as an empty box.
        get => Port > 0 ? Port : null;
        // Clearing the box stores 0 rather than null, since Port itself is not nullable.
        set => Port = value ?? 0;
    }

    public int DefaultPort => Driver.DefaultPortFor(UsePlainHttp);

    /// <summary>The port the box shows ghosted while it holds nothing, so an omitted value reads as the one that will be used rather than as a gap.</summary>
    public string PortHint => DefaultPort > 0
        ? DefaultPort.ToString(CultureInfo.InvariantCulture)
        : string.Empty;

    public string? UnitIdRefusal(byte unitId, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The Modbus RTU check comes first; a Host Link unit is refused only above 31.
        return Kind == DriverKind.ModbusRtu
               && !IsSerialUnitId(unitId)
            ? text["Device_UnitIdRange"]
            : IsOmronHostLink && unitId > 31
                ? text["OmronDeviceFault_HostLinkUnitOutOfRange", 31]
                : null;
    }

    private static bool IsSerialUnitId(byte unitId) =>
        unitId is >= 1 and <= 247;

    public int MinimumTransactionIntervalMs { get; set; }

    public ModbusTcpFraming Framing { get; set; }

    /// <summary>The chosen line's identifier; see <see cref="SetSerialLineContext"/>, which keeps it in step with the session.</summary>
    public Guid? SerialLineId { get; private set; }

    /// <summary>The chosen broker's identifier; see <see cref="SetMqttBrokerContext"/>, which keeps it in step with the session.</summary>
    public Guid? MqttBrokerId { get; private set; }

    public MqttDeviceMode MqttMode { get; set; }

    public int MqttSilenceTimeoutSeconds { get; set; }

    public string? SparkplugGroupId { get; set; }

    public string? SparkplugEdgeNodeId { get; set; }

    public string? SparkplugDeviceId { get; set; }

    public int Rack { get; set; }

    public int Slot { get; set; }

    public RockwellControllerFamily ControllerFamily { get; set; }

    public string? AmsNetId { get; set; }

    public string? PlcAmsNetId { get; set; }

    public int DeviceId { get; set; }

    /// <summary>The server identifier, which for a LoRaWAN device carries the application key.</summary>
    public string? ServerId
    {
        get => _serverId;
        set
        {
            _serverId = value;
            _serverIdMemory.Entered(value);
        }
    }

    public string? ResourcePath { get; set; }

    public string? Identifier { get; set; }

    public string? MatterNetworkName { get; private set; }

    /// <summary>Whether the device is reached over plain HTTP rather than HTTPS.</summary>
    public bool UsePlainHttp { get; set; }

    public bool AllowUnsecuredSession { get; set; }

    public string? Username { get; set; }

    /// <summary>The device's password.</summary>
    public string? Password
    {
        get => _password;
        set
        {
            _password = value;
            _passwordMemory.Entered(value);
        }
    }

    /// <summary>The bearer token the device's credential passes on.</summary>
    public string? BearerToken
    {
        get => _bearerToken;
        set
        {
            _bearerToken = value;
            _bearerTokenMemory.Entered(value);
        }
    }

    /// <summary>The name of the serial line the open device transmits over.</summary>
    public string SerialLineName(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return CurrentSerialLine?.Name ?? text["Device_MissingLine"];
    }

    /// <summary>How the chosen line frames a serial character, for the device list.</summary>
    public string SerialLineTuple(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var line = CurrentSerialLine;
        return line is null ? text["Device_NoLineAssigned"] : SerialLineNode.FormatTuple(line);
    }

    /// <summary>The name of the MQTT broker the open device connects through.</summary>
    public string MqttBrokerName(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return CurrentBroker?.Name ?? text["Device_MissingBroker"];
    }

    /// <summary>Where the chosen broker is, for the device list.</summary>
    public string MqttBrokerAddress(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var broker = CurrentBroker;
        return broker is { Host.Length: > 0 }
            ? MqttBrokerNode.AddressOf(broker.Host, broker.Port, broker.UseTls)
            : text["Device_BrokerHasNoHost"];
    }

    /// <summary>Where the device's tags sit in the broker, for the device list.</summary>
    public string MqttScope(IStringLocalizer text) =>
        MqttScopeOf(IsSparkplug, SparkplugGroupId, SparkplugEdgeNodeId, SparkplugDeviceId, text);

    /// <summary>Where a device's tags sit in the broker, for the device list.</summary>
    public static string MqttScopeOf(Device device, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(device);
        return MqttScopeOf(device.MqttMode == MqttDeviceMode.SparkplugB,
            device.SparkplugGroupId, device.SparkplugEdgeNodeId, device.SparkplugDeviceId, text);
    }

    private static string MqttScopeOf(bool sparkplug, string? group, string? node, string? device, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!sparkplug) return text["Device_MqttPlainScope"];

        // Trimming both parts keeps the scope in the same form the save writes; an empty group or
        // node still leaves its slash, so a gap shows as, for example, "/node".
        var edge = $"{group?.Trim()}/{node?.Trim()}";
        // The device identifier is added only when given, as a third segment.
        return string.IsNullOrWhiteSpace(device) ? edge : $"{edge}/{device.Trim()}";
    }

    /// <summary>
    /// Enabled on its own account and over whatever the device takes from elsewhere - its line,
    /// or its broker.
    /// </summary>
    public bool IsOperationallyEnabled => Enabled
        && (!ShowSerialLine || CurrentSerialLine?.Enabled == true)
        && (!ShowMqttBroker || CurrentBroker?.Enabled == true);

    /// <summary>Backs the panel's commands.</summary>
    public bool CanEnable => !Enabled;

    public bool CanDisable => Enabled;

    /// <summary>The address the device is reached at, when it is reached by one and the address is known.</summary>
    public string Endpoint => LacksHost ? string.Empty : BaseUriOrNone();

    /// <summary>
    /// The endpoint, or nothing when the draft cannot build one.
    /// </summary>
    private string BaseUriOrNone()
    {
        // Building the draft can throw for settings that cannot form an address; those two
        // exception types yield an empty endpoint instead of failing the binding that reads it.
        try { return BuildDevice(includeTags: false).BaseUri; }
        catch (ArgumentException) { return string.Empty; }
        catch (InvalidOperationException) { return string.Empty; }
    }

    /// <summary>Enabled, but not running, because there is no address to reach.</summary>
    public bool IsAwaitingAddress => IsOperationallyEnabled
        && LacksHost;

    /// <summary>Whether the working copy lacks the address the device runs from.</summary>
    private bool LacksHost =>
        IsDatabase ? LacksDatabaseAddress :
        IsFile ? LacksFileAddress :
        ShowMqttBroker ? DeviceAwaitStatus.IsBareHostMissing(CurrentBroker?.Host) :
        IsNiDaqmx ? LacksDaqmxDevice :
        ShowLoRaRole ? LoRaWanEndpoint.AwaitsEui(Identifier, Name) :
        DeviceAwaitStatus.IsAwaitingTransport(Kind, GenericTransport, Host, ScpiTransport, FinsTransport) || LacksNetDaqBaseChannel;

    /// <summary>The Modbus TCP authority of the current settings.</summary>
    public string ModbusTcpEndpointAuthority => ModbusTcpEndpoint.Create(BuildDevice(includeTags: false)).Authority;

    public int TagCount => Channels.Count;

    /// <summary>Whether the connector has operator commands to edit.</summary>
    public bool ShowCommands => Driver.SupportsDeviceCommands;

    /// <summary>
    /// Gives the device a new enabled command, under the first default name no command
    /// already holds.
    /// </summary>
    public DeviceCommand AddCommand(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var command = new DeviceCommand
        {
            DeviceId = Id,
            Name = NextCommandName(text),
            Enabled = true
        };
        // A new list replaces the old rather than being changed in place, so anything holding the
        // previous list is not changed under it.
        Commands = [.. Commands, command];
        return command;
    }

    /// <summary>Removes one of the open device's commands by reference, matching <see cref="RemoveChannel"/>.</summary>
    public void RemoveCommand(DeviceCommand? command)
    {
        if (command is not null)
            Commands = [.. Commands.Where(existing => !ReferenceEquals(existing, command))];
    }

    /// <summary>The first default command name no command already holds.</summary>
    private string NextCommandName(IStringLocalizer text)
    {
        // Names are compared trimmed and without case; for example, " Command 1" and "command 1"
        // both hold the same default name.
        var taken = Commands
            .Select(command => command.Name?.Trim() ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts up from one until the localized name is free, so the first gap is reused; the
        // loop always ends, since the commands are finite.
        for (var number = 1; ; number++)
        {
            var name = text["Device_CommandDefaultName", number].Value;
            // Add returns false for a name already taken, so the set doubles as the test.
            if (taken.Add(name)) return name;
        }
    }

    public ConnectionHealth Health { get; set; }

    /// <summary>What the runtime last reported the open device was doing.</summary>
    /// <remarks>
    /// Stored apart from <see cref="Health"/> rather than overwriting it, so that
    /// <see cref="Health"/> can be redrawn from it when the settings change.
    /// </remarks>
    internal ConnectionHealth ReportedHealth { get; private set; }

    /// <summary>Records the latest report, then redraws <see cref="Health"/> from it.</summary>
    public void ApplyReportedHealth(ConnectionHealth reported)
    {
        // Stored before recalculating, so Health can be redrawn later from this report when the
        // settings change without a new report arriving.
        ReportedHealth = reported;
        RecalculateHealth();
    }

    /// <summary>Brings <see cref="Health"/> into step with what was last reported and with the settings of the moment.</summary>
    public void RecalculateHealth() => Health = !IsOperationallyEnabled
        ? ConnectionHealth.Disabled
        : ReportedHealth == ConnectionHealth.Disabled
            ? ConnectionHealth.Unknown
            : ReportedHealth;

    /// <summary>Whether the device's runtime is waiting for a certificate to be accepted.</summary>
    public bool IsAwaitingCertificateApproval => AwaitingCertificateFingerprint.Length > 0;

    /// <summary>Whether the connector behind the device is absent from the build.</summary>
    public bool IsDriverMissing => !IsDriverAvailable;

    /// <summary>What the device's status line reads, in the current culture.</summary>
    public string StatusSummary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The first match wins: missing driver, then certificate, then waiting for an address,
        // then the tag count.
        return IsDriverMissing
            ? ConnectorDriverText.MissingNotice(text)
            : IsAwaitingCertificateApproval
                ? (string)text["Device_AwaitingCertificate"]
                : IsAwaitingAddress ? AwaitingAddressText(text)
                : TagCount == 1 ? (string)text["Device_OneTag"] : (string)text["Device_Tags", TagCount];
    }

    /// <summary>The last thing the device's runtime reported as wrong with it; empty where there was nothing.</summary>
    public string LastError
    {
        get => _lastError;
        set
        {
            // An error set here carries no runtime time, so any earlier stamp is dropped rather
            // than shown against a different message.
            _lastError = value;
            // The cause keyword is read again on every set, so it always belongs to the message
            // held.
            _lastErrorCause = ConnectorFailureLine.CauseOf(value);
            ErrorRecordedAt = null;
        }
    }

    /// <summary>The short keyword the device's runtime prefixed to <see cref="LastError"/>, or empty when the line carries none.</summary>
    public string LastErrorCause => _lastErrorCause;

    /// <summary>
    /// When the runtime stamped <see cref="LastError"/> against its own clock; absent for an
    /// error set through <see cref="LastError"/>.
    /// </summary>
    internal DateTimeOffset? ErrorRecordedAt { get; private set; }

    /// <summary>Records a failure the runtime stamped against its own clock.</summary>
    internal void RecordError(string? message, DateTimeOffset recordedAt)
    {
        _lastError = message;
        _lastErrorCause = ConnectorFailureLine.CauseOf(message);
        // Unlike the LastError setter, this keeps the runtime's own time beside the message.
        ErrorRecordedAt = recordedAt;
    }

    /// <summary>Whether the device has an error of its own while not waiting for its address.</summary>
    public bool HasError => !IsAwaitingAddress && !string.IsNullOrEmpty(LastError);

    /// <summary>The device's state as its grid cell reads it, in the current culture.</summary>
    /// <remarks>
    /// The cause keyword of the last error; <see cref="StateDetail"/> repeats the full line for the tooltip.
    /// </remarks>
    public string StateText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A device waiting for its address shows the waiting note rather than any error.
        return IsDriverMissing
            ? ConnectorDriverText.MissingNotice(text)
            : IsAwaitingAddress
                ? AwaitingAddressText(text)
                : ErrorCauseMark;
    }

    /// <summary>What the full state reads as, for the grid cell's tooltip.</summary>
    public string StateDetail(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return IsDriverMissing
            ? ConnectorDriverText.MissingNotice(text)
            : IsAwaitingAddress ? AwaitingAddressText(text) : ErrorMark;
    }

    /// <summary>What the node is called in the tree.</summary>
    public string Header => Name ?? "";

    /// <summary>Whether the device's settings and every channel may be saved.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Name)
            && MinimumTransactionIntervalMs is >= 0 and <= 1000
            && (!ShowSerialLine || (SerialLineId is not null && CurrentSerialLine is not null))
            && (Kind != DriverKind.ModbusRtu || IsSerialUnitId(UnitId))
            && GenericFault == GenericDeviceFault.None
            && OmronFault == OmronDeviceFault.None
            && ScpiFault == ScpiDeviceFault.None
            && DaqmxDeviceFault == DaqmxDeviceFault.None
            && NetDaqFault == NetDaqDeviceFault.None
            && SnmpFault == SnmpDeviceFault.None
            && FileFault == FileDeviceFault.None
            && DatabaseFault == DatabaseDeviceFault.None
            && (!ShowMqttBroker || (MqttBrokerId is not null && CurrentBroker is not null))
            && SparkplugRefusalKey is null
            && MqttSilenceTimeoutRefusal is null
            && ComputedAssetName.Length <= 128
            && HasReadableLoRaApplicationKey
            && Channels.All(c => c.IsValid);

    /// <summary>The refusal of the device's own settings, or of the first channel to fail.</summary>
    public string? ValidationHint(IStringLocalizer text)
    {
        // Only the first failing rule is named; the conditions run in the same order as IsValid.
        ArgumentNullException.ThrowIfNull(text);
        return string.IsNullOrWhiteSpace(Name)
            ? text["Device_NameRequired"]
            : MinimumTransactionIntervalMs is < 0 or > 1000
                ? text["Device_TransactionIntervalRange", 0, 1000]
                : ShowSerialLine && (SerialLineId is null || CurrentSerialLine is null)
                    ? text["Device_RtuLineRequired"]
                    : Kind == DriverKind.ModbusRtu && !IsSerialUnitId(UnitId)
                        ? text["Device_UnitIdRange"]
                        : GenericFault != GenericDeviceFault.None
                            ? GenericFaultText(text)
                            : OmronFault != OmronDeviceFault.None
                                ? OmronFaultText(text)
                                : ScpiFault != ScpiDeviceFault.None
                                    ? ScpiFaultText(text)
                                    : DaqmxDeviceFault != DaqmxDeviceFault.None
                                        ? DaqmxDeviceFaultText(text)
                                        : NetDaqFault != NetDaqDeviceFault.None
                                            ? NetDaqFaultText(text)
                                            : SnmpFault != SnmpDeviceFault.None
                                                ? SnmpFaultText(text)
                                                : FileFault != FileDeviceFault.None
                                                    ? FileFaultText(text)
                                                    : DatabaseFault != DatabaseDeviceFault.None
                                                        ? DatabaseFaultText(text)
                                                        : ShowMqttBroker && (MqttBrokerId is null || CurrentBroker is null)
                                                            ? text["Device_MqttBrokerRequired"]
                                                            : SparkplugRefusalKey is not null
                                                                ? text[SparkplugRefusalKey]
                                                                : MqttSilenceTimeoutRefusal is { } silenceRefusal
                                                                    ? ConnectorRefusalText.For(silenceRefusal, text)
                                                                    : ComputedAssetName.Length > 128
                                                                        ? text["Device_AssetNameTooLong", 128]
                                                                        : !HasReadableLoRaApplicationKey
                                                                            ? text["Device_LoRaApplicationKey"]
                                                                            : InvalidChannelHint(text);
    }

    /// <summary>Names the first tag that would not validate, with its own <see cref="ChannelNode.ValidationHint"/>.</summary>
    private string InvalidChannelHint(IStringLocalizer text)
    {
        // Stays -1 while every channel passes, which yields an empty hint.
        var invalid = -1;
        for (var position = 0; position < Channels.Count; position++)
            if (!Channels[position].IsValid) { invalid = position; break; }

        if (invalid < 0) return string.Empty;

        var node = Channels[invalid];
        var reason = node.ValidationHint(text);
        // A tag without a name is named by its position counted from one; for example, the first
        // tag is position 1.
        var subject = string.IsNullOrWhiteSpace(node.Name) ? text["Device_TagAtPosition", invalid + 1] : text["Device_TagNamed", node.Name];
        // When the channel gives no reason, only the tag is named.
        return string.IsNullOrEmpty(reason) ? subject : text["Device_TagHint", subject, reason];
    }

    /// <summary>Whether a LoRaWAN sensor's application key, when given, is 32 hexadecimal digits.</summary>
    /// <remarks>
    /// Devices other than LoRaWAN sensors, and a sensor with no key typed, pass.
    /// </remarks>
    private bool HasReadableLoRaApplicationKey =>
        !ShowLoRaRole
        || IsLoRaConcentrator
        || string.IsNullOrWhiteSpace(ServerId)
        || ServerId.Trim() is { Length: 32 } key && key.All(Uri.IsHexDigit);

    /// <summary>The asset key the device will belong to once saved, shown as a hint rather than edited.</summary>
    public string ComputedAssetName => BuildDevice(includeTags: false).AssetName;

    #region Editing session

    /// <summary>The serial line as the open editing session sees it, falling back on <see cref="_loadedSerialLine"/> when none is bound.</summary>
    private SerialLine? CurrentSerialLine => _serialLineContext?.Invoke() ?? _loadedSerialLine;

    /// <summary>The broker as the open editing session sees it, falling back on <see cref="_loadedBroker"/> when none is bound.</summary>
    private MqttBroker? CurrentBroker => _brokerContext?.Invoke() ?? _loadedBroker;

    /// <summary>The resource key refusing the device's Sparkplug B identifiers, or <see langword="null"/> while Sparkplug B is not chosen or the identifiers are valid.</summary>
    private string? SparkplugRefusalKey
    {
        get
        {
            if (!IsSparkplug)
                return null;

            // The group and the edge node are both required; the device identifier may stay empty.
            if (string.IsNullOrWhiteSpace(SparkplugGroupId)) return "Device_SparkplugGroupRequired";
            if (string.IsNullOrWhiteSpace(SparkplugEdgeNodeId)) return "Device_SparkplugEdgeNodeRequired";

            // Identifiers are checked trimmed, the same form BuildDevice saves them in.
            return MqttTopic.IsSparkplugId(SparkplugGroupId.Trim())
                   && MqttTopic.IsSparkplugId(SparkplugEdgeNodeId.Trim())
                   && (string.IsNullOrWhiteSpace(SparkplugDeviceId) || MqttTopic.IsSparkplugId(SparkplugDeviceId.Trim()))
                ? null
                : "Device_SparkplugIdInvalid";
        }
    }

    public void SetMqttBrokerContext(Func<MqttBroker> brokerContext)
    {
        // The context is called once at once, so the line or broker identifier and the fallback
        // are set from it straight away, not on first read.
        _brokerContext = brokerContext;
        var broker = brokerContext();
        MqttBrokerId = broker.Id;
        // Kept as the fallback too, so the device still shows its broker if the context later
        // returns nothing.
        _loadedBroker = broker;
        // Binding a broker can change IsOperationallyEnabled, so Health is redrawn at once.
        RecalculateHealth();
    }

    public void SetSerialLineContext(Func<SerialLine> serialLineContext)
    {
        // Same order as SetMqttBrokerContext: bound, read once, identifier and fallback set, then
        // Health redrawn.
        _serialLineContext = serialLineContext;
        var line = serialLineContext();
        SerialLineId = line.Id;
        _loadedSerialLine = line;
        // The line's own enabled flag takes part in IsOperationallyEnabled, so Health is redrawn
        // here.
        RecalculateHealth();
    }

    /// <summary>Adds a new tag with a default name, wired to this device, and returns its working copy.</summary>
    public ChannelNode AddNewChannel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var tag = new Tag
        {
            Name = text["Device_TagDefaultName", Channels.Count + 1],
            // A NetDAQ tag starts from the driver's default address rather than an empty one.
            Address = IsFlukeNetDaq ? NetDaqTagAddress.Default.ToString() : string.Empty,
            DeviceId = Id,
            OpcUaType = IsNiDaqmx ? DaqmxMeasurements.DefaultTypeOf(DaqmxMeasurement.VoltageInput)
                : IsFlukeNetDaq ? NetDaqTagAddress.DefaultTypeOf(NetDaqPointKind.Analog)
                : IsFile ? FileTagAddress.NaturalTypeFor(FileTagSource.Value)
                : IsDatabase ? OpcUaDataType.String
                : OpcUaTypes.Contains(OpcUaDataType.Boolean) ? OpcUaDataType.Boolean : OpcUaTypes[0],
            AccessType = TagAccessType.ReadOnly,
            FileSource = IsFile ? FileTagSource.Value : null,
            DatabaseSource = IsDatabase ? DatabaseTagSource.Fields : null,
            GenericMode = IsGenericUdp ? GenericTagMode.Listen : null
        };
        // The new channel sees a draft of the device without tags, the same form the context
        // delegates give it.
        var channel = WireChannel(new ChannelNode(BuildDevice(includeTags: false), tag));

        // Kept in name order, as the tree shows it.
        Channels = InNameOrder([.. Channels, channel]);
        return channel;
    }

    /// <summary>Adds working copies of the given tags, wired to this device.</summary>
    public IReadOnlyList<ChannelNode> AddChannels(IEnumerable<Tag> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        // One draft is built once and shared by every new channel, rather than one per tag.
        var device = BuildDevice(includeTags: false);
        var added = tags.Select(tag => WireChannel(new ChannelNode(device, tag))).ToList();
        // The returned list keeps the order given; only the device's own list is re-sorted.
        Channels = InNameOrder([.. Channels, .. added]);
        return added;
    }

    /// <summary>Removes one of the open device's tags by reference, so that saving the working copy omits it.</summary>
    public void RemoveChannel(ChannelNode? channel)
    {
        if (channel is not null)
            Channels = Channels.Where(c => !ReferenceEquals(c, channel)).ToList();
    }

    #endregion

    /// <summary>Converts the working copy to a <see cref="Device"/>, tags included.</summary>
    public Device ToDevice() => BuildDevice(includeTags: true);

    /// <param name="includeTags">
    /// True to include the tags in the result, which is what persisting wants.
    /// False leaves the tag collection as the new device has it, which is what validation and new channels want.
    /// </param>
    private Device BuildDevice(bool includeTags)
    {
        // Every read of Endpoint, ComputedAssetName, GenericFault and the channel contexts builds
        // a fresh device here, so these values always follow the current settings.
        var device = new Device
        {
            Id = Id,
            Name = string.IsNullOrWhiteSpace(Name) ? "Device" : Name.Trim(),
            FolderPath = FolderPath,
            DriverKind = Kind,
            Host = string.IsNullOrWhiteSpace(Host) ? null : Host.Trim(),
            Port = Port,
            UnitId = UnitId,
            MinimumTransactionIntervalMs = MinimumTransactionIntervalMs,
            Framing = Framing,
            SerialLineId = SerialLineId,
            SerialLine = CurrentSerialLine,
            MqttBrokerId = MqttBrokerId,
            MqttBroker = CurrentBroker,
            MqttMode = MqttMode,
            MqttSilenceTimeoutSeconds = ShowMqttSilenceTimeout ? MqttSilenceTimeoutSeconds : 0,
            SparkplugGroupId = IsSparkplug && !string.IsNullOrWhiteSpace(SparkplugGroupId) ? SparkplugGroupId.Trim() : null,
            SparkplugEdgeNodeId = IsSparkplug && !string.IsNullOrWhiteSpace(SparkplugEdgeNodeId) ? SparkplugEdgeNodeId.Trim() : null,
            SparkplugDeviceId = IsSparkplug && !string.IsNullOrWhiteSpace(SparkplugDeviceId) ? SparkplugDeviceId.Trim() : null,
            Rack = Rack,
            Slot = Slot,
            ControllerFamily = ControllerFamily,
            AmsNetId = string.IsNullOrWhiteSpace(AmsNetId) ? null : AmsNetId.Trim(),
            PlcAmsNetId = string.IsNullOrWhiteSpace(PlcAmsNetId) ? null : PlcAmsNetId.Trim(),
            DeviceId = DeviceId,
            ServerId = string.IsNullOrWhiteSpace(ServerId) ? null : ServerId.Trim(),
            ResourcePath = string.IsNullOrWhiteSpace(ResourcePath) ? null : ResourcePath.Trim(),
            Identifier = string.IsNullOrWhiteSpace(Identifier) ? null : Identifier.Trim(),
            MatterNetworkName = MatterNetworkName,
            UsePlainHttp = UsePlainHttp,
            AllowUnsecuredSession = AllowUnsecuredSession,
            Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim(),
            Password = string.IsNullOrEmpty(Password) ? null : Password,
            BearerToken = string.IsNullOrEmpty(BearerToken) ? null : BearerToken,
            Enabled = Enabled,
            PollingIntervalMs = PollingIntervalMs <= 0 ? 1000 : PollingIntervalMs,
            LoRaWanSilenceTimeoutSeconds = Math.Max(0, LoRaWanSilenceTimeoutSeconds)
        };
        // Each driver's own fields go on after the shared ones; some steps write only for their
        // own driver and leave the rest as the new device has them, while others clear their
        // fields off every other driver.
        ApplyGenericTo(device);
        ApplyOmronTo(device);
        ApplyScpiTo(device);
        ApplyNiDaqmxTo(device);
        ApplyNetDaqTo(device);
        ApplySnmpTo(device);
        ApplyFileTo(device);
        ApplyDatabaseTo(device);
        ApplySiemensTo(device);
        // Tags are built only for a save; a draft for checks or new channels keeps the tags the
        // new device starts with.
        if (includeTags)
            device.Tags = Channels.Select(c => c.ToTag(device.Id, IsSimulated)).ToList();
        // Commands are copied again at every build, so the draft never shares rows with the
        // editor.
        device.Commands = Commands.Select(command => command.CopyTo(device.Id)).ToList();
        return device;
    }

    /// <summary>Makes the working copy look as though it had just been opened on the saved device.</summary>
    /// <remarks>
    /// Copying rather than sharing, so that discarding the edit changes nothing here.
    /// A saved device without a loaded line or broker keeps the one already held.
    /// </remarks>
    public void ResetFrom(Device device)
    {
        // Runs the same steps as the constructor, in the same order, so a reset copy matches a
        // freshly opened one.
        Name = device.Name;
        FolderPath = device.FolderPath;
        AssetName = device.AssetName;
        Enabled = device.Enabled;
        PollingIntervalMs = device.PollingIntervalMs;
        LoRaWanSilenceTimeoutSeconds = device.LoRaWanSilenceTimeoutSeconds;
        UsePlainHttp = device.UsePlainHttp;
        Port = device.Port;
        UnitId = device.UnitId;
        MinimumTransactionIntervalMs = device.MinimumTransactionIntervalMs;
        Framing = device.Framing;
        SerialLineId = device.SerialLineId;
        // A saved device without a loaded line keeps the line already held, so the row does not
        // lose its line's name and state.
        _loadedSerialLine = device.SerialLine ?? _loadedSerialLine;
        MqttBrokerId = device.MqttBrokerId;
        // A saved device without a loaded broker keeps the broker already held, for the same
        // reason.
        _loadedBroker = device.MqttBroker ?? _loadedBroker;
        MqttMode = device.MqttMode;
        MqttSilenceTimeoutSeconds = device.MqttSilenceTimeoutSeconds;
        SparkplugGroupId = device.SparkplugGroupId;
        SparkplugEdgeNodeId = device.SparkplugEdgeNodeId;
        SparkplugDeviceId = device.SparkplugDeviceId;
        LoadGeneric(device);
        LoadOmron(device);
        LoadScpi(device);
        LoadNiDaqmx(device);
        LoadNetDaq(device);
        LoadSnmp(device);
        LoadFile(device);
        LoadDatabase(device);
        LoadSiemens(device);
        Rack = device.Rack;
        Slot = device.Slot;
        ControllerFamily = device.ControllerFamily;
        AmsNetId = device.AmsNetId;
        PlcAmsNetId = device.PlcAmsNetId;
        DeviceId = device.DeviceId;
        ServerId = device.ServerId;
        ResourcePath = device.ResourcePath;
        // Runs after Port and ResourcePath are reset, since reading the stored host may overwrite
        // both from the address it splits.
        LoadHost(device.Host);
        // Reading a stored host never sets a refusal, so one left over from the edit being
        // discarded is dropped here rather than carried into the reset copy.
        ClearHostRefusal();
        Identifier = device.Identifier;
        MatterNetworkName = device.MatterNetworkName;
        AllowUnsecuredSession = device.AllowUnsecuredSession;
        Username = device.Username;
        Password = device.Password;
        BearerToken = device.BearerToken;
        // Must follow the secret assignments above for the same reason as in the constructor:
        // every setter has just marked its value as typed, and this call marks those same values
        // as the saved ones.
        LoadSecretMemory(device);
        // Channels and commands are rebuilt from the saved device, so rows added or removed during
        // the edit are dropped.
        Channels = BuildChannels(device);
        Commands = BuildCommands(device);
        // Health is redrawn last, from the settings just restored.
        RecalculateHealth();
    }

    #region Database collection

    /// <summary>The database kinds the driver can collect from.</summary>
    public static IReadOnlyList<DatabaseKind> DatabaseKinds { get; } = Enum.GetValues<DatabaseKind>();

    /// <summary>How the driver's connection to the database may be protected.</summary>
    public static IReadOnlyList<DatabaseEncryption> DatabaseEncryptions { get; } = Enum.GetValues<DatabaseEncryption>();

    /// <summary>Whether the open device collects from a database.</summary>
    public bool IsDatabase => Kind == DriverKind.Database;

    /// <summary>The database management system to collect from; see <see cref="ChangeDatabaseKind"/>.</summary>
    public DatabaseKind DatabaseKind { get; set; }

    /// <summary>The name of the database to collect from.</summary>
    public string? DatabaseName { get; set; }

    /// <summary>The named server instance, where the kind has one.</summary>
    public string? DatabaseInstance { get; set; }

    /// <summary>Whether the device signs in with Windows rather than a user and password.</summary>
    public bool DatabaseWindowsSignIn { get; set; }

    public DatabaseEncryption DatabaseEncryption { get; set; }

    /// <summary>The database file, for a kind that collects from a file.</summary>
    public string? DatabaseFile { get; set; }

    /// <summary>The ODBC connection string, for the generic ODBC kind.</summary>
    public string? DatabaseOdbc { get; set; }

    /// <summary>The server box, which reads a host, an instance and a port as the kind writes them.</summary>
    public string? DatabaseServer
    {
        // The server box shows Host as stored, not re-joined with the instance or the port.
        get => Host;
        set
        {
            // A server text that the kind reads as host, instance and port is split across the
            // three fields; for example, a host with a named instance sets both Host and
            // DatabaseInstance.
            if (Domain.Components.Communication.Configuration.DatabaseEndpoint.TryReadServer(DatabaseKind, value, out var host, out var instance, out var port))
            {
                Host = host.Length == 0 ? null : host;
                // A null instance means the typed text said nothing about one, so the instance
                // already held is kept; an empty one clears it.
                if (instance is not null)
                    DatabaseInstance = instance.Length == 0 ? null : instance;
                // A port typed into the server box replaces Port; none typed leaves Port as it
                // was.
                if (port is { } typedPort)
                    Port = typedPort;
                return;
            }

            // Text the kind cannot split is kept whole as the host, trimmed, and whitespace alone
            // clears it.
            Host = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>Drops the port left behind for one database kind's default before another kind is chosen.</summary>
    /// <remarks>
    /// The port is dropped only when it is exactly the default of the kind being left behind;
    /// any other port stays.
    /// </remarks>
    public void ChangeDatabaseKind(DatabaseKind kind)
    {
        // Only the default port of the kind being left is dropped, so the next kind's default hint
        // shows through; for example, leaving a kind whose default is 1433 with Port 1433 clears
        // it, while Port 1500 stays.
        if (Port is > 0 && Port == Domain.Components.Communication.Configuration.DatabaseEndpoint.DefaultPort(DatabaseKind))
            Port = 0;
        // The kind changes after the port check, since the check reads the default of the kind
        // being left.
        DatabaseKind = kind;
    }

    /// <summary>The server box, shown for every kind that reaches a server.</summary>
    public bool ShowDatabaseServer => IsDatabase && Domain.Components.Communication.Configuration.DatabaseEndpoint.IsServer(DatabaseKind);

    /// <summary>Microsoft SQL Server's own settings.</summary>
    public bool ShowDatabaseSqlServer => IsDatabase && DatabaseKind == DatabaseKind.SqlServer;

    /// <summary>The user and password fields, shown when the kind signs in with a user.</summary>
    public bool ShowDatabaseCredentials => IsDatabase && Domain.Components.Communication.Configuration.DatabaseEndpoint.SignsInWithUser(DatabaseKind, DatabaseWindowsSignIn);

    /// <summary>The sign-in choice, shown for every kind but a Microsoft Access file.</summary>
    public bool ShowDatabaseSignIn => IsDatabase && DatabaseKind != DatabaseKind.Odbc;

    /// <summary>The database file's path, shown for a kind that collects from a file.</summary>
    public bool ShowDatabaseFile => IsDatabase && DatabaseKind == DatabaseKind.Odbc;

    /// <summary>The connection string box, shown for the generic ODBC kind.</summary>
    public bool ShowDatabaseOdbc => IsDatabase && DatabaseKind == DatabaseKind.Odbc;

    /// <summary>The port hint: the kind's default port, or empty where there is none or a Microsoft SQL Server instance decides the port.</summary>
    public string DatabasePortHint
    {
        get
        {
            // A Microsoft SQL Server named instance leaves the port to the instance, so no default
            // port is suggested.
            if (DatabaseKind == DatabaseKind.SqlServer && !string.IsNullOrWhiteSpace(DatabaseInstance))
                return string.Empty;

            var port = Domain.Components.Communication.Configuration.DatabaseEndpoint.DefaultPort(DatabaseKind);
            // A kind with no default port, 0 or less, shows no hint rather than a 0.
            return port <= 0 ? string.Empty : port.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Whether the sign-in note warns that the user field is left empty.</summary>
    public bool DatabaseUserMissing => ShowDatabaseCredentials
                                       && Domain.Components.Communication.Configuration.DatabaseEndpoint.IsServer(DatabaseKind)
                                       && string.IsNullOrWhiteSpace(Username);

    /// <summary>Why the draft cannot be saved, or <see cref="DatabaseDeviceFault.None"/> where it can be.</summary>
    public DatabaseDeviceFault DatabaseFault => !IsDatabase
        ? DatabaseDeviceFault.None
        : Domain.Components.Communication.Configuration.DatabaseEndpoint.Check(
            DatabaseKind, Host, Port, DatabaseInstance, DatabaseName, DatabaseFile, DatabaseOdbc);

    /// <summary>The refusal of the device's database fields in the current culture, or empty while there is none to speak of.</summary>
    public string DatabaseFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var fault = DatabaseFault;
        // The two limits passed are the ones quoted in the refusal; other faults read from their
        // own key.
        return fault == DatabaseDeviceFault.None
            ? string.Empty
            : fault == DatabaseDeviceFault.InstanceInvalid
                ? (string)text["DatabaseDeviceFault_InstanceInvalid", 16]
                : fault == DatabaseDeviceFault.DatabaseNameInvalid
                    ? (string)text["DatabaseDeviceFault_DatabaseNameInvalid", 128]
                    : text[$"DatabaseDeviceFault_{fault}"];
    }

    /// <summary>Whether the typed database fields name nothing to collect from yet.</summary>
    private bool LacksDatabaseAddress => IsDatabase && Domain.Components.Communication.Configuration.DatabaseEndpoint.AwaitsAddress(DatabaseKind, Host, DatabaseName, DatabaseFile, DatabaseOdbc);

    /// <summary>Loads the database fields from the saved device.</summary>
    private void LoadDatabase(Device device)
    {
        DatabaseKind = device.DatabaseKind;
        DatabaseName = device.DatabaseName;
        DatabaseInstance = device.DatabaseInstance;
        DatabaseWindowsSignIn = device.DatabaseWindowsSignIn;
        DatabaseEncryption = device.DatabaseEncryption;
        DatabaseFile = device.DatabaseFile;
        DatabaseOdbc = device.DatabaseOdbc;
    }

    /// <summary>Writes the database fields to the save, and leaves every other driver's device exactly as it was.</summary>
    private void ApplyDatabaseTo(Device device)
    {
        // A device of another driver keeps the database fields the new device starts with.
        if (!IsDatabase)
            return;

        device.DatabaseKind = DatabaseKind;
        device.DatabaseName = string.IsNullOrWhiteSpace(DatabaseName) ? null : DatabaseName.Trim();
        device.DatabaseInstance = string.IsNullOrWhiteSpace(DatabaseInstance) ? null : DatabaseInstance.Trim();
        device.DatabaseWindowsSignIn = DatabaseWindowsSignIn;
        device.DatabaseEncryption = DatabaseEncryption;
        device.DatabaseFile = string.IsNullOrWhiteSpace(DatabaseFile) ? null : DatabaseFile.Trim();
        device.DatabaseOdbc = string.IsNullOrWhiteSpace(DatabaseOdbc) ? null : DatabaseOdbc.Trim();
    }

    #endregion

    #region Serial line back pointer

    /// <summary>Places this device under the serial line node it is shown beneath.</summary>
    internal void PlaceUnder(SerialLineNode line) => _lineNode = line;

    /// <summary>Places this device under the broker node it is shown beneath.</summary>
    internal void PlaceUnder(MqttBrokerNode broker) => _brokerNode = broker;

    /// <summary>The serial line this device transmits over when that line has an error, or <see langword="null"/>.</summary>
    /// <remarks>
    /// The fix is in the line the device reads from, so the device does not repeat the complaint.
    /// </remarks>
    public SerialLineNode? FailingLine => Enabled && ShowSerialLine ? _lineNode?.HasError == true && _lineNode.Id == SerialLineId ? _lineNode : null : null;

    /// <summary>The broker this device connects through when that broker has an error, or <see langword="null"/>.</summary>
    public MqttBrokerNode? FailingBroker => Enabled && ShowMqttBroker ? _brokerNode?.HasError == true && _brokerNode.Id == MqttBrokerId ? _brokerNode : null : null;

    /// <summary>Whether the line or broker above this device has an error.</summary>
    public bool HasErrorAbove => FailingLine is not null || FailingBroker is not null;

    /// <summary>The device's own error, shown only while nothing above it has one.</summary>
    public string ErrorMark => HasError && !HasErrorAbove ? LastError : string.Empty;

    /// <summary>
    /// Same precedence as ErrorMark, for the keyword the grid cell shows.
    /// </summary>
    public string ErrorCauseMark => HasError && !HasErrorAbove ? LastErrorCause : string.Empty;

    /// <summary>What the device's row says when the line or broker above it has an error, naming it; empty otherwise.</summary>
    public string ErrorAboveText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A failing line is named first; a broker is named only when no line fails.
        if (FailingLine is { } line)
            return text["ErrorAbove_SerialLine", line.Name];

        return FailingBroker is { } broker ? text["ErrorAbove_Broker", broker.Name] : string.Empty;
    }

    #endregion

    #region Tag errors and device unreachability

    /// <summary>
    /// Whether the device's connection failed, so its tags' own errors are not shown.
    /// </summary>
    public bool IsUnreachable => HasErrorAbove || (HasError && Health != ConnectionHealth.Online);

    /// <summary>What the grid's tags cell shows for a tag.</summary>
    public string TagErrorMark(ChannelNode tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        return IsUnreachable ? string.Empty : tag.LastError;
    }

    /// <summary>What a tag's row reads while the device is unreachable; empty otherwise.</summary>
    public string TagErrorAboveText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The device's name is passed as it stands, untrimmed.
        return IsUnreachable ? text["ErrorAbove_Device", Name].Value : string.Empty;
    }

    /// <summary>What an editor's tag row reads: the device's failure while it is unreachable, else the tag's own error.</summary>
    public string TagErrorText(ChannelNode tag, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(text);
        return IsUnreachable ? TagErrorAboveText(text) : tag.LastError;
    }

    /// <summary>Each tag with an error of its own, in the device's order; none while the device is unreachable.</summary>
    public IReadOnlyList<ChannelNode> TagsWithErrors =>
        IsUnreachable ? [] : [.. Channels.Where(tag => tag.HasError)];

    /// <summary>What a device's cell in the grid's errors column reads for its failing tags.</summary>
    public string TagErrorSummary(IStringLocalizer text) =>
        ConnectorErrorSummary.Of([.. TagsWithErrors.Select(tag => tag.Name)], "ErrorSummary_OneTag", "ErrorSummary_Tags", text);

    /// <summary>The error to show for a device: the one above it first, then its own, then its tags'.</summary>
    public string ErrorText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var settings = ErrorAboveText(text);
        // Precedence is above first, then the device's own, then a summary of its tags.
        if (!string.IsNullOrEmpty(settings)) return settings;

        var connection = ErrorMark;
        // Falls to the tag summary only when the device shows no own error, and the summary itself
        // is empty while the device is unreachable.
        return !string.IsNullOrEmpty(connection) ? connection : TagErrorSummary(text);
    }

    #endregion

    #region File collection

    /// <summary>The file device modes offered.</summary>
    public static IReadOnlyList<FileDeviceMode> FileModes { get; } = Enum.GetValues<FileDeviceMode>();

    /// <summary>The data file layouts the file source speaks.</summary>
    public static IReadOnlyList<FileContentFormat> FileFormats { get; } = Enum.GetValues<FileContentFormat>();

    /// <summary>The encodings the file source reads and writes.</summary>
    public static IReadOnlyList<FileTextEncoding> FileEncodings { get; } = Enum.GetValues<FileTextEncoding>();

    /// <summary>The characters a delimited file separates its fields with.</summary>
    public static IReadOnlyList<FileFieldSeparator> FileSeparators { get; } = Enum.GetValues<FileFieldSeparator>();

    /// <summary>The characters a delimited file writes and reads as the point of its decimal numbers.</summary>
    public static IReadOnlyList<FileDecimalSeparator> FileDecimals { get; } = Enum.GetValues<FileDecimalSeparator>();

    /// <summary>How a delimited file ends each of its lines.</summary>
    public static IReadOnlyList<FileLineEnd> FileLineEnds { get; } = Enum.GetValues<FileLineEnd>();

    /// <summary>Whether the open device collects from a file.</summary>
    public bool IsFile => Kind == DriverKind.File;

    /// <summary>The folder the file sits in.</summary>
    public string? FileFolder { get; set; }

    /// <summary>The file's name, or a pattern for an inbox's files.</summary>
    public string? FileName { get; set; }

    public FileDeviceMode FileDeviceMode { get; set; }

    public FileContentFormat FileFormat { get; set; }

    public FileTextEncoding FileEncoding { get; set; }

    public FileFieldSeparator FileSeparator { get; set; }

    public FileDecimalSeparator FileDecimal { get; set; }

    /// <summary>Whether the runtime writes this device's file at all.</summary>
    public bool FileWrites { get; set; }

    /// <summary>The line written above the rows, or empty for none.</summary>
    public string? FileHeaderText { get; set; }

    public FileLineEnd FileLineEnd { get; set; }

    /// <summary>Whether the form has columns to show, which only the delimited format has.</summary>
    public bool ShowFileColumns => IsFile && FileFormat == FileContentFormat.Delimited;

    /// <summary>Whether writing is a choice for the form, which is only of a single file.</summary>
    public bool ShowFileWritesSwitch => IsFile && FileDeviceMode == FileDeviceMode.SingleFile;

    /// <summary>Whether the file is to be written and so has a form to give itself.</summary>
    public bool ShowFileWriteSettings => ShowFileWritesSwitch && FileWrites;

    /// <summary>Whether the written file may lead with a line of its own, which only the delimited and flat JSON formats offer.</summary>
    public bool ShowFileHeaderText => ShowFileWriteSettings && FileFormat is FileContentFormat.Delimited or FileContentFormat.Json;

    /// <summary>The facts the form's addresses are checked against, built fresh each call so they follow the form.</summary>
    public FileTagContext FileTagContext => new(FileFormat, FileDeviceMode, FileWrites, FileHeaderRow);

    /// <summary>Why the file settings are refused, or <see cref="FileDeviceFault.None"/> for them being accepted.</summary>
    public FileDeviceFault FileFault => IsFile
        ? Domain.Components.Communication.Configuration.FileEndpoint.Check(FileFolder, FileName, FileDeviceMode, FileFormat, FileHeaderRow, FileWrites, FileHeaderText)
        : FileDeviceFault.None;

    /// <summary>The refusal of the device's file settings in the current culture, or empty while there is none to speak of.</summary>
    public string FileFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var fault = FileFault;
        return fault == FileDeviceFault.None
            ? string.Empty
            : fault == FileDeviceFault.HeaderRowOutOfRange
                ? text["FileDeviceFault_HeaderRowOutOfRange", 1000]
                : text[$"FileDeviceFault_{fault}"];
    }

    /// <summary>What the name box asks for: one file name, or a pattern for an inbox's files.</summary>
    public string FileNameNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[FileDeviceMode == FileDeviceMode.Inbox ? "FileName_InboxNote" : "FileName_SingleNote"];
    }

    /// <summary>Which file a single file's dated name resolves to at the moment given, or <see langword="null"/> when the name is not dated or not accepted.</summary>
    public string? FileNameAt(DateTime localNow) => IsFile
        && FileDeviceMode == FileDeviceMode.SingleFile
        && FileNamePattern.IsDated(FileName)
        && FileNamePattern.Check(FileName, FileDeviceMode.SingleFile) == FileDeviceFault.None
        && FileNamePattern.TryResolve(FileName, localNow, out var fileName)
            ? fileName
            : null;

    /// <summary>What turning off file writing would cost the tags that write, in the current culture, or <see langword="null"/> when nothing is lost.</summary>
    public string? FileWritesOffRefusal(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Writing already off costs nothing, so there is nothing to refuse.
        if (!FileWrites) return null;

        // Any access but read-only counts as writing.
        var writing = Channels.Count(channel => channel.AccessType != TagAccessType.ReadOnly);
        // Zero writing tags returns null, so writing can be turned off with no warning.
        return writing switch
        {
            0 => null,
            1 => text["FileWrites_OneTagWrites"],
            _ => text["FileWrites_TagsWrite", writing]
        };
    }

    /// <summary>Whether the file's folder is still missing.</summary>
    public bool AwaitsFileFolder => IsFile && FileEndpoint.AwaitsFolder(FileFolder);

    /// <summary>The resource key of the note the editor shows for the file target it is missing.</summary>
    public string AwaitingFileCopyKey => AwaitsFileFolder
        ? "DevicePanel_AwaitingFileFolderCopy"
        : FileDeviceMode == FileDeviceMode.Inbox ? "DevicePanel_AwaitingFilePatternCopy" : "DevicePanel_AwaitingFileNameCopy";

    /// <summary>Whether the typed file target leaves the device without one to read from yet.</summary>
    private bool LacksFileAddress => IsFile && FileEndpoint.Awaits(FileFolder, FileName);

    /// <summary>Loads the file settings from the saved device.</summary>
    private void LoadFile(Device device)
    {
        FileFolder = device.FileFolder;
        FileName = device.FileName;
        FileDeviceMode = device.FileDeviceMode;
        FileFormat = device.FileFormat;
        FileEncoding = device.FileEncoding;
        FileSeparator = device.FileSeparator;
        FileDecimal = device.FileDecimal;
        FileHeaderRow = device.FileHeaderRow;
        FileWrites = device.FileWrites;
        FileHeaderText = device.FileHeaderText;
        FileLineEnd = device.FileLineEnd;
    }

    /// <summary>Writes the device file settings to the save, and leaves every other driver's device exactly as it was.</summary>
    private void ApplyFileTo(Device device)
    {
        // A device of another driver keeps the file fields the new device starts with.
        if (!IsFile)
            return;

        device.FileFolder = string.IsNullOrWhiteSpace(FileFolder) ? null : FileFolder.Trim();
        device.FileName = string.IsNullOrWhiteSpace(FileName) ? null : FileName.Trim();
        device.FileDeviceMode = FileDeviceMode;
        device.FileFormat = FileFormat;
        device.FileEncoding = FileEncoding;
        device.FileSeparator = FileSeparator;
        device.FileDecimal = FileDecimal;
        device.FileHeaderRow = FileHeaderRow;
        device.FileWrites = FileWrites;
        // The header line keeps its spaces; only an empty one saves as null.
        device.FileHeaderText = string.IsNullOrEmpty(FileHeaderText) ? null : FileHeaderText;
        device.FileLineEnd = FileLineEnd;
    }

    #endregion

    #region Fluke NetDAQ collection

    /// <summary>Whether the open device reads a Fluke NetDAQ.</summary>
    public bool IsFlukeNetDaq => Kind == DriverKind.FlukeNetDaq;

    /// <summary>The base channel the NetDAQ card reads from.</summary>
    public int? NetDaqBaseChannel { get; set; }

    /// <summary>The speed of the open device's scan.</summary>
    public NetDaqScanSpeed NetDaqScanSpeed { get; set; }

    /// <summary>Whether the editor shows the NetDAQ card at all, which is wanted only of a NetDAQ device.</summary>
    public bool ShowNetDaqCard => IsFlukeNetDaq;

    /// <summary>Every scan speed, as the combo box offers them.</summary>
    public static IReadOnlyList<NetDaqScanSpeed> NetDaqScanSpeeds => NetDaqEndpoint.ScanSpeeds;

    /// <summary>The least base channel, for the number box's range.</summary>
    public static int NetDaqMinimumBaseChannel => 1;

    /// <summary>The greatest base channel, for the number box's range.</summary>
    public static int NetDaqMaximumBaseChannel => 99;

    /// <summary>Why the draft's NetDAQ card is refused, or <see cref="NetDaqDeviceFault.None"/> for it being accepted.</summary>
    public NetDaqDeviceFault NetDaqFault => IsFlukeNetDaq
        ? Domain.Components.Communication.Configuration.NetDaqEndpoint.Check(NetDaqBaseChannel)
        : NetDaqDeviceFault.None;

    /// <summary>The refusal of the draft's NetDAQ card in the current culture, or empty while there is none to speak of.</summary>
    public string NetDaqFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only one fault is put into words; every other fault that is not None reads as the base
        // channel out of range, from 1 to 99.
        return NetDaqFault == NetDaqDeviceFault.None
            ? string.Empty
            : text["NetDaqDeviceFault_BaseChannelOutOfRange", 1, 99];
    }

    /// <summary>Whether the card has no base channel to read from yet.</summary>
    private bool LacksNetDaqBaseChannel => IsFlukeNetDaq && NetDaqEndpoint.AwaitsBaseChannel(NetDaqBaseChannel);

    /// <summary>Loads the NetDAQ card from the saved device.</summary>
    private void LoadNetDaq(Device device)
    {
        NetDaqBaseChannel = device.NetDaqBaseChannel;
        NetDaqScanSpeed = device.NetDaqScanSpeed;
    }

    /// <summary>Writes the card to the working copy, and clears it off every driver that is not a NetDAQ one.</summary>
    private void ApplyNetDaqTo(Device device)
    {
        // Every driver but a NetDAQ one saves with no base channel and the slow scan speed, so a
        // changed driver leaves nothing behind.
        device.NetDaqBaseChannel = IsFlukeNetDaq ? NetDaqBaseChannel : null;
        // The slow speed is the value every other driver saves.
        device.NetDaqScanSpeed = IsFlukeNetDaq ? NetDaqScanSpeed : NetDaqScanSpeed.Slow;
    }

    #endregion

    #region Generic collection

    /// <summary>The network transports a fixed-layout frame can travel over.</summary>
    public static IReadOnlyList<GenericTransport> GenericNetworkTransports { get; } = [GenericTransport.TcpClient, GenericTransport.UdpListen];

    /// <summary>The notations a terminator and marker can be written in.</summary>
    public static IReadOnlyList<GenericNotation> GenericNotations { get; } = Enum.GetValues<GenericNotation>();

    /// <summary>How a message ends, as the device editor offers them.</summary>
    public static IReadOnlyList<GenericMessageEnd> GenericMessageEnds { get; } = Enum.GetValues<GenericMessageEnd>();

    /// <summary>Every checksum algorithm, as the device editor offers them.</summary>
    public static IReadOnlyList<GenericChecksumKind> GenericChecksums { get; } = Enum.GetValues<GenericChecksumKind>();

    /// <summary>How a computed checksum is written as characters.</summary>
    public static IReadOnlyList<GenericChecksumFormat> GenericChecksumFormats { get; } = Enum.GetValues<GenericChecksumFormat>();

    /// <summary>Where a message's checksum sits.</summary>
    public static IReadOnlyList<GenericChecksumPlacement> GenericChecksumPlacements { get; } = Enum.GetValues<GenericChecksumPlacement>();

    /// <summary>Whether the open device is a generic serial/TCP one.</summary>
    public bool IsGenericSerialTcp => Kind == DriverKind.GenericSerialTcp;

    /// <summary>The transport, bound straight to the combo box and switch.</summary>
    public GenericTransport GenericTransport { get; set; }

    /// <summary>Which notation the markers are written in; changed through <see cref="SetGenericNotation"/>.</summary>
    public GenericNotation GenericNotation { get; private set; }

    public GenericMessageEnd GenericMessageEnd { get; set; }

    /// <summary>The start marker, empty for none.</summary>
    public string? GenericStartMarker { get; set; }

    /// <summary>A fixed message's length.</summary>
    public int GenericMessageLength { get; set; }

    public GenericChecksumKind GenericChecksum { get; set; }

    public GenericChecksumFormat GenericChecksumFormat { get; set; }

    public GenericChecksumPlacement GenericChecksumPlacement { get; set; }

    public int GenericChecksumSkipFirst { get; set; }

    public int GenericChecksumSkipLast { get; set; }

    /// <summary>How long the device may stay silent before its values are reported stale; zero disables it.</summary>
    public int GenericSilenceTimeoutSeconds { get; set; }

    /// <summary>Whether the message is carried over a serial port.</summary>
    public bool IsGenericSerial => IsGenericSerialTcp && GenericTransport == GenericTransport.SerialLine;

    /// <summary>Whether the message is carried over UDP, which needs a local port and who may send to it rather than who to send to.</summary>
    public bool IsGenericUdp => IsGenericSerialTcp && GenericTransport == GenericTransport.UdpListen;

    /// <summary>Whether the network transport choice is shown.</summary>
    public bool ShowGenericTransport => IsGenericSerialTcp && !IsGenericSerial;

    public bool ShowGenericTerminator => IsGenericSerialTcp && GenericMessageEnd == GenericMessageEnd.Terminator;

    public bool ShowGenericMessageLength => IsGenericSerialTcp && GenericMessageEnd == GenericMessageEnd.FixedLength;

    public bool ShowGenericSilenceGap => IsGenericSerialTcp && GenericMessageEnd == GenericMessageEnd.SilenceGap;

    public bool ShowGenericChecksumDetails => IsGenericSerialTcp && GenericChecksum != GenericChecksumKind.None;

    /// <summary>Which placements the editor may offer: every one for a terminated message, and only the first otherwise.</summary>
    public IReadOnlyList<GenericChecksumPlacement> GenericChecksumPlacementChoices => GenericMessageEnd != GenericMessageEnd.Terminator
        ? [GenericChecksumPlacement.AfterEnd]
        : GenericChecksumPlacements;

    /// <summary>What the open draft reads frames with, for the channels to check their addresses against.</summary>
    public GenericTagContext GenericTagContext
    {
        get
        {
            // Only a fixed-length message reports how many characters it holds, so channels can
            // check their positions against it; for every other message end this stays null.
            var fixedChecksumCharacters = GenericMessageEnd == GenericMessageEnd.FixedLength
                ? GenericEndpoint.FixedMessageCharactersOf(GenericMessageLength, GenericChecksum, GenericChecksumFormat, GenericChecksumSkipLast)
                : (int?)null;
            return new GenericTagContext(GenericTransport, GenericNotation, fixedChecksumCharacters);
        }
    }

    /// <summary>Why the draft cannot be saved, or <see cref="GenericDeviceFault.None"/> for it being accepted.</summary>
    public GenericDeviceFault GenericFault => IsGenericSerialTcp
        ? DeviceChecks.CheckDevice(BuildDevice(includeTags: false))
        : GenericDeviceFault.None;

    /// <summary>The refusal of the device's generic settings in the current culture, or empty while there is none to speak of.</summary>
    public string GenericFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var fault = GenericFault;
        return fault switch
        {
            GenericDeviceFault.None => string.Empty,
            GenericDeviceFault.MessageLengthOutOfRange => text["GenericDeviceFault_MessageLengthOutOfRange", 1, 1024],
            GenericDeviceFault.SilenceGapOutOfRange => text["GenericDeviceFault_SilenceGapOutOfRange", 5, 10000],
            GenericDeviceFault.ResponseTimeoutOutOfRange => text["GenericDeviceFault_ResponseTimeoutOutOfRange", 50, 60000],
            GenericDeviceFault.ChecksumSkipOutOfRange => text["GenericDeviceFault_ChecksumSkipOutOfRange", 255],
            GenericDeviceFault.SilenceTimeoutOutOfRange => text["GenericDeviceFault_SilenceTimeoutOutOfRange", 86400],
            _ => text[$"GenericDeviceFault_{fault}"]
        };
    }

    /// <summary>The host field's label, which a UDP device reads as who it accepts messages from.</summary>
    public string GenericHostLabel(IStringLocalizer text, string hostLabel) =>
        IsGenericUdp ? text["Generic_AcceptFromLabel"] : hostLabel;

    /// <summary>The port field's label, which a UDP device reads as its local port.</summary>
    public string GenericPortLabel(IStringLocalizer text, string portLabel) =>
        IsGenericUdp ? text["Generic_LocalPortLabel"] : portLabel;

    /// <summary>Switches the notation, converting the markers and every channel first; false, and nothing changed, when any of them cannot be converted.</summary>
    public bool SetGenericNotation(GenericNotation notation)
    {
        var previous = GenericNotation;
        // Choosing the notation already in force changes nothing and reports success.
        if (previous == notation) return true;

        // Nothing is touched unless the markers and every channel can be converted.
        if (!GenericBytes.TryConvert(GenericStartMarker, previous, notation, out var startMarker) ||
            !GenericBytes.TryConvert(GenericTerminator, previous, notation, out var terminator) ||
            Channels.Any(channel => !channel.CanConvertGenericNotation(previous, notation))) return false;

        // The converted markers are written only after every conversion has been checked above, so
        // a failure part way through leaves nothing half converted.
        GenericStartMarker = string.IsNullOrEmpty(startMarker) ? null : startMarker;
        // An empty converted terminator is stored as null, like the start marker.
        GenericTerminator = string.IsNullOrEmpty(terminator) ? null : terminator;
        foreach (var channel in Channels)
            channel.ConvertGenericNotation(previous, notation);
        // The notation is switched last, because each channel's conversion above is told both the
        // notation it came from and the one it goes to.
        GenericNotation = notation;
        return true;
    }

    /// <summary>Loads the generic frame settings from the saved device.</summary>
    private void LoadGeneric(Device device)
    {
        GenericTransport = device.GenericTransport;
        GenericNotation = device.GenericNotation;
        GenericMessageEnd = device.GenericMessageEnd;
        GenericStartMarker = device.GenericStartMarker;
        GenericTerminator = device.GenericTerminator;
        GenericMessageLength = device.GenericMessageLength;
        GenericSilenceGapMs = device.GenericSilenceGapMs;
        GenericResponseTimeoutMs = device.GenericResponseTimeoutMs;
        GenericChecksum = device.GenericChecksum;
        GenericChecksumFormat = device.GenericChecksumFormat;
        GenericChecksumPlacement = device.GenericChecksumPlacement;
        GenericChecksumSkipFirst = device.GenericChecksumSkipFirst;
        GenericChecksumSkipLast = device.GenericChecksumSkipLast;
        GenericSilenceTimeoutSeconds = device.GenericSilenceTimeoutSeconds;
    }

    /// <summary>Writes the generic frame settings to the working copy.</summary>
    private void ApplyGenericTo(Device device)
    {
        device.GenericTransport = GenericTransport;
        device.GenericNotation = GenericNotation;
        device.GenericMessageEnd = GenericMessageEnd;
        // Markers keep their spaces: only an empty marker saves as null.
        device.GenericStartMarker = string.IsNullOrEmpty(GenericStartMarker) ? null : GenericStartMarker;
        device.GenericTerminator = string.IsNullOrEmpty(GenericTerminator) ? null : GenericTerminator;
        device.GenericMessageLength = GenericMessageLength;
        device.GenericSilenceGapMs = GenericSilenceGapMs;
        device.GenericResponseTimeoutMs = GenericResponseTimeoutMs;
        device.GenericChecksum = GenericChecksum;
        device.GenericChecksumFormat = GenericChecksumFormat;
        device.GenericChecksumPlacement = GenericChecksumPlacement;
        device.GenericChecksumSkipFirst = GenericChecksumSkipFirst;
        device.GenericChecksumSkipLast = GenericChecksumSkipLast;
        // A negative silence timeout saves as 0, which disables it.
        device.GenericSilenceTimeoutSeconds = Math.Max(0, GenericSilenceTimeoutSeconds);
    }

    #endregion

    #region National Instruments DAQmx collection

    /// <summary>Whether the open device is the National Instruments DAQmx driver.</summary>
    public bool IsNiDaqmx => Kind == DriverKind.NiDaqmx;

    /// <summary>The name of the DAQmx device the channels read from.</summary>
    public string? DaqmxDeviceName { get; set; }

    /// <summary>Whether the editor shows the device card at all, which is wanted only of a DAQmx device.</summary>
    public bool ShowDaqmxDeviceCard => IsNiDaqmx;

    /// <summary>Why the draft's device card is refused, or <see cref="DaqmxDeviceFault.None"/> for it being accepted.</summary>
    public DaqmxDeviceFault DaqmxDeviceFault => IsNiDaqmx
        ? Domain.Components.Communication.Configuration.DaqmxEndpoint.Check(DaqmxDeviceName)
        : DaqmxDeviceFault.None;

    /// <summary>The refusal of the draft's device card in the current culture, or empty while there is none to speak of.</summary>
    public string DaqmxDeviceFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every fault that is not None reads as an invalid name.
        return DaqmxDeviceFault == DaqmxDeviceFault.None ? string.Empty : text["DaqmxDeviceFault_NameInvalid"];
    }

    /// <summary>The line naming what the device is waiting on before it can run.</summary>
    public string AwaitingAddressText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[MissingNoticeKey];
    }

    /// <summary>The line shown on a reconnect that is waiting for the device's address.</summary>
    public string ReconnectAwaitsAddressText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return DeviceAwaitStatus.LocalizeAwaitingNotice(MissingNoticeKey, text);
    }

    /// <summary>The resource key for what the device is waiting on.</summary>
    private string MissingNoticeKey => DeviceAwaitStatus.GetAwaitingKey(
        Kind, DatabaseKind, Host, FileFolder, FileDeviceMode, LoRaRole, LacksNetDaqBaseChannel);

    /// <summary>Whether the device is waiting for a DAQmx device to be named.</summary>
    private bool LacksDaqmxDevice => IsNiDaqmx && DaqmxEndpoint.AwaitsDevice(DaqmxDeviceName);

    /// <summary>Loads the device card from the saved device.</summary>
    private void LoadNiDaqmx(Device device) => DaqmxDeviceName = device.DaqmxDeviceName;

    /// <summary>Writes the device card to the working copy, and clears it off every driver that is not a DAQmx one.</summary>
    private void ApplyNiDaqmxTo(Device device) =>
        device.DaqmxDeviceName = IsNiDaqmx ? DaqmxEndpoint.Name(DaqmxDeviceName) is { Length: > 0 } name ? name : null : null;

    #endregion

    #region Omron collection

    /// <summary>Whether the open device reads an Omron PLC.</summary>
    public bool IsOmron => Kind == DriverKind.Omron;

    /// <summary>The protocol an Omron controller is read by, bound to the card's combo box.</summary>
    public OmronProtocol OmronProtocol { get; set; }

    /// <summary>The FINS framing.</summary>
    public FinsTransport FinsTransport { get; set; }

    /// <summary>The FINS network of the controller.</summary>
    public int FinsNetwork { get; set; }

    /// <summary>The FINS node of the controller.</summary>
    public int FinsNode { get; set; }

    /// <summary>The FINS unit of the controller.</summary>
    public int FinsUnit { get; set; }

    /// <summary>The FINS node this host uses as its source.</summary>
    public int FinsSourceNode { get; set; }

    /// <summary>Whether the device is read over FINS.</summary>
    public bool IsOmronFins => IsOmron && OmronProtocol == OmronProtocol.Fins;

    /// <summary>Whether the device reads one of the NJ/NX controllers.</summary>
    public bool IsOmronNjNx => IsOmron && OmronProtocol == OmronProtocol.NjNx;

    /// <summary>Whether FINS travels as Host Link frames over a serial line.</summary>
    public bool IsOmronHostLink => IsOmron && FinsTransport == FinsTransport.HostLink;

    /// <summary>Whether the editor shows the Omron protocol choice.</summary>
    public bool ShowOmronProtocol => IsOmron && !IsOmronHostLink;

    /// <summary>Whether the editor shows the FINS card.</summary>
    public bool ShowFinsCard => IsOmronFins;

    /// <summary>Whether the FINS network fields are shown, which Host Link does without.</summary>
    public bool ShowFinsNetworkFields => IsOmronFins && !IsOmronHostLink;

    /// <summary>Whether the source node is asked for, which only FINS over UDP does.</summary>
    public bool ShowFinsSourceNode => IsOmronFins && FinsTransport == FinsTransport.Udp;

    /// <summary>Every protocol the connector reads an Omron controller by, in the order the combo box offers them.</summary>
    public static IReadOnlyList<OmronProtocol> OmronProtocols => OmronEndpoint.Protocols;

    /// <summary>Every framing FINS travels as, in the order the combo box offers them.</summary>
    public static IReadOnlyList<FinsTransport> FinsTransports => OmronEndpoint.Transports;

    /// <summary>What the protocol is called in the current culture.</summary>
    public static string OmronProtocolName(OmronProtocol protocol, IStringLocalizer text) =>
        ConnectorOptionNames.For(protocol, text);

    /// <summary>What the framing is called in the current culture.</summary>
    public static string FinsTransportName(FinsTransport transport, IStringLocalizer text) =>
        ConnectorOptionNames.For(transport, text);

    /// <summary>The hint shown under the framing choice, in the current culture.</summary>
    public static string FinsTransportHint(FinsTransport transport, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"FinsTransportHint_{transport}"];
    }

    /// <summary>The note under the protocol choice, in the current culture.</summary>
    public string OmronProtocolNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"OmronProtocolNote_{OmronProtocol}"];
    }

    /// <summary>The entry form of <see cref="FinsNode"/>, empty while the node is zero.</summary>
    public int? FinsNodeEntry { get => FinsNode > 0 ? FinsNode : null; set => FinsNode = value ?? 0; }

    /// <summary>The entry form of <see cref="FinsSourceNode"/>, empty while the node is zero.</summary>
    public int? FinsSourceNodeEntry { get => FinsSourceNode > 0 ? FinsSourceNode : null; set => FinsSourceNode = value ?? 0; }

    /// <summary>Why the draft's Omron card is refused, or <see cref="OmronDeviceFault.None"/> for it being accepted.</summary>
    public OmronDeviceFault OmronFault => IsOmronHostLink
        ? OmronEndpoint.CheckHostLink(UnitId, FinsResponseTimeoutMs)
        : IsOmronFins
            ? OmronEndpoint.Check(FinsNetwork, FinsNode, FinsUnit, FinsTransport == FinsTransport.Tcp ? 0 : FinsSourceNode, FinsResponseTimeoutMs)
            : OmronDeviceFault.None;

    /// <summary>The refusal of the draft's Omron card in the current culture, or empty while there is none to speak of.</summary>
    public string OmronFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return OmronFault switch
        {
            OmronDeviceFault.None => string.Empty,
            OmronDeviceFault.NetworkOutOfRange => text["OmronDeviceFault_NetworkOutOfRange", 127],
            OmronDeviceFault.NodeOutOfRange => text["OmronDeviceFault_NodeOutOfRange", 254],
            OmronDeviceFault.UnitOutOfRange => text["OmronDeviceFault_UnitOutOfRange", 255],
            OmronDeviceFault.SourceNodeOutOfRange => text["OmronDeviceFault_SourceNodeOutOfRange", 254],
            OmronDeviceFault.HostLinkUnitOutOfRange => text["OmronDeviceFault_HostLinkUnitOutOfRange", 31],
            _ => text["OmronDeviceFault_ResponseTimeoutOutOfRange", 100, 60000]
        };
    }

    /// <summary>Lets every channel redraw its address placeholder, which reads the protocol (see <see cref="OnMqttModeChanged"/>).</summary>
    public void OnOmronProtocolChanged()
    {
        foreach (var channel in Channels)
            channel.OnAddressChanged();
    }

    /// <summary>Loads the protocol, network addressing and response timeout from the saved device.</summary>
    private void LoadOmron(Device device)
    {
        OmronProtocol = device.OmronProtocol;
        FinsTransport = device.FinsTransport;
        FinsNetwork = device.FinsNetwork;
        FinsNode = device.FinsNode;
        FinsUnit = device.FinsUnit;
        FinsSourceNode = device.FinsSourceNode;
        FinsResponseTimeoutMs = device.FinsResponseTimeoutMs;
    }

    /// <summary>Writes the Omron fields to the working copy.</summary>
    private void ApplyOmronTo(Device device)
    {
        device.OmronProtocol = OmronProtocol;
        device.FinsTransport = FinsTransport;
        device.FinsNetwork = FinsNetwork;
        device.FinsNode = FinsNode;
        device.FinsUnit = FinsUnit;
        device.FinsSourceNode = FinsSourceNode;
        device.FinsResponseTimeoutMs = FinsResponseTimeoutMs;
    }

    #endregion

    #region SCPI collection

    /// <summary>The network transports the driver can carry its commands over.</summary>
    public static IReadOnlyList<ScpiTransport> ScpiNetworkTransports { get; } = [ScpiTransport.Tcp, ScpiTransport.Visa];

    /// <summary>Every line ending the draft can end its commands with.</summary>
    public static IReadOnlyList<ScpiTerminator> ScpiTerminators { get; } = Enum.GetValues<ScpiTerminator>();

    /// <summary>Every way a written value can be checked at its instrument.</summary>
    public static IReadOnlyList<ScpiWriteCheck> ScpiWriteChecks { get; } = Enum.GetValues<ScpiWriteCheck>();

    /// <summary>Whether the open device reads an instrument over SCPI.</summary>
    public bool IsScpi => Kind == DriverKind.Scpi;

    /// <summary>The transport the device's messages travel over, bound to the card's combo box.</summary>
    public ScpiTransport ScpiTransport { get; set; }

    /// <summary>The VISA resource string the instrument is opened by.</summary>
    public string? ScpiVisaResource { get; set; }

    /// <summary>The line ending commands are ended with.</summary>
    public ScpiTerminator ScpiTerminator { get; set; }

    /// <summary>The commands the driver sends once before its first read, one per line.</summary>
    public string? ScpiSetupCommands { get; set; }

    /// <summary>The check applied to a written command.</summary>
    public ScpiWriteCheck ScpiWriteCheck { get; set; }

    public bool IsScpiSerial => IsScpi && ScpiTransport == ScpiTransport.SerialLine;

    public bool IsScpiVisa => IsScpi && ScpiTransport == ScpiTransport.Visa;

    /// <summary>Whether the device dials no host, which is every transport but TCP.</summary>
    public bool ScpiDialsNoHost => IsScpi && ScpiTransport != ScpiTransport.Tcp;

    /// <summary>Whether the editor shows the SCPI transport choice.</summary>
    public bool ShowScpiTransport => IsScpi && !IsScpiSerial;

    /// <summary>What a transport is called in the current culture.</summary>
    public static string ScpiTransportName(ScpiTransport transport, IStringLocalizer text) =>
        ConnectorOptionNames.For(transport, text);

    /// <summary>What a transport says of itself, in the current culture.</summary>
    public static string ScpiTransportHint(ScpiTransport transport, IStringLocalizer text) =>
        ConnectorOptionNames.Describe(transport, text);

    /// <summary>Why the draft's SCPI settings are refused, or <see cref="ScpiDeviceFault.None"/> for them being accepted.</summary>
    public ScpiDeviceFault ScpiFault => IsScpi
        ? ScpiEndpoint.Check(ScpiTransport, Port, ScpiVisaResource, ScpiTimeoutMs, ScpiSetupCommands)
        : ScpiDeviceFault.None;

    /// <summary>The refusal of the draft's SCPI settings in the current culture, or empty while there is none to speak of.</summary>
    public string ScpiFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The numbers passed are the limits quoted in the refusal; an unnamed fault reads from its
        // own key.
        return ScpiFault switch
        {
            ScpiDeviceFault.None => string.Empty,
            ScpiDeviceFault.PortOutOfRange => text["ScpiDeviceFault_PortOutOfRange", 5025],
            ScpiDeviceFault.TimeoutOutOfRange => text["ScpiDeviceFault_TimeoutOutOfRange", 100, 60000],
            ScpiDeviceFault.SetupTooLong => text["ScpiDeviceFault_SetupTooLong", 32, 512],
            _ => text[$"ScpiDeviceFault_{ScpiFault}"]
        };
    }

    /// <summary>Loads the transport, VISA address, terminator and response timeout from the saved device.</summary>
    private void LoadScpi(Device device)
    {
        ScpiTransport = device.ScpiTransport;
        ScpiVisaResource = device.ScpiVisaResource;
        ScpiTerminator = device.ScpiTerminator;
        ScpiTimeoutMs = device.ScpiTimeoutMs;
        ScpiSetupCommands = device.ScpiSetupCommands;
        ScpiWriteCheck = device.ScpiWriteCheck;
    }

    /// <summary>Writes the SCPI fields to the working copy.</summary>
    private void ApplyScpiTo(Device device)
    {
        device.ScpiTransport = ScpiTransport;
        // The VISA resource saves trimmed, and blank as null.
        device.ScpiVisaResource = string.IsNullOrWhiteSpace(ScpiVisaResource) ? null : ScpiVisaResource.Trim();
        device.ScpiTerminator = ScpiTerminator;
        device.ScpiTimeoutMs = ScpiTimeoutMs;

        // Setup commands are saved in the form ScpiEndpoint gives them, not as typed.
        device.ScpiSetupCommands = ScpiEndpoint.NormalizeSetupCommands(ScpiSetupCommands);
        device.ScpiWriteCheck = ScpiWriteCheck;
    }

    #endregion

    #region Siemens collection

    /// <summary>Whether the open device reads a Siemens PLC.</summary>
    public bool IsSiemens => Kind == DriverKind.Siemens;

    /// <summary>Whether tags are addressed by name.</summary>
    public bool IsS7ByName => IsSiemens && S7Access == S7Access.ByName;

    /// <summary>Whether tags are addressed by address rather than by name.</summary>
    public bool IsS7ByAddress => IsSiemens && S7Access == S7Access.ByAddress;

    /// <summary>Whether the access choice is shown at all.</summary>
    public bool ShowS7Access => IsSiemens;

    /// <summary>Every access style, in the order the combo box offers them.</summary>
    public static IReadOnlyList<S7Access> S7Accesses => SiemensEndpoint.Accesses;

    /// <summary>What an access style is called in the current culture.</summary>
    public static string S7AccessName(S7Access access, IStringLocalizer text) => ConnectorOptionNames.For(access, text);

    /// <summary>The note under the access choice, in the current culture.</summary>
    public string S7AccessNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"S7AccessNote_{S7Access}"];
    }

    /// <summary>Lets every channel redraw its address placeholder, which reads the access style (see <see cref="OnMqttModeChanged"/>).</summary>
    public void OnS7AccessChanged()
    {
        foreach (var channel in Channels)
            channel.OnAddressChanged();
    }

    /// <summary>Loads the access style from the saved device.</summary>
    private void LoadSiemens(Device device) => S7Access = device.S7Access;

    /// <summary>Writes the access style to the working copy.</summary>
    private void ApplySiemensTo(Device device) => device.S7Access = S7Access;

    #endregion

    #region SNMP collection

    /// <summary>Whether the open device is read over SNMP.</summary>
    public bool IsSnmp => Kind == DriverKind.Snmp;

    /// <summary>Which SNMP version the device speaks, bound to the editor's version box.</summary>
    public SnmpVersion SnmpVersion { get; set; }

    /// <summary>The v1 and v2c community string.</summary>
    public string? SnmpCommunity { get => _snmpCommunity; set { _snmpCommunity = value; _snmpCommunityMemory.Entered(value); } }

    /// <summary>The v3 security level, which decides which v3 credentials the editor asks for.</summary>
    public SnmpSecurityLevel SnmpSecurityLevel { get; set; }

    /// <summary>The v3 authentication protocol.</summary>
    public SnmpAuthProtocol SnmpAuthProtocol { get; set; }

    /// <summary>The v3 privacy protocol.</summary>
    public SnmpPrivacyProtocol SnmpPrivacyProtocol { get; set; }

    /// <summary>The v3 privacy password.</summary>
    public string? SnmpPrivacyPassword { get => _snmpPrivacyPassword; set { _snmpPrivacyPassword = value; _snmpPrivacyPasswordMemory.Entered(value); } }

    /// <summary>Whether the editor shows the community box, which every version but v3 uses.</summary>
    public bool ShowSnmpCommunity => IsSnmp && SnmpVersion != SnmpVersion.V3;

    /// <summary>Whether the editor shows the v3 user settings.</summary>
    public bool ShowSnmpUser => IsSnmp && SnmpVersion == SnmpVersion.V3;

    /// <summary>Whether the selected security level authenticates.</summary>
    public bool ShowSnmpAuthentication => IsSnmp && SnmpEndpoint.Authenticates(SnmpVersion, SnmpSecurityLevel);

    /// <summary>Whether the selected security level encrypts.</summary>
    public bool ShowSnmpPrivacy => IsSnmp && SnmpEndpoint.Encrypts(SnmpVersion, SnmpSecurityLevel);

    /// <summary>Every SNMP version, in the order the combo box offers them.</summary>
    public static IReadOnlyList<SnmpVersion> SnmpVersions => SnmpEndpoint.Versions;

    /// <summary>Every v3 security level.</summary>
    public static IReadOnlyList<SnmpSecurityLevel> SnmpSecurityLevels => SnmpEndpoint.SecurityLevels;

    /// <summary>Every v3 authentication protocol.</summary>
    public static IReadOnlyList<SnmpAuthProtocol> SnmpAuthProtocols => SnmpEndpoint.AuthProtocols;

    /// <summary>Every v3 privacy protocol.</summary>
    public static IReadOnlyList<SnmpPrivacyProtocol> SnmpPrivacyProtocols => SnmpEndpoint.PrivacyProtocols;

    /// <summary>The note the editor shows for the selected version, in the current culture.</summary>
    public string SnmpVersionNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Every version other than v1 and v3 reads the v2c note.
        return text[SnmpVersion == SnmpVersion.V1 ? "SnmpVersionNote_V1"
            : SnmpVersion == SnmpVersion.V3 ? "SnmpVersionNote_V3" : "SnmpVersionNote_V2c"];
    }

    /// <summary>The note the editor shows for the selected v3 security level, in the current culture.</summary>
    public string SnmpSecurityLevelNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"SnmpSecurityLevelNote_{SnmpSecurityLevel}"];
    }

    /// <summary>Whether the community string was typed since its value was last saved, which the editor shows a save note beside.</summary>
    public bool SnmpCommunityStayedBehind => _snmpCommunityMemory.StayedBehind(SnmpCommunity);

    /// <summary>Whether the privacy password was typed since its value was last saved, which the editor shows a save note beside.</summary>
    public bool SnmpPrivacyPasswordStayedBehind => _snmpPrivacyPasswordMemory.StayedBehind(SnmpPrivacyPassword);

    /// <summary>Why the draft's SNMP settings are refused, or <see cref="SnmpDeviceFault.None"/> for them being accepted.</summary>
    public SnmpDeviceFault SnmpFault => IsSnmp
        ? SnmpEndpoint.Check(SnmpVersion, SnmpSecurityLevel, SnmpCommunity, Username, Password, SnmpPrivacyPassword, SnmpTimeoutMs, SnmpRetries)
        : SnmpDeviceFault.None;

    /// <summary>The refusal of the draft's SNMP settings in the current culture, or empty while there is none to speak of.</summary>
    public string SnmpFaultText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every fault not named above reads as a credential too long.
        return SnmpFault switch
        {
            SnmpDeviceFault.None => string.Empty,
            SnmpDeviceFault.TimeoutOutOfRange => text["SnmpDeviceFault_TimeoutOutOfRange", 100, 60000],
            SnmpDeviceFault.RetriesOutOfRange => text["SnmpDeviceFault_RetriesOutOfRange", 5],
            SnmpDeviceFault.AuthPasswordTooShort => text["SnmpDeviceFault_AuthPasswordTooShort", 8],
            SnmpDeviceFault.PrivacyPasswordTooShort => text["SnmpDeviceFault_PrivacyPasswordTooShort", 8],
            _ => text["SnmpDeviceFault_CredentialTooLong", 32, 255]
        };
    }

    /// <summary>Which credential the selected version and security level still lack, or <see cref="SnmpCredentialGap.None"/>.</summary>
    public SnmpCredentialGap SnmpGap => IsSnmp
        ? SnmpEndpoint.MissingCredential(SnmpVersion, SnmpSecurityLevel, SnmpCommunity, Username, Password, SnmpPrivacyPassword)
        : SnmpCredentialGap.None;

    /// <summary>The missing SNMP credential in the current culture, or empty while none is missing.</summary>
    public string SnmpGapText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return SnmpGap == SnmpCredentialGap.None ? string.Empty : text[$"SnmpCredentialGap_{SnmpGap}"];
    }

    /// <summary>Loads the version, the secrets and the timing from the saved device.</summary>
    private void LoadSnmp(Device device)
    {
        SnmpVersion = device.SnmpVersion;
        SnmpCommunity = device.SnmpCommunity;
        SnmpSecurityLevel = device.SnmpSecurityLevel;
        SnmpAuthProtocol = device.SnmpAuthProtocol;
        SnmpPrivacyProtocol = device.SnmpPrivacyProtocol;
        SnmpPrivacyPassword = device.SnmpPrivacyPassword;
        SnmpTimeoutMs = device.SnmpTimeoutMs;
        SnmpRetries = device.SnmpRetries;
    }

    /// <summary>Writes the SNMP fields to the working copy.</summary>
    private void ApplySnmpTo(Device device)
    {
        device.SnmpVersion = SnmpVersion;
        // Secrets keep their spaces: only an empty community or password saves as null.
        device.SnmpCommunity = string.IsNullOrEmpty(SnmpCommunity) ? null : SnmpCommunity;
        device.SnmpSecurityLevel = SnmpSecurityLevel;
        device.SnmpAuthProtocol = SnmpAuthProtocol;
        device.SnmpPrivacyProtocol = SnmpPrivacyProtocol;
        device.SnmpPrivacyPassword = string.IsNullOrEmpty(SnmpPrivacyPassword) ? null : SnmpPrivacyPassword;
        device.SnmpTimeoutMs = SnmpTimeoutMs;
        device.SnmpRetries = SnmpRetries;
    }

    #endregion
}
