using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Localization;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One address this node reads or writes from its device.
/// <see cref="ValidationHint"/> says what is still blocking the tag.
/// </summary>
public sealed partial class ChannelNode
{
    #region Bindings

    /// <summary>True unless <see cref="AccessType"/> forbids it.</summary>
    public bool CanWrite => AccessType is TagAccessType.ReadAndWrite or TagAccessType.WriteOnly;

    /// <summary>The value box swaps for a Yes/No choice on Boolean tags.</summary>
    public bool ShowWriteBool => CanWrite && OpcUaType == OpcUaDataType.Boolean;

    /// <summary>The value box swaps for a date and time choice on DateTime tags.</summary>
    public bool ShowWriteDate => CanWrite && OpcUaType == OpcUaDataType.DateTime;

    /// <summary>Plain text box for every other writable tag.</summary>
    public bool ShowWriteText => CanWrite && !ShowWriteBool && !ShowWriteDate;

    /// <summary>Sends one value typed to <see cref="OpcUaType"/>; supplied by the view.</summary>
    public Func<string, object?, Task<LogicWriteOutcome>>? WriteRaw { get; set; }

    /// <summary>Localization service supplied by the editor; left unset outside it.</summary>
    public ILocalizationService? Localization { get; set; }
    #endregion

    #region Editable state

    /// <summary>Tag name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>ADS symbol, IEC object reference, Rockwell tag, MQTT topic or NodeId.</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>Engineering unit.</summary>
    public string EngineeringUnit { get; set; } = string.Empty;

    /// <summary>Whether the tag is enabled.</summary>
    public bool Enabled { get; set; }

    /// <summary>OPC UA data type, chosen from the dropdown.</summary>
    public OpcUaDataType OpcUaType { get; set; } = OpcUaDataType.Float;

    /// <summary>Which simulated waveform a Simulation tag produces.</summary>
    public SimulatedSignalKind SignalKind { get; set; } = SimulatedSignalKind.Ramp;

    /// <summary>Whether client systems may write this tag back to the device.</summary>
    public TagAccessType AccessType { get; set; } = TagAccessType.ReadOnly;

    /// <summary>Polling interval.</summary>
    public int PollingIntervalMs { get; set; } = 100;

    /// <summary>
    /// Enables the affine Scale stage. Disabled scaling delivers the raw value
    /// unchanged, even when <see cref="ScaleFactor"/> and <see cref="ScaleOffset"/>
    /// retain non-default values.
    /// </summary>
    public bool ScaleEnabled { get; set; }

    /// <summary>Multiplier used when <see cref="ScaleEnabled"/> is true.</summary>
    public double ScaleFactor { get; set; } = 1.0;

    /// <summary>Additive term used when <see cref="ScaleEnabled"/> is true.</summary>
    public double ScaleOffset { get; set; } = 0.0;

    /// <summary>Enables the affine Calibrate stage; disabled calibration passes through.</summary>
    public bool CalibrationEnabled { get; set; }

    /// <summary>Multiplier used when <see cref="CalibrationEnabled"/> is true.</summary>
    public double CalibrationFactor { get; set; } = 1.0;

    /// <summary>Additive term used when <see cref="CalibrationEnabled"/> is true.</summary>
    public double CalibrationOffset { get; set; }

    /// <summary>What to deliver when the device reports a floating point NaN.</summary>
    public NaNAction NaNAction { get; set; } = NaNAction.PassThrough;

    /// <summary>Value delivered under NaNAction.Replace.</summary>
    public double NaNReplacement { get; set; }

    /// <summary>What the tag presents after a read the driver cannot get.</summary>
    public ReadFailureAction ReadFailureAction { get; set; } = ReadFailureAction.HoldLastGood;

    /// <summary>Value delivered under ReadFailureAction.Replace.</summary>
    public double ReadFailureReplacement { get; set; }
    /// <summary>
    /// Turns range checking on; the min and max below are otherwise ignored.
    /// </summary>
    public bool LimitsEnabled { get; set; }

    /// <summary>What happens to a value outside the range.</summary>
    public LimitAction LimitAction { get; set; } = LimitAction.Clamp;

    /// <summary>Lower bound of the range.</summary>
    public double MinValue { get; set; }

    /// <summary>Upper bound of the range.</summary>
    public double MaxValue { get; set; } = 100.0;

