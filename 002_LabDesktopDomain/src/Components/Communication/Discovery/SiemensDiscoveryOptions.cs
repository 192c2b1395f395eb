namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// <see cref="DeviceDiscoveryOptions"/> for the Siemens S7 protocol plugin. When <paramref name="DeviceId"/> is set,
/// discovery is restricted to the single configured device; otherwise every configured device whose
/// protocol is Siemens S7 is probed.
/// </summary>
/// <param name="Host">The host to probe: an IPv4 / IPv6 address or a DNS host name.</param>
/// <param name="DeviceId">
/// The single device to probe, or <see langword="null"/> to probe every configured Siemens S7
/// device.
/// </param>
public sealed record SiemensDiscoveryOptions(string Host, Guid? DeviceId = null) : DeviceDiscoveryOptions;
