/*
 * Holds a fixed set of simulated device models, each a slug, display name, default instance and
 * list of typed channels, and looks them up by slug. It also turns a channel's OpcUaDataType into
 * the three forms a Thing Description needs: a NodeId, an XSD scalar name and a TypeEnum.
 * BuildHref packs a channel's default and enumerated values into a polling href query. The models
 * and helpers are read together when a driver builds one property per channel.
 */
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Static catalog of the server-side simulated device models. Includes the virtual
/// <c>type-showcase</c> model that exposes an instance of the OPC UA built-in
/// data types (UA Part 6, the BuiltInType enumeration).
/// </summary>
internal static class SimulatedDeviceCatalog
{
    /// <summary>
    /// Built once, when the class is first initialized, and then shared by every caller; it is
    /// never rebuilt or changed.
    /// </summary>
    public static IReadOnlyList<SimModel> Models { get; } = BuildModels();

    public static SimModel? FindBySlug(string? slug)
    {
        // A null, empty or whitespace-only slug returns null without scanning the models.
        if (string.IsNullOrWhiteSpace(slug)) return null;
        // Matching is ordinal and ignores case, so "Power-Meter" finds the "power-meter" model.
        // The first match wins, and no match gives null.
        return Models.FirstOrDefault(m => string.Equals(m.Slug, slug, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>OPC UA built-in data type NodeId for a Part 6 BuiltInType.</summary>
    public static string OpcUaTypeNodeId(OpcUaDataType type) =>
        Lab.Desktop.Application.EdgeRuntime.NodeManager.OpcUaBuiltInTypes.NodeId(type);

    /// <summary>XSD scalar given to the channel form and value.schema for a data type.</summary>
    public static string XsdType(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => "xsd:boolean",
        OpcUaDataType.Float => "xsd:float",
        OpcUaDataType.Double => "xsd:double",
        OpcUaDataType.String or OpcUaDataType.Guid => "xsd:string",
        OpcUaDataType.DateTime => "xsd:dateTime",
        OpcUaDataType.ByteString => "xsd:base64Binary",
        _ => "xsd:int",
    };

    /// <summary>
    /// TypeEnum carried on the mapped AssetVariable. String-like types fall back
    /// to String where no dedicated enum exists, so every channel maps.
    /// </summary>
    public static TypeEnum ToTypeEnum(OpcUaDataType type) => type switch
    {
        OpcUaDataType.Boolean => TypeEnum.Bool,
        OpcUaDataType.Float or OpcUaDataType.Double => TypeEnum.Float,
        OpcUaDataType.SByte or OpcUaDataType.Byte or
        OpcUaDataType.Int16 or OpcUaDataType.UInt16 or
        OpcUaDataType.Int32 or OpcUaDataType.UInt32 or
        OpcUaDataType.Int64 or OpcUaDataType.UInt64 => TypeEnum.Int,
        OpcUaDataType.ByteString => TypeEnum.Bytes,
        _ => TypeEnum.String, // String, DateTime, Guid carry their native text form
    };

    /// <summary>Polling href carrying default/values hints for the live service.</summary>
    public static string BuildHref(SimChannel channel)
    {
        // The channel name follows a single slash with no further encoding. For example,
        // "ProcessValue", which has neither a default nor values, stays "/ProcessValue".
        var href = "/" + channel.Name;
        // Hints are collected in order, so default always comes before values in the query.
        var query = new List<string>();
        // Invariant culture keeps number formatting stable across machine locales: 230f becomes
        // "230" and 2.5f becomes "2.5", never "2,5". Strings such as "Stop" pass through
        // unchanged.
        if (channel.Default is not null)
            query.Add("default=" + Convert.ToString(channel.Default, CultureInfo.InvariantCulture));
        // The pattern needs a non-null array with at least one entry, so an empty array adds no
        // values hint. Entries are joined with ';', for example "values=Run;Stop;Pause;Fault".
        if (channel.Values is { Length: > 0 })
            query.Add("values=" + string.Join(";", channel.Values));
        // "?" is added only when there is at least one hint. For example, RunStatus gives
        // "/RunStatus?default=Stop&values=Run;Stop;Pause;Fault" and SetPoint gives
        // "/SetPoint?default=50".
        return query.Count > 0 ? href + "?" + string.Join("&", query) : href;
    }

    /// <summary>
    /// Five models. Their order here sets the order of discovered endpoints and of the slugs listed
    /// in the unknown-model error. Only SetPoint is marked writable, and the type-showcase model
    /// has fifteen channels, one per data type the helpers map.
    /// </summary>
    private static IReadOnlyList<SimModel> BuildModels() =>
    [
        new SimModel("universal-controller", "Universal Controller", "UC-01", new[]
        {
            new SimChannel("ProcessValue", SimulatedSignalKind.Sine, OpcUaDataType.Float, PollingMs: 1000),
            new SimChannel("SetPoint", SimulatedSignalKind.SetpointHold, OpcUaDataType.Float, Writable: true, Default: 50f),
            new SimChannel("Output", SimulatedSignalKind.Ramp, OpcUaDataType.Float),
            new SimChannel("RunStatus", SimulatedSignalKind.EnumString, OpcUaDataType.String, Default: "Stop", Values: new[] { "Run", "Stop", "Pause", "Fault" }),
        }),
        new SimModel("power-meter", "Electrical Power Meter", "PM-01", new[]
        {
            new SimChannel("Voltage", SimulatedSignalKind.RandomWalk, OpcUaDataType.Float, Default: 230f, PollingMs: 250),
            new SimChannel("Current", SimulatedSignalKind.RandomWalk, OpcUaDataType.Float, Default: 10f, PollingMs: 250),
            new SimChannel("ActivePower", SimulatedSignalKind.RandomWalk, OpcUaDataType.Float, Default: 2300f, PollingMs: 250),
            new SimChannel("PowerFactor", SimulatedSignalKind.Sine, OpcUaDataType.Float),
            new SimChannel("Frequency", SimulatedSignalKind.RandomWalk, OpcUaDataType.Float, Default: 60f, PollingMs: 250),
        }),
        new SimModel("counter", "Production Counter", "CNT-01", new[]
        {
            new SimChannel("Count", SimulatedSignalKind.Counter, OpcUaDataType.Int32, Default: 0),
            new SimChannel("Rate", SimulatedSignalKind.RandomWalk, OpcUaDataType.Float, Default: 100f),
            new SimChannel("Running", SimulatedSignalKind.ToggleBool, OpcUaDataType.Boolean),
        }),
        new SimModel("status-panel", "Status Panel", "STS-01", new[]
        {
            new SimChannel("State", SimulatedSignalKind.EnumString, OpcUaDataType.String, Default: "Run", Values: new[] { "Run", "Stop", "Pause", "Fault" }),
            new SimChannel("Alarm", SimulatedSignalKind.ToggleBool, OpcUaDataType.Boolean),
            new SimChannel("Uptime", SimulatedSignalKind.Counter, OpcUaDataType.Int64, Default: 0L),
        }),
        // Exposes one channel for each OPC UA built-in data type in the catalog.
        new SimModel("type-showcase", "Type Showcase", "SHOW-01", new[]
        {
            new SimChannel("Bool", SimulatedSignalKind.ToggleBool, OpcUaDataType.Boolean),
            new SimChannel("SByte", SimulatedSignalKind.Sine, OpcUaDataType.SByte),
            new SimChannel("Byte", SimulatedSignalKind.Ramp, OpcUaDataType.Byte),
            new SimChannel("Int16", SimulatedSignalKind.Sine, OpcUaDataType.Int16),
            new SimChannel("UInt16", SimulatedSignalKind.Counter, OpcUaDataType.UInt16, Default: 0),
            new SimChannel("Int32", SimulatedSignalKind.Sine, OpcUaDataType.Int32),
            new SimChannel("UInt32", SimulatedSignalKind.Counter, OpcUaDataType.UInt32, Default: 0),
            new SimChannel("Int64", SimulatedSignalKind.Counter, OpcUaDataType.Int64, Default: 0L),
            new SimChannel("UInt64", SimulatedSignalKind.Counter, OpcUaDataType.UInt64, Default: 0L),
            new SimChannel("Float", SimulatedSignalKind.Sine, OpcUaDataType.Float),
            new SimChannel("Double", SimulatedSignalKind.Sine, OpcUaDataType.Double),
            new SimChannel("String", SimulatedSignalKind.EnumString, OpcUaDataType.String, Default: "Alpha", Values: new[] { "Alpha", "Bravo", "Charlie" }),
            new SimChannel("DateTime", SimulatedSignalKind.Clock, OpcUaDataType.DateTime),
            new SimChannel("Guid", SimulatedSignalKind.RandomGuid, OpcUaDataType.Guid),
            new SimChannel("ByteString", SimulatedSignalKind.RandomBytes, OpcUaDataType.ByteString),
        }),
    ];
}
