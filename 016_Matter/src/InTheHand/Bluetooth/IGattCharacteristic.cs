/*
 * A characteristic that takes byte writes, and whose changes arrive through
 * CharacteristicValueChanged once notifications are started.
 */
namespace InTheHand.Bluetooth
{
    public interface IGattCharacteristic
    {
        Task WriteAsync(byte[] value);

        event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged;

        Task StartNotificationsAsync();

        Task StopNotificationsAsync();
    }
}
