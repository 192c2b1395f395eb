using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// Connector-neutral discovery inputs for a driver whose subject is a
/// <c>host</c> or <c>host:port</c> string.
/// </summary>
/// <param name="Target">
/// What the method points at, e.g. <c>192.168.0.100</c> or
/// <c>device.example:5001</c>.
/// </param>
public sealed record TargetDiscoveryOptions(string Target)
    : DeviceDiscoveryOptions
{
    /// <summary>
    /// What the method points at, e.g. <c>192.168.0.100</c> or
    /// <c>device.example:5001</c>.
    /// </summary>
    public string Target { get; init; } = Target;
}
