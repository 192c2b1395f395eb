namespace Matter.Core;

/// <summary>
/// A field the collection phase asks the user for before a commissioning attempt, named as the
/// candidate carries it.
/// </summary>
internal enum MatterPairingInputField
{
    /// <summary>
    /// The decimal or QR-code setup input.
    /// </summary>
    SetupPayload,

    /// <summary>
    /// The Thread operational dataset.
    /// </summary>
    ThreadOperationalDataset,

    /// <summary>
    /// The Wi-Fi network name and password.
    /// </summary>
    WiFiCredentials,
}

/// <summary>
/// Which of the two onboarding forms a setup code arrived in.
/// </summary>
internal enum MatterOnboardingPayloadKind
{
    /// <summary>
    /// The decimal manual code.
    /// </summary>
    Manual,

    /// <summary>
    /// The QR code.
    /// </summary>
    QrCode,
}
