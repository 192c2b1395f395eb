/*
 * Maps a W3C Thing Description read with Newtonsoft.Json: identity, security, base address, and
 * the properties and actions keyed by name. The namespace URIs ride along in memory only.
 */
using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.Models;

public class ThingDescription
{
    /// <summary>
    /// Kept as untyped objects so that context entries of any JSON shape deserialize.
    /// </summary>
    [JsonProperty(PropertyName = "@context")]
    public object[]? Context { get; set; }

    [JsonProperty(PropertyName = "id")]
    public string? Id { get; set; }

    [JsonProperty(PropertyName = "securityDefinitions")]
    public SecurityDefinitions? SecurityDefinitions { get; set; }

    [JsonProperty(PropertyName = "security")]
    public string[]? Security { get; set; }

    [JsonProperty(PropertyName = "@type")]
    public string[]? Type { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string? Name { get; set; }

    [JsonProperty(PropertyName = "base")]
    public string? Base { get; set; }

    [JsonProperty(PropertyName = "title")]
    public string? Title { get; set; }

    /// <summary>
    /// A null description is left out when written, where the other members follow the serializer's
    /// settings.
    /// </summary>
    [JsonProperty(PropertyName = "description", NullValueHandling = NullValueHandling.Ignore)]
    public string? Description { get; set; }

    [JsonProperty(PropertyName = "properties")]
    public Dictionary<string, Property>? Properties { get; set; }

    /// <summary>
    /// Each action name maps to its argument schemas and forms.
    /// </summary>
    [JsonProperty(PropertyName = "actions")]
    public Dictionary<string, TDAction>? Actions { get; set; }

    /// <summary>
    /// The namespace URIs of this description, in table order; not part of the serialized document.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string>? NamespaceUris { get; set; }
}
