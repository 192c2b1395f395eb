// Stand-in for InTheHand.BluetoothLE's BluetoothUuid: a Bluetooth service or characteristic UUID, compared by value.
namespace InTheHand.Bluetooth;

public readonly record struct BluetoothUuid(Guid Value)
{
    public static implicit operator BluetoothUuid(Guid uuid) => new(uuid);

    public static implicit operator Guid(BluetoothUuid uuid) => uuid.Value;

    public override string ToString() => Value.ToString();
}
