/*
 * Answers a tag scan of one configured device. The device is looked up by id and driver kind, and
 * its points are read in one of two ways: by running the driver's own discovery and keeping the
 * matching result, or by a direct browse. The result is then stamped with the configured device's
 * id and name.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Reporting;

internal sealed partial class DeviceDiscoveryService
{
  // Reads the points of one configured device: through the driver's own discovery where the driver
  // presents points there, and through a browse of the device otherwise. The result carries the
  // configured device's identity.
  private async IAsyncEnumerable<Device> ScanDeviceTagsAsync(
    DriverKind driverKind,
    DeviceTagScanOptions options,
    IProgress<DiscoveryProgress>? progress,
    [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    // An unknown id, or one belonging to another driver kind, ends the scan with nothing rather
    // than an error.
    var found = (await loadDevices(cancellationToken).ConfigureAwait(false))
      .FirstOrDefault(candidate => candidate.Id == options.DeviceId && candidate.DriverKind == driverKind);
    if (found is null)
    {
      yield break;
    }
    if (!DeviceTagScan.Reads(found))
    {
      throw new ArgumentException($"A {Driver.For(found.DriverKind).DisplayName} device's points cannot be read by a scan of the device.", "scope");
    }

    Device? tagged = null;
    if (DeviceTagScan.ReadsThroughTheDriverScan(found.DriverKind))
    {
      // The discovery is enumerated to its end even after a match, and only the first matching
      // device is kept.
      await foreach (var added in DiscoverAsync(DeviceTagScan.DriverScanFor(found), progress, cancellationToken)
                       .ConfigureAwait(false))
      {
        if (tagged is null && DeviceTagScan.IsTheDevice(added, found))
        {
          tagged = added;
        }
      }
    }
    else
    {
      tagged = await ReadDeviceTagsAsync(found, progress, cancellationToken).ConfigureAwait(false);
    }
    cancellationToken.ThrowIfCancellationRequested();
    if (tagged is null)
    {
      yield break;
    }
    // The id, the name and each tag's DeviceId are overwritten, so the result carries the
    // configured device's identity rather than the discovered one's.
    tagged.Id = found.Id;
    tagged.Name = found.Name;
    foreach (var tag in tagged.Tags)
    {
      tag.DeviceId = found.Id;
    }
    yield return tagged;
  }
}
