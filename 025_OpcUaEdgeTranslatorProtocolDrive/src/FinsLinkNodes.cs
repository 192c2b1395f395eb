namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The two node numbers a connection announced, which the PLC echoes back in every command as the
/// source and destination of the frame (W227-E1-18 3-3-1).
/// </summary>
internal readonly record struct FinsLinkNodes(int LocalNode, int RemoteNode, bool CarriesNodes = true)
{
    /// <summary>A link that carries no node numbers, as the Host Link serial line does not.</summary>
    internal static FinsLinkNodes NotCarried { get; } = new(0, 0, CarriesNodes: false);
}