    /// <summary>
    /// Rounds numeric values to <see cref="Decimals"/> places after value transforms.
    /// </summary>
    public bool DecimalsEnabled { get; set; }

    /// <summary>Decimal places used when <see cref="DecimalsEnabled"/> is true.</summary>
    public int Decimals { get; set; } = 2;

    /// <summary>Logically inverts a Boolean read value; never reaches the device.</summary>
    public bool InvertBool { get; set; }

    /// <summary>Start (0-based) for substring extraction.</summary>
    public int? SubstringStart { get; set; }

    /// <summary>Length for substring extraction.</summary>
    public int? SubstringLength { get; set; }

    /// <summary>Fallback text delivered until a live text value is seen.</summary>
    public string DefaultText { get; set; } = string.Empty;

    /// <summary>Fallback flag delivered until a live Boolean value is seen.</summary>
    public bool DefaultBool { get; set; }
    /// <summary>
    /// Taken from the local clock when the node is created, so each new node starts with a
    /// different date.
    /// </summary>
    public DateTime DefaultDate { get; set; } = DateTime.Now;
    #endregion

    #region Device state

    /// <summary>Line separated label = value pairs for EnumInterpret.</summary>
    public string EnumValues { get; set; } = string.Empty;

    /// <summary>Largest declared S7 string length the editor accepts for the chosen string type.</summary>
    public int S7MaxLengthMaximum =>
        S7TextType == S7StringType.WString ? MaxS7WStringLength : MaxS7StringLength;

    /// <summary>
    /// Largest wire quantity the editor offers; OMRON FINS limits it by its transport.
    /// </summary>
    public int WireQuantityMaximum =>
        IsOmron
            ? OmronFinsAddress.MaxStringCharactersOver(FinsTransport)
            : 65535;

    /// <summary>Modbus register entity the tag reads.</summary>
    public ModbusRegisterEntity ModbusEntity { get; set; }

    /// <summary>0-based source address, shared by several drivers.</summary>
    public int ModbusRegister { get; set; }
    /// <summary>How many wire elements a string tag reads in one request; null keeps the driver default.</summary>
    public int? WireQuantity { get; set; }

    /// <summary>Reverses byte order inside a two-byte word.</summary>
    public bool MostSignificantByte { get; set; }

    /// <summary>Reverses 16-bit word order inside a multi-register value.</summary>
    public bool MostSignificantWord { get; set; } = true;

    /// <summary>Which Siemens S7 memory area a byte-addressed tag reads.</summary>
    public S7TargetArea S7Target { get; set; } = S7TargetArea.DataBlock;

    /// <summary>Data block number.</summary>
    public int S7DbNumber { get; set; } = 1;

    /// <summary>Byte offset inside the area.</summary>
    public int S7StartByte { get; set; }

    /// <summary>0-7 bit offset.</summary>
    public int S7BitPosition { get; set; }

    /// <summary>
    /// Declared length of a STRING operand. Null means the tag reads the whole
    /// declared variable.
    /// </summary>
    public int? S7MaxLength { get; set; }

    /// <summary>Character type of the S7 string: STRING or WSTRING.</summary>
    public S7StringType S7TextType { get; set; } = S7StringType.String;

    /// <summary>Whether a LoRaWAN tag decodes a Cayenne LPP object.</summary>
    public bool LoRaUseLpp { get; set; }

    /// <summary>LoRaWAN LPP channel the tag reads.</summary>
    public int LoRaChannel { get; set; }

    /// <summary>LPP object type the tag filters on.</summary>
    public int LoRaLppType { get; set; }

    /// <summary>
    /// Hexadecimal mask applied to the value when non-empty; its width must match the
    /// value's byte count.
    /// </summary>
    public string LoRaBitMask { get; set; } = string.Empty;

    /// <summary>Factor the decoded LoRaWAN value is multiplied by; zero is refused.</summary>
    public double? LoRaMultiplier { get; set; }


    /// <summary>
    /// JSON Pointer into the Redfish resource document; required for a writable Redfish tag.
    /// </summary>
    public string JsonPointer { get; set; } = string.Empty;

    /// <summary>EtherNet/IP path element, 0 through <c>MaxEipPath</c>.</summary>
    public int EipPath { get; set; }

