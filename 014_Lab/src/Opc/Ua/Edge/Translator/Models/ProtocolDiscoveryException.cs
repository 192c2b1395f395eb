namespace Opc.Ua.Edge.Translator.Models;

/// <summary>
/// An address refused during protocol discovery, whose text states the reason in a form the person may act on.
/// </summary>
public sealed class ProtocolDiscoveryException : Exception
{
    public ProtocolDiscoveryException(string message) : base(message) { }

    /// <summary>
    /// Keeps the underlying failure while the message stays the person-facing reason.
    /// </summary>
    public ProtocolDiscoveryException(string message, Exception innerException) : base(message, innerException) { }
}
