/*
 * Turns a generic device's enabled tags into thing-description properties and, where the driver
 * supports commands, its addressable commands into actions, then hands both to
 * ThingDocumentBuilder.CreateDocument. Writability is gated twice: first by the driver's tag-write
 * support, then by each tag's access type.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Admission;
internal static class GenericThingBuilder
{
    public static ThingDescriptionDocument BuildGenericThingDescription(Device d)
    {
        // When the driver cannot write tags, every property comes out read-only and not writable,
        // whatever the tag's own access type.
        var writable = d.DriverInfo.SupportsTagWrites;
        // ReadOnly and Writable stay complements here; for example, a writable driver with a
        // WriteOnly tag gives ReadOnly false, Writable true and Observable false.
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t => new ThingProperty
        {
            Name = t.Name,
            Type = WotTypeMap.WotType(t.OpcUaType),
            ReadOnly = !writable || t.AccessType == TagAccessType.ReadOnly,
            Observable = t.AccessType != TagAccessType.WriteOnly,
            Href = TagSourceAddress.BuildHref(d, t),
            XsdType = WotTypeMap.XsdType(t.OpcUaType),
            PollingTimeMs = d.EffectivePollingMs(t),
            Writable = writable && t.AccessType != TagAccessType.ReadOnly,
            OpcUaType = t.OpcUaType,
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, BuildActions(d));
    }
    private static IReadOnlyList<ThingAction> BuildActions(Device d)
    {
        // Returns an empty list rather than null in this case, and the result can still be empty
        // after disabled or non-addressable commands are filtered out.
        if (!d.DriverInfo.SupportsDeviceCommands || d.Commands.Count == 0) return [];
        var actions = new List<ThingAction>();
        // Names are trimmed, a blank InputName gives an action with no inputs, and every action
        // gets one output named "Result".
        actions.AddRange(d.Commands
            .Where(c => c.Enabled && c.IsAddressable)
            .Select(c => new ThingAction
            {
                Name = c.Name.Trim(),
                Href = TagSourceAddress.BuildCommandHref(d, c),
                Inputs = string.IsNullOrWhiteSpace(c.InputName)
                    ? Array.Empty<ThingActionArgument>()
                    : [new ThingActionArgument { Name = c.InputName.Trim() }],
                Outputs = [new ThingActionArgument { Name = "Result" }],
            }));
        return actions.AsReadOnly();
    }
}