    /// <summary>BACnet object kind for the <see cref="ModbusRegister"/> instance.</summary>
    public BacnetObjectKind BacnetObjectType { get; set; } = BacnetObjectKind.AnalogInput;

    /// <summary>BACnet object instance.</summary>
    public int BacnetInstance { get; set; }

    /// <summary>OCPP connector a charge-point tag reads.</summary>
    public int OcppConnector { get; set; }

    /// <summary>Matter endpoint, 0 through 65535.</summary>
    public int MatterEndpoint { get; set; }

    /// <summary>Matter cluster the tag reads; null while unset.</summary>
    public int? MatterCluster { get; set; }

    /// <summary>Known cluster ids, preceded by a configured id the catalogue does not name.</summary>
    public IReadOnlyList<int> MatterClusterChoices =>
        MatterCluster is { } cluster && MatterClusterCatalogue.NameOf(cluster) is null
            ? [cluster, .. CatalogueClustersByName]
            : CatalogueClustersByName;

    /// <summary>Catalogue name followed by the id in hex; unknown ids read in hex alone.</summary>
    public static string MatterClusterLabel(int cluster) => MatterClusterCatalogue.NameOf(cluster) is { } name
        ? string.Create(CultureInfo.InvariantCulture, $"{name} (0x{cluster:X4})")
        : string.Create(CultureInfo.InvariantCulture, $"0x{cluster:X4}");

    /// <summary>Matter attribute id.</summary>
    public int MatterAttribute { get; set; }

    #endregion

    #region Readouts

    /// <summary>True while the latest reading carries a live device value.</summary>
    public bool IsLive => LatestReading.IsLive;

    /// <summary>True while no reading has reached the tag yet.</summary>
    public bool IsAwaitingFirstValue => LatestReading.AwaitingFirstValue;

    /// <summary>
    /// True while the tag carries a fault, shows a substituted value or has gone silent.
    /// </summary>
    public bool NeedsAttention
    {
        get
        {
            // One snapshot feeds all three flags, so they describe the same reading.
            ChannelReadouts readouts = Readouts();
            return readouts.Fault
                || readouts.Substitution != ValueSubstitution.None
                || readouts.Silent;
        }
    }

    /// <summary>True while the tag's last reading went silent.</summary>
    public bool ReadingWentSilent => Readouts().Silent;

    /// <summary>True while the tag's last reading was good.</summary>
    public bool CommunicationGood => LatestReading.CommunicationGood;

    /// <summary>The latest reading, read with a volatile read.</summary>
    internal ChannelReadingSnapshot LatestReading => Volatile.Read(ref _latestReading);

    #endregion

    #region PLC browsing state

