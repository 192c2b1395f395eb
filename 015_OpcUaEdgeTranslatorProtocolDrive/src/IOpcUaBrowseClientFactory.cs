/*
 * Supplies a fresh browse client instance for each Create call.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal interface IOpcUaBrowseClientFactory
{
    IOpcUaBrowseClient Create();
}
