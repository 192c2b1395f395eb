using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The canonical device-local source address: the driver-owned addressing
/// convention each protocol uses on the wire. The tag's own address is what gets stored,
/// and <see cref="BuildHref"/> is the SINGLE function that assembles it into the href the
/// tag's driver dispatches on.
///
/// <para><b>Never change these conventions without updating every consumer of this
/// class.</b></para></summary>
public static class TagSourceAddress
{
    /// <summary>A fresh Matter tag's endpoint (<c>Tag.MatterEndpoint</c>) — endpoint 1 is
    /// the conventional first application endpoint (endpoint 0 is the Root Endpoint
    /// reserved for the node itself).</summary>
    public const int DefaultMatterEndpoint = 1;

    /// <summary>A fresh Matter tag's attribute id (<c>Tag.MatterAttribute</c>) — 0 is the
    /// OnOff cluster's own On/Off attribute and the conventional default to start reading
    /// from.</summary>
    public const int DefaultMatterAttribute = 0;

    /// <summary>The Modbus register count a tag occupies. An explicit quantity, when set,
    /// wins; the fallback is the per-type map (Boolean/Int16/UInt16 = 1 register,
    /// Int32/Float = 2, String = 4, every other type = 2).</summary>
    public static int ModbusRegisters(OpcUaDataType type, int? overrideQuantity) =>
        overrideQuantity ??
            type switch
            {
                OpcUaDataType.Boolean or OpcUaDataType.Int16 or OpcUaDataType.UInt16 => 1,
                OpcUaDataType.Int32 or OpcUaDataType.Float => 2,
                OpcUaDataType.String => 4,
                _ => 2
            };

    /// <summary>The wire byte count of one tag, the <c>ModbusRegisters</c> counterpart for
    /// the byte-addressed drivers. An explicit quantity, when set, wins — a String tag only
    /// knows a length other than the default 16 bytes THROUGH it; other types have a fixed
    /// size each (4 when unknown).</summary>
    public static int ByteCount(OpcUaDataType type, int? overrideQuantity) =>
        overrideQuantity ??
            type switch
            {
                OpcUaDataType.Boolean or OpcUaDataType.SByte or OpcUaDataType.Byte => 1,
                OpcUaDataType.Int16 or OpcUaDataType.UInt16 => 2,
                OpcUaDataType.Int32 or OpcUaDataType.UInt32 or OpcUaDataType.Float => 4,
                OpcUaDataType.Int64 or OpcUaDataType.UInt64 or OpcUaDataType.Double => 8,
                OpcUaDataType.String => 16,
                _ => 4
            };

    /// <summary>The default Modbus entity for a tag: bit entities for Boolean, registers
    /// otherwise — the input kinds for read-only access, the writable kinds for the
    /// rest.</summary>
    public static ModbusRegisterEntity DefaultModbusEntity(OpcUaDataType type, TagAccessType access) =>
        type == OpcUaDataType.Boolean
            ? access == TagAccessType.ReadOnly
                ? ModbusRegisterEntity.DiscreteInput
                : ModbusRegisterEntity.Coil
            : access == TagAccessType.ReadOnly
                ? ModbusRegisterEntity.InputRegister
                : ModbusRegisterEntity.HoldingRegister;

