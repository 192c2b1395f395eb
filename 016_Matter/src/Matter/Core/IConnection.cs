/*
 * A disposable link that sends byte messages and reads them asynchronously, and can be opened and
 * closed.
 */
namespace Matter.Core;

public interface IConnection : IDisposable
{
    bool IsOpen { get; }

    void Close();

    IConnection OpenConnection();

    Task<byte[]> ReadAsync(CancellationToken token);

    Task SendAsync(byte[] message);
}
