using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>Reads the name of the Wi-Fi network this computer is connected to.</summary>
public interface ICurrentWiFiNetwork
{
    /// <summary>The connected network's SSID; null when it is not known.</summary>
    string? ConnectedSsid();
}

/// <summary>Reads and opens the station's inbound firewall rules for its listeners.</summary>
public interface IStationFirewallManager
{
    /// <summary>Whether the rule for the listener on this port lets connections in.</summary>
    Task<FirewallRuleState> GetStateAsync(StationFirewallRule rule, int port, CancellationToken cancellationToken = default);

    /// <summary>Opens the rule for the listener on this port and answers the state it ends in.</summary>
    Task<FirewallRuleState> AllowAsync(StationFirewallRule rule, int port, CancellationToken cancellationToken = default);
}
