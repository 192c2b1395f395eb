/*
 * Starts and stops LE scans, and reports each advertisement found through AdvertisementReceived.
 */
namespace InTheHand.Bluetooth
{
    public interface IBluetooth
    {
        event EventHandler<IBluetoothAdvertisingEvent> AdvertisementReceived;

        Task StartLEScanAsync();

        Task StopLEScanAsync();
    }
}
