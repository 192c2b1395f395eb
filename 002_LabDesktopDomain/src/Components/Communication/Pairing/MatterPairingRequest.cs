namespace Lab.Desktop.Domain.Components.Communication.Pairing;

using Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// Os dados do pedido de emparelhamento Matter — o setup code e a rede escolhida.
/// </summary>
public sealed class MatterPairingRequest
{
    /// <summary>
    /// Both arguments are required; null throws right away instead of failing later during pairing.
    /// </summary>
    public MatterPairingRequest(string setupPayload, MatterNetwork network)
    {
        // Only null is rejected here; an empty or malformed setup code is still accepted at this
        // point.
        SetupPayload = setupPayload ?? throw new ArgumentNullException(nameof(setupPayload));
        Network = network ?? throw new ArgumentNullException(nameof(network));
    }

    /// <summary>O setup code informado pelo usuário (QR payload ou manual pairing code).</summary>
    public string SetupPayload { get; }

    /// <summary>
    /// A rede a que o dispositivo deve ligar-se.
    /// </summary>
    public MatterNetwork Network { get; }
}
