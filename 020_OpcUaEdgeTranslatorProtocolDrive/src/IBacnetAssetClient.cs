using System.Collections.Generic;
using System.IO.BACnet;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The BACnet device client the driver reads and writes through - an
/// object and property on a device - as an abstraction.
/// </summary>
internal interface IBacnetAssetClient : IDisposable
{
    /// <summary>
    /// Starts carrying exchanges. No exchange can reach a transport
    /// before this.
    /// </summary>
    void Start();

    /// <summary>
    /// Reads one property value from a device object - every value the
    /// property carries. Arrays are named by their element index.
    /// </summary>
    Task<IList<BacnetValue>> ReadPropertyAsync(
        BacnetAddress address,
        BacnetObjectId objectId,
        BacnetPropertyIds property,
        uint arrayIndex,
        CancellationToken cancellationToken);

    /// <summary>
    /// Writes one property value of a device object. The values are the
    /// object's property in the device's own terms - the caller builds
    /// them first.
    /// </summary>
    /// <remarks>
    /// Returns whether the write succeeded.
    /// </remarks>
    Task<bool> WritePropertyAsync(
        BacnetAddress address,
        BacnetObjectId objectId,
        BacnetPropertyIds property,
        IEnumerable<BacnetValue> values,
        CancellationToken cancellationToken);
}
