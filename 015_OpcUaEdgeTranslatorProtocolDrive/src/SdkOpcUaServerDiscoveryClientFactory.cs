/*
 * Returns a new SDK-backed discovery client on every call; instances are never shared.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class SdkOpcUaServerDiscoveryClientFactory : IOpcUaServerDiscoveryClientFactory
{
    public IOpcUaServerDiscoveryClient Create()
        => new SdkOpcUaServerDiscoveryClient();
}
