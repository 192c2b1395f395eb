/*
 * Builds a Modbus device's thing description from its enabled tags, with no actions. Writability
 * follows only each tag's access type. Each property adds the Modbus type name, the register
 * entity and the byte and word order the register codec needs.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Admission;
internal static class ModbusThingBuilder
{
    public static ThingDescriptionDocument BuildModbusThingDescription(Device d)
    {
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t =>
        {
            // A tag without an explicit entity gets one chosen from its data type and access type
            // by TagSourceAddress.DefaultModbusEntity.
            var entity = t.ModbusEntity ?? TagSourceAddress.DefaultModbusEntity(t.OpcUaType, t.AccessType);
            // When the tag leaves byte order and word order unset, both default to true, meaning
            // most significant first.
            return new ThingProperty
            {
                Name = t.Name,
                Type = WotTypeMap.WotType(t.OpcUaType),
                ReadOnly = t.AccessType == TagAccessType.ReadOnly,
                Observable = t.AccessType != TagAccessType.WriteOnly,
                Href = TagSourceAddress.BuildHref(d, t),
                XsdType = WotTypeMap.XsdType(t.OpcUaType),
                PollingTimeMs = d.EffectivePollingMs(t),
                Writable = t.AccessType != TagAccessType.ReadOnly,
                OpcUaType = t.OpcUaType,
                ModbusType = ToModbusType(t.OpcUaType),
                ModbusEntity = entity.ToString(),
                ModbusMostSignificantByte = t.MostSignificantByte ?? true,
                ModbusMostSignificantWord = t.MostSignificantWord ?? true,
            };
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, null);
    }

    /// <summary>
    /// The Modbus type name the register codec reads, as the served register map names it.
    /// </summary>
    internal static string ToModbusType(OpcUaDataType value) => App.Mqtt.RegisterPoint.DataTypeName(value);
}
