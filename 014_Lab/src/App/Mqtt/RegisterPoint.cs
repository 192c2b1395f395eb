namespace App.Mqtt;

using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

/// <summary>
/// One immutable stored table range with its contextual DAI codec.
/// </summary>
internal sealed class RegisterPoint
{
    private readonly AssetTag codec;

    private RegisterPoint(ModbusMapEntry entry)
    {
        this.EntryId = entry.Id;
        this.Area = entry.Area;
        this.Start = entry.Register;
        this.Count = entry.Registers;
        this.Type = entry.DataType;
        this.Writable = entry.Writable;
        this.TagId = entry.SourceTagId;
        this.VariableId = entry.SourceVariableId;
        this.AlarmId = entry.SourceAlarmId;
        this.AlarmValue = entry.AlarmValue;
        this.Place = entry.Place;
        // The codec is built once per point, and its name, type and byte and word order come
        // straight from the stored row.
        this.codec = new()
        {
            Name = entry.Place,
            Type = DataTypeName(entry.DataType),
            IsBigEndian = entry.MostSignificantByte,
            IsMostSignificantWordFirst = entry.MostSignificantWord,
        };
    }

    /// <summary>
    /// Gets the source tag identity, when the entry has one.
    /// </summary>
    public Guid? TagId { get; }

    /// <summary>
    /// Gets the source variable identity, when the entry has one.
    /// </summary>
    public Guid? VariableId { get; }

    /// <summary>Gets the source alarm identity, when the entry has one.</summary>
    public Guid? AlarmId { get; }

    /// <summary>Gets the served alarm value of the entry.</summary>
    public ServedAlarmValue AlarmValue { get; }

    /// <summary>Gets the place name of the entry.</summary>
    public string Place { get; }

    /// <summary>Gets the stable persisted entry identity used to verify a command's target.</summary>
    public Guid EntryId { get; }

    /// <summary>Gets the Modbus/OPC UA data class.</summary>
    public ModbusRegisterEntity Area { get; }

    /// <summary>Gets the first Modbus address.</summary>
    public int Start { get; }

    /// <summary>Gets the number of contiguous addresses/words occupied.</summary>
    public int Count { get; }

    /// <summary>Gets the inclusive last Modbus address.</summary>
    public int Last => this.Start + this.Count - 1;

    /// <summary>Gets the numeric type semantics used by the OPC DAI codec.</summary>
    public OpcUaDataType Type { get; }

    /// <summary>Gets whether PDU writes are allowed to change the tag state.</summary>
    public bool Writable { get; }

    /// <summary>Gets the codec that defines word order/byte significance for a multi-word value.</summary>
    public AssetTag Codec => this.codec;

    /// <summary>Gets whether the area stores/accesses one addressable bit per address.</summary>
    public bool IsBit => ModbusPointShape.IsBitClass(this.Area);

    /// <summary>
    /// Validates one contiguous persisted entry against its DAI data type and codec.
    /// </summary>
    /// <param name="entry">The row to describe.</param>
    /// <returns>A point, or <c>null</c> for an invalid entry.</returns>
    public static RegisterPoint? Create(ModbusMapEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A row that fails storage validation is rejected before any codec is built.
        if (entry.CheckStorable() is not null)
        {
            return null;
        }

        var point = new RegisterPoint(entry);
        // Bit tables such as coils skip codec validation since they hold one bit per address; word
        // tables must pass it for their word count, e.g. two words for a 32-bit value. The cast to
        // ushort assumes a count of at most 65535.
        return !point.IsBit && ModbusValueCodec.ValidateTag(point.Codec, (ushort)point.Count, false) is not null ? null : point;
    }

    /// <summary>Maps domain data types to the store's DAI type vocabulary.</summary>
    internal static string DataTypeName(OpcUaDataType type)
    {
        // Types with no explicit mapping fall back to their enum name, so a new data type passes
        // through unchanged and then relies on codec validation in Create to reject it if
        // unsupported.
        return
            type switch
            {
                OpcUaDataType.Boolean => "Boolean",
                OpcUaDataType.Int16 => "Short",
                OpcUaDataType.UInt16 => "UnsignedShort",
                OpcUaDataType.Int32 => "Integer",
                OpcUaDataType.Float => "Float",
                OpcUaDataType.String => "String",
                _ => type.ToString(),
            };
    }
}
