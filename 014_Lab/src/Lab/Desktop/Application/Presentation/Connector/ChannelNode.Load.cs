/*
 * Fills the tag editor from a saved tag on its device. It records identity, the driver and the
 * enumeration lists the pickers offer, then copies the tag's fields into the editable properties.
 * Nullable tag fields overwrite a property only when they hold a value, so unset ones keep the
 * editor's defaults. The per-driver loaders run last, after the shared fields are in place.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
    /// <summary>
    /// The editor of <paramref name="tag"/> on <paramref name="device"/>: every field <see cref="ToTag"/>
    /// writes is read back, fields the tag leaves unset keep the editor's defaults.
    /// </summary>
    public ChannelNode(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);
        // The tag and device ids are kept in fields outside the editable properties, so they stay
        // fixed while the user edits.
        _id = tag.Id;
        _deviceId = device.Id;
        _driver = Driver.For(device.DriverKind);
        // The data-type choices are the enumeration's values the driver supports, in the
        // enumeration's declared order.
        _driverTypes = [.. Enum.GetValues<OpcUaDataType>().Where(_driver.SupportedOpcUaTypes.Contains)];
        // The device's controller family and MQTT mode are captured as they were when loaded.
        _loadedFamily = device.ControllerFamily;
        _loadedMqttMode = device.MqttMode;
        // IsSimulated is set before the loaders, because the simulated loader runs only when it is
        // true.
        IsSimulated = device.DriverKind == DriverKind.Simulated;
        ModbusEntities = Enum.GetValues<ModbusRegisterEntity>();
        S7Targets = Enum.GetValues<S7TargetArea>();
        S7TextTypes = Enum.GetValues<S7StringType>();
        BacnetObjectKinds = Enum.GetValues<BacnetObjectKind>();

        // OriginalName keeps the loaded name, so it is still known after Name is edited.
        OriginalName = tag.Name;
        Name = tag.Name;
        // A null address, unit, bit mask or JSON pointer becomes an empty string for the text
        // fields.
        Address = tag.Address ?? string.Empty;
        EngineeringUnit = tag.EngineeringUnit ?? string.Empty;
        Enabled = tag.Enabled;
        OpcUaType = tag.OpcUaType;
        AccessType = tag.AccessType;
        PollingIntervalMs = tag.PollingIntervalMs;
        ScaleEnabled = tag.ScaleEnabled;
        ScaleFactor = tag.ScaleFactor;
        ScaleOffset = tag.ScaleOffset;
        CalibrationEnabled = tag.CalibrationEnabled;
        CalibrationFactor = tag.CalibrationFactor;
        CalibrationOffset = tag.CalibrationOffset;
        NaNAction = tag.NaNAction;
        NaNReplacement = tag.NaNReplacement;
        ReadFailureAction = tag.ReadFailureAction;
        ReadFailureReplacement = tag.ReadFailureReplacement;
        LimitsEnabled = tag.LimitsEnabled;
        LimitAction = tag.LimitAction;
        MinValue = tag.MinValue;
        MaxValue = tag.MaxValue;
        DecimalsEnabled = tag.DecimalsEnabled;
        Decimals = tag.Decimals;
        InvertBool = tag.InvertBool;
        SubstringStart = tag.SubstringStart;
        SubstringLength = tag.SubstringLength;
        // The `is { }` pattern assigns only when the tag holds a value; a null leaves the editor's
        // default in place.
        if (tag.SignalKind is { } signalKind) SignalKind = signalKind;
        if (tag.ModbusEntity is { } modbusEntity) ModbusEntity = modbusEntity;
        if (tag.ModbusRegister is { } register) ModbusRegister = register;
        WireQuantity = tag.WireQuantity;
        if (tag.MostSignificantByte is { } msb) MostSignificantByte = msb;
        if (tag.MostSignificantWord is { } msw) MostSignificantWord = msw;
        if (tag.S7Target is { } s7Target) S7Target = s7Target;
        if (tag.S7DbNumber is { } dbNumber) S7DbNumber = dbNumber;
        if (tag.S7StartByte is { } startByte) S7StartByte = startByte;
        if (tag.S7BitPosition is { } bit) S7BitPosition = bit;
        S7MaxLength = tag.S7MaxLength;
        if (tag.S7TextType is { } textType) S7TextType = textType;
        if (tag.LoRaChannel is { } loRaChannel) LoRaChannel = loRaChannel;
        // LPP use is derived from whether an LPP type is stored: a null type gives false, and
        // LoRaLppType keeps its default.
        LoRaUseLpp = tag.LoRaLppType is not null;
        if (tag.LoRaLppType is { } lppType) LoRaLppType = lppType;
        LoRaBitMask = tag.LoRaBitMask ?? string.Empty;
        LoRaMultiplier = tag.LoRaMultiplier;
        JsonPointer = tag.JsonPointer ?? string.Empty;
        if (tag.EipPath is { } eipPath) EipPath = eipPath;
        if (tag.BacnetObjectType is { } objectType) BacnetObjectType = objectType;
        // A stored instance above int.MaxValue becomes int.MaxValue before the cast.
        if (tag.BacnetInstance is { } instance) BacnetInstance = (int)Math.Min(instance, int.MaxValue);
        if (tag.OcppConnector is { } connector) OcppConnector = connector;
        if (tag.MatterEndpoint is { } endpoint) MatterEndpoint = endpoint;
        // Unlike the neighbouring fields, MatterCluster is set to null when the tag has none, so
        // the editor's default is cleared.
        MatterCluster = tag.MatterCluster is { } cluster ? (int)Math.Min(cluster, int.MaxValue) : null;
        if (tag.MatterAttribute is { } attribute) MatterAttribute = (int)attribute;
        MqttValuePath = tag.MqttValuePath;
        MqttCommandTopic = tag.MqttCommandTopic;
        MqttPayloadTemplate = tag.MqttPayloadTemplate;

        // Each driver's own fields come from its loader.
        if (IsSimulated) LoadSimulatedParameters(tag.Address);
        // Each loader is called unconditionally and receives the device, the tag or both, as its
        // own fields need.
        LoadSiemens(device);
        LoadOmron(device);
        LoadScpi(tag);
        LoadGeneric(device, tag);
        LoadNiDaqmx(device, tag);
        LoadNetDaq(tag);
        LoadFile(device, tag);
        LoadDatabase(tag);
    }
}
