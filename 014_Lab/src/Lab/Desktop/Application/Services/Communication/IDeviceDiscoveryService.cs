using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
/// Finds devices, or the points of one configured device, through the protocol drivers the
/// Connector hosts; implemented by <c>Reporting.DeviceDiscoveryService</c>.
/// </summary>
public interface IDeviceDiscoveryService
{
    /// <summary>Yields one candidate device per driver finding, in the order the driver reports them.</summary>
    IAsyncEnumerable<Device> DiscoverAsync(
        DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Whether, and how far, a driver kind can discover on this station.</summary>
    DiscoverySupport GetDiscoverySupport(DriverKind driverKind);
}
