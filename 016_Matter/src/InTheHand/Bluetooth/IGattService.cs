/*
 * Looks up one characteristic of a GATT service by its UUID.
 */
namespace InTheHand.Bluetooth
{
    public interface IGattService
    {
        Task<IGattCharacteristic> GetCharacteristicAsync(BluetoothUuid characteristic);
    }
}
