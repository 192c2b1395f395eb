/*
 * Exchange flag bits of a Matter message, one bit each, combined in a byte.
 */
namespace Matter.Core;

[Flags]
public enum ExchangeFlags : byte
{
    Initiator = 0x01,
    Acknowledgement = 0x02,
    Reliability = 0x04,
    SecuredExtensions = 0x08,
    VendorPresent = 0x10,
}
