/*
 * Answers every firewall state query and allow request with Unsupported through already completed
 * tasks, so nothing on the station is changed.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Lab.Desktop.Application.Services.Communication;

/// <summary>Used where the station cannot manage firewall rules; every rule reports as unsupported.</summary>
public sealed class UnsupportedStationFirewallManager : IStationFirewallManager
{
    /// <summary>
    /// Rule, port and token are ignored; the result never varies.
    /// </summary>
    public Task<FirewallRuleState> GetStateAsync(StationFirewallRule rule, int port, CancellationToken cancellationToken = default) => Task.FromResult(FirewallRuleState.Unsupported);
    /// <summary>
    /// Adds no rule, so callers get the same Unsupported state as from GetStateAsync.
    /// </summary>
    public Task<FirewallRuleState> AllowAsync(StationFirewallRule rule, int port, CancellationToken cancellationToken = default) => Task.FromResult(FirewallRuleState.Unsupported);
}
