namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// Options for a scan of a device's points over the device's own configured
/// connection.
/// </summary>
/// <param name="DeviceId">The device being scanned.</param>
public sealed record DeviceTagScanOptions(Guid DeviceId) : DeviceDiscoveryOptions;
