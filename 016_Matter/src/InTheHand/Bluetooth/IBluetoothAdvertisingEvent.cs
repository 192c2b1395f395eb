/*
 * One received advertisement: the device that sent it and its service data keyed by UUID.
 */
namespace InTheHand.Bluetooth
{
    public interface IBluetoothAdvertisingEvent
    {
        IBluetoothDevice Device { get; set; }

        IReadOnlyDictionary<BluetoothUuid, byte[]> ServiceData();
    }
}
