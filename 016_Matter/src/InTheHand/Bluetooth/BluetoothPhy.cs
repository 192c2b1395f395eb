/*
 * Names the three Bluetooth LE physical layers, numbered one to three.
 */
namespace InTheHand.Bluetooth
{
    public enum BluetoothPhy
    {
        Le1m = 1,
        Le2m = 2,
        LeCoded = 3,
    }
}
