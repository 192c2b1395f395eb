namespace Matter.Core;

/// <summary>
/// Raised for setup codes, Thread operational datasets, and Wi-Fi credentials
/// that cannot be used for Matter commissioning.
/// </summary>
internal sealed class MatterPairingInputException(
    MatterPairingInputField field,
    string message
) : ArgumentException(message, ParameterName(field)) {
    internal MatterPairingInputField Field { get; } = field;

    /// <summary>
    /// An undefined field value throws ArgumentOutOfRangeException while this exception is still
    /// being built, so the caller never receives this exception.
    /// </summary>
    private static string ParameterName(MatterPairingInputField field) => field switch {
        MatterPairingInputField.SetupPayload => "setupPayload",
        MatterPairingInputField.ThreadOperationalDataset => "threadOperationalDataset",
        MatterPairingInputField.WiFiCredentials => "wiFiCredentials",
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, null)
    };
}
