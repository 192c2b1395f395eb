using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One point of a driver's surface in the configuration tree, as the page edits it.
/// </summary>
public sealed partial class ChannelNode
{
    private static readonly LimitAction[] RealLimitActions =
        Enum.GetValues<LimitAction>();

    /// <summary>
    /// NaN is left out for non-real types, which is what LimitActions hands out for them.
    /// </summary>
    private static readonly LimitAction[] NonRealLimitActions =
        Enum.GetValues<LimitAction>().Where(action => action != LimitAction.NaN).ToArray();

    private ReadoutPass _readouts;
    private DateTimeOffset? _errorRecordedAt;
    private bool _errorReportsARead;

    private readonly Guid _id;

    /// <summary>The device this point lives on.</summary>
    private readonly Guid _deviceId;

    private readonly Driver _driver;

    /// <summary>What the driver's wire makes this point, in the driver's wording.</summary>
    private readonly IReadOnlyList<OpcUaDataType> _driverTypes;

    private readonly RockwellControllerFamily _loadedFamily;
    private readonly MqttDeviceMode _loadedMqttMode;

    private static readonly TagAccessType[] EveryAccess =
        Enum.GetValues<TagAccessType>();

    private static readonly TagAccessType[] ReadOnlyAccess =
        [TagAccessType.ReadOnly];

    // ── what the wire can hold ────────────────────────────────────────
    // Public so the page puts the same limit on the width of the box as the form
    // puts on the value.

    /// <summary>The most a Modbus holding register (4x) holds: 65535.</summary>
    public const int MaxModbusRegister = 65535;

    /// <summary>An EtherNet/IP path is one byte a segment.</summary>
    public const int MaxEipPath = 255;

    /// <summary>A Matter endpoint is two bytes.</summary>
    public const int MaxMatterEndpoint = 65535;

    /// <summary>An S7 string is at most 254 characters (the CPU keeps one length byte).</summary>
    public const int MaxS7StringLength = 254;

    /// <summary>An S7 WSTRING, by address and in a DB: 16382 characters.</summary>
    public const int MaxS7WStringLength = 16382;

    /// <summary>A read takes at least one item of what it asks for.</summary>
    public const int MinWireQuantity = 1;

    /// <summary>At most 65535 items in one read.</summary>
    public const int MaxWireQuantity = 65535;

    private static readonly int[] CatalogueClustersByName =
        MatterClusterCatalogue.All.Select(cluster => cluster.Id).ToArray();

    private FileTagSource _settledFileSource;
    private GenericTagContext _loadedGenericContext;
    private string? _loadedDaqmxDevice;
    private OmronProtocol _loadedOmronProtocol;
    private FinsTransport _loadedFinsTransport;
    private S7Access _loadedS7Access;
    private ChannelReadingSnapshot _latestReading = ChannelReadingSnapshot.Empty;
    private string? _lastError;
    private readonly Dictionary<string, string> _otherSignalArgs = new(StringComparer.OrdinalIgnoreCase);
    private FileTagContext _loadedFileContext;

    public string? TagKey { get; set; }

    public Guid Id => _id;

    public string? Alias { get; set; }

    public bool IsSimulated { get; }

    public string OriginalName { get; }

    public IReadOnlyList<OpcUaDataType> OpcUaTypes
    {
        get
        {
            if (IsOmron) return OmronOpcUaTypes;
            if (IsNiDaqmx) return DaqmxOpcUaTypes;
            if (IsFlukeNetDaq) return NetDaqOpcUaTypes;
            if (IsSnmp) return SnmpOpcUaTypes;
            if (IsFile) return FileOpcUaTypes;
            // Only a Rockwell family that uses data-file addresses narrows the types by address;
            // every other driver offers what its wire gives.
            if (!UsesDataFileAddress) return _driverTypes;

            // An address that does not parse yet offers every data-file type, so a half-typed
            // address never empties the type list.
            var parsed = ReadDataFileAddress();
            IReadOnlyList<OpcUaDataType> offered = parsed is not null ? parsed.ValueTypes : DataFileAddress.AllValueTypes;

            // The type the point already has stays offered, so the form never drops it silently.
            return [.. Enum.GetValues<OpcUaDataType>().Where(type => offered.Contains(type) || type == OpcUaType)];
        }
    }

