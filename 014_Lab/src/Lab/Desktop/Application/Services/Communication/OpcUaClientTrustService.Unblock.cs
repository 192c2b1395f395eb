using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Communication;

public sealed partial class OpcUaClientTrustService
{
    /// <summary>Returns a blocked client to review: it waits as pending for a new decision.</summary>
    public Task UnblockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
        RunMutationAsync(() => ApplyDecisionAsync(fingerprint, OpcUaClientTrustState.Blocked, OpcUaClientTrustState.Pending, actor, revoked: false, cancellationToken), cancellationToken);
}
