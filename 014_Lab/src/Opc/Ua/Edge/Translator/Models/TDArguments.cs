/*
 * Describes an action's input or output: its type, named properties, and which of those names are
 * required.
 */
using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.Models;

public class TDArguments
{
    [JsonProperty(PropertyName = "type")]
    public TypeEnum Type { get; set; }

    [JsonProperty(PropertyName = "properties")]
    public Dictionary<string, Property>? Properties { get; set; }

    [JsonProperty(PropertyName = "required")]
    public string[]? Required { get; set; }
}
