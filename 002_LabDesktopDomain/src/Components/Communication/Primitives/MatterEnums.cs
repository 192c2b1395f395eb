namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Which kind of network a Matter device joins.</summary>
public enum MatterNetworkKind
{
    /// <summary>
    /// WiFi is the default network kind.
    /// </summary>
    WiFi,
    Thread
}

/// <summary>Why a Matter network cannot be kept as entered.</summary>
public enum MatterNetworkRefusalReason
{
    NameRequired,
    NameTaken,
    WiFiNameTooLong,
    /// <summary>
    /// A Wi-Fi password whose length is outside what is allowed.
    /// </summary>
    WiFiPasswordLength,
    WiFiPasswordCharacters,
    ThreadDatasetRequired,
    ThreadDatasetNotHexadecimal,
    ThreadDatasetTooLong,
    ThreadDatasetMalformed,
    /// <summary>
    /// A Thread dataset that holds the same element twice.
    /// </summary>
    ThreadDatasetDuplicateElement,
    ThreadDatasetMissingElement,
    ThreadDatasetInvalidElement,
    /// <summary>
    /// A stored secret that can no longer be read.
    /// </summary>
    SecretUnreadable
}

/// <summary>Why pairing a Matter device failed.</summary>
public enum MatterPairingFailure
{
    InvalidSetupCode,
    InvalidThreadDataset,
    InvalidWiFiCredentials,
    BluetoothUnavailable,
    BluetoothPermissionDenied,
    BluetoothDisabled,
    DeviceNotFound,
    SetupCodeRejected,
    DeviceNeedsWiFi,
    DeviceNeedsThread,
    DeviceUsesEthernet,
    DeviceNetworkNotReported,
    WiFiNetworkNotFound,
    WiFiAuthenticationFailed,
    NetworkJoinFailed,
    OperationalSessionFailed,
    FabricPersistenceFailed,
    CommissioningBusy,
    /// <summary>
    /// Any failure not named above.
    /// </summary>
    Unexpected
}

/// <summary>The stage pairing a Matter device has reached.</summary>
public enum MatterPairingStage
{
    /// <summary>
    /// Members follow the order pairing passes through, up to Completed.
    /// </summary>
    Validating,
    SearchingBluetooth,
    Pairing,
    ConfiguringNetwork,
    WaitingForNetwork,
    SavingFabric,
    Completed
}
