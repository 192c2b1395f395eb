/*
 * Supplies a fresh server discovery client instance for each Create call.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal interface IOpcUaServerDiscoveryClientFactory
{
    IOpcUaServerDiscoveryClient Create();
}
