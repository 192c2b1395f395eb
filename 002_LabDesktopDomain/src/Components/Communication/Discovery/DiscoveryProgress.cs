namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>A snapshot of a discovery scan that is still running.</summary>
/// <param name="Message">What the scan is doing next.</param>
/// <param name="Step">What the running step is scanning right now.</param>
/// <param name="RefusedChannels">
/// Channel kinds whose scan the device refused (SNMP message size): surfaced
/// in the run's Issues.
/// </param>
public sealed record DiscoveryProgress(
    int Completed,
    int? Total = null,
    string? Message = null,
    IReadOnlyList<DiscoveryRefusal>? RefusedChannels = null,
    DiscoveryStep? Step = null)
{
    /// <summary>
    /// The run's refusal tally: the refusals' counts summed, zero when the
    /// step refused nothing.
    /// </summary>
    public static int CountRefused(IReadOnlyList<DiscoveryRefusal>? refused)
        => refused?.Sum(static entry => entry.Count) ?? 0;
}
