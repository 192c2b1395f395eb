namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// A device on a borrowed serial port.
/// Kept apart from the network form because recovery from a fault means
/// making the port itself usable again.
/// </summary>
internal sealed class GenericSerialDeviceAsset : GenericDeviceAsset, ISelfRecoveringAsset
{
    /// <summary>
    /// This adds only the self-recovering marker on top of the network form.
    /// </summary>
    internal GenericSerialDeviceAsset(string assetName, GenericEndpoint endpoint, TimeProvider? time = null)
        : base(assetName, endpoint, time)
    {
    }
}