    /// <summary>Assembles a tag's FULL wire href — the SINGLE place a tag's address gets
    /// combined with its device's settings into the finished string each driver's reader
    /// consumes, so the shape cannot drift between callers.</summary>
    public static string BuildHref(Device device, Tag tag)
    {
        // A null address becomes empty, so drivers that pass the address through get "" rather
        // than null.
        var address = tag.Address?.Trim() ?? string.Empty;

        return device.DriverKind switch
        {
            // "{register}?quantity=N" — N is the explicit quantity or the type-derived
            // register count.
            DriverKind.ModbusTcp or DriverKind.ModbusRtu =>
                $"{tag.ModbusRegister ?? 0}?quantity={ModbusRegisters(tag.OpcUaType, tag.WireQuantity)}",
            // The address IS the NodeId.
            DriverKind.OpcUa => address,
            // Symbolic access keeps the canonical variable name; absolute access assembles
            // the area/offset href (S7Href).
            DriverKind.Siemens =>
                device.S7Access == S7Access.ByName
                    ? S7VariableName.Canonical(address)
                    : S7Href(tag),
            // Data-file families get the canonical data-file address, the others
            // "{address}?{EipPath}".
            DriverKind.Rockwell => RockwellHref(device, tag, address),
            // "{symbol}?N" — N is the tag's byte count (ByteCount), NOT a Modbus register
            // count.
            DriverKind.Beckhoff => $"{address}?{ByteCount(tag.OpcUaType, tag.WireQuantity)}",
            // "{device}{addr}?{bytes}" — the same byte-count query as Beckhoff.
            DriverKind.Mitsubishi => $"{address}?{ByteCount(tag.OpcUaType, tag.WireQuantity)}",
            // "{objectType},{instance}", the object type written as its number.
            DriverKind.BacNet =>
                $"{(int)tag.BacnetObjectType.GetValueOrDefault()},{tag.BacnetInstance ?? 0}",
            // "{objectReference}?{bytes}".
            DriverKind.Iec61850 => $"{address}?{ByteCount(tag.OpcUaType, tag.WireQuantity)}",
            // "ocpp://{chargePointId}/{connector}", connector 1 when none is set.
            DriverKind.Ocpp => $"ocpp://{OcppChargePointId(device)}/{tag.OcppConnector ?? 1}",
            // The relative resource path; a JSON pointer appends "#{pointer}" to walk INTO
            // the resource (leading slash optional in the form).
            DriverKind.Redfish => string.IsNullOrWhiteSpace(tag.JsonPointer)
                ? address
                : $"{address}#{NormalizePointer(tag.JsonPointer)}",
            // "<endpoint>/<attribute>", or "<endpoint>/<cluster>/<attribute>" when the tag
            // names a cluster.
            DriverKind.Matter => MatterHref(tag),
            // "{deviceEui}/{port}[/{lppType}]?quantity={bytes}".
            DriverKind.LoRaWan => BuildLoRaHref(device, tag),
            // The address IS the WebId.
            DriverKind.AvevaPi => address,
            // The address is used as is.
            DriverKind.Http => address,
            // Built from the tag and the device's MQTT mode.
            DriverKind.Mqtt => MqttTagAddress.BuildHref(tag, device.MqttMode),
            // Generic serial/TCP frames and fields.
            DriverKind.GenericSerialTcp => GenericTagAddress.BuildHref(device, tag),
            // Omron memory areas.
            DriverKind.Omron => OmronTagAddress.BuildHref(device, tag),
            // SCPI instrument commands.
            DriverKind.Scpi => ScpiTagAddress.BuildHref(device, tag),
            // NI-DAQmx channels.
            DriverKind.NiDaqmx => DaqmxChannelAddress.BuildHref(device, tag),
            // Fluke NetDAQ module channels.
            DriverKind.FlukeNetDaq => NetDaqTagAddress.BuildHref(device, tag),
            // The dotted OID normalized to its wire form.
            DriverKind.Snmp => SnmpOid.WireOf(address),
            // File tail tags.
            DriverKind.File => FileTagAddress.BuildHref(device, tag),
            // Database query tags.
            DriverKind.Database => DatabaseTagAddress.BuildHref(device, tag),
            // Everything else: the address as is.
            _ => address
        };
    }

    /// <summary>The device-relative path of a device command: trimmed, with its leading
    /// slashes removed; empty when the command has no path.</summary>
    public static string BuildCommandHref(Device device, DeviceCommand command)
    {
        // BuildCommandHref reads only the command, but it still rejects a null device.
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(command);

        // Leading slashes go so the result stays relative; " //status " becomes "status". Trailing
        // slashes stay.
        return command.Path?.Trim().TrimStart('/') ?? string.Empty;
    }

    /// <summary>The area token an S7 target area binds onto an S7 address
    /// ("DB", "MB", "EB", "AB", "TM", "CT"); data blocks when the area is unknown.</summary>
    public static string S7TargetToken(S7TargetArea area) =>
        area switch
        {
            S7TargetArea.DataBlock => "DB",
            S7TargetArea.Merker => "MB",
            S7TargetArea.ProcessInput => "EB",
            S7TargetArea.ProcessOutput => "AB",
            S7TargetArea.Timer => "TM",
            S7TargetArea.Counter => "CT",
            _ => "DB"
        };

    // Missing values fall back to the defaults and negative ones clamp to 0, so the href
    // never carries a negative endpoint or attribute.
    public static int MatterEndpoint(int? endpoint) => Math.Max(0, endpoint ?? DefaultMatterEndpoint);
    /// <summary>
    /// MatterAttribute(-3) gives 0; MatterAttribute(null) gives DefaultMatterAttribute.
    /// </summary>
    public static int MatterAttribute(int? attribute) => Math.Max(0, attribute ?? DefaultMatterAttribute);

