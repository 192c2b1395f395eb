namespace Matter.Core;

/// <summary>
/// A Matter device's short form of a setup code - the Manual Pairing Code
/// (11 or 21 digits) and the QR payload (<c>MT:</c>).
/// </summary>
internal sealed class MatterOnboardingPayload {
    /// <summary>
    /// Values are stored as given, with no range check, so they must already be decoded and valid.
    /// </summary>
    internal MatterOnboardingPayload(
        ushort discriminator,
        uint passcode,
        MatterDiscriminatorKind discriminatorKind,
        MatterOnboardingPayloadKind kind,
        bool supportsBluetoothCommissioning)
    {
        Discriminator = discriminator;
        Passcode = passcode;
        DiscriminatorKind = discriminatorKind;
        Kind = kind;
        SupportsBluetoothCommissioning = supportsBluetoothCommissioning;
    }

    internal ushort Discriminator { get; }

    internal uint Passcode { get; }

    internal MatterDiscriminatorKind DiscriminatorKind { get; }

    internal MatterOnboardingPayloadKind Kind { get; }

    internal bool SupportsBluetoothCommissioning { get; }
}