    public bool TrySetOpcUaType(OpcUaDataType type)
    {
        // A type outside the current offer is refused, so the type can only be one the address and
        // driver allow.
        if (!OpcUaTypes.Contains(type)) return false;
        OpcUaType = type;
        return true;
    }

    public Func<RockwellControllerFamily>? ControllerFamilyContext { get; set; }
    /// <summary>
    /// The page's live family wins over the family the point was loaded with, so the address rules
    /// follow an unsaved family change.
    /// </summary>
    public RockwellControllerFamily ControllerFamily => ControllerFamilyContext?.Invoke() ?? _loadedFamily;

    public bool UsesDataFileAddress => IsEip && RockwellControllerFamilies.UsesDataFileAddress(ControllerFamily);

    public bool ShowEipOffset => IsEip && !UsesDataFileAddress;

    public Func<MqttDeviceMode>? MqttModeContext { get; set; }
    /// <summary>
    /// As with the family, the page's live MQTT mode wins over the loaded mode.
    /// </summary>
    public MqttDeviceMode MqttMode => MqttModeContext?.Invoke() ?? _loadedMqttMode;
    public bool IsSparkplugTag => IsMqtt && MqttMode == MqttDeviceMode.SparkplugB;
    public bool ShowMqttTopicFields => IsMqtt && !IsSparkplugTag;

    public string? MqttValuePath { get; set; }
    public string? MqttCommandTopic { get; set; }
    public string? MqttPayloadTemplate { get; set; }

    /// <summary>
    /// Non-MQTT points never report an MQTT fault, so the text below is empty for them.
    /// </summary>
    private MqttTagFault MqttFault => !IsMqtt ? MqttTagFault.None
        : MqttTagAddress.Check(MqttMode, Address, MqttValuePath, MqttCommandTopic, MqttPayloadTemplate, AccessType);

    /// <summary>
    /// Missing address and missing command topic share one message naming the current address
    /// label.
    /// </summary>
    private string MqttFaultText(IStringLocalizer text) => MqttFault switch
    {
        MqttTagFault.TopicRequired
            => text["Tag_AddressRequired", AddressLabel(text)],
        MqttTagFault.TopicHasWildcard => text["Tag_MqttTopicWildcard"],
        MqttTagFault.TopicInvalid => text["Tag_MqttTopicInvalid", MaxMatterEndpoint],
        MqttTagFault.ValuePathMalformed => text["Tag_MqttValuePathMalformed"],
        MqttTagFault.CommandTopicRequired => text["Tag_MqttCommandTopicRequired"],
        MqttTagFault.CommandTopicHasWildcard => text["Tag_MqttCommandTopicWildcard"],
        MqttTagFault.CommandTopicInvalid => text["Tag_MqttCommandTopicInvalid", MaxMatterEndpoint],
        MqttTagFault.PayloadTemplatePlaceholder => text["Tag_MqttPayloadPlaceholder", "{value}"],
        MqttTagFault.PayloadTemplateNotJson => text["Tag_MqttPayloadNotJson", "{value}"],
        _ => string.Empty,
    };

    public bool SettleTypeToAddress()
    {
        if (IsOmron) return SettleOmronTypeToAddress();
        if (IsNiDaqmx) return SettleDaqmxToChannel();
        if (IsSnmp) return SettleSnmpTypeToAddress();
        // Returns false when the address does not parse or already allows the current type, so a
        // valid choice is never overwritten; otherwise the type moves to the address's natural
        // type.
        if (!UsesDataFileAddress || ReadDataFileAddress() is not { } settled
            || settled.ValueTypes.Contains(OpcUaType)) return false;
        OpcUaType = settled.NaturalType;
        return true;
    }

