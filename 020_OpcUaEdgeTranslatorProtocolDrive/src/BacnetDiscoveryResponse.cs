namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// What an I-Am carried, with the client's address already reduced to text: the library's <c>BacnetAddress</c> is a transport's
    /// own type, kept out of this assembly so the discovery service has no opinion about which transport it is listening through.
    /// </summary>
    /// <remarks>
    /// The vendor and capability fields a full I-Am carries are dropped rather than surfaced.
    /// </remarks>
    /// <param name="Address">The device's address as the library formats it.</param>
    /// <param name="DeviceId">The device instance the I-Am announced.</param>
    /// <param name="Route">
    /// The route the device is reached through, built from the source network and MAC its PDU carried, or <c>null</c> when it was
    /// heard directly.
    /// </param>
    internal readonly record struct BacnetDiscoveryResponse(string Address, uint DeviceId, string? Route = null);
}
