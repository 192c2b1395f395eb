/*
 * A device's GATT server: it connects, reports IsConnected and Mtu, and fetches primary services
 * by UUID.
 */
namespace InTheHand.Bluetooth
{
    public interface IRemoteGattServer
    {
        IBluetoothDevice Device { get; set; }

        bool IsConnected { get; set; }

        int Mtu { get; set; }

        Task<IGattService> GetPrimaryServiceAsync(BluetoothUuid service);

        Task ConnectAsync();
    }
}
