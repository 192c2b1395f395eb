using System.Buffers.Binary;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The FINS command numbers (main/sub code pairs), and the framing of their areas.
/// </summary>
internal sealed class FinsCommand
{
    /// <summary>
    /// Word, bit and item count go out as an unsigned 16-bit, 8-bit and 16-bit field, so values
    /// outside those ranges throw OverflowException while the frame is built.
    /// </summary>
    internal const int MaxItems = 999;   // one FINS frame moves at most this many items

    /// <summary>
    /// Reads items from a memory area, starting at a word; for a bit area a bit number selects the
    /// first of the contiguous run.
    /// </summary>
    internal static FinsCommand MemoryAreaRead(byte areaCode, int word, int bit, int items)
        => new(0x01, 0x01, Address(areaCode, word, bit, items, Array.Empty<byte>()));

    /// <summary>
    /// Writes items to a memory area, the data following the address.
    /// </summary>
    internal static FinsCommand MemoryAreaWrite(byte areaCode, int word, int bit, int items, ReadOnlySpan<byte> data)
        => new(0x01, 0x02, Address(areaCode, word, bit, items, data));

    /// <summary>
    /// Asks for the controller data (main code 0x05, sub code 0x01) with a single zero parameter byte.
    /// </summary>
    internal static FinsCommand ControllerDataRead() => new(0x05, 0x01, new byte[1]);

    /// <summary>
    /// Private, so commands come only from the factory methods with their fixed main and sub codes.
    /// </summary>
    private FinsCommand(byte mainCode, byte subCode, byte[] parameters)
    {
        MainCode = mainCode;
        SubCode = subCode;
        Parameters = parameters;
    }

    internal byte MainCode { get; }

    internal byte SubCode { get; }

    internal byte[] Parameters { get; }

    /// <summary>
    /// Layout is area code, word (two bytes big-endian), bit, item count (two bytes big-endian),
    /// then any write data. Word 100, bit 0, 2 items gives 0x00 0x64 0x00 0x00 0x02 after the area
    /// code.
    /// </summary>
    private static byte[] Address(byte areaCode, int word, int bit, int items, ReadOnlySpan<byte> data)
    {
        var buffer = new byte[6 + data.Length];
        buffer[0] = areaCode;
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(1, 2), checked((ushort)word));
        buffer[3] = checked((byte)bit);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4, 2), checked((ushort)items));
        data.CopyTo(buffer.AsSpan(6));
        return buffer;
    }
}

/// <summary>
/// The conversation parameters of a device, in one piece, so they can be set and compared as a whole.
/// </summary>
/// <param name="Network">The network number — the address block; 0 is the local one.</param>
/// <param name="Node">The PLC's node number within that network.</param>
/// <param name="Unit">The unit number — 0 for the PLC itself.</param>
/// <param name="SourceNode">This side's node number for the header.</param>
/// <param name="ResponseTimeout">How long to wait for each command's answer.</param>
internal readonly record struct FinsConversation(int Network, int Node, int Unit, int SourceNode,
    TimeSpan ResponseTimeout)
{
    internal static FinsConversation Of(OmronEndpoint endpoint)
        => new(endpoint.Network, endpoint.Node, endpoint.Unit,
               // Serial has no per-frame source to set: its control link's own answer confirms it instead.
               endpoint.Transport == FinsTransport.HostLink ? 0 : endpoint.SourceNode,
               TimeSpan.FromMilliseconds(endpoint.ResponseTimeoutMs));
}
