/*
 * Holds the thing-description builders for charge points, EIP, EIP variant and S7 devices. Each
 * builder maps a device's enabled tags to properties and passes them to
 * ThingDocumentBuilder.CreateDocument. The charge-point builder makes every property read-only and
 * attaches a fixed list of command actions. The EIP builders add a native EIP type name. The S7
 * builder picks a plain or an addressed form from the device's access mode. Outside the
 * charge-point builder, writability follows only the tag's access type.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Admission;
internal static class ChargePointThingBuilder
{
    /// <summary>
    /// Name of the first input on every charge-point action, placed ahead of the command-specific
    /// arguments.
    /// </summary>
    private const string ChargePointArgument = "ChargePointId";
    /// <summary>
    /// A single output list holding one "Result" argument, shared by every action that Action
    /// builds.
    /// </summary>
    private static readonly IReadOnlyList<ThingActionArgument> EmptyOutputs = [new() { Name = "Result" }];
    /// <summary>
    /// Built once when the type initialises, and the same instances go into every charge-point
    /// document. For example, UnlockConnector ends up with the inputs ChargePointId, then
    /// ConnectorId.
    /// </summary>
    public static IReadOnlyList<ThingAction> Commands { get; } =
    [
        Action("ChangeAvailability", "ConnectorId", "Type"),
        Action("ChangeConfiguration", "Key", "Value"),
        Action("ClearCache"),
        Action("GetConfiguration", "Key"),
        Action("RemoteStartTransaction", "IdTag"),
        Action("RemoteStopTransaction", "TransactionId"),
        Action("GetTransactionStatus", "TransactionId"),
        Action("Reset"),
        Action("UnlockConnector", "ConnectorId"),
        Action("SetChargingProfile", "ConnectorId", "Limit", "NumberOfPhases"),
        Action("SetVariables", "ComponentName", "VariableName", "AttributeType", "AttributeValue"),
        Action("GetVariables", "ComponentName", "VariableName", "AttributeType"),
    ];
    /// <summary>
    /// Keeps inputs in a fixed order: ChargePointId first, then the arguments in the order given.
    /// With no arguments, the only input is ChargePointId.
    /// </summary>
    private static ThingAction Action(string name, params string[] arguments)
    {
        var inputs = new List<ThingActionArgument> { new() { Name = ChargePointArgument } };
        inputs.AddRange(arguments.Select(a => new ThingActionArgument { Name = a }));
        return new()
        {
            Name = name,
            Inputs = inputs.AsReadOnly(),
            Outputs = EmptyOutputs
        };
    }
    /// <summary>
    /// No property is writable, so the device can only be acted on through the Commands actions.
    /// </summary>
    public static ThingDescriptionDocument BuildChargePointThingDescription(Device d)
    {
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
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, Commands);
    }
}
internal static class EipThingBuilder
{
    public static ThingDescriptionDocument BuildEipThingDescription(Device d)
    {
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t => new ThingProperty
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
            EipType = NativeTypeMaps.EipType(t.OpcUaType),
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, null);
    }
}
/// <summary>
/// Yields the same property set as EipThingBuilder, including the native EIP type name.
/// </summary>
internal static class EipVariantThingBuilder
{
    public static ThingDescriptionDocument BuildEipVariantThingDescription(Device d)
    {
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t => new ThingProperty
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
            EipType = NativeTypeMaps.EipType(t.OpcUaType),
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, null);
    }
}
internal static class S7ThingBuilder
{
    public static ThingDescriptionDocument BuildS7ThingDescription(Device d)
    {
        // Access by name gets no S7 addressing fields; access by address gets the full
        // addressed form below.
        if (d.S7Access == S7Access.ByName) return BuildBasic(d);
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t =>
        {
            // A tag with no target area is treated as a data block.
            var target = t.S7Target ?? S7TargetArea.DataBlock;
            // A process-output target always gets DB number 0; other areas use the tag's number,
            // or 1 when unset. Start byte defaults to 0. Bit position is set only for Boolean tags
            // (default 0) and maximum length only for String tags (default 254); both are null
            // otherwise. For example, an unset String tag gets DB 1, start 0, max length 254 and
            // no bit position.
            var p = new ThingProperty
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
                S7Target = TagSourceAddress.S7TargetToken(target),
                S7DbNumber = target == S7TargetArea.ProcessOutput ? 0 : (t.S7DbNumber ?? 1),
                S7Start = t.S7StartByte ?? 0,
                S7Pos = t.OpcUaType == OpcUaDataType.Boolean ? (t.S7BitPosition ?? 0) : null,
                S7MaxLen = t.OpcUaType == OpcUaDataType.String ? (t.S7MaxLength ?? 254) : null,
                S7NativeType = NativeTypeMaps.S7Type(t.OpcUaType, t.S7TextType),
            };
            return p;
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, null);
    }
    /// <summary>
    /// Carries the same common fields as the addressed form but leaves out the S7 target, DB
    /// number, offsets, length and native type.
    /// </summary>
    private static ThingDescriptionDocument BuildBasic(Device d)
    {
        var props = ThingDocumentBuilder.GetEnabledTags(d).Select(t => new ThingProperty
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
        }).ToList();
        return ThingDocumentBuilder.CreateDocument(d, props, null);
    }
}
