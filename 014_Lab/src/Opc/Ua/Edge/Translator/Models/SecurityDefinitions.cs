using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.Models;

public class SecurityDefinitions
{
    [JsonProperty(PropertyName = "nosec_sc", Required = Required.Default)]
    public NosecSc? NosecSc { get; set; }
}

public class NosecSc
{
    [JsonProperty(PropertyName = "scheme", Required = Required.Default)]
    public string? Scheme { get; set; }
}
