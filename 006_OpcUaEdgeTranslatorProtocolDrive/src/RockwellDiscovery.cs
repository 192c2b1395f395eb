using System.Net;
using System.Net.NetworkInformation;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One datagram a device answered with, narrowed to its sender's address and its payload.
/// </summary>
internal readonly record struct RockwellDiscoveryResponse(IPAddress Address, byte[] Payload);

/// <summary>
/// An address held by one of the machine's network interfaces, with the interface's state and kind and the address's mask.
/// </summary>
internal readonly record struct RockwellNetworkAddress(
    OperationalStatus Status,
    NetworkInterfaceType Kind,
    IPAddress Address,
    IPAddress Mask);
