// Stand-in for InTheHand.BluetoothLE's GattCharacteristicValueChangedEventArgs: the value a notifying characteristic sent.
namespace InTheHand.Bluetooth;

public sealed class GattCharacteristicValueChangedEventArgs(byte[]? value, Exception? error = null) : EventArgs
{
    public byte[]? Value { get; } = value;

    public Exception? Error { get; } = error;
}
