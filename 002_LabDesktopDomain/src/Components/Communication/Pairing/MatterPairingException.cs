namespace Lab.Desktop.Domain.Components.Communication.Pairing;

using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Uma falha do emparelhamento Matter, com a <see cref="MatterPairingFailure"/> concreta dada.
/// A mensagem é uma frase em inglês própria de cada <see cref="MatterPairingFailure"/>.
/// </summary>
public sealed class MatterPairingException : Exception
{
    /// <summary>
    /// The message is fixed by the failure value, so callers pick a failure value and do not pass
    /// message text.
    /// </summary>
    public MatterPairingException(
        MatterPairingFailure failure,
        ulong? commissionedNodeId = null,
        Exception? innerException = null)
        : base(EnglishSentence(failure), innerException)
    {
        Failure = failure;
        CommissionedNodeId = commissionedNodeId;
    }

    /// <summary>Em que estágio do emparelhamento a falha ocorreu.</summary>
    public MatterPairingFailure Failure { get; }

    /// <summary>
    /// O NodeID do dispositivo emparelhado, quando o houver;
    /// <see langword="null"/> quando não o houver.
    /// </summary>
    public ulong? CommissionedNodeId { get; }

    /// <summary>
    /// A frase de cada <see cref="MatterPairingFailure"/>, em inglês.
    /// </summary>
    private static string EnglishSentence(MatterPairingFailure failure) => failure switch
    {
        MatterPairingFailure.InvalidSetupCode => "The Matter setup code is invalid.",
        MatterPairingFailure.InvalidThreadDataset => "The Thread Operational Dataset is invalid.",
        MatterPairingFailure.InvalidWiFiCredentials => "The Wi-Fi name or password is invalid.",
        MatterPairingFailure.BluetoothUnavailable => "Bluetooth is not available on this computer.",
        MatterPairingFailure.BluetoothPermissionDenied => "Bluetooth access was denied.",
        MatterPairingFailure.BluetoothDisabled => "Bluetooth is turned off.",
        MatterPairingFailure.DeviceNotFound => "The Matter device was not found over Bluetooth.",
        MatterPairingFailure.SetupCodeRejected => "The Matter device rejected the setup code.",
        MatterPairingFailure.DeviceNeedsWiFi => "The device joins by Wi-Fi and the chosen network is Thread.",
        MatterPairingFailure.DeviceNeedsThread => "The device joins by Thread and the chosen network is Wi-Fi.",
        MatterPairingFailure.DeviceUsesEthernet => "The device is wired, and pairing over Bluetooth does not serve it.",
        MatterPairingFailure.DeviceNetworkNotReported => "The device did not report which network it joins.",
        MatterPairingFailure.WiFiNetworkNotFound => "The device did not find the Wi-Fi network.",
        MatterPairingFailure.WiFiAuthenticationFailed => "The Wi-Fi network refused the password.",
        MatterPairingFailure.NetworkJoinFailed => "The device was paired but did not join the network.",
        MatterPairingFailure.OperationalSessionFailed =>
            "The device joined the network, but the secure session with it or the completion of the pairing failed.",
        MatterPairingFailure.FabricPersistenceFailed => "The Matter Fabric could not be saved.",
        MatterPairingFailure.CommissioningBusy => "Another Matter device is already being paired.",
        _ => "Matter pairing failed."
    };
}