    public void OnAddressChanged()
    {
        // The type-changed follow-up runs only when settling actually changed the type.
        if (SettleTypeToAddress()) OnOpcUaTypeChanged();
    }

    private DataFileAddress? ReadDataFileAddress()
        => DataFileAddress.TryParse(Address, ControllerFamily, out var parsed) ? parsed : null;

    public IReadOnlyList<TagAccessType> AccessTypes
    {
        get
        {
            if (IsNiDaqmx) return DaqmxAccessTypes;
            if (IsFlukeNetDaq) return NetDaqAccessTypes;
            if (IsFile) return FileAccessTypes;

            // A refused point keeps read and whatever it already has, so nothing it holds is dropped.
            return !_driver.SupportsTagWrites || GenericListensOnly ? ReadOnlyAccess
                : WriteRefusal is null ? EveryAccess
                : AccessType == TagAccessType.ReadOnly ? ReadOnlyAccess
                : [TagAccessType.ReadOnly, AccessType];
        }
    }

    public IPointWritabilityService? Writability { get; set; }

    /// <summary>
    /// Whether the control network refuses writing this point — and if so, why. Null when the
    /// driver takes no writes, the point is simulated, or the writability registry does not answer
    /// for this driver.
    /// </summary>
    public PointWriteRefusal? WriteRefusal
        => !_driver.SupportsTagWrites || IsSimulated || Writability is not { } writability
           || !writability.Answers(_driver.Kind) ? null
            : writability.WriteRefusal(_driver.Kind, WritabilityAddress);

