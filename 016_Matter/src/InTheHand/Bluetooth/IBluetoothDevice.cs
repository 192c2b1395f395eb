/*
 * A disposable remote Bluetooth device identified by Id, reaching its services through GattServer
 * and reporting loss of the GATT connection through GattServerDisconnected.
 */
namespace InTheHand.Bluetooth
{
    public interface IBluetoothDevice : IDisposable
    {
        string Id { get; set; }

        IRemoteGattServer GattServer { get; set; }

        void OnGattServerDisconnected();

        Task DisconnectAsync(CancellationToken cancellationToken);

        event EventHandler GattServerDisconnected;
    }
}
