/*
 * Message header flag bits; Version1 is zero, so it is the absence of any flag.
 */
namespace Matter.Core;

[Flags]
public enum MessageFlags : byte
{
    Version1 = 0x00,
    DestinationNodeID = 0x01,
    DestinationGroupID = 0x02,
    SourceNodeID = 0x04,
}
