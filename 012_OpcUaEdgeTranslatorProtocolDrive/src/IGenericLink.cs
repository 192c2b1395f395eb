namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The connection a device's session is fed from: a TCP client, a UDP listener or a lease on a
/// shared serial line. The driver creates it and the asset closes it.
/// </summary>
internal interface IGenericLink : IDisposable
{
    /// <summary>Whether bytes can still arrive and be sent.</summary>
    bool IsConnected { get; }

    /// <summary>Whether the link sends at all; a UDP listener only hears.</summary>
    bool CanSend { get; }

    /// <summary>One request and its answer, kept apart from every other exchange on the link.</summary>
    IDisposable TakeTurn();

    /// <summary>Hands the bytes to the link; throws IOException when they cannot be sent.</summary>
    void Send(ReadOnlySpan<byte> bytes);
}
