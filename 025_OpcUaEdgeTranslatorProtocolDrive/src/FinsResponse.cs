namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A response to an FINS command, which the PLC returns in the same connection (W227-E1-18 3-3-1).
/// </summary>
/// <remarks>
/// The source node is read from the response's address fields; it is not implied.
/// </remarks>
internal sealed record FinsResponse(
    byte ServiceId,
    byte MainCode,
    byte SubCode,
    byte SourceNode,
    FinsEndCode EndCode,
    byte[] Data);
