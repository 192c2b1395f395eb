// Stand-in for S7CommPlusDriver: the S7CommPlus opcodes and the big-endian / VLQ encoders on a stream.
namespace S7CommPlusDriver;

public static class Opcode
{
    public const byte Request = 0x31;
    public const byte Response = 0x32;
}

public static class S7p
{
    public static int EncodeByte(Stream buffer, byte value)
    {
        buffer.WriteByte(value);
        return 1;
    }

    public static int EncodeUInt16(Stream buffer, ushort value)
    {
        buffer.WriteByte((byte)(value >> 8));
        buffer.WriteByte((byte)value);
        return 2;
    }

    public static int EncodeUInt32(Stream buffer, uint value)
    {
        EncodeUInt16(buffer, (ushort)(value >> 16));
        EncodeUInt16(buffer, (ushort)value);
        return 4;
    }

    public static int DecodeByte(Stream buffer, out byte value)
    {
        value = Next(buffer);
        return 1;
    }

    public static int DecodeUInt16(Stream buffer, out ushort value)
    {
        value = (ushort)((Next(buffer) << 8) | Next(buffer));
        return 2;
    }

    /// <summary>
    /// A variable-length unsigned integer: seven bits a byte, most significant first, while the top bit is set;
    /// a ninth byte carries all eight of its bits.
    /// </summary>
    public static int DecodeUInt64Vlq(Stream buffer, out ulong value)
    {
        value = 0;
        for (int count = 1; count <= 9; count++)
        {
            byte octet = Next(buffer);
            if (count == 9)
            {
                value = (value << 8) | octet;
                return count;
            }

            value = (value << 7) | (uint)(octet & 0x7F);
            if ((octet & 0x80) == 0)
            {
                return count;
            }
        }

        return 9;
    }

    private static byte Next(Stream buffer)
    {
        int octet = buffer.ReadByte();
        return octet < 0 ? throw new EndOfStreamException("The S7CommPlus telegram ends before the value.") : (byte)octet;
    }
}
