/*
 * Builds a WoT thing description for an OPC UA device by turning each enabled tag into a thing
 * property and wrapping the list with the device identity through
 * ThingDocumentBuilder.CreateDocument. The property fields match the EtherNet/IP builder's, except
 * that a SignalKind is set in place of a native EIP type.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Admission;

/// <summary>
/// Builds the WoT thing description of an OPC UA device.
/// </summary>
internal static class OpcUaThingBuilder
{
    /// <summary>
    /// Builds the document, exposing each tag as a thing property.
    /// </summary>
    public static ThingDescriptionDocument BuildOpcUaDocument(Device device)
    {
        // A SignalKind already set on the tag is kept as is; only when it is null is a default
        // chosen from the tag's type, access and address.
        var properties = ThingDocumentBuilder
            .GetEnabledTags(device)
            .Select(tag => new ThingProperty
            {
                Name = tag.Name,
                Type = WotTypeMap.WotType(tag.OpcUaType),
                ReadOnly = tag.AccessType == TagAccessType.ReadOnly,
                Observable = tag.AccessType != TagAccessType.WriteOnly,
                Href = TagSourceAddress.BuildHref(device, tag),
                XsdType = WotTypeMap.XsdType(tag.OpcUaType),
                PollingTimeMs = device.EffectivePollingMs(tag),
                Writable = tag.AccessType != TagAccessType.ReadOnly,
                OpcUaType = tag.OpcUaType,
                SignalKind = tag.SignalKind ?? SimulatedSignalKindCompatibility.Default(
                    tag.OpcUaType,
                    tag.AccessType,
                    tag.Address)
            })
            .ToList();

        // Actions are omitted, so the resulting document lists none.
        return ThingDocumentBuilder.CreateDocument(device, properties);
    }
}
