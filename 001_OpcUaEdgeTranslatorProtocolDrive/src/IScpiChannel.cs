namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One open connection to an instrument, carrying whole SCPI messages in both directions.
/// The transport is hidden behind it.
/// </summary>
internal interface IScpiChannel : IDisposable
{
    /// <summary>False once the connection has failed or been disposed.</summary>
    bool IsConnected { get; }

    /// <summary>The diagnostic of the failure that lost the connection, when one is the cause.</summary>
    string? Fault { get; }

    /// <summary>The channel's incarnation number.</summary>
    int Generation { get; }

    /// <summary>
    /// Takes the right to use this channel; turns wait in line.
    /// </summary>
    ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Says, once a turn is taken, whether the connection is still usable.
    /// </summary>
    bool TryRestore();

    /// <summary>Sends one message exactly as given: the channel adds the terminator it was opened with.</summary>
    ValueTask SendAsync(string message, CancellationToken cancellationToken);

    /// <summary>
    /// Reads one answer, waiting at most <paramref name="timeout"/>, and returns <c>null</c>
    /// when nothing has arrived by then.
    /// </summary>
    ValueTask<string?> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>
    /// Drops unread bytes, so the next read belongs to the next command.
    /// </summary>
    void Discard();

    /// <summary>
    /// Recovers the session after a command that timed out mid-conversation.
    /// </summary>
    void Recover();
}