    /// <summary>Matter: the href IS the integer attribute path —
    /// "&lt;endpoint>/&lt;attribute>" for a tag without a cluster,
    /// "&lt;endpoint>/&lt;cluster>/&lt;attribute>" for one with a cluster.</summary>
    private static string MatterHref(Tag tag) =>
        tag.MatterCluster is { } cluster
            ? $"{MatterEndpoint(tag.MatterEndpoint).ToString(CultureInfo.InvariantCulture)}/{cluster.ToString(CultureInfo.InvariantCulture)}/{MatterAttribute(tag.MatterAttribute).ToString(CultureInfo.InvariantCulture)}"
            : $"{MatterEndpoint(tag.MatterEndpoint).ToString(CultureInfo.InvariantCulture)}/{MatterAttribute(tag.MatterAttribute).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>Rockwell: a controller family that uses data-file addressing gets the
    /// canonical data-file address (the raw address when it does not parse) with "?0";
    /// every other family gets "{address}?{EipPath}".</summary>
    private static string RockwellHref(Device device, Tag tag, string address) =>
        RockwellControllerFamilies.UsesDataFileAddress(device.ControllerFamily)
            ? (DataFileAddress.TryParse(address, device.ControllerFamily, out var df)
                ? df.Canonical
                : address) + "?0"
            : $"{address}?{tag.EipPath ?? 0}";

    /// <summary>The S7 href for absolute access: the area token followed by the start
    /// byte — directly for timers and counters ("T30", "C3"), after a '?' for every other
    /// area ("DB1?4", "M?3").</summary>
    private static string S7Href(Tag tag)
    {
        // No target means a data block at start byte 0; together with S7AreaToken's default of DB
        // 1, an empty tag gives "DB1?0".
        var area = tag.S7Target ?? S7TargetArea.DataBlock;
        var start = tag.S7StartByte ?? 0;

        // A Timer at start byte 30 gives "T30"; a Merker at 3 gives "M?3".
        return area is S7TargetArea.Timer or S7TargetArea.Counter
            ? $"{S7AreaToken(area, tag.S7DbNumber)}{start}"
            : $"{S7AreaToken(area, tag.S7DbNumber)}?{start}";
    }

    /// <summary>The S7 area token at a given DB number (DB 1 when none is set).</summary>
    private static string S7AreaToken(S7TargetArea area, int? dbNumber) =>
        area switch
        {
            S7TargetArea.DataBlock => $"DB{dbNumber ?? 1}",
            S7TargetArea.Merker => "M",
            S7TargetArea.ProcessInput => "PE",
            S7TargetArea.ProcessOutput => "PA",
            S7TargetArea.Timer => "T",
            S7TargetArea.Counter => "C",
            _ => $"DB{dbNumber ?? 1}"
        };

    // OCPP: the chargePointId segment of an "ocpp://{chargePointId}/{connector}"
    // href — the Device.Identifier trimmed, falling back to the device segment
    // when blank.
    private static string OcppChargePointId(Device device) =>
        !string.IsNullOrWhiteSpace(device.Identifier) ? device.Identifier.Trim() : device.DeviceSegment;

    // LoRaWAN: "{eui}/{port}?quantity=N", with "/{lppType}" after the port for LPP tags.
    // The EUI is the Device.Identifier trimmed, or the device segment when blank; N is
    // the tag's byte count.
    private static string BuildLoRaHref(Device device, Tag tag)
    {
        // The device segment is only the fallback, so a blank Identifier still gives a non-empty
        // EUI.
        var eui = string.IsNullOrWhiteSpace(device.Identifier) ? device.DeviceSegment : device.Identifier.Trim();
        var quantity = ByteCount(tag.OpcUaType, tag.WireQuantity);
        // A missing channel reads as port 0.
        var port = tag.LoRaChannel.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
        // No lppType — native tags keep the plain href shape.
        var type = tag.LoRaLppType is { } t ? t.ToString(CultureInfo.InvariantCulture) : null;

        // Port 2 with LPP type 103 and a Float tag gives "{eui}/2/103?quantity=4".
        return type is null
            ? $"{eui}/{port}?quantity={quantity}"
            : $"{eui}/{port}/{type}?quantity={quantity}";
    }

    /// <summary>
    /// Called only with a pointer that is not blank, so the trimmed value is never empty when its
    /// first char is checked.
    /// </summary>
    private static string NormalizePointer(string pointer)
    {
        var trimmed = pointer.Trim();
        // Only the missing slash is added; an existing leading slash is kept as is.
        return trimmed.StartsWith('/') ? trimmed : '/' + trimmed;
    }

    /// <summary>Joins an HTTP prefix and a path with exactly one '/' between them; both
    /// parts are trimmed, and either may be missing.</summary>
    public static string CombineHttpPath(string? prefix, string? path)
    {
        // The prefix loses only trailing slashes, so a leading "/" or a scheme stays intact.
        var device = prefix?.Trim().TrimEnd('/') ?? string.Empty;
        var endpoint = path?.Trim().Trim('/') ?? string.Empty;

        return device.Length == 0 ? endpoint : endpoint.Length == 0 ? device : device + '/' + endpoint;
    }

}
