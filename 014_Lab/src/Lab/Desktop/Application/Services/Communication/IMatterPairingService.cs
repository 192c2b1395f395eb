using Lab.Desktop.Domain.Components.Communication.Pairing;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>Pairs a Matter device into the station's network through the running connector's Matter driver.</summary>
public interface IMatterPairingService
{
    /// <summary>Commissions the device the request names, reporting each stage it reaches.</summary>
    Task<MatterPairingResult> PairAsync(
        MatterPairingRequest request,
        IProgress<MatterPairingProgress>? progress,
        CancellationToken cancellationToken);
}
