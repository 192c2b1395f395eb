namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// A driver that can tell whether an endpoint its discovery found is the device a configured endpoint dials, so a
/// scan matches its findings to the devices already configured.
/// </summary>
public interface IDiscoveryEndpointIdentityComparer
{
    /// <summary>Whether <paramref name="discoveredEndpoint"/> reaches the device <paramref name="configuredEndpoint"/> dials.</summary>
    bool MatchesConfiguredEndpoint(string discoveredEndpoint, string configuredEndpoint);
}
