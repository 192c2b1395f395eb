namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// The driver-specific part of a discovery command, carried with the driver kind.
/// </summary>
public abstract record DeviceDiscoveryOptions
{
}
