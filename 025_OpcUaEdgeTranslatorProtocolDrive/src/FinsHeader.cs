namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The addressing an FINS command is sent with, which names the node it is for and which node
/// relays it (W227-E1-18 3-2-1).
/// </summary>
internal readonly record struct FinsHeader(
    byte DestinationNetwork,
    byte DestinationNode,
    byte DestinationUnit,
    byte SourceNode);
