/*
 * Creates a new SDK-backed browse client on every call, never reusing instances.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class SdkOpcUaBrowseClientFactory : IOpcUaBrowseClientFactory
{
    public IOpcUaBrowseClient Create()
        => new SdkOpcUaBrowseClient();
}
