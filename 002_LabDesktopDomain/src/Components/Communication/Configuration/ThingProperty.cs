/*
 * Describes one tag as a Thing Description property: the W3C fields first, then nullable
 * protocol-specific dispatch fields, where null means not set.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>One WoT Property and its native machine-readable runtime request.</summary>
public sealed class ThingProperty
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public required string Href { get; init; }
    public required string XsdType { get; init; }
    /// <summary>
    /// ReadOnly starts true and Writable false; they are separate values, and nothing in this class
    /// ties one to the other.
    /// </summary>
    public bool ReadOnly { get; init; } = true;
    public bool Writable { get; init; }
    public bool Observable { get; init; } = true;
    /// <summary>
    /// The poll interval in milliseconds is 1000 unless the initializer sets it.
    /// </summary>
    public int PollingTimeMs { get; init; } = 1000;

    // ── Runtime-native dispatch metadata (not plain W3C fields) ──────────────
    public OpcUaDataType? OpcUaType { get; init; }
    public SimulatedSignalKind? SignalKind { get; init; }
    /// <summary>
    /// The Modbus entity here and the S7 target below are plain strings, not ModbusRegisterEntity
    /// or S7TargetArea values.
    /// </summary>
    public string? ModbusEntity { get; init; }
    public string? ModbusType { get; init; }
    public bool? ModbusMostSignificantByte { get; init; }
    public bool? ModbusMostSignificantWord { get; init; }
    public string? S7Target { get; init; }
    public int? S7DbNumber { get; init; }
    public int? S7Start { get; init; }
    public int? S7Pos { get; init; }
    public int? S7MaxLen { get; init; }
    public string? S7NativeType { get; init; }
    public string? EipType { get; init; }
    public bool? LoRaMostSignificantByte { get; init; }
    public string? LoRaBitMask { get; init; }
    public double? LoRaMultiplier { get; init; }
    public int? LoRaSilenceTimeoutSeconds { get; init; }
}
