using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// One signal point of a device. Only the fields that belong to the device's driver are used; the
/// address (<see cref="Address"/>) is the canonical form the driver's tag address builds from them.
/// Each enum is stored by member name.
/// </summary>
public sealed class Tag
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public Device? Device { get; set; }
    public required string Name { get; set; }
    public string? Alias { get; set; }
    public string Address { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public TagAccessType AccessType { get; set; }
    public OpcUaDataType OpcUaType { get; set; }
    public string? EngineeringUnit { get; set; }

    /// <summary>A tag interval of zero or less falls back to the device interval.</summary>
    public int PollingIntervalMs { get; set; }

    public SimulatedSignalKind SignalKind { get; set; }
    public LimitAction LimitAction { get; set; }
    public NaNAction NaNAction { get; set; }
    public ReadFailureAction ReadFailureAction { get; set; }

    public ModbusRegisterEntity ModbusEntity { get; set; }
    public int? ModbusRegister { get; set; }

    /// <summary>The explicit count of registers or bytes on the wire; null derives it from the type.</summary>
    public int? WireQuantity { get; set; }
    public int Length { get; set; }

    public S7TargetArea? S7Target { get; set; }
    public S7StringType S7TextType { get; set; }
    public int? S7DbNumber { get; set; }
    public int? S7StartByte { get; set; }

    public BacnetObjectKind? BacnetObjectType { get; set; }
    public uint? BacnetInstance { get; set; }
    public int? EipPath { get; set; }
    public int? OcppConnector { get; set; }
    public string? JsonPointer { get; set; }
    public string? GatewayKey { get; set; }

    public int? MatterEndpoint { get; set; }
    public uint? MatterCluster { get; set; }
    public int? MatterAttribute { get; set; }

    public int? LoRaChannel { get; set; }
    public int? LoRaLppType { get; set; }

    public string? MqttValuePath { get; set; }
    public string? MqttCommandTopic { get; set; }
    public string? MqttPayloadTemplate { get; set; }

    public GenericTagMode? GenericMode { get; set; }
    public string? GenericRequest { get; set; }
    public string? GenericAcknowledgement { get; set; }
    public GenericMessageFilter? GenericFilter { get; set; }
    public string? GenericFilterText { get; set; }
    public GenericExtraction? GenericExtraction { get; set; }
    public int? GenericStart { get; set; }
    public int? GenericLength { get; set; }
    public string? GenericSeparator { get; set; }
    public int? GenericField { get; set; }
    public string? GenericPattern { get; set; }
    public bool? GenericDecimalComma { get; set; }
    public string? GenericWriteTemplate { get; set; }

    public int? ScpiField { get; set; }
    public string? ScpiWriteCommand { get; set; }

    public DaqmxMeasurement? DaqmxMeasurement { get; set; }
    public double? DaqmxMinimum { get; set; }
    public double? DaqmxMaximum { get; set; }
    public DaqmxTerminalConfiguration? DaqmxTerminal { get; set; }
    public DaqmxThermocoupleType? DaqmxThermocouple { get; set; }
    public DaqmxCjcSource? DaqmxCjcSource { get; set; }
    public double? DaqmxCjcTemperature { get; set; }
    public DaqmxShuntLocation? DaqmxShunt { get; set; }
    public double? DaqmxShuntOhms { get; set; }
    public DaqmxEdge? DaqmxEdge { get; set; }
    public DaqmxCountDirection? DaqmxCountDirection { get; set; }
    public long? DaqmxInitialCount { get; set; }
    public string? DaqmxCounterTerminal { get; set; }

    public FileTagSource? FileSource { get; set; }
    public FileRowSelector? FileRow { get; set; }
    public int? FileRowNumber { get; set; }
    public string? FileKeyColumn { get; set; }
    public string? FileMatchText { get; set; }
    public FileWriteMode? FileWriteMode { get; set; }
    public string? FileLineTemplate { get; set; }

    public DatabaseTagSource? DatabaseSource { get; set; }
    public string? DatabaseTable { get; set; }
    public DatabaseRowSelector? DatabaseRow { get; set; }
    public string? DatabaseKeyColumn { get; set; }
    public string? DatabaseKeyValue { get; set; }
    public string? DatabaseDateColumn { get; set; }
    public string? DatabaseQuery { get; set; }
    public DatabaseWriteMode? DatabaseWriteMode { get; set; }
    public string? DatabaseCommand { get; set; }

    /// <summary>The latest reading, kept in memory only.</summary>
    public TagReading Reading { get; private set; } = TagReading.Empty;

    public object? Value => Reading.Raw;
    public bool Good => Reading.Good;

    /// <summary>Takes the next reading the driver delivered.</summary>
    public void Record(object? raw, bool good, DateTimeOffset? source, DateTimeOffset? application) =>
        Reading = Reading.Next(raw, good, source, application);

    /// <summary>
    /// Carries the readings of the tag this one replaces, when it is the same point (same Id);
    /// true when something was carried.
    /// </summary>
    public bool ContinueReadingOf(Tag predecessor)
    {
        ArgumentNullException.ThrowIfNull(predecessor);
        if (predecessor.Id != Id || ReferenceEquals(predecessor, this))
            return false;
        Reading = predecessor.Reading;
        return true;
    }

    /// <summary>A copy with the same Id and fields and no reading, detached from any device instance.</summary>
    public Tag CreateDetachedCopy()
    {
        var copy = (Tag)MemberwiseClone();
        copy.Device = null;
        copy.Reading = TagReading.Empty;
        return copy;
    }
}
