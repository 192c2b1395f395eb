/*
 * GATT characteristic properties as flags, each a distinct power of two from 1 to 512, so several
 * combine in one value and None is zero.
 */
using System;

namespace InTheHand.Bluetooth
{
    [Flags]
    public enum GattCharacteristicProperties
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128,
        ReliableWrites = 256,
        WriteableAuxiliaries = 512,
    }
}
