using Lab.Desktop.Domain.Components.Communication.Abstractions;
namespace Lab.Desktop.Application.Services.Communication;

/// <summary>Used where the connected network cannot be read; it never reports an SSID.</summary>
public sealed class UnavailableCurrentWiFiNetwork : ICurrentWiFiNetwork
{
    /// <summary>
    /// Null is the only answer, so callers must treat a missing SSID as "not known" rather than
    /// "not connected".
    /// </summary>
    public string? ConnectedSsid() => null;
}
