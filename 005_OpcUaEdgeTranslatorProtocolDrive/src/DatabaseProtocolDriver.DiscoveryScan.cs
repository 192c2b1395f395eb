using Lab.Desktop.Domain.Components.Communication.Discovery;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>What a scan observed and what it turned away.</summary>
    /// <param name="Result">What the scan found, or <see langword="null"/> when it found nothing to report.</param>
    /// <param name="Refused">Every name the scan turned away and reports as such.</param>
    internal sealed record DatabaseScanCandidate(
        ProtocolDiscoveryResult? Result,
        IReadOnlyList<DiscoveryRefusal> Refused);
}