    /// <summary>
    /// Why this channel takes no write — the one reason text both the form and the tree show.
    /// </summary>
    public string? WriteRefusalText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Any other refusal value, or none, gives null, so a caller shows no reason.
        return WriteRefusal switch
        {
            PointWriteRefusal.NoValueNamed
                => text[IsMatter ? "Tag_ReadOnly_NoValueNamed_Matter" : "Tag_ReadOnly_NoValueNamed"].Value,
            PointWriteRefusal.UnknownValue
                => text["Tag_ReadOnly_UnknownValue"].Value,
            PointWriteRefusal.ReportedOnly
                => text["Tag_ReadOnly_ReportedOnly"].Value,
            PointWriteRefusal.NotWritableFromHmi
                => text["Tag_ReadOnly_NotWritableFromHmi"].Value,
            _ => null,
        };
    }

    /// <summary>
    /// Makes the access follow the write refusal whenever it has one, and returns whether that
    /// turned anything.
    /// </summary>
    public bool SettleAccessToWritability()
    {
        // Nothing changes when the point is already read-only or the registry gives no refusal;
        // otherwise any writing access drops to Read, and the caller learns it through the return
        // value.
        if (AccessType == TagAccessType.ReadOnly || WriteRefusal is null) return false;
        AccessType = TagAccessType.ReadOnly;
        return true;
    }

    public IReadOnlyList<LimitAction> LimitActions
        => OpcUaClrType.IsReal(OpcUaType) ? RealLimitActions : NonRealLimitActions;

    public IReadOnlyList<NaNAction> NaNActions { get; } =
        [NaNAction.PassThrough, NaNAction.Replace];

    // Replacing a failed read is offered only for a type that can carry a replacement value.
    public IReadOnlyList<ReadFailureAction> ReadFailureActions => SupportsReadFailureReplacement
        ? [ReadFailureAction.ShowError, ReadFailureAction.HoldLastGood, ReadFailureAction.Replace]
        : [ReadFailureAction.ShowError, ReadFailureAction.HoldLastGood];

    /// <summary>
    /// Whether a failed read may be replaced by a typed value for this point's type.
    /// </summary>
    public bool SupportsReadFailureReplacement => Tag.ReadFailureReplacementApplies(OpcUaType);

    public static string NaNActionText(NaNAction action, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every action other than Replace reads as pass-through.
        return text[action == NaNAction.Replace ? "Tag_NaNReplace" : "Tag_NaNPassThrough"];
    }

    public static string ReadFailureActionText(ReadFailureAction action, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return action switch
        {
            ReadFailureAction.HoldLastGood => text["Tag_ReadFailureHold"],
            ReadFailureAction.Replace => text["Tag_ReadFailureReplace"],
            _ => text["Tag_ReadFailureShow"],
        };
    }

    /// <summary>Whether the NaN policy applies at all — what the invalid-stage card is shown for.</summary>
    public bool ShowNaNPolicy => IsNumeric;
    public bool ShowNaNReplacement => ShowNaNPolicy && NaNAction == NaNAction.Replace;

    /// <summary>Whether the read-failure policy applies, judged on the channel's own access.</summary>
    public bool ShowReadFailurePolicy => Tag.ReadFailurePolicyApplies(AccessType);

    /// <summary>Whether either stage of the invalid-reading checklist has anything to show for this point.</summary>
    public bool ShowInvalidReadingStage => ShowNaNPolicy || ShowReadFailurePolicy;

    /// <summary>Whether a failed read is replaced by the value beside it.</summary>
    public bool ShowReadFailureReplacement
        => ShowReadFailurePolicy && SupportsReadFailureReplacement && ReadFailureAction == ReadFailureAction.Replace;

    /// <summary>
    /// The guidance line under either replacement field when a typed replacement lies outside the
    /// point's limits (null when it does not). Computed from the node's own unsaved limits, so it
    /// follows the box rather than the stored point.
    /// </summary>
    public string? ReplacementWarning(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Limits only bound numeric types, so a boolean or string point never warns, whatever its
        // replacement fields hold.
        if (!LimitsEnabled || !IsNumeric) return null;

        // The limits are ordered here so a box where Min is above Max still gives a valid range,
        // e.g. Min 100 and Max 0 warn outside 0 to 100.
        var low = Math.Min(MinValue, MaxValue);
        var high = Math.Max(MinValue, MaxValue);

        var replacement = ShowNaNReplacement && (NaNReplacement < low || NaNReplacement > high);
        var failure = ShowReadFailureReplacement && (ReadFailureReplacement < low || ReadFailureReplacement > high);

        // Only the two replacement values are checked, each only when its field is shown; with
        // neither outside the limits the key stays null and no warning is given.
        var key = (replacement, failure) switch
        {
            (true, true) => "Tag_ReplacementOutsideBoth",
            (true, false) => "Tag_ReplacementOutsideMissing",
            (false, true) => "Tag_ReplacementOutsideFailed",
            _ => null,
        };

        // The limits are passed ordered, low first, whatever order the boxes hold them in.
        return key is null ? null : text[key, NumberText(low), NumberText(high)].Value;
    }

    /// <summary>Sets <see cref="LimitAction"/> only when the channel offers it for this type.</summary>
    public bool TrySetLimitAction(LimitAction action)
    {
        // The offer depends on the type: LimitBeforeScale is offered only for real types.
        if (!LimitActions.Contains(action)) return false;
        LimitAction = action;
        return true;
    }

    /// <summary>Sets <see cref="SignalKind"/> only when it fits this channel's type.</summary>
    public bool TrySetSignalKind(SimulatedSignalKind kind)
    {
        if (!SimulatedSignalKindCompatibility.IsCompatible(kind, OpcUaType, AccessType)) return false;
        SignalKind = kind;
        return true;
    }

    public string AddressHint(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A driver with no hint of its own gets the generic text first, before any driver-specific
        // hint is tried.
        return string.IsNullOrWhiteSpace(_driver.AddressHint)
            ? text["Tag_DriverSpecificAddress"]
            : IsMqtt ? ConnectorDriverText.MqttAddressHint(MqttMode, text)
            : IsOmron ? OmronAddressHint(text)
            : IsS7ByName ? text["SiemensAddressHint_ByName"].Value
            : IsNiDaqmx ? DaqmxAddressHint(text)
            : ConnectorDriverText.AddressHint(_driver.Kind, ControllerFamily, text);
    }

    /// <summary>
    /// Numeric means the type maps to a WoT integer or number; this drives the NaN policy, limits
    /// and type grouping.
    /// </summary>
    public bool IsNumeric => WotTypeMap.WotType(OpcUaType) is "integer" or "number";

    /// <summary>
    /// Only drivers with a polling cadence offer the interval.
    /// </summary>
    public bool ShowPollingInterval => _driver.SupportsPollingInterval;

    /// <summary>
    /// The localized group a type is listed under; <see cref="TypeGroupOrder"/> sorts the groups.
    /// </summary>
    public string TypeGroup(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return IsNumeric ? text["Tag_GroupNumeric"]
            : OpcUaType == OpcUaDataType.Boolean ? text["Tag_GroupBoolean"] : text["Tag_GroupOther"];
    }

    /// <summary>
    /// Numeric groups sort first, then Boolean, then everything else, matching TypeGroup.
    /// </summary>
    public int TypeGroupOrder => IsNumeric ? 0 : OpcUaType == OpcUaDataType.Boolean ? 1 : 2;

    public string TypeGlyph => ConnectorGlyphs.ForTagType(OpcUaType);

    public bool ShowAddress => _driver.HasFreeTextAddress || IsS7ByName;
    public string AddressLabel(IStringLocalizer text) => IsMqtt ? ConnectorAddressLabel.For(MqttMode, text)
        : IsOmron ? OmronAddressLabel(text)
        : IsS7ByName ? text["AddressLabel_VariableName"].Value
        : ConnectorAddressLabel.For(_driver.Kind, ControllerFamily, text);
    public bool IsModbus => _driver.Kind is DriverKind.ModbusTcp or DriverKind.ModbusRtu;
    public bool IsS7 => _driver.Kind == DriverKind.Siemens;
    public bool IsEip => _driver.Kind == DriverKind.Rockwell;
    public bool IsBacnet => _driver.Kind == DriverKind.BacNet;
    public bool IsLoRa => _driver.Kind == DriverKind.LoRaWan;
    public bool IsRedfish => _driver.Kind == DriverKind.Redfish;
    public bool IsOcpp => _driver.Kind == DriverKind.Ocpp;
    public bool IsMatter => _driver.Kind == DriverKind.Matter;
    public bool IsMqtt => _driver.Kind == DriverKind.Mqtt;

    // The wire's size of what the point asks for: offered for Modbus strings, Omron string
    // lengths, and the drivers that read a counted block.
    public bool ShowWireQuantity => (IsModbus && OpcUaType == OpcUaDataType.String) || ShowOmronStringLength
        || _driver.Kind is DriverKind.Beckhoff or DriverKind.Omron or DriverKind.LoRaWan;

    /// <summary>What the wire calls its items — registers on Modbus, characters on Omron, bytes elsewhere.</summary>
    public string WireQuantityLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return IsModbus ? text["Tag_WireQuantityRegisters"]
            : IsOmron ? text["Tag_WireQuantityCharacters"] : text["Tag_WireQuantityBytes"];
    }

    // Whether the point crosses the wire as more than one byte, so its byte arrangement matters.
    public bool ShowByteOrder => (IsModbus && ModbusPointShape.ByteOrderApplies(ModbusEntity, OpcUaType)) || IsLoRa;

    // Whether the point spans more than one Modbus word, so the word order matters.
    public bool ShowWordOrder => IsModbus && ModbusPointShape.WordOrderApplies(OpcUaType);

    // Siemens-by-address: a datablock number only on DB — the other areas
    // have none to name.
    public bool ShowS7DbNumber => IsS7ByAddress && S7Target == S7TargetArea.DataBlock;

    /// <summary>
    /// Timers and counters are addressed by number, not byte offset, which changes the start label
    /// and hides string length.
    /// </summary>
    public bool IsS7NumberedArea => IsS7ByAddress
        && S7Target is S7TargetArea.Timer or S7TargetArea.Counter;

    public string S7StartLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Any area other than Timer or Counter is addressed by start byte.
        return S7Target switch
        {
            S7TargetArea.Timer => text["Tag_S7TimerNumber"],
            S7TargetArea.Counter => text["Tag_S7CounterNumber"],
            _ => text["Tag_S7StartByte"],
        };
    }

    public string S7StartHint(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return S7Target switch
        {
            S7TargetArea.Timer => text["Tag_S7TimerHint"].Value,
            S7TargetArea.Counter => text["Tag_S7CounterHint"].Value,
            _ => string.Empty,
        };
    }

    public bool ShowS7BitPosition => IsS7ByAddress && OpcUaType == OpcUaDataType.Boolean;

    // The length of a by-address STRING or WSTRING point; a timer or counter
    // area holds no string.
    public bool ShowS7MaxLength => IsS7ByAddress && OpcUaType == OpcUaDataType.String && !IsS7NumberedArea;

    public bool ShowS7TextType => ShowS7MaxLength;

    // ── LoRaWAN LPP / raw ─────────────────────────────────────────────
    public bool ShowLoRaLppType => IsLoRa && LoRaUseLpp;

    public IReadOnlyList<ModbusRegisterEntity> ModbusEntities { get; }
    public IReadOnlyList<S7TargetArea> S7Targets { get; }
    public IReadOnlyList<S7StringType> S7TextTypes { get; }

    public static string S7TextTypeName(S7StringType type)
        => type == S7StringType.WString ? "WSTRING" : "STRING";

    public IReadOnlyList<BacnetObjectKind> BacnetObjectKinds { get; }

    // ── Node-local simulator behaviour ───────────────────────────────

    public Func<Device?>? DeviceContext { get; set; }

    /// <summary>
    /// The source reference an operator would use for this node, or empty for a simulated node.
    /// </summary>
    public string SourcePreview
    {
        get
        {
            // A simulated tag is driven by its signal, never read.
            if (IsSimulated) return string.Empty;

            // Use the device the page is actually editing; fall back to a placeholder
            // only when there is none.
            var device = DeviceContext?.Invoke() ?? new Device
            {
                Name = "Device",
                DriverKind = _driver.Kind,
            };

            // The preview is built from an unsaved tag of the node, so it follows edits before
            // they are stored.
            return TagSourceAddress.BuildHref(device, ToTag(device.Id, IsSimulated));
        }
    }

    public IReadOnlyList<SimulatedSignalKind> CompatibleSignalKinds
        => SimulatedSignalKindCompatibility.CompatibleWith(OpcUaType, AccessType);

    public IReadOnlyList<SimulatedSignalKind> SignalKinds => CompatibleSignalKinds;
    /// <summary>
    /// Only static and dynamic signals start from a default value.
    /// </summary>
    public bool ShowDefaultValue => IsSimulated && SignalKind is SimulatedSignalKind.SetpointHold or SimulatedSignalKind.RandomWalk;
    public bool ShowDefaultBool => ShowDefaultValue && OpcUaType == OpcUaDataType.Boolean;
    public bool ShowDefaultDate => ShowDefaultValue && OpcUaType == OpcUaDataType.DateTime;
    /// <summary>
    /// Boolean and date defaults have their own editors, so text takes every other type.
    /// </summary>
    public bool ShowDefaultText => ShowDefaultValue && !ShowDefaultBool && !ShowDefaultDate;
    public bool ShowEnumValues => IsSimulated && SignalKind == SimulatedSignalKind.EnumString;

    // ── Value-representation checklist ────────────────────────────────
    public bool IsBooleanConversion => OpcUaType == OpcUaDataType.Boolean;
    public bool IsStringConversion => OpcUaType == OpcUaDataType.String;
    /// <summary>
    /// Pass-through covers every type that is neither numeric, Boolean nor string.
    /// </summary>
    public bool IsPassThroughConversion => !IsNumeric && !IsBooleanConversion && !IsStringConversion;
    /// <summary>
    /// The card also shows for a pass-through type when an invalid-reading stage applies.
    /// </summary>
    public bool ShowConversionCard => IsNumeric || IsBooleanConversion || IsStringConversion || ShowInvalidReadingStage;
}
