using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Binds a general screen to one unit: raw declared addresses
/// get the unit segment, unit text and channel-name tokens
/// resolve against the unit's own process model. The given
/// definition stays unchanged; the result is a detached copy.
/// </summary>
public sealed class UnitScreenResolver
{
    private readonly ProcessModel processModel;
    private readonly Unit processUnit;

    /// <summary>The segment {unit} resolves to.</summary>
    public string UnitSegment { get; }

    /// <summary>The identity {unit} resolves to. Identity,
    /// not segment: two units whose segments collide stay two
    /// distinct entities.
    /// </summary>
    public string UnitId { get; }

    /// <summary>The text {unit.name} resolves to.</summary>
    public string UnitName { get; }
    public UnitScreenResolver(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);
        processModel = model;
        processUnit = unit;
        // The segment is derived from the name, so two units with colliding names share one
        // segment. UnitId exists to tell such units apart.
        UnitSegment = Domain.Components.Communication.Configuration.TagAddressing.Segment(
            unit.Name);
        UnitId = unit.Id.ToString();
        UnitName = unit.Name;
    }
    /// <summary>
    /// The model's channel DISPLAY name for one channel segment,
    /// falling back to the segment when none matches.
    /// </summary>
    public string ChannelDisplayName(string channelSegment)
    {
        // This matches on the model channel's segment, not its raw name. The first match wins, and
        // an unknown segment is shown as it is.
        ProcessChannel? channel = processModel.Channels.FirstOrDefault(
            candidate => string.Equals(
                Domain.Components.Communication.Configuration.TagAddressing.Segment(candidate.Name),
                channelSegment, StringComparison.Ordinal));
        return channel is null
            ? channelSegment
            : processModel.DisplayName(channel, processUnit);
    }
    /// <summary>
    /// The bound copy, with fresh identity.
    /// </summary>
    public DashboardDefinition Resolve(DashboardDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Every edit below goes to the copy. Texts are read from the original, but component
        // fields are read from the copy.
        DashboardDefinition resolved =
            definition.CreateDetachedCopy();
        resolved.Name = ResolveText(definition.Name);
        resolved.Description =
            definition.Description is { } text
                ? ResolveText(text) : null;
        foreach (DashboardComponent component in
            resolved.Components)
        {
            component.Name = ResolveText(component.Name);
            component.Caption = ResolveText(component.Caption);
            component.PropertiesJson = ResolvePropertyBag(
                component.PropertiesJson);
        }
        // This runs after the property bags are resolved, so ids inside the JSON are not
        // retargeted.
        RetargetIdentity(resolved);
        return resolved;
    }
    /// <summary>
    /// One declared address: {unit} to the segment.
    /// Unset stays as it is.
    /// </summary>
    public string ResolveAddress(string address)
        => string.IsNullOrEmpty(address)
            ? address
            : address.Replace(
                UnitScreenTokens.Unit, UnitSegment,
                StringComparison.Ordinal);
    /// <summary>
    /// A non-address text: {unit.name} becomes the unit's name
    /// and channel-name tokens bind to the unit's display names.
    /// </summary>
    public string ResolveText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        // The unit name is substituted first. A unit name that contains a channel token would
        // therefore be bound as well.
        string unitName = text.Contains(
            UnitScreenTokens.UnitName, StringComparison.Ordinal)
            ? text.Replace(
                UnitScreenTokens.UnitName, UnitName,
                StringComparison.Ordinal)
            : text;
        return BindChannelTokens(unitName);
    }
    /// <summary>
    /// The generic bag, key-aware: a declared-address key's
    /// value resolves as an address, and a nested object INHERITS
    /// that role into plain-string values, the unit key's bare
    /// {unit} resolves to the unit's identity, and other strings
    /// resolve as text. Unparsable JSON is returned unchanged.
    /// </summary>
    public string? ResolvePropertyBag(string? propertiesJson)
    {
        if (string.IsNullOrWhiteSpace(propertiesJson))
        {
            return propertiesJson;
        }
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(propertiesJson);
        }
        catch (JsonException)
        {
            return propertiesJson;
        }
        // The JSON is reserialized only when something changed, so untouched bags keep their exact
        // formatting.
        return node is not null && ResolveInPlace(node, false)
            ? node.ToJsonString()
            : propertiesJson;
    }
    private bool ResolveInPlace(JsonNode node, bool isAddress)
    {
        bool changed = false;
        switch (node)
        {
            case JsonObject o:
                // The keys are copied first because assigning o[key] while enumerating the object
                // would break the enumeration.
                foreach (string key in o
                    .Select(static pair => pair.Key).ToArray())
                {
                    JsonNode? child = o[key];
                    // The address role is inherited downward. Once a key is an address key, every
                    // nested string resolves as an address, whatever its own key.
                    bool childAddress = isAddress
                        || Lab.Desktop.Application.Presentation.Dashboard.Canvas
                            .ComponentCatalog.IsAddressProperty(key);
                    if (child is JsonValue value
                        && value.TryGetValue(out string? text))
                    {
                        // Address resolution takes precedence. A "Unit" key inside an address
                        // object resolves {unit} to the segment and not to the identity.
                        string resolved = childAddress
                            ? ResolveAddress(text)
                            : IsChannelKey(key)
                                ? ResolveChannelName(text)
                                : ResolveText(text);
                        if (!string.Equals(resolved, text, StringComparison.Ordinal))
                        {
                            o[key] = resolved;
                            changed = true;
                        }
                    }
                    else
                    {
                        // A non-string child can be a number, a boolean or an object. A null child
                        // would make this call throw.
                        changed |= ResolveInPlace(child!, childAddress);
                    }
                }
                break;
            case JsonArray arr:
                for (int i = 0; i < arr.Count; i++)
                {
                    JsonNode? child = arr[i];
                    if (child is JsonValue value
                        && value.TryGetValue(out string? text))
                    {
                        // Array elements have no key, so they follow only the inherited role. The
                        // "Unit" identity rule never applies here.
                        string resolved = isAddress
                            ? ResolveAddress(text)
                            : ResolveText(text);
                        if (!string.Equals(resolved, text, StringComparison.Ordinal))
                        {
                            arr[i] = resolved;
                            changed = true;
                        }
                    }
                    else
                    {
                        changed |= ResolveInPlace(child!, isAddress);
                    }
                }
                break;
        }
        return changed;
    }
    /// <summary>
    /// A property key whose value references a unit, not
    /// display text.
    /// </summary>
    private static bool IsChannelKey(string key)
        => key.Equals("Unit", StringComparison.Ordinal);
    /// <summary>
    /// Bare {unit} as identity: the current unit's IDENTITY,
    /// UnitId, so two units whose segments collide stay distinct.
    /// Any other value stays as it is.
    /// </summary>
    private string ResolveChannelName(string address)
        => string.Equals(address, UnitScreenTokens.Unit, StringComparison.Ordinal)
            ? UnitId
            : address;
    private string BindChannelTokens(string text)
    {
        const string Prefix = UnitScreenTokens.ChannelNamePrefix;
        // The Contains check avoids regex work on most texts. A token with no closing brace is
        // never matched and stays literal.
        return !text.Contains(Prefix, StringComparison.Ordinal)
            ? text
            : System.Text.RegularExpressions.Regex.Replace(
                text,
                "\\{channel\\.name:(?<segment>[^}]*)\\}",
                match => ChannelDisplayName(
                    match.Groups["segment"].Value));
    }
    /// <summary>Fills the definition with fresh identity.</summary>
    private static void RetargetIdentity(
        DashboardDefinition definition)
    {
        definition.Id = Guid.NewGuid();
        // ToDictionary throws if two components share an id.
        var mapping = definition.Components.ToDictionary(
            static component => component.Id,
            static _ => Guid.NewGuid());
        foreach (DashboardComponent component in
            definition.Components)
        {
            // Components are remapped first, so that nodes below can point at their components'
            // new ids.
            component.Id = mapping[component.Id];
        }
        foreach (DashboardConnectionNetwork network in
            definition.ConnectionNetworks)
        {
            Dictionary<Guid, Guid> nodeMapping = network.Nodes.ToDictionary(
                static node => node.Id,
                static _ => Guid.NewGuid());
            network.Id = Guid.NewGuid();
            foreach (DashboardConnectionNode node in
                network.Nodes)
            {
                node.Id = nodeMapping[node.Id];
                node.NetworkId = network.Id;
                // A node whose component is not in this definition gets Guid.Empty rather than
                // keeping a stale id.
                node.ComponentId = node.ComponentId is { } cid
                    ? mapping.GetValueOrDefault(cid)
                    : null;
            }
            foreach (DashboardConnectionSegment segment in
                network.Segments)
            {
                segment.Id = Guid.NewGuid();
                segment.NetworkId = network.Id;
                // An endpoint outside this network's nodes keeps its old id unchanged.
                segment.StartNodeId = nodeMapping.GetValueOrDefault(
                    segment.StartNodeId, segment.StartNodeId);
                segment.EndNodeId = nodeMapping.GetValueOrDefault(
                    segment.EndNodeId, segment.EndNodeId);
                foreach (DashboardConnectionWaypoint waypoint in
                    segment.Waypoints)
                {
                    waypoint.Id = Guid.NewGuid();
                    waypoint.SegmentId = segment.Id;
                }
            }
        }
    }
}
