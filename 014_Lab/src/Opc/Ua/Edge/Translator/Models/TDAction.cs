/*
 * Maps one Thing Description action: its input and output argument schemas and the forms that
 * reach it.
 */
using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.Models;

public class TDAction
{
    [JsonProperty(PropertyName = "input", Required = Required.Default)]
    public TDArguments? Input { get; set; }

    [JsonProperty(PropertyName = "output", Required = Required.Default)]
    public TDArguments? Output { get; set; }

    /// <summary>
    /// Forms stay untyped, so entries of any JSON shape deserialize.
    /// </summary>
    [JsonProperty(PropertyName = "forms", Required = Required.Default)]
    public object[]? Forms { get; set; }
}
