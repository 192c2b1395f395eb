namespace Opc.Ua.Edge.Translator.Models;

public sealed class ProtocolDiscoveryResult
{
    public required string Endpoint { get; init; }
    public string? SuggestedName { get; init; }
    /// <summary>
    /// True unless the discovery sets it otherwise.
    /// </summary>
    public bool BrowseChannels { get; init; } = true;

    /// <summary>
    /// The device's Thing Description where the discovery produced one. Null otherwise.
    /// </summary>
    public ThingDescription? Description { get; init; }
}
