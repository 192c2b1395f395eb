using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// One connection a protocol driver holds to one device: it reads and writes the device's tags and calls its
/// methods.
/// </summary>
public interface IAsyncAsset
{
    bool IsConnected { get; }

    Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    /// <summary>A read that gives no value answers a reading whose value is null.</summary>
    ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken);

    Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken);

    Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken);
}
