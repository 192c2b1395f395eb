/*
 * Holds the full configuration of one acquisition device, with per-driver settings for many
 * protocols side by side on one flat entity. Derived members such as UsesSerialLine,
 * IsOperationallyEnabled, DriverInfo, BaseUri and the tag filters are computed on each read from
 * DriverKind, the transport selectors and the related serial line or broker. Persistence is handed
 * to an IConfigRepository and keyed by Id. CopyStateFrom and the copy constructor transfer
 * configuration values only, while CreateDetachedCopy also keeps the Id and references and builds
 * fresh child lists. ContinueReadingsOf lets a rebuilt device take over readings from the one a
 * connector already runs, matching tags by Id and wire address.
 */
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

public sealed class Device
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and CopyStateFrom never copies Id, so new
    /// Device(source) has a different Id unless an initializer sets it, as CreateDetachedCopy does.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string FolderPath { get; set; }
    public bool Enabled { get; set; } = true;
    public DriverKind DriverKind { get; set; }

    public string? Host { get; set; }
    public int Port { get; set; }

    /// <summary>
    /// Ceiling on transaction initiations per second, applied at the
    /// shared transaction gate.
    /// </summary>
    public const int DefaultMinimumTransactionIntervalMs = 0;
    public const int MinimumAllowedTransactionIntervalMs = 0;
    public const int MaximumAllowedTransactionIntervalMs = 1_000;

    /// <summary>
    /// The setter accepts any int; ValidateMinimumTransactionIntervalMs below is the range check
    /// and has to be called before assigning.
    /// </summary>
    public int MinimumTransactionIntervalMs { get; set; }
        = DefaultMinimumTransactionIntervalMs;

    public static void ValidateMinimumTransactionIntervalMs(int value)
    {
        // Both bounds are inclusive, so 0 and 1000 pass while -1 or 1001 throw a
        // ConnectorInputRefusalException carrying the allowed range.
        if (value < MinimumAllowedTransactionIntervalMs || value > MaximumAllowedTransactionIntervalMs)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.TransactionIntervalOutOfRange,
                MinimumAllowedTransactionIntervalMs, MaximumAllowedTransactionIntervalMs));
    }

    /// <summary>
    /// 3600 seconds is one hour of silence before the timeout applies.
    /// </summary>
    public const int DefaultLoRaWanSilenceTimeoutSeconds = 3600;
    public int LoRaWanSilenceTimeoutSeconds { get; set; }
        = DefaultLoRaWanSilenceTimeoutSeconds;

    public byte UnitId { get; set; } = 1;
    public ModbusTcpFraming Framing { get; set; }

    public Guid? SerialLineId { get; set; }
    public SerialLine? SerialLine { get; set; }
    /// <summary>
    /// ModbusRtu always counts as serial; the other three driver kinds count only when their own
    /// transport selector picks SerialLine or HostLink. For example, an Omron device with
    /// FinsTransport.HostLink is true, and the same device on any other FINS transport is false.
    /// </summary>
    public bool UsesSerialLine =>
        DriverKind == DriverKind.ModbusRtu ||
        (DriverKind == DriverKind.GenericSerialTcp && GenericTransport == GenericTransport.SerialLine) ||
        (DriverKind == DriverKind.Scpi && ScpiTransport == ScpiTransport.SerialLine) ||
        (DriverKind == DriverKind.Omron && FinsTransport == FinsTransport.HostLink);

    public GenericTransport GenericTransport { get; set; }
    public GenericNotation GenericNotation { get; set; }
    public GenericMessageEnd GenericMessageEnd { get; set; }
    public string? GenericStartMarker { get; set; }
    /// <summary>
    /// A verbatim string, so the default is the literal characters backslash, r, backslash, n
    /// rather than carriage return and line feed.
    /// </summary>
    public string GenericTerminator { get; set; } = @"\r\n";
    public int GenericMessageLength { get; set; }
    public int GenericSilenceGapMs { get; set; } = 50;
    public int GenericResponseTimeoutMs { get; set; } = 1000;
    public GenericChecksumKind GenericChecksum { get; set; }
    public GenericChecksumFormat GenericChecksumFormat { get; set; }
    public GenericChecksumPlacement GenericChecksumPlacement { get; set; }
    public int GenericChecksumSkipFirst { get; set; }
    public int GenericChecksumSkipLast { get; set; }
    public int GenericSilenceTimeoutSeconds { get; set; }

    public Guid? MqttBrokerId { get; set; }
    public MqttBroker? MqttBroker { get; set; }
    /// <summary>
    /// The property patterns fail on null, so a serial-line device with no SerialLine loaded, or an
    /// MQTT device with no MqttBroker loaded, reads as disabled. Connector's shape comparison reads
    /// this value, so toggling a shared serial line or broker counts as a shape change for every
    /// device that depends on it.
    /// </summary>
    public bool IsOperationallyEnabled =>
        Enabled
        && (!UsesSerialLine || SerialLine is { Enabled: true })
        && (DriverKind != DriverKind.Mqtt || MqttBroker is { Enabled: true });

    public MqttDeviceMode MqttMode { get; set; }
    public int MqttSilenceTimeoutSeconds { get; set; }

    public string? SparkplugGroupId { get; set; }
    public string? SparkplugEdgeNodeId { get; set; }
    public string? SparkplugDeviceId { get; set; }

    public S7Access S7Access { get; set; } = S7Access.ByName;
    public int Rack { get; set; }
    public int Slot { get; set; }
    public RockwellControllerFamily ControllerFamily { get; set; }

    public OmronProtocol OmronProtocol { get; set; }
    public FinsTransport FinsTransport { get; set; }
    public int FinsNetwork { get; set; }
    public int FinsNode { get; set; }
    public int FinsUnit { get; set; }
    public int FinsSourceNode { get; set; }
    public int FinsResponseTimeoutMs { get; set; } = 2_000;

    /// <summary>
    /// Looked up through Driver.For on every read, so it follows the current DriverKind.
    /// </summary>
    public Driver DriverInfo => Driver.For(DriverKind);

    public ScpiTransport ScpiTransport { get; set; }
    public string ScpiVisaResource { get; set; }
    public ScpiTerminator ScpiTerminator { get; set; }
    public int ScpiTimeoutMs { get; set; } = 2_000;
    public string? ScpiSetupCommands { get; set; }
    public ScpiWriteCheck ScpiWriteCheck { get; set; }

    public string? AmsNetId { get; set; }
    public string? PlcAmsNetId { get; set; }

    public int DeviceId { get; set; } = 0;

    /// <summary>
    /// Computed by TagAddressing from this device's current settings on each read.
    /// </summary>
    public string DeviceSegment => TagAddressing.DeviceSegment(this);

    public string? ServerId { get; set; }

    public IReadOnlyList<string> BrowsedNamespaceUris { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Same value as AssetName.
    /// </summary>
    public string ThingId => AssetName;
    public string AssetName => TagAddressing.AssetName(this);
    public string? ResourcePath { get; set; }
    public string? Identifier { get; set; }
    public string? MatterNetworkName { get; set; }
    public bool UsePlainHttp { get; set; }
    public bool AllowUnsecuredSession { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? BearerToken { get; set; }

    /// <summary>
    /// Row number of the header record for delimited-text device files.
    /// </summary>
    public int FileHeaderRow { get; set; } = 1;

    /// <summary>
    /// The driver descriptor builds the URI from this device's settings, so changing DriverKind
    /// changes which builder is used.
    /// </summary>
    public string BaseUri => DriverInfo.BuildBaseUri(this);

    /// <summary>
    /// Drops disabled and write-only tags; a tag of any other access type can appear here and in
    /// WritableTags at once.
    /// </summary>
    public IEnumerable<Tag> AcquirableTags =>
        Tags.Where(t => t.Enabled && t.AccessType != TagAccessType.WriteOnly);

    public IEnumerable<Tag> WritableTags =>
        Tags.Where(t => t.Enabled && t.AccessType != TagAccessType.ReadOnly);
    /// <summary>
    /// A tag interval above zero wins; zero or negative falls back to the device interval. With the
    /// device default of 1000, a tag at 250 polls every 250 ms and a tag at 0 every 1000 ms.
    /// </summary>
    public int EffectivePollingMs(Tag tag) => tag.PollingIntervalMs > 0 ? tag.PollingIntervalMs : PollingIntervalMs;

    public DatabaseKind DatabaseKind { get; set; }
    public string? DatabaseName { get; set; }
    public string? DatabaseInstance { get; set; }
    public bool DatabaseWindowsSignIn { get; set; }
    public DatabaseEncryption DatabaseEncryption { get; set; }
    public string? DatabaseFile { get; set; }
    public string? DatabaseOdbc { get; set; }

    /// <summary>
    /// Part of CopyStateFrom, which calls each of these grouped helpers.
    /// </summary>
    private void CopyDatabaseStateFrom(Device source)
    {
        DatabaseKind = source.DatabaseKind;
        DatabaseName = source.DatabaseName;
        DatabaseInstance = source.DatabaseInstance;
        DatabaseWindowsSignIn = source.DatabaseWindowsSignIn;
        DatabaseEncryption = source.DatabaseEncryption;
        DatabaseFile = source.DatabaseFile;
        DatabaseOdbc = source.DatabaseOdbc;
    }

    public string? FileFolder { get; set; }
    public string? FileName { get; set; }
    public FileDeviceMode FileDeviceMode { get; set; }
    public FileContentFormat FileFormat { get; set; }
    public FileTextEncoding FileEncoding { get; set; }
    public FileFieldSeparator FileSeparator { get; set; }
    public FileDecimalSeparator FileDecimal { get; set; }
    public bool FileWrites { get; set; }
    public string? FileHeaderText { get; set; }
    public FileLineEnd FileLineEnd { get; set; }

    private void CopyFileStateFrom(Device source)
    {
        FileFolder = source.FileFolder;
        FileName = source.FileName;
        FileDeviceMode = source.FileDeviceMode;
        FileFormat = source.FileFormat;
        FileEncoding = source.FileEncoding;
        FileSeparator = source.FileSeparator;
        FileDecimal = source.FileDecimal;
        // FileHeaderRow is declared apart from the other file fields but is copied with them here.
        FileHeaderRow = source.FileHeaderRow;
        FileWrites = source.FileWrites;
        FileHeaderText = source.FileHeaderText;
        FileLineEnd = source.FileLineEnd;
    }

    public int? NetDaqBaseChannel { get; set; }
    public NetDaqScanSpeed NetDaqScanSpeed { get; set; }

    private void CopyNetDaqStateFrom(Device source)
    {
        NetDaqBaseChannel = source.NetDaqBaseChannel;
        NetDaqScanSpeed = source.NetDaqScanSpeed;
    }

    public string? DaqmxDeviceName { get; set; }

    public int PollingIntervalMs { get; set; } = 1000;

    /// <summary>
    /// Neither child collection is touched by CopyStateFrom; only CreateDetachedCopy builds new
    /// lists for them.
    /// </summary>
    public ICollection<Tag> Tags { get; set; } = new List<Tag>();
    public ICollection<DeviceCommand> Commands { get; set; } = new List<DeviceCommand>();

    public Device()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers write new Device(source) without setting Name, because
    /// CopyStateFrom assigns it.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public Device(Device source) => CopyStateFrom(source);

    // Persistence goes through the configuration repository; the entity is
    // keyed by its Guid Id.
    public static Task<IReadOnlyList<Device>> LoadAllAsync(
        IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.GetDevicesAsync(cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle an Id the repository does not return.
    /// </summary>
    public static Task<Device?> LoadAsync(
        Guid id, IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.GetDeviceAsync(id, cancellationToken);

    public Task CreateAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.AddDeviceAsync(this, cancellationToken);

    public Task SaveAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.UpdateDeviceAsync(this, cancellationToken);

    /// <summary>
    /// Only the Id is passed, so the repository receives no other state of this instance.
    /// </summary>
    public Task DeleteAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.DeleteDeviceAsync(Id, cancellationToken);

    /// <summary>
    /// Throws ArgumentNullException for a null source. Copies configuration values but not Id,
    /// SerialLineId, SerialLine, MqttBrokerId, MqttBroker, Tags or Commands, so the target keeps
    /// its own identity, references and children.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Name))]
    public void CopyStateFrom(Device source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        FolderPath = source.FolderPath;
        DriverKind = source.DriverKind;
        Host = source.Host;
        Port = source.Port;
        UnitId = source.UnitId;
        MinimumTransactionIntervalMs = source.MinimumTransactionIntervalMs;
        Framing = source.Framing;
        MqttMode = source.MqttMode;
        MqttSilenceTimeoutSeconds = source.MqttSilenceTimeoutSeconds;
        SparkplugGroupId = source.SparkplugGroupId;
        SparkplugEdgeNodeId = source.SparkplugEdgeNodeId;
        SparkplugDeviceId = source.SparkplugDeviceId;
        GenericTransport = source.GenericTransport;
        GenericNotation = source.GenericNotation;
        GenericMessageEnd = source.GenericMessageEnd;
        GenericStartMarker = source.GenericStartMarker;
        GenericTerminator = source.GenericTerminator;
        GenericMessageLength = source.GenericMessageLength;
        GenericSilenceGapMs = source.GenericSilenceGapMs;
        GenericResponseTimeoutMs = source.GenericResponseTimeoutMs;
        GenericChecksum = source.GenericChecksum;
        GenericChecksumFormat = source.GenericChecksumFormat;
        GenericChecksumPlacement = source.GenericChecksumPlacement;
        GenericChecksumSkipFirst = source.GenericChecksumSkipFirst;
        GenericChecksumSkipLast = source.GenericChecksumSkipLast;
        GenericSilenceTimeoutSeconds = source.GenericSilenceTimeoutSeconds;
        S7Access = source.S7Access;
        Rack = source.Rack;
        Slot = source.Slot;
        ControllerFamily = source.ControllerFamily;
        OmronProtocol = source.OmronProtocol;
        FinsTransport = source.FinsTransport;
        FinsNetwork = source.FinsNetwork;
        FinsNode = source.FinsNode;
        FinsUnit = source.FinsUnit;
        FinsSourceNode = source.FinsSourceNode;
        FinsResponseTimeoutMs = source.FinsResponseTimeoutMs;
        ScpiTransport = source.ScpiTransport;
        ScpiVisaResource = source.ScpiVisaResource;
        ScpiTerminator = source.ScpiTerminator;
        ScpiTimeoutMs = source.ScpiTimeoutMs;
        ScpiSetupCommands = source.ScpiSetupCommands;
        ScpiWriteCheck = source.ScpiWriteCheck;
        DaqmxDeviceName = source.DaqmxDeviceName;
        CopySnmpStateFrom(source);
        CopyFileStateFrom(source);
        CopyDatabaseStateFrom(source);
        CopyNetDaqStateFrom(source);
        AmsNetId = source.AmsNetId;
        PlcAmsNetId = source.PlcAmsNetId;
        DeviceId = source.DeviceId;
        ServerId = source.ServerId;
        // The list reference is assigned, not copied, so both devices share the same namespace
        // list instance.
        BrowsedNamespaceUris = source.BrowsedNamespaceUris;
        ResourcePath = source.ResourcePath;
        Identifier = source.Identifier;
        MatterNetworkName = source.MatterNetworkName;
        UsePlainHttp = source.UsePlainHttp;
        AllowUnsecuredSession = source.AllowUnsecuredSession;
        Username = source.Username;
        Password = source.Password;
        BearerToken = source.BearerToken;
        Enabled = source.Enabled;
        PollingIntervalMs = source.PollingIntervalMs;
        LoRaWanSilenceTimeoutSeconds = source.LoRaWanSilenceTimeoutSeconds;
    }

    // Copies every value property together with the Id and the serial-line and
    // broker references. The copy owns fresh Tags and Commands lists holding
    // detached copies of the children, with each tag re-bound to the copy.
    public Device CreateDetachedCopy()
    {
        // The object initializer runs after the copy constructor, so Id and the references
        // overwrite what the constructor left, and commands are copied against this device's Id,
        // which the copy also has.
        var copy = new Device(this)
        {
            Id = Id,
            SerialLineId = SerialLineId,
            SerialLine = SerialLine,
            MqttBrokerId = MqttBrokerId,
            MqttBroker = MqttBroker,
            Tags = [.. Tags.Select(tag => tag.CreateDetachedCopy())],
            Commands = [.. Commands.Select(command => command.CopyTo(Id))],
        };
        // Sets DeviceId on each copied tag explicitly, so every tag points at the copy regardless
        // of what its own CreateDetachedCopy carried.
        foreach (var tag in copy.Tags)
            tag.DeviceId = copy.Id;
        return copy;
    }

    // Carries readings over from `replaced` - the device a live connector
    // already runs - when it is the same device (same Id and driver kind).
    // Every tag that still exists under its old Id and still resolves to the
    // same wire address continues its predecessor's readings, so a rename or
    // move does not cold-start acquisition. Returns the number carried over.
    public int ContinueReadingsOf(Device replaced)
    {
        ArgumentNullException.ThrowIfNull(replaced);

        // A different Id or driver kind means a different device, so nothing is carried and the
        // count is zero.
        if (replaced.Id != Id || replaced.DriverKind != DriverKind)
            return 0;

        // Indexes the predecessor's tags by Id; TryAdd keeps the first tag when an Id repeats
        // instead of throwing.
        var prior = new Dictionary<Guid, Tag>();
        foreach (var candidate in replaced.Tags)
            prior.TryAdd(candidate.Id, candidate);

        var carried = 0;
        foreach (var tag in Tags)
        {
            // Tags new to this device have no predecessor and start cold.
            if (!prior.TryGetValue(tag.Id, out var old))
                continue;

            // Each side's address is built with its own device settings, so a changed host, port
            // or similar setting yields a different address and blocks the carry-over. A null
            // address on this side never matches.
            var address = WireAddressOf(tag);
            if (address is null || !string.Equals(address, replaced.WireAddressOf(old), StringComparison.Ordinal))
                continue;

            // Counted only when the tag itself accepts its predecessor's readings.
            if (tag.ContinueReadingOf(old))
                carried++;
        }

        return carried;
    }

    // A device row can legitimately hold garbage the user is in the middle of
    // correcting - a half-typed OPC UA URL, say. An address that cannot be
    // formed yields null instead of throwing.
    private string? WireAddressOf(Tag tag)
    {
        // Only FormatException is turned into null; any other exception from BuildHref reaches the
        // caller.
        try
        {
            return TagSourceAddress.BuildHref(this, tag);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public SnmpVersion SnmpVersion { get; set; }
    public string? SnmpCommunity { get; set; }
    public SnmpSecurityLevel SnmpSecurityLevel { get; set; }
    public SnmpAuthProtocol SnmpAuthProtocol { get; set; }
    public SnmpPrivacyProtocol SnmpPrivacyProtocol { get; set; }
    public string? SnmpPrivacyPassword { get; set; }
    /// <summary>
    /// SNMP requests default to a 2000 ms timeout with one retry.
    /// </summary>
    public int SnmpTimeoutMs { get; set; } = 2_000;
    public int SnmpRetries { get; set; } = 1;

    /// <summary>
    /// Copies every SNMP field, including the privacy password, as part of CopyStateFrom.
    /// </summary>
    private void CopySnmpStateFrom(Device source)
    {
        SnmpVersion = source.SnmpVersion;
        SnmpCommunity = source.SnmpCommunity;
        SnmpSecurityLevel = source.SnmpSecurityLevel;
        SnmpAuthProtocol = source.SnmpAuthProtocol;
        SnmpPrivacyProtocol = source.SnmpPrivacyProtocol;
        SnmpPrivacyPassword = source.SnmpPrivacyPassword;
        SnmpTimeoutMs = source.SnmpTimeoutMs;
        SnmpRetries = source.SnmpRetries;
    }
}
