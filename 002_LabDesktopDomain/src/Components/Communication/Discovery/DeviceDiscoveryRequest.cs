using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// The command asking a driver to find what a device can expose.
/// </summary>
public sealed record DeviceDiscoveryRequest(DriverKind DriverKind, DeviceDiscoveryOptions? Options = null);
