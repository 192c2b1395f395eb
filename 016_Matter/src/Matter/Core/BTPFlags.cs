/*
 * Header flag bits of a BTP packet, one bit each, combinable in one byte.
 */
namespace Matter.Core;

[Flags]
public enum BTPFlags : byte
{
    Beginning = 0x01,
    Continuing = 0x02,
    Ending = 0x04,
    Acknowledge = 0x08,
    Reserved = 0x10,
    Management = 0x20,
    Handshake = 0x40,
}
