/*
 * Builds a LoRa device's thing description from its enabled tags, with no actions. Every property
 * is read-only and not writable, and each one carries the tag's LoRa decoding settings.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Admission;
internal static class LoRaThingBuilder
{
    public static ThingDescriptionDocument BuildLoRaThingDescription(Device d)
    {
        // MostSignificantByte defaults to false when unset, and a blank bit mask becomes null. A
        // negative device silence timeout is clamped to 0, so -5 becomes 0.
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t => new ThingProperty
        {
            Name = t.Name,
            Type = WotTypeMap.WotType(t.OpcUaType),
            ReadOnly = true,
            Observable = t.AccessType != TagAccessType.WriteOnly,
            Href = TagSourceAddress.BuildHref(d, t),
            XsdType = WotTypeMap.XsdType(t.OpcUaType),
            PollingTimeMs = d.EffectivePollingMs(t),
            Writable = false,
            OpcUaType = t.OpcUaType,
            LoRaMostSignificantByte = t.MostSignificantByte ?? false,
            LoRaBitMask = string.IsNullOrWhiteSpace(t.LoRaBitMask) ? null : t.LoRaBitMask.Trim(),
            LoRaMultiplier = t.LoRaMultiplier,
            LoRaSilenceTimeoutSeconds = Math.Max(0, d.LoRaWanSilenceTimeoutSeconds),
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, null);
    }
}
