namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Carries complete FINS frames between an Omron adapter and a controller.
/// </summary>
internal interface IFinsTransport : IDisposable
{
    /// <summary>Opens the transport and returns the adapter's own network.</summary>
    ValueTask<FinsLinkNodes> OpenAsync(TimeSpan timeout,
        CancellationToken cancellationToken);

    bool IsOpen { get; }

    /// <summary>The timing source waits and deadlines are measured by.</summary>
    TimeProvider Time { get; }

    /// <summary>
    /// The frame is a whole FINS frame, header included.
    /// </summary>
    ValueTask SendAsync(byte[] frame, CancellationToken cancellationToken);

    /// <summary>
    /// Returns one whole FINS frame, or fails if none arrives within the timeout.
    /// </summary>
    ValueTask<byte[]> ReceiveAsync(TimeSpan timeout,
        CancellationToken cancellationToken);

    /// <summary>
    /// Holds a turn on the line until the returned value is disposed; the
    /// default takes none.
    /// </summary>
    public ValueTask<IDisposable> TakeTurnAsync(CancellationToken cancellationToken)
        => new(FinsNoTurn.Instance);
}
