/*
 * Builds a WoT thing description for a device by mapping each enabled tag to a thing property and
 * wrapping the list with the device identity through ThingDocumentBuilder.CreateDocument. Each
 * property's types come from the tag's OpcUaType, its access flags from its AccessType, and
 * EipType is also derived from the OpcUaType.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Admission;

/// <summary>
/// Builds the WoT thing description of an EtherNet/IP (CIP) device.
/// </summary>
internal static class EipThingBuilder2
{
    /// <summary>
    /// Builds the document, exposing each tag as a thing property.
    /// </summary>
    public static ThingDescriptionDocument BuildEipDocument(Device device)
    {
        // A ReadOnly tag gets ReadOnly true and Writable false, a WriteOnly tag gets Observable
        // false, and any other access is readable, writable and observable.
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
                EipType = NativeTypeMaps.EipType(tag.OpcUaType)
            })
            .ToList();

        // No actions are passed, so the document carries an empty Actions list.
        return ThingDocumentBuilder.CreateDocument(device, properties);
    }
}
