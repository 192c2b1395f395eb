using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The whole answer to one probe: the folder a usable endpoint produced, or the refusals a
    /// non-usable endpoint did.
    /// </summary>
    /// <param name="Result">The folder, when the broker produced usable aspects; otherwise <see langword="null"/>.</param>
    /// <param name="Refused">The refusals, when the broker produced none usable; otherwise empty.</param>
    internal sealed record MqttScanCandidate(
        ProtocolDiscoveryResult? Result,
        IReadOnlyList<DiscoveryRefusal> Refused);
}
