/*
 * Holds one form of a Thing Description entry: the address, its operations, content type and
 * polling interval.
 */
using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.Models;

public class GenericForm
{
    [JsonProperty(PropertyName = "href")]
    public string? Href { get; set; }

    [JsonProperty(PropertyName = "op")]
    public Op[]? Op { get; set; }

    [JsonProperty(PropertyName = "type")]
    public TypeString Type { get; set; }

    /// <summary>
    /// A missing pollingTime leaves zero.
    /// </summary>
    [JsonProperty(PropertyName = "pollingTime", Required = Required.Default)]
    public long PollingTime { get; set; }
}