    /// <summary>UI-only command target.</summary>
    public bool IsSelectedForEdit
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
        }
    }
    #endregion

    /// <summary>
    /// Message describing the last problem. Setting it clears the recorded time.
    /// </summary>
    public string? LastError
    {
        get => _lastError;
        set
        {
            _lastError = value;
            // A plain set also drops the time and the read flag, so an earlier stamp never sticks
            // to a new message.
            _errorRecordedAt = null;
            _errorReportsARead = false;
        }
    }

    /// <summary>
    /// Records a message with the time an attempt to read the device produced it.
    /// </summary>
    internal void RecordError(
        string message,
        DateTimeOffset recordedAt,
        bool reportsARead = false)
    {
        // Unlike the LastError setter, this keeps the time and the read flag with the message.
        _lastError = message;
        _errorRecordedAt = recordedAt;
        _errorReportsARead = reportsARead;
    }

    /// <summary>
    /// Moment <see cref="RecordError(string, DateTimeOffset, bool)"/> recorded, null
    /// when the message was set without a time.
    /// </summary>
    internal DateTimeOffset? ErrorRecordedAt => _errorRecordedAt;

    /// <summary>Whether the recorded message reports a read.</summary>
    internal bool ErrorReportsARead => _errorReportsARead;

    /// <summary>True while <see cref="LastError"/> carries text.</summary>
    public bool HasError => !string.IsNullOrEmpty(LastError);
    #region Enable gating (TagEnableGate)

    /// <summary>True while the row is disabled and can be enabled.</summary>
    public bool CanEnable => !Enabled;

    /// <summary>True while the row is something Disable Tag can stop.</summary>
    public bool CanDisable => Enabled;

    #endregion
    #region Validation

    /// <summary>
    /// Every term must hold for the tag to be valid. Range terms apply only to the driver they
    /// name, and unset optional values (null wire quantity, null S7 length, empty bit mask) pass.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Name)
        && (!ShowAddress
            || IsScpi
            || (!string.IsNullOrWhiteSpace(Address) && HasReadableAddress))
        && TypeFitsAddress
        && (!IsOcpp || HasOcppNameSuffix)
        && (!IsMatter || HasMatterCluster)
        && (!IsModbus || (ModbusRegister is >= 0 and <= 0xFFFF))
        && (!IsEip || (EipPath >= 0 && EipPath <= MaxEipPath))
        && (!IsMatter || (MatterEndpoint is >= 0 and <= 0xFFFF))
        && HasDeclarableS7MaxLength
        && (!ShowWireQuantity
            || WireQuantity is not { } quantity
            || (quantity >= 1 && quantity <= WireQuantityMaximum))
        && (!ScaleEnabled || ScaleFactor != 0.0)
        && (!CalibrationEnabled || CalibrationFactor != 0.0)
        && (!IsLoRa || LoRaMultiplier != 0.0)
        && (!IsLoRa || HasReadableLoRaBitMask)
        && HasWritableRedfishField
        && MqttFault == MqttTagFault.None
        && GenericFault == GenericTagFault.None
        && ScpiFault == ScpiTagFault.None
        && DaqmxFault == DaqmxTagFault.None
        && NetDaqFault == NetDaqTagFault.None
        && FileFault == FileTagFault.None
        && DatabaseFault == DatabaseTagFault.None;

    /// <summary>
    /// Whether <see cref="Address"/> is the shape the tag's driver reads.
    /// </summary>
    private bool HasReadableAddress =>
        !IsOmron
            ? (IsS7ByName
                  ? HasReadableS7Variable
                  : TagAddressFormat.IsAccepted(
                        _driver.Kind,
                        ControllerFamily,
                        Address))
            : HasReadableOmronAddress;

    /// <summary>
    /// Whether the picked type is one this address's native value can hold.
    /// </summary>
    private bool TypeFitsAddress =>
        (!UsesDataFileAddress ||
         ReadDataFileAddress() is not { } address ||
         address.ValueTypes.Contains(OpcUaType))
        && OmronTypeFitsAddress
        && SnmpTypeFitsAddress;

    /// <summary>A writable Redfish tag needs a JSON Pointer.</summary>
    private bool HasWritableRedfishField =>
        !IsRedfish || !CanWrite || !string.IsNullOrWhiteSpace(JsonPointer);

    /// <summary>Whether a Matter cluster is chosen.</summary>
    private bool HasMatterCluster => MatterCluster is >= 0;

    /// <summary>
    /// Whether a declared S7 string length lies within the chosen string type's range.
    /// </summary>
    private bool HasDeclarableS7MaxLength
    {
        get
        {
            // A hidden length field or a null length always passes; null reads the whole declared
            // variable.
            if (!ShowS7MaxLength || S7MaxLength is not { } length)
            {
                return true;
            }
            // For example, STRING lengths run from 1 to MaxS7StringLength. WSTRING lengths may
            // reach MaxS7WStringLength.
            return length >= 1 && length <= S7MaxLengthMaximum;
        }
    }

    /// <summary>
    /// Whether an OCPP tag's name ends in <c>Meter</c>, <c>Status</c> or <c>Transaction</c>.
    /// </summary>
    private bool HasOcppNameSuffix =>
        Name != null &&
        (Name.TrimEnd().EndsWith("Meter", StringComparison.Ordinal) ||
         Name.TrimEnd().EndsWith("Status", StringComparison.Ordinal) ||
         Name.TrimEnd().EndsWith("Transaction", StringComparison.Ordinal));

    /// <summary>True while <see cref="IsValid"/> is false.</summary>
    public bool HasValidationError => !IsValid;

    /// <summary>
    /// Localized text naming the first problem that keeps the tag invalid; empty when valid.
    /// </summary>
    public string ValidationHint(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The checks below report only the first failing condition, in the order shown. Each one
        // must have a matching term in IsValid, or a tag can be invalid with no hint that names
        // it.
        if (IsValid) return string.Empty;
        if (string.IsNullOrWhiteSpace(Name)) return text["Tag_NameRequired"];
        if (IsOcpp && !HasOcppNameSuffix) return text["Tag_OcppNameSuffix"];
        if (IsMatter && !HasMatterCluster) return text["Tag_MatterClusterRequired"];
        if (MqttFault != MqttTagFault.None) return MqttFaultText(text);
        if (GenericFault != GenericTagFault.None) return GenericFaultText(text);
        if (ScpiFault != ScpiTagFault.None) return ScpiFaultText(text);
        if (DaqmxFault != DaqmxTagFault.None) return DaqmxFaultText(text);
        if (NetDaqFault != NetDaqTagFault.None) return NetDaqFaultText(text);
        if (FileFault != FileTagFault.None) return FileFaultText(text);
        if (DatabaseFault != DatabaseTagFault.None) return DatabaseFaultText(text);
        // Blank addresses are reported before malformed ones, so the shape hint only ever sees
        // text.
        if (ShowAddress && string.IsNullOrWhiteSpace(Address))
            return text["Tag_AddressRequired", AddressLabel(text)];
        if (ShowAddress && !HasReadableAddress) return AddressShapeRequirement(text);
        if (!TypeFitsAddress)
        {
            // Omron and SNMP use their own type rules. Any other mismatch comes from the Data-File
            // check in TypeFitsAddress.
            return IsOmron ? OmronTypeRequirement(text)
                : IsSnmp ? SnmpTypeRequirement(text)
                : DataFileTypeRequirement(text);
        }
        // 0xFFFF is 65535, the value given to the message.
        if (IsModbus && ModbusRegister is < 0 or > 0xFFFF)
            return text["Tag_ModbusRegisterRange", 65535];
        if (IsEip && (EipPath < 0 || EipPath > MaxEipPath))
            return text["Tag_EipPathRange", MaxEipPath];
        if (IsMatter && MatterEndpoint is < 0 or > 0xFFFF)
            return text["Tag_MatterEndpointRange", 65535];
        if (!HasDeclarableS7MaxLength)
        {
            return S7TextType == S7StringType.WString
                ? text["Tag_S7WStringMaxLengthRange", MaxS7WStringLength, MaxS7StringLength]
                : text["Tag_S7MaxLengthRange", MaxS7StringLength];
        }
        // A null quantity keeps the driver default and is never range-checked.
        if (ShowWireQuantity
            && WireQuantity is { } quantity
            && (quantity < 1 || quantity > WireQuantityMaximum))
        {
            return text["Tag_WireQuantityRange", WireQuantityLabel(text), 1, WireQuantityMaximum];
        }
        // Calibration is not checked here; it is covered by the fallback at the end.
        string? stageRefusal = StageFactorRefusal(NumericTransformStage.Scale, ScaleFactor, text);
        if (stageRefusal != null) return stageRefusal;
        if (IsLoRa)
        {
            string? multiplierRefusal = LoRaMultiplierRefusal(LoRaMultiplier, text);
            if (multiplierRefusal != null) return multiplierRefusal;
        }
        if (IsLoRa && !HasReadableLoRaBitMask) return LoRaBitMaskRefusal(text);
        // Every earlier term of IsValid has passed by here, so the only failing terms left are the
        // Redfish pointer and a zero calibration factor. When the Redfish field is fine, the
        // calibration factor is what fails. Keep this fallback in step with the order of terms in
        // IsValid.
        return !HasWritableRedfishField
            ? text["Tag_RedfishPointerRequired"]
            : text["Tag_CalibrationFactorZero"];
    }

    /// <summary>Refusal for a zero factor on an enabled stage of this tag, or null.</summary>
    public string? StageFactorRefusal(NumericTransformStage stage, double factor, IStringLocalizer text) =>
        StageFactorRefusal(
            stage,
            stage == NumericTransformStage.Scale ? ScaleEnabled : CalibrationEnabled,
            factor,
            text);

    /// <summary>Refusal for a zero factor on an enabled stage, or null.</summary>
    public static string? StageFactorRefusal(NumericTransformStage stage, bool enabled, double factor, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!enabled || factor != 0.0) return null;
        return stage == NumericTransformStage.Scale
            ? text["Tag_ScaleFactorZero"]
            : text["Tag_CalibrationFactorZero"];
    }

    /// <summary>Refusal for a zero LoRaWAN multiplier, or null.</summary>
    public static string? LoRaMultiplierRefusal(double? multiplier, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null multiplier compares unequal to 0.0, so an unset multiplier is accepted. Only an
        // explicit zero is refused, the same as the LoRa term in IsValid.
        if (multiplier != 0.0) return null;
        return text["Tag_LoRaMultiplierZero"].Value;
    }

    /// <summary>Describes the address shape the tag's driver expects.</summary>
    private string AddressShapeRequirement(IStringLocalizer text)
    {
        switch (_driver.Kind)
        {
            case DriverKind.Beckhoff:
                return text["Tag_AddressShapeBeckhoff"];
            case DriverKind.Iec61850:
                return text["Tag_AddressShapeIec61850"];
            case DriverKind.Rockwell:
                return UsesDataFileAddress
                    ? DataFileRequirement(text)
                    : text["Tag_AddressShapeRockwell"];
            case DriverKind.Mitsubishi:
                return text["Tag_AddressShapeMitsubishi"];
            case DriverKind.Omron:
                return OmronAddressRequirement(text);
            case DriverKind.Snmp:
                return SnmpAddressRequirement(text);
            case DriverKind.Siemens:
                return text["Tag_AddressShapeS7Variable"];
            default:
                return text["Tag_AddressShapeUnreadable"];
        }
    }

    /// <summary>Names what a Data-File address is missing.</summary>
    private string DataFileRequirement(IStringLocalizer text)
    {
        // Messages not matched here fall back to the general Data-File shape text. The bit limit
        // shown is 15.
        LocalizedString message = DataFileAddress.Check(Address, ControllerFamily, out _) switch
        {
            DataFileAddressFault.MemberRequired => text["Tag_DataFileMemberRequired"],
            DataFileAddressFault.BitOutOfRange => text["Tag_DataFileBitRange", 15],
            DataFileAddressFault.OctalIo => text["Tag_DataFileOctalIo"],
            _ => text["Tag_AddressShapeDataFile"]
        };
        return message;
    }

    /// <summary>Names the types a Data-File address can hold.</summary>
    private string DataFileTypeRequirement(IStringLocalizer text)
    {
        // Gives empty text when the address does not parse. TypeFitsAddress cannot fail on a
        // Data-File address that does not parse.
        if (ReadDataFileAddress() is not { } address) return string.Empty;
        return text["Tag_DataFileType", address.Canonical, string.Join(", ", address.ValueTypes)];
    }

    private bool HasReadableLoRaBitMask => BitMaskFault == BitMaskFaultKind.None;

    /// <summary>What is wrong with <see cref="LoRaBitMask"/>, if anything.</summary>
    private BitMaskFaultKind BitMaskFault
    {
        get
        {
            string mask = (LoRaBitMask ?? string.Empty).Trim();
            // An empty or blank mask means no masking and is always accepted.
            if (mask.Length == 0) return BitMaskFaultKind.None;
            // The prefix match ignores case, so "0X" is stripped as well.
            string digits = mask.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? mask.Substring(2) : mask;
            // A bare "0x" leaves no digits and counts as not hexadecimal, not as an empty mask.
            if (digits.Length == 0 || !digits.All(Uri.IsHexDigit)) return BitMaskFaultKind.NotHexadecimal;
            // The mask must cover exactly the bytes of the chosen type. For string types, that
            // byte count also depends on WireQuantity, so changing either value can invalidate the
            // mask.
            if (BitMaskDigits != TagSourceAddress.ByteCount(OpcUaType, WireQuantity)) return BitMaskFaultKind.WrongWidth;
            return BitMaskFaultKind.None;
        }
    }

    /// <summary>Number of bytes the mask's hex digits cover.</summary>
    private int BitMaskDigits
    {
        get
        {
            string mask = (LoRaBitMask ?? string.Empty).Trim();
            string digits = mask.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? mask.Substring(2) : mask;
            // Rounds odd digit counts up to whole bytes. For example, "FFF" covers 2 bytes and
            // "0x00FF" covers 2 bytes.
            return (digits.Length + 1) / 2;
        }
    }

    private string LoRaBitMaskRefusal(IStringLocalizer text)
    {
        switch (BitMaskFault)
        {
            case BitMaskFaultKind.NotHexadecimal:
                return text["Tag_LoRaBitMaskHex"];
            case BitMaskFaultKind.WrongWidth:
                int byteCount = TagSourceAddress.ByteCount(OpcUaType, WireQuantity);
                return text["Tag_LoRaBitMaskWidth", byteCount, byteCount * 2, BitMaskDigits];
            default:
                return string.Empty;
        }
    }
    #endregion

    #region Pipeline readouts

    /// <summary>
    /// Both DisplayValue and ConversionResultDisplay show the engineering value, the last stage of
    /// the pipeline.
    /// </summary>
    public string DisplayValue => Readouts().Engineering;

    public string RawDisplay => Readouts().Raw;

    public string ScaledDisplay => Readouts().Scaled;

    public string CalibratedDisplay => Readouts().Calibrated;

    public string CheckedDisplay => Readouts().Checked;

    public string LimitedDisplay => Readouts().Limited;

    public string RoundedDisplay => Readouts().Rounded;

    public string DeliveredDisplay => Readouts().Delivered;

    public string ConversionResultDisplay => Readouts().Engineering;

    /// <summary>True while the checked value lies outside the limits.</summary>
    public bool HasLimitFault => Readouts().Fault;

    /// <summary>Names the value and the range it left; empty without a fault.</summary>
    public string LimitFaultMessage(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ChannelReadouts readouts = Readouts();
        if (!readouts.Fault) return string.Empty;
        // Min and max are ordered here, so reversed limits still read low to high. For example,
        // Min 100 and Max 0 show the range 0 to 100.
        string lower = NumberText(Math.Min(MinValue, MaxValue));
        string upper = NumberText(Math.Max(MinValue, MaxValue));
        return text["Tag_OutsideLimits", readouts.Checked, lower, upper].Value;
    }

    /// <summary>Note that a whole-number type drops the limits' decimals, or null.</summary>
    public string? WholeNumberTypeNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!RoundsAwayDecimals) return null;
        return text["Tag_WholeNumberType", OpcUaType.ToString()].Value;
    }

    /// <summary>True while decimal limits meet a whole-number engineering type.</summary>
    public bool RoundsAwayDecimals =>
        ClampHasDecimals
        && (!DecimalsEnabled || RoundingPlaces != 0)
        && OpcUaClrType.IsInteger(CreatePipelinePreviewTag().EngineeringType);

    /// <summary>
    /// Only Clamp and ErrorAndClamp put a limit value into the delivered reading. Other actions cannot
    /// carry the limits' decimals into a whole-number type.
    /// </summary>
    private bool ClampHasDecimals =>
        LimitsEnabled
        && LimitAction is LimitAction.Clamp or LimitAction.ErrorAndClamp
        && (HasDecimals(MinValue) || HasDecimals(MaxValue));

    /// <summary>
    /// NaN and infinities never count as having decimals. 2.5 does, and 3.0 does not.
    /// </summary>
    private static bool HasDecimals(double value) =>
        double.IsFinite(value) && value != Math.Truncate(value);

    /// <summary>
    /// Formats through FormatTimestampOrGap, so a missing timestamp still yields display text.
    /// </summary>
    public string SourceTimestampDisplay => FormatTimestampOrGap(Readouts().SourceTimestamp);

    public string ApplicationTimestampDisplay => FormatTimestampOrGap(Readouts().ApplicationTimestamp);

    /// <summary>Says why the delivered value is a substitute, or null.</summary>
    public string? SubstitutionNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Readouts().Substitution switch
        {
            ValueSubstitution.NaNReplaced => text["Tag_SubstitutionNaN"].Value,
            ValueSubstitution.LastGoodHeld => text["Tag_SubstitutionLastGood"].Value,
            ValueSubstitution.ReadFailureReplaced => text["Tag_SubstitutionReadFailure"].Value,
            _ => null
        };
    }

    /// <summary>
    /// Matches the substitution term of NeedsAttention.
    /// </summary>
    public bool IsSubstituted => Readouts().Substitution != ValueSubstitution.None;

    /// <summary>Says that the reading went silent, or null.</summary>
    public string? SilenceNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!Readouts().Silent) return null;
        return text["Tag_ReadingWentSilent"].Value;
    }
    #endregion
}
