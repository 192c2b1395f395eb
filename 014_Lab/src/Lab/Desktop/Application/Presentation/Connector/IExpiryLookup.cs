namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// A communication service that can say when the configuration of an asset began to be served. A device line written
/// before that moment describes the configuration that came before, so the Connector does not show it as the
/// device's error. A service without this lookup cannot tell, and its lines are taken as they come.
/// </summary>
public interface IExpiryLookup
{
    /// <summary>When the asset's current configuration was applied; null before any load that served it.</summary>
    DateTimeOffset? GetExpiry(string assetName);
}
